/*
 * Exercises Downloader against a FakeHost proxy in three cases: resuming from a .part file with a
 * Range request, aborting before the reply arrives, and a 404 for both DownloadFile and
 * DownloadAsync. Run hooks the success and failure events, starts the download, and polls on the
 * test thread until either event has delivered a result. The tests then check the result code, the
 * asked range or URL, the progress value and the files left on disk.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Xunit;

namespace DorriVik.Tests
{
    public class DownloadTests
    {
        private static ResultEventArgs Run(Downloader downloader, Action start)
        {
            // result and raised are written by the handlers and polled here. raised records which
            // of the two events fired.
            ResultEventArgs result = null;
            string raised = null;
            downloader.downloadSuccess += (sender, e) => { result = (ResultEventArgs)e; raised = "success"; };
            downloader.downloadFailure += (sender, e) => { result = (ResultEventArgs)e; raised = "failure"; };
            start();
            // 300 polls of 100 ms give a 30-second limit. If nothing fires, result stays null and
            // the assertion below throws.
            for (int i = 0; i < 300 && result == null; i++)
            {
                Thread.Sleep(100);
            }
            // The event must match the result code: 1 must come through downloadSuccess, and
            // anything else through downloadFailure.
            Assert.Equal(result.result == 1 ? "success" : "failure", raised);
            return result;
        }

        [Fact]
        public void APartialDownloadIsResumedToTheServedBytes()
        {
            string dir = TestEnv.NewDir();
            TestEnv.Configure(TestEnv.AppBase, dir, bufferLength: 1024);
            byte[] data = new byte[10000];
            new Random(1).NextBytes(data);
            string asked = null;
            using (FakeHost host = new FakeHost((url, range) =>
            {
                asked = range;
                // Serves bytes 4000 to 9999 as a 206 with a matching Content-Range. The downloader
                // must add them after the 4000 bytes already in the .part file.
                return FakeHost.Reply(206, data.Skip(4000).ToArray(), "Content-Range: bytes 4000-9999/10000\r\n");
            }))
            {
                WebRequest.DefaultWebProxy = host.Proxy;
                string path = dir + "hsqy_2.7z";
                // 4000 of the 10000 bytes are already present, so continuePercent is 4000 / 10000
                // = 0.4 and the request asks for bytes=4000-.
                File.WriteAllBytes(path + ".part", data.Take(4000).ToArray());
                Downloader downloader = new Downloader();
                long last = 0;
                downloader.UpdateProgressValue += (sender, e) => last = ((DownloadProgresEventArgs)e).curValue;

                ResultEventArgs result = Run(downloader, () => downloader.DownloadAsync("http://download.game.example/hsqy/hsqy_2.7z", path));

                Assert.Equal(1, result.result);
                Assert.Equal("bytes=4000-", asked);
                Assert.Equal(0.4f, downloader.continuePercent, 3);
                // The last progress value counts the whole file: 4000 resumed bytes plus 6000
                // received.
                Assert.Equal(10000, last);
                Assert.Equal(data, File.ReadAllBytes(path));
                // After success, the complete package exists and no .part file remains.
                Assert.False(File.Exists(path + ".part"));
            }
        }

        [Fact]
        public void AnAbortedDownloadRaisesNoEventAndLeavesNoPackage()
        {
            string dir = TestEnv.NewDir();
            TestEnv.Configure(TestEnv.AppBase, dir);
            using (FakeHost host = new FakeHost((url, range) =>
            {
                // The host holds its reply for a second, so Abort lands while the request is still
                // pending.
                Thread.Sleep(1000);
                return FakeHost.Reply(200, new byte[5000]);
            }))
            {
                WebRequest.DefaultWebProxy = host.Proxy;
                Downloader downloader = new Downloader();
                int events = 0;
                downloader.UpdateProgressValue += (sender, e) => events++;
                downloader.downloadSuccess += (sender, e) => events++;
                downloader.downloadFailure += (sender, e) => events++;
                downloader.DownloadAsync("http://download.game.example/hsqy/hsqy_2.7z", dir + "hsqy_2.7z");
                downloader.Abort();
                // Waits past the delayed reply so that any late event or file would be caught.
                Thread.Sleep(3000);
                Assert.Equal(0, events);
                Assert.False(File.Exists(dir + "hsqy_2.7z"));
            }
        }

        [Fact]
        public void AMissingFileRaisesFailureWithTheAskedUrl()
        {
            string dir = TestEnv.NewDir();
            TestEnv.Configure(TestEnv.AppBase, dir);
            using (FakeHost host = new FakeHost((url, range) => FakeHost.Reply(404, new byte[0])))
            {
                WebRequest.DefaultWebProxy = host.Proxy;
                string url = "http://download.game.example/hsqy/PackageDownloadInfo.json";
                Downloader downloader = new Downloader();
                ResultEventArgs result = Run(downloader, () => downloader.DownloadFile(url, dir + "info.json"));
                Assert.Equal(0, result.result);
                // DownloadFile's failure carries the asked URL in result.url.
                Assert.Equal(url, result.url);

                // A fresh Downloader, so the handlers Run attached to the first one cannot fire
                // here.
                downloader = new Downloader();
                result = Run(downloader, () => downloader.DownloadAsync(url, dir + "p.7z"));
                Assert.Equal(0, result.result);
                // A failed DownloadAsync leaves no package file behind.
                Assert.False(File.Exists(dir + "p.7z"));
            }
        }
    }
}
