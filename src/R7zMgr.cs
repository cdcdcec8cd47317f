using System;
using System.IO;
using System.Threading;
using SharpCompress.Archives.SevenZip;
using SharpCompress.Common;
using SharpCompress.Readers;

namespace DorriVik
{
    /// <summary>
    /// Unpacks the downloaded .7z package on a worker thread and reports to the window.
    /// </summary>
    class R7zMgr
    {
        /// <summary>
        /// 引用父窗口
        /// </summary>
        public Form1 form;

        public R7zMgr(Form1 f)
        {
            form = f;
        }

        public void BeginUnzipPackage(string src, string dst, string password)
        {
            Thread thread = new Thread(() => Unzip(src, dst, password));
            thread.IsBackground = true;
            thread.Start();
        }

        private void Unzip(string src, string dst, string password)
        {
            try
            {
                ReaderOptions options = new ReaderOptions();
                if (!string.IsNullOrEmpty(password))
                {
                    options.Password = password;
                }
                Directory.CreateDirectory(dst);
                ExtractionOptions extraction = new ExtractionOptions { ExtractFullPath = true, Overwrite = true };
                using (SevenZipArchive archive = SevenZipArchive.Open(src, options))
                using (IReader reader = archive.ExtractAllEntries())
                {
                    long total = archive.TotalUncompressSize;
                    long done = 0;
                    while (reader.MoveToNextEntry())
                    {
                        if (!reader.Entry.IsDirectory)
                        {
                            reader.WriteEntryToDirectory(dst, extraction);
                            done += reader.Entry.Size;
                        }
                        form.SetUnZipProgress(done, total, "", src);
                    }
                }
            }
            catch (Exception e)
            {
                form.Invoke(new Action<string>(form.UnzipFauilre), src + "，" + e.Message);
                return;
            }
            form.Invoke(new Action<string>(form.UnzipSuccess), src);
        }
    }
}
