/*
 * Builds the real launcher window, Form1, and checks its startup: loaded controls and images, a
 * skin window that matches the form and hides on minimise, the full run from download info through
 * package download to unpacking, and the reports for a broken archive and a failed download.
 * FakeHost collects the scene names sent to the control server, and the tests compare them as the
 * record of which steps ran. The button handlers are private, so Click invokes them by reflection.
 * PumpUntil runs the message loop while background work finishes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace DorriVik.Tests
{
    /// <summary>
    /// The window in this process: it is hidden, never closed, at the end (closing ends the process).
    /// </summary>
    public class LauncherTests
    {
        private static void Click(Form1 form, string handler)
        {
            // The handlers take a sender and EventArgs, and the sender is passed as null.
            typeof(Form1).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { null, EventArgs.Empty });
        }

        [Fact]
        public void TheWindowLoadsItsControlsIconAndArt()
        {
            TestEnv.Configure(TestEnv.AppBase, TestEnv.NewDir());
            using (Form1 form = new Form1())
            {
                Assert.Equal("幻世契约", form.Text);
                Assert.Equal(16, form.Icon.Width);
                Assert.Equal("正在初始化....", ((Label)TestEnv.Field(form, "speedLabel")).Text);
                Assert.NotNull(((PictureBox)TestEnv.Field(form, "pictureBox2")).Image);
                Assert.NotNull(((PictureBox)TestEnv.Field(form, "pictureBox3")).Image);
                Assert.NotNull(((PictureBox)TestEnv.Field(form, "loadingPictureBox")).Image);
                Assert.NotNull(((PictureBox)TestEnv.Field(form, "barFront")).BackgroundImage);
                // The log under the app folder must hold the window's init message.
                Assert.Contains("窗口初始化成功", TestEnv.Log());
            }
        }

        [Fact]
        public void TheSkinLiesUnderTheWindowAndMinimisingHidesIt()
        {
            // With an installed package and local download info, the form starts without
            // downloading. The host only answers control calls and returns 404 for everything
            // else.
            TestEnv.ConfigureInstalled(TestEnv.AppBase);
            using (FakeHost host = FakeHost.Serving(new Dictionary<string, byte[]>()))
            {
                WebRequest.DefaultWebProxy = host.Proxy;
                Form1 form = new Form1();
                form.Show();
                // Waits until the skin exists and is visible and the launcher has set isGameReady.
                Assert.True(TestEnv.PumpUntil(() => form.Skin != null && form.Skin.Visible && Form1.isGameReady));
                Assert.Equal(form.Location, form.Skin.Location);
                Assert.Equal(form.Size, form.Skin.Size);

                // minBtn_Click must hide the skin, and nfBtn_Click must show it again.
                Click(form, "minBtn_Click");
                Assert.False(form.Skin.Visible);
                Click(form, "nfBtn_Click");
                Assert.True(form.Skin.Visible);

                // Sending message 5 makes the form search for a child window. None exists here, so
                // the test expects the not-found line in the log.
                form.SendWindowMessage(5);
                Assert.Contains("找不到子窗口：BRIBEDEX360Bkg", TestEnv.Log());
                form.Skin.Hide();
                form.Hide();
            }
        }

        [Fact]
        public void TheLauncherDownloadsUnpacksAndReportsEachStep()
        {
            string dir = TestEnv.NewDir();
            // A 32-byte buffer splits the package into many reads, so every ten-percent progress
            // scene is reached.
            TestEnv.Configure(TestEnv.AppBase, dir, bufferLength: 32);
            byte[] package = File.ReadAllBytes(TestEnv.Package);
            Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
            // The file name at the end of URL, pkg_2.7z, is the key under which the host serves
            // the package.
            files["PackageDownloadInfo.json"] = Encoding.UTF8.GetBytes("{\"URL\":\"http://download.game.example/hsqy/pkg_2.7z\",\"MD5\":\"abc\",\"Must\":\"True\"}");
            files["pkg_2.7z"] = package;
            using (FakeHost host = FakeHost.Serving(files))
            {
                WebRequest.DefaultWebProxy = host.Proxy;
                Form1 form = new Form1();
                form.Show();
                // Allows up to 60 seconds for the download and unpack, which end with the
                // unzip-success scene.
                Assert.True(TestEnv.PumpUntil(() => host.Scenes().Contains("UnzipFileSuccess"), 60));
                form.Skin.Hide();
                form.Hide();

                Assert.NotNull(host.Find("http://download.game.example/hsqy/PackageDownloadInfo.json"));
                Assert.Equal(package, File.ReadAllBytes(dir + "pkg_2.7z"));
                // The archive unpacks into a folder named after the package without .7z.
                Assert.True(File.Exists(dir + "pkg_2/autopack/win32/k.exe"));
                // DelFileRecord.ini holds the path of the downloaded package, which a later start
                // deletes.
                Assert.Equal(dir + "pkg_2.7z", File.ReadAllText(dir + "DelFileRecord.ini"));
                string gameConfig = File.ReadAllText(dir + "config.txt");
                // config.txt must hold the mark from Serving's control answer, the info's MD5 and
                // the package name.
                Assert.Contains("\"DeviceMark\":\"mark-1\"", gameConfig);
                Assert.Contains("\"MD5\":\"abc\"", gameConfig);
                Assert.Contains("\"oldGamePackageName\":\"pkg_2.7z\"", gameConfig);
                // DownloadProgress10 through DownloadProgress90, one for each ten percent.
                string[] marks = Enumerable.Range(1, 9).Select(i => "DownloadProgress" + i * 10).ToArray();
                string[] scenes = new[] { "DownloaderStart", "DownloadStart", "DownloadSuccess", "UnzipFileSuccess" }.Concat(marks).ToArray();
                // Both lists are sorted before comparing, so only the set and count of scenes
                // matter, not their order.
                Assert.Equal(scenes.OrderBy(s => s), host.Scenes().OrderBy(s => s));

                // A fresh config plus a new window, disposed at once, deletes the recorded package
                // while the unpacked files stay.
                ConfigReset.Reset();
                new Form1().Dispose();
                Assert.False(File.Exists(dir + "pkg_2.7z"));
                Assert.True(File.Exists(dir + "pkg_2/autopack/win32/k.exe"));
            }
        }

        [Fact]
        public void AFailedDownloadAndABrokenArchiveAreReported()
        {
            string dir = TestEnv.NewDir();
            TestEnv.Configure(TestEnv.AppBase, dir);
            byte[] package = File.ReadAllBytes(TestEnv.Package);
            // Flips every seventh byte from offset 40 onward. The first 40 bytes stay intact, but
            // the archive contents break.
            for (int i = 40; i < package.Length; i += 7)
            {
                package[i] ^= 0x5a;
            }
            File.WriteAllBytes(dir + "hsqy.7z", package);
            using (FakeHost host = FakeHost.Serving(new Dictionary<string, byte[]>()))
            using (Form1 form = new Form1())
            {
                WebRequest.DefaultWebProxy = host.Proxy;
                // Reading Handle forces the window handle to exist before unpacking starts.
                IntPtr handle = form.Handle;
                new R7zMgr(form).BeginUnzipPackage(dir + "hsqy.7z", dir + "hsqy", "");
                Assert.True(TestEnv.PumpUntil(() => host.Scenes().Contains("UnzipFileFail")));
                Assert.Contains("解压失败的回调！！！" + dir + "hsqy.7z", TestEnv.Log());
                // A failed unpack records no package for deletion.
                Assert.False(File.Exists(dir + "DelFileRecord.ini"));

                // DownloadMgr's last failure, before any package download started.
                form.DownloadFauilre("x");
                // The failure callback logs its argument right after its fixed message.
                Assert.Contains("下载失败的回调！！x", TestEnv.Log());
            }
        }
    }
}
