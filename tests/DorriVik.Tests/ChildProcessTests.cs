using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace DorriVik.Tests
{
    /// <summary>
    /// Paths that end the process or block on a message box, run in a copy of the built program.
    /// </summary>
    public class ChildProcessTests
    {
        /// <summary>
        /// Polls the visible windows 100 times, 200 ms apart (about 20 s), and gives "" when none
        /// has exactly this name.
        /// </summary>
        private static string WaitForWindow(string name)
        {
            for (int i = 0; i < 100; i++)
            {
                // The pattern "." matches every window whose name is not empty; the trailing
                // newline leaves an empty entry, which is skipped below.
                foreach (string window in TestEnv.XDoTool("search --onlyvisible --name .").Split('\n'))
                {
                    if (window.Length > 0 && TestEnv.XDoTool("getwindowname " + window).Trim() == name)
                    {
                        return window;
                    }
                }
                Thread.Sleep(200);
            }
            return "";
        }

        [Fact]
        public void AMissingConfigInfoShowsTheBoxAndStops()
        {
            string app = TestEnv.CopyApp();
            // Without configInfo.txt the launcher shows a box and blocks on it.
            File.Delete(app + "configInfo.txt");
            using (FakeHost host = FakeHost.Serving(new Dictionary<string, byte[]>()))
            using (Process launcher = TestEnv.Start(app + "DorriVik.exe", "", app, host))
            {
                // Being still alive after 5 s is the sign that it is blocked on the box, so it has
                // to be killed.
                Assert.False(launcher.WaitForExit(5000));
                launcher.Kill();
                Assert.Contains("缺少必要的配置文件：" + app, TestEnv.Log(app));
                Assert.DoesNotContain("窗口初始化成功", TestEnv.Log(app));
            }
        }

        [Fact]
        public void LoggingInBeforeTheGameIsReadyShowsTheLoadingBox()
        {
            string app = TestEnv.CopyApp();
            string dir = TestEnv.ConfigureInstalled(app);
            using (FakeHost host = FakeHost.Serving(new Dictionary<string, byte[]>()))
            using (Process child = TestEnv.Start(app + "DorriVik.Tests.exe", "", dir, host, "login", "http://game.example/play?sid=1"))
            {
                Assert.NotEqual("", WaitForWindow("提示:"));
                Assert.False(child.HasExited);
                child.Kill();
                // The game stub writes this file in its working directory whenever it starts, so
                // its absence shows the game was never started.
                Assert.False(File.Exists(dir + "k-launches.txt"));
            }
        }

        [Fact]
        public void LoggingInOnceReadyStartsTheGameWithTheLoginMessageAndOwnArguments()
        {
            string app = TestEnv.CopyApp();
            string dir = TestEnv.ConfigureInstalled(app);
            using (FakeHost host = FakeHost.Serving(new Dictionary<string, byte[]>()))
            using (Process child = TestEnv.Start(app + "DorriVik.Tests.exe", "winid=77 plain", dir, host, "start", "http://game.example/play?sid=1&n=a b"))
            {
                Assert.True(child.WaitForExit(30000));
                Assert.Equal(0, child.ExitCode);
                // The message follows --loginMsg= unquoted, with its space kept; winid=77 is
                // passed on and plain is dropped.
                Assert.Equal("--loginMsg=http://game.example/play?sid=1&n=a b winid=77", TestEnv.WaitForFile(dir + "k-launches.txt").Trim());
                Assert.Contains("结束当前下载器进程", TestEnv.Log(app));
            }
        }

        [Fact]
        public void The360ClientGetsUidSkeyAndIsAdult()
        {
            string app = TestEnv.CopyApp();
            string dir = TestEnv.ConfigureInstalled(app);
            using (FakeHost host = FakeHost.Serving(new Dictionary<string, byte[]>()))
            using (Process child = TestEnv.Start(app + "DorriVik.Tests.exe", "", dir, host, "qihu", "http://game.example/play?qid=5&server_id=9&isAdult=1"))
            {
                Assert.True(child.WaitForExit(30000));
                Assert.Equal(0, child.ExitCode);
                // qid, server_id and isAdult from the URL become uid, skey and is_adult.
                Assert.Equal("uid:5 skey:9 is_adult:1", TestEnv.WaitForFile(dir + "k-launches.txt").Trim());
            }
        }

        [Fact]
        public void TheLobbysArgumentsReachTheGame()
        {
            string app = TestEnv.CopyApp();
            string dir = TestEnv.ConfigureInstalled(app);
            using (FakeHost host = FakeHost.Serving(new Dictionary<string, byte[]>()))
            using (Process child = TestEnv.Start(app + "DorriVik.Tests.exe", "4242 \"uid=5&platform=wan&auth_key=secret\"", dir, host, "lobby"))
            {
                Assert.True(child.WaitForExit(30000));
                Assert.Equal(0, child.ExitCode);
                string[] launch = TestEnv.WaitForFile(dir + "k-launches.txt").Trim().Split(' ');
                // The pairs are compared sorted, so only the set matters and not their order;
                // pos=200 comes from Pos in the config.ini that Configure writes.
                Assert.Equal(new[] { "--auth_key=secret", "--hwndParent=4242", "--platform=wan", "--pos=200", "--uid=5" }, launch.OrderBy(a => a));
                Assert.Matches("scene=ConnectSuccess&.*&clientType=2", host.Find("scene=ConnectSuccess"));
                // The auth key reaches the game but must never be written to the log.
                Assert.DoesNotContain("secret", TestEnv.Log(app));
            }

            // A parent window id without a pair list.
            File.Delete(dir + "k-launches.txt");
            using (FakeHost host = FakeHost.Serving(new Dictionary<string, byte[]>()))
            using (Process child = TestEnv.Start(app + "DorriVik.Tests.exe", "4242", dir, host, "lobby"))
            {
                Assert.True(child.WaitForExit(30000));
                Assert.Equal(0, child.ExitCode);
                Assert.Equal("--hwndParent=4242 --pos=200", TestEnv.WaitForFile(dir + "k-launches.txt").Trim());
            }

            // With no arguments at all, the launcher logs that it started outside the lobby and
            // sends no ConnectSuccess report.
            using (FakeHost host = FakeHost.Serving(new Dictionary<string, byte[]>()))
            using (Process child = TestEnv.Start(app + "DorriVik.Tests.exe", "", dir, host, "lobby"))
            {
                Assert.True(child.WaitForExit(30000));
                Assert.Equal(0, child.ExitCode);
                Assert.Contains("不经过大厅启动，没有启动参数！", TestEnv.Log(app));
                Assert.Null(host.Find("scene=ConnectSuccess"));
            }
        }

        [Fact]
        public void TheCloseButtonTellsTheLobbyAndExits()
        {
            string app = TestEnv.CopyApp();
            TestEnv.ConfigureInstalled(app);
            using (FakeHost host = FakeHost.Serving(new Dictionary<string, byte[]>()))
            using (Process launcher = TestEnv.Start(app + "DorriVik.exe", "", app, host))
            {
                // The second's wait and the click at 938,28 from the window's top-left aim at the
                // close button this test presses.
                string window = WaitForWindow("HSQYFLASH");
                Thread.Sleep(1000);
                Match at = Regex.Match(TestEnv.XDoTool("getwindowgeometry --shell " + window), "X=(\\d+)\\s+Y=(\\d+)");
                int x = int.Parse(at.Groups[1].Value) + 938;
                int y = int.Parse(at.Groups[2].Value) + 28;
                TestEnv.XDoTool("mousemove " + x + " " + y + " click 1");
                // Mono holds Application.Exit's lock while LoginFormClosing calls Environment.Exit, and
                // its shutdown waits about 40 s for it (Windows exits at once).
                Assert.True(launcher.WaitForExit(90000));
                Assert.Equal(0, launcher.ExitCode);
                // The notice to the lobby is read from the launcher's standard error.
                Assert.Contains("msgId=1 content=1", launcher.StandardError.ReadToEnd());
            }
        }
    }
}
