/*
 * Shared setup for the launcher tests. TestEnv writes configInfo.txt and config.ini and clears the
 * ConfigMgr singleton through ConfigReset. FakeHost is a loopback HTTP server that the launcher
 * reaches as its proxy, and it records each request URL. ChildProgram runs one launcher path in a
 * separate process. Tests call Configure or ConfigureInstalled before touching ConfigMgr.Instance,
 * point WebRequest.DefaultWebProxy or http_proxy at a FakeHost, and then read back URLs, log text
 * and files. The singleton, the default proxy and the files in the application base are shared, so
 * the assembly disables parallel test runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using DorriVik;
using SharpCompress.Archives;
using SharpCompress.Common;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorriVik.Tests
{
    /// <summary>
    /// Lays out the launcher's settings and download folder for a test, in this folder (the
    /// test host's application base) or in a copy of it for a child process.
    /// </summary>
    static class TestEnv
    {
        /// <summary>
        /// The folder the test host loads from. Configure writes its settings here by default, and
        /// Log reads Log/log.txt under it.
        /// </summary>
        public static readonly string AppBase = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
        public static readonly string Package = Path.Combine(AppBase, "data", "package.7z");

        public static string NewDir()
        {
            // Each call makes a new temp folder with a trailing slash, because callers append file
            // names directly, as in dir + "config.txt".
            string dir = Path.Combine(Path.GetTempPath(), "dorrivik-" + Guid.NewGuid().ToString("N")) + "/";
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Writes configInfo.txt and config.ini into appDir and drops the shared ConfigMgr.
        /// </summary>
        public static void Configure(string appDir, string downloadDir, bool fullPackageWhiteList = false, int bufferLength = 65536, string ini = "[Public]\nVersion=7\nPos=200\n")
        {
            // Every key is written anew, so no value from an earlier test carries over.
            // bufferLength and isFullPackageWhiteList go in as a raw JSON number and boolean, not
            // strings.
            File.WriteAllText(Path.Combine(appDir, "configInfo.txt"), "{\"localMD5\":\"\",\"firstDownloadPath\":\"" + downloadDir + "\",\"secondDownloadPath\":\"\",\"localGamePackageName\":\"hsqy.7z\",\"packageDownloadUrl\":\"http://download.game.example/hsqy/PackageDownloadInfo.json\",\"bufferLength\":" + bufferLength + ",\"isWhiteList\":\"\",\"intranetDonwloadUrl\":\"\",\"isFullPackageWhiteList\":" + (fullPackageWhiteList ? "true" : "false") + ",\"dotNetDownloadUrl\":\"http://download.game.example/dotNet/ndp48-web.exe\"}");
            File.WriteAllText(Path.Combine(appDir, "config.ini"), ini);
            // Must come after both writes, so that the instance built next sees the new files and
            // not the previous test's.
            ConfigReset.Reset();
        }

        /// <summary>
        /// Settings for a package that is already unpacked, with the download info kept locally,
        /// so that the launcher starts without downloading.
        /// </summary>
        public static string ConfigureInstalled(string appDir)
        {
            string downloadDir = NewDir();
            Configure(appDir, downloadDir, true);
            File.WriteAllText(Path.Combine(appDir, "PackageDownloadInfo.json"), "{\"URL\":\"http://download.game.example/hsqy/hsqy.7z\",\"MD5\":\"m\"}");
            // The package is unpacked into the hsqy folder, matching localGamePackageName hsqy.7z
            // from Configure.
            Directory.CreateDirectory(downloadDir + "hsqy");
            using (IArchive archive = ArchiveFactory.Open(Package))
            {
                // ExtractFullPath keeps the archive's folder tree, such as autopack/win32, instead
                // of flattening it.
                archive.WriteToDirectory(downloadDir + "hsqy", new ExtractionOptions { ExtractFullPath = true, Overwrite = true });
            }
            return downloadDir;
        }

        public static string Log(string appDir = null)
        {
            // FileShare.ReadWrite lets the log be read while the launcher still holds it open for
            // writing.
            using (FileStream stream = new FileStream(Path.Combine(appDir ?? AppBase, "Log", "log.txt"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Runs the window's message loop until done holds.
        /// </summary>
        public static bool PumpUntil(Func<bool> done, int seconds = 30)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // Each round first tests done, then gives up with false once the limit has passed.
            // Otherwise it handles pending window messages so form events and callbacks run on
            // this thread, and sleeps 20 ms.
            while (!done())
            {
                if (watch.Elapsed.TotalSeconds > seconds)
                {
                    return false;
                }
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }

        public static object Field(object target, string name)
        {
            // Reads a private instance field by name. A wrong name makes GetField return null, and
            // the call then throws.
            return target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        /// <summary>
        /// A copy of the built program, so that a child process has its own settings and log.
        /// </summary>
        public static string CopyApp()
        {
            string dir = NewDir();
            // Copies only the top-level files and the Resource folder. Any other subfolder is left
            // out.
            foreach (string file in Directory.GetFiles(AppBase))
            {
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            }
            Directory.CreateDirectory(Path.Combine(dir, "Resource"));
            foreach (string file in Directory.GetFiles(Path.Combine(AppBase, "Resource")))
            {
                File.Copy(file, Path.Combine(dir, "Resource", Path.GetFileName(file)));
            }
            return dir;
        }

        /// <summary>
        /// Starts exe (the launcher, or this assembly's ChildProgram) under Mono in workDir, with the
        /// host as its proxy.
        /// </summary>
        public static Process Start(string exe, string arguments, string workDir, FakeHost host, string scenario = "", string message = "")
        {
            // The exe path is quoted so a path with spaces stays one argument, and arguments are
            // passed as given.
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments);
            info.UseShellExecute = false;
            info.RedirectStandardError = true;
            info.WorkingDirectory = workDir;
            // MONO_IOMAP=all makes Mono match paths regardless of case and slash direction.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            // http_proxy sends the child's web requests to the host, as DefaultWebProxy does in
            // this process.
            info.EnvironmentVariables["http_proxy"] = "http://127.0.0.1:" + host.Port;
            // ChildProgram reads these two variables to choose its path and message.
            info.EnvironmentVariables["DORRIVIK_SCENARIO"] = scenario;
            info.EnvironmentVariables["DORRIVIK_MESSAGE"] = message;
            return Process.Start(info);
        }

        public static string WaitForFile(string path, int seconds = 30)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // Polls every 100 ms up to the limit, then waits 300 ms more so a file that just
            // appeared can finish being written. Returns empty text if the file never appears.
            while (!File.Exists(path) && watch.Elapsed.TotalSeconds < seconds)
            {
                Thread.Sleep(100);
            }
            Thread.Sleep(300);
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        public static string XDoTool(string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo("xdotool", arguments);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            // UTF-8, so window names with non-ASCII text read back intact.
            info.StandardOutputEncoding = Encoding.UTF8;
            using (Process process = Process.Start(info))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }
    }

    /// <summary>
    /// Derives from ConfigMgr only to reach sInstance from a derived class. It is abstract so
    /// nothing ever builds one.
    /// </summary>
    abstract class ConfigReset : ConfigMgr
    {
        public static void Reset()
        {
            // With the field cleared, the next ConfigMgr.Instance builds a new object from the
            // files on disk.
            sInstance = null;
        }
    }

    /// <summary>
    /// A loopback HTTP server that the launcher reaches as its proxy, so it sees each request's
    /// whole URL (the control server's and the download host's alike).
    /// </summary>
    sealed class FakeHost : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, which Port reads back.
        /// </summary>
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly Func<string, string, byte[]> respond;
        /// <summary>
        /// Holds each request target as sent to a proxy, which is a full URL. It is locked because
        /// Handle runs on pool threads.
        /// </summary>
        public readonly List<string> Urls = new List<string>();

        public FakeHost(Func<string, string, byte[]> respond)
        {
            this.respond = respond;
            listener.Start();
            // Accepting runs on a background thread, so it cannot keep the test process alive.
            Thread thread = new Thread(Serve);
            thread.IsBackground = true;
            thread.Start();
        }

        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        public IWebProxy Proxy
        {
            // Returns a new proxy object on each call, all pointing at the same port.
            get { return new WebProxy("127.0.0.1", Port); }
        }

        /// <summary>
        /// Answers the control server's calls with success, and files by their name.
        /// </summary>
        public static FakeHost Serving(Dictionary<string, byte[]> files)
        {
            return new FakeHost((url, range) =>
            {
                if (url.Contains("/XControl/"))
                {
                    // Every control-server call succeeds and returns device mark mark-1.
                    return Reply("{\"result\":1,\"ts\":1700000000000,\"args\":{\"device_mark\":\"mark-1\"}}");
                }
                byte[] body;
                // Files are matched by the last path segment, so a URL ending /hsqy/pkg_2.7z looks
                // up pkg_2.7z. Any query text after that slash stays part of the key.
                return files.TryGetValue(url.Substring(url.LastIndexOf('/') + 1), out body) ? Reply(200, body) : Reply(404, new byte[0]);
            });
        }

        public static byte[] Reply(int status, byte[] body, string headers = "")
        {
            // An exact Content-Length with Connection: close lets the client read the whole body
            // and then stop. Each extra header must end with CRLF, because the blank line follows
            // them directly.
            string head = "HTTP/1.1 " + status + " X\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n" + headers + "\r\n";
            return Encoding.ASCII.GetBytes(head).Concat(body).ToArray();
        }

        public static byte[] Reply(string json)
        {
            return Reply(200, Encoding.UTF8.GetBytes(json));
        }

        public string[] Scenes()
        {
            lock (Urls)
            {
                // The scene query value of each /v1/qqCheck request, in arrival order. A URL
                // without scene gives an empty string.
                return Urls.Where(u => u.Contains("/v1/qqCheck")).Select(u => Regex.Match(u, "scene=([^&]*)").Groups[1].Value).ToArray();
            }
        }

        public string Find(string part)
        {
            lock (Urls)
            {
                return Urls.FirstOrDefault(u => u.Contains(part));
            }
        }

        private void Serve()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    // Stop in Dispose makes AcceptTcpClient throw, which ends this loop.
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                // Each connection is handled on a pool thread, so a slow reply such as the delayed
                // one in the download tests does not hold up the others.
                ThreadPool.QueueUserWorkItem(state => Handle(client));
            }
        }

        private void Handle(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                // The second word of the request line is the target, which through a proxy is the
                // absolute URL.
                string url = reader.ReadLine().Split(' ')[1];
                string range = null;
                string line;
                // Headers run until the empty line, and only Range is kept. For example, Range:
                // bytes=4000- gives bytes=4000-.
                while (!string.IsNullOrEmpty(line = reader.ReadLine()))
                {
                    if (line.StartsWith("Range:", StringComparison.OrdinalIgnoreCase))
                    {
                        range = line.Substring(6).Trim();
                    }
                }
                lock (Urls)
                {
                    // Recorded before respond runs, so a test sees the URL even if the reply is
                    // delayed.
                    Urls.Add(url);
                }
                byte[] response = respond(url, range);
                // The whole reply goes out in one write. Leaving the using block then closes the
                // connection, as the Connection: close header announced.
                stream.Write(response, 0, response.Length);
            }
        }

        public void Dispose()
        {
            // Stopping the listener ends Serve, while connections already handed to the pool
            // finish on their own.
            listener.Stop();
        }
    }

    /// <summary>
    /// The child process's entry: runs one launcher path that ends the process or blocks on a box.
    /// </summary>
    static class ChildProgram
    {
        [STAThread]
        static void Main(string[] args)
        {
            // Created before the switch, so each scenario acts on a window not yet shown. Any
            // other scenario value simply returns.
            Form1 form = new Form1();
            string message = Environment.GetEnvironmentVariable("DORRIVIK_MESSAGE");
            switch (Environment.GetEnvironmentVariable("DORRIVIK_SCENARIO"))
            {
                case "login":
                    form.AppLogin(message);
                    break;
                case "start":
                    // start differs from login only by marking the game ready before AppLogin
                    // runs.
                    Form1.isGameReady = true;
                    form.AppLogin(message);
                    break;
                case "qihu":
                    form.way2Qihu360Client(message);
                    break;
                case "lobby":
                    // Once shown, the form connects, waits a second, and then calls Quit on the
                    // handler of its private webMsgMgr.
                    form.Shown += delegate
                    {
                        form.StartConnect();
                        Thread.Sleep(1000);
                        ((WebgameMsgMgr)TestEnv.Field(form, "webMsgMgr")).handler.Quit();
                    };
                    // Blocks in the form's message loop until the loop ends or the process exits.
                    Application.Run(form);
                    break;
            }
        }
    }
}
