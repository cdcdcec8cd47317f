using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;

namespace DorriVik
{
    /// <summary>
    /// Fetches one file over HTTP. DownloadFile works on the caller's thread; DownloadAsync streams
    /// on a worker thread into "path.part", resuming what an earlier try left there, and renames it
    /// to path once complete.
    /// </summary>
    public class Downloader
    {
        public event EventHandler UpdateProgressValue;
        public event EventHandler downloadSuccess;
        public event EventHandler downloadFailure;
        /// <summary>
        /// The share of the file that a resumed download already held.
        /// </summary>
        public float continuePercent;
        private volatile bool aborted;

        public void DownloadFile(string url, string path)
        {
            string error = null;
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.DownloadFile(url, path);
                }
            }
            catch (Exception e)
            {
                error = e.Message;
            }
            RaiseResult(url, path, error);
        }

        public void DownloadAsync(string url, string path)
        {
            aborted = false;
            Thread thread = new Thread(() => Download(url, path));
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Stops the transfer; no event follows.
        /// </summary>
        public void Abort()
        {
            aborted = true;
        }

        private void Download(string url, string path)
        {
            string partPath = path + ".part";
            string error = null;
            try
            {
                long done = File.Exists(partPath) ? new FileInfo(partPath).Length : 0;
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                if (done > 0)
                {
                    request.AddRange(done);
                }
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    if (response.StatusCode != HttpStatusCode.PartialContent)
                    {
                        done = 0;
                    }
                    long total = done + response.ContentLength;
                    continuePercent = (float)done / total;
                    byte[] buffer = new byte[ConfigMgr.Instance.GetCacheBufferLength()];
                    Stopwatch watch = Stopwatch.StartNew();
                    long start = done;
                    using (Stream input = response.GetResponseStream())
                    using (FileStream output = new FileStream(partPath, done > 0 ? FileMode.Append : FileMode.Create))
                    {
                        int read;
                        while (!aborted && (read = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            output.Write(buffer, 0, read);
                            done += read;
                            DownloadProgresEventArgs args = new DownloadProgresEventArgs();
                            args.curValue = done;
                            args.TotalVlue = total;
                            args.Speed = (done - start) * 1000 / Math.Max(1, watch.ElapsedMilliseconds) + "B/S";
                            args.Url = url;
                            EventHandler handler = UpdateProgressValue;
                            if (handler != null)
                            {
                                handler(this, args);
                            }
                        }
                    }
                }
                if (aborted)
                {
                    return;
                }
                File.Delete(path);
                File.Move(partPath, path);
            }
            catch (Exception e)
            {
                error = e.Message;
            }
            if (!aborted)
            {
                RaiseResult(url, path, error);
            }
        }

        private void RaiseResult(string url, string path, string error)
        {
            ResultEventArgs args = new ResultEventArgs();
            args.url = url;
            args.result = error == null ? 1 : 0;
            args.msg = error == null ? "下载完成：" + path : "下载失败：" + url + "，" + error;
            EventHandler handler = error == null ? downloadSuccess : downloadFailure;
            if (handler != null)
            {
                handler(this, args);
            }
        }
    }
}
