/*
 * Connects WebGameMsgHandler's result events to the form. Success logs the message and starts the
 * download; failure shows an error box and exits the process.
 */
using System;
using System.Windows.Forms;

namespace DorriVik
{
    //消息收发管理器
    class WebgameMsgMgr
    {
        Form1 form = null;
        public WebGameMsgHandler handler;

        public WebgameMsgMgr(Form1 f)
        {
            this.form = f;
            // The handler is built for the same form, and both events are subscribed here, before
            // any other code holds a reference that could raise them.
            handler = new WebGameMsgHandler(f);
            handler.connectFailure += new EventHandler<ResultEventArgs>(ConnectFailure);
            handler.connectSuccess += new EventHandler<ResultEventArgs>(ConnectSuccess);
        }

        /// <summary>
        /// 连接失败回调，直接关闭进程
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ConnectFailure(object sender, EventArgs e)
        {
            ResultEventArgs arg = (ResultEventArgs)e;
            // A new topmost Form owns the box so it shows above other windows. Exit(0) runs only
            // after the user closes the box.
            MessageBox.Show(new Form { TopMost = true }, "跟大厅建立管道连接失败");
            System.Environment.Exit(0);
        }
        /// <summary>
        /// 连接成功回调，开始下载！！！
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ConnectSuccess(object sender, EventArgs e)
        {
            ResultEventArgs arg = (ResultEventArgs)e;
            LogMgr.Instance.write(arg.msg);
            form.StartDownload();
        }
    }


}
