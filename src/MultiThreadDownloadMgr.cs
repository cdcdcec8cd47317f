namespace DorriVik
{
    /// <summary>
    /// The multi-threaded download manager. Form1 only creates it.
    /// </summary>
    class MultiThreadDownloadMgr
    {
        /// <summary>
        /// 引用父窗口
        /// </summary>
        public Form1 form;

        public MultiThreadDownloadMgr(Form1 f)
        {
            form = f;
        }
    }
}
