/*
 * Runs the launcher's main window. At construction it deletes the archive left over from the
 * previous run, builds the controls, and points an embedded browser at a login page whose query
 * string is built from the command line. When the form loads, it reports device information and
 * creates the download, multi-thread download, unzip and message managers, each given the form as
 * its callback target. It then starts an update in two stages: fetch the download config, then
 * fetch the game package, which is unpacked into a folder beside the archive. Progress callbacks
 * arrive from worker threads and are marshalled onto the UI thread before the bar or label
 * changes. The game starts only once the unpack has finished and a login string has arrived, in
 * either order; starting it launches the unpacked exe and ends this process.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Timers;
using System.Windows.Forms;
using PrineNor;
using Timer=System.Windows.Forms.Timer;

namespace DorriVik
{
    public class Form1 : Form
    {
        private int m_parentWinId;

        /// <summary>
        /// Set only by RquestStartGameProcess once the package is unpacked, or when no unpack is
        /// needed. StartGame refuses to launch while this is false. It is static, so every instance
        /// shares it.
        /// </summary>
        public static bool isGameReady = false;
        /// <summary>
        /// Holds the most recent login string, taken from the game_login page's gameinfo element or
        /// passed to AppLogin. RquestStartGameProcess replays it, so a login that arrives before
        /// the unpack finishes is not lost.
        /// </summary>
        public static string gameinfoSrc = null;
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern int SetWindowLong(IntPtr hwnd, int nIndex, int dwNewLong);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern int SetWindowLong(IntPtr hwnd, int nIndex);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern long GetWindowLong(IntPtr hwnd, int nIndex);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern int MoveWindow(IntPtr hWnd, int x, int y, int nWidth, int nHeight, bool BRePaint);

        [DllImport("user32.dll")]
        private static extern int GetWindowRect(IntPtr hwnd, out Rect lpRect);

        [DllImport("GameLoader.dll")]
        public static extern uint ResizeLauncher(IntPtr hwnd);

        /// <summary>
        /// Searches the children of hwndParent for a window by class and/or title. It returns 0
        /// when none matches, which SendWindowMessage checks.
        /// </summary>
        [DllImport("User32.dll")]
        private static extern int FindWindowEx(int hwndParent, int hwndChildAfter, string lpClassName, string lpWindowName);

        /// <summary>
        /// Native bridge used by the public SendWindowsMessage overload below. It receives the
        /// handle passed in with --winid, this process's own top-level window, a message id and a
        /// text payload.
        /// </summary>
        [DllImport("2144CPPBridge")]
        public static extern bool SendWindowsMessage(uint fcHwnd, uint Hwnd, uint msgId, string content);

        private const int GWL_STYLE = -16;
        private const int GWL_EXSTYLE = -20;
        /// <summary>
        /// Separate layered window that draws the skin around this borderless form. It is created
        /// in miniLoad, and WndProc hides or shows it along with the form.
        /// </summary>
        public Skin Skin;

        /// <summary>
        /// Read only when logging a failed package task start. Its fail_code goes into the log line
        /// and the message box text.
        /// </summary>
        private XL.DownTaskInfo taskInfo = new XL.DownTaskInfo();
        /// <summary>
        /// StartDownloadPackage starts the package download only while this is greater than zero.
        /// It starts at 1.
        /// </summary>
        private int xunlei_task_statu = 1;
        private DownloadMgr downloadMgr;
        private MultiThreadDownloadMgr mDownMgr;
        private WebgameMsgMgr webMsgMgr;
        private R7zMgr r7zMgr;

        [DllImport("user32.dll")]
        public static extern bool ReleaseCapture();

        /// <summary>
        /// Win32 SendMessage imported with int parameters. SendWindowMessage uses it to post a bare
        /// message id with both parameters zero.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool SendMessage(IntPtr hwnd, int wMsg, int wParam, int lParam);

        const int WM_SYSCOMMAND = 0x0112;

        public const int USER = 0x0400;
        public const int WM_INIT = USER + 101;
        public const int WM_DOWNLOAD = USER + 102;

        /// <summary>
        /// Sequential layout matches the Win32 RECT of four ints (left, top, right, bottom), so
        /// GetWindowRect can fill it through the out parameter.
        /// </summary>
        public struct Rect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
        /// <summary>
        /// Set the first time a milestone is reported while a resumed download is in progress. This
        /// ensures the resume time adjustment in SetDownloadProgressValue is applied to one
        /// milestone only.
        /// </summary>
        bool continueFlag = false;
        /// <summary>
        /// Index 0 is the config stage and index 1 is the package stage. StartDownload reads them
        /// to pick the next step, and SetDownloadSwitch writes them.
        /// </summary>
        bool[] downloadProcess = new bool[2];
        /// <summary>
        /// Per-milestone "already reported" flags for the game package stream. Indices 0 to 8 stand
        /// for 10% to 90%; index 9 is never touched by the loop.
        /// </summary>
        bool[] post = new bool[10];
        /// <summary>
        /// Same milestone flags as post, but for a stream whose URL contains "dotNet", so both
        /// downloads can report their own 10%–90% milestones once each.
        /// </summary>
        bool[] dotNetPost = new bool[10];
        private Timer downloadTimer;
        private IntPtr taskIntPtr;
        private static int PB_WIDTH = 642;
        private static int PB_HEIGHT_BG = 13;
        private static int PB_HEIGHT = 8;
        public static int WM_STARTGAME = USER + 103;

        private string WinId;
        private PictureBox progressBarBGPictureBox;
        private PictureBox progressBarPictureBox;

        private double m_lastProgress = 0.8f;
        /**
         * 进度条这次设置的value=Lastvalue与将要设置的Value之间，m_progressInterval参与控制了两个Value之间的过渡速度
         * */
        private double m_progressInterval = 0.001f;

        private string loginUrl = "http://game.portal.example/mini/login.html";

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Label speedLabel;
        private System.Windows.Forms.PictureBox barFront;
        private System.Windows.Forms.Label descLabel;
        private System.Windows.Forms.PictureBox barBackground;
        private System.Windows.Forms.WebBrowser webBrowser1;
        private System.Windows.Forms.PictureBox pictureBox2;
        private System.Windows.Forms.PictureBox pictureBox3;
        private System.Windows.Forms.PictureBox loadingPictureBox;
        private System.Windows.Forms.NotifyIcon nf;
        private System.Windows.Forms.ContextMenu contextMenu1;
        private System.Windows.Forms.MenuItem menuItem1;
        private System.Windows.Forms.MenuItem menuItem2;

        /// <summary>
        /// Order matters. The previous archive is deleted before anything else runs,
        /// InitializeComponent creates the controls, and ReInitOnFlash2144 then relocates those
        /// same controls and starts the login navigation. ReInitOnFlash2144 would fail on null
        /// controls if it ran first.
        /// </summary>
        public Form1()
        {
            LogMgr.Instance.write("窗口初始化开始");
            CleanInstallFile();
            InitializeComponent();
            ReInitOnFlash2144();
            LogMgr.Instance.write("窗口初始化成功");
        }

        /// <summary>
        /// Bound to Load by InitializeComponent. Outside the designer it attaches the skin and uses
        /// the back colour as the transparency key, so only the skin's drawing shows. It then
        /// centres the form on the primary screen's working area. For example, with a working width
        /// of 1920 and a form width of 955, Left = 482. The skin is placed at the same point, and
        /// the download pipeline starts through FormShow_Load.
        /// </summary>
        void miniLoad(object sender, EventArgs e)
        {
            if (!DesignMode)
            {
                // 添加皮肤图层form
                Skin = new Skin(this);

                // 删除背景图
                BackgroundImage = null;

                // 设置窗体背景颜色透明
                TransparencyKey = BackColor;

                ShowInTaskbar = true;
            }
            // InitializeComponent sets TopMost to true; it is cleared here so the launcher does
            // not stay above other windows once shown.
            TopMost = false;
            Size ScreenArea = Screen.PrimaryScreen.WorkingArea.Size;
            Left = (ScreenArea.Width - Width) / 2;
            Top = (ScreenArea.Height - Height) / 2; 
            WindowState = FormWindowState.Normal; 
            Skin.Location = new Point(Location.X, Location.Y);
            Skin.Show();

            FormShow_Load(sender, e);
        }

        private void initBroserUI()
        {
            Image img = Image.FromFile(string.Format(@"{0}\Resource\downloadBg.jpg",AppDomain.CurrentDomain.SetupInformation.ApplicationBase));
            Image bgImage = Image.FromFile(string.Format(@"{0}\Resource\progressBarBGPicture.png", AppDomain.CurrentDomain.SetupInformation.ApplicationBase));
            Image frontImage = Image.FromFile(string.Format(@"{0}\Resource\progressBarPicture.png", AppDomain.CurrentDomain.SetupInformation.ApplicationBase));
            this.components = new System.ComponentModel.Container();
            this.BackgroundImage = img;
            Size ScreenArea = Screen.PrimaryScreen.WorkingArea.Size;
            this.BackgroundImageLayout = ImageLayout.Stretch;
            // progress bar bg
            progressBarBGPictureBox = new PictureBox();
            progressBarBGPictureBox.Image = bgImage;
            progressBarBGPictureBox.BackColor = Color.Transparent;
            progressBarBGPictureBox.Location = new System.Drawing.Point(190, 369);
            progressBarBGPictureBox.Name = "progressBarBGPictureBox";
            progressBarBGPictureBox.Size = new System.Drawing.Size(PB_WIDTH, PB_HEIGHT_BG);
            progressBarBGPictureBox.SizeMode = PictureBoxSizeMode.StretchImage;
            
            // progress bar fg
            progressBarPictureBox = new PictureBox();
            progressBarPictureBox.BackColor = Color.Transparent;
            progressBarPictureBox.Image = frontImage;
            progressBarPictureBox.Location = new System.Drawing.Point(0, (PB_HEIGHT_BG - PB_HEIGHT) / 2);
            progressBarPictureBox.Size = new System.Drawing.Size(PB_WIDTH, PB_HEIGHT);
            progressBarPictureBox.SizeMode = PictureBoxSizeMode.StretchImage;
            progressBarBGPictureBox.Controls.Add(progressBarPictureBox);
            this.Controls.Add(progressBarBGPictureBox);

            this.downloadTimer = new System.Windows.Forms.Timer(this.components);
            this.downloadTimer.Tick += new System.EventHandler(this.XLDownloadTick);
            this.SuspendLayout();

            this.speedLabel = new System.Windows.Forms.Label();
            this.speedLabel.BackColor = System.Drawing.Color.Transparent;
            this.speedLabel.ForeColor = System.Drawing.Color.AliceBlue;
            this.speedLabel.Location = new System.Drawing.Point(60, 126);
            this.speedLabel.Name = "speedLabel";
            this.speedLabel.Size = new System.Drawing.Size(1000, 28);
            this.speedLabel.TabIndex = 12;
            this.speedLabel.Font = new System.Drawing.Font("", 10, System.Drawing.FontStyle.Bold);
            this.speedLabel.Text = "正在初始化";
            this.Controls.Add(this.speedLabel);
            MoveWindow(Handle,0,0, ScreenArea.Width, ScreenArea.Height, true);
            Load += FormShow_Load;
        }


        /// <summary>
        /// Runs once from miniLoad. Device data and the "downloader start" event are reported
        /// before any manager exists. The four managers are built with the form as their owner,
        /// since they report back through its public callbacks such as SetDownloadProgress,
        /// DwonloadSuccess and UnzipSuccess. StartDownload then chooses the first stage.
        /// </summary>
        void FormShow_Load(object sender, EventArgs e)
        {
            this.components = new System.ComponentModel.Container();

            this.downloadTimer = new System.Windows.Forms.Timer(this.components);
            this.downloadTimer.Tick += new System.EventHandler(this.XLDownloadTick);

            DeviceInfoUtil.Init();
            DeviceInfoUtil.SetDeviceMark(ConfigMgr.Instance.GetGameConfig("DeviceMark"));
            ControlServerHelper.PostDeviceInit();
            ControlServerHelper.PostQQCheck(CSQQCheckSceneId.DownloaderStart);

            this.downloadMgr = new DownloadMgr(this);
            this.mDownMgr = new MultiThreadDownloadMgr(this);
            this.r7zMgr = new R7zMgr(this);
            this.webMsgMgr = new WebgameMsgMgr(this);

            StartDownload();
        }

        /// <summary>
        /// Tray menu "exit" handler. Application.Exit closes the message loop and Environment.Exit
        /// then ends the process outright, including any download or timer threads.
        /// </summary>
        private void nfBtn_Quick(object sender, EventArgs e)
        {
            Application.Exit();
            Environment.Exit(0);
        }

        /// <summary>
        /// Wired to the close picture. It ends the process in the same way as the tray exit item.
        /// </summary>
        private void closeBtn_Click(object sender, EventArgs e)
        {
            var quit = true;
            if (quit == true)
            {
                Application.Exit();
                Environment.Exit(0);
            }
            else if (quit == false)
            {
                Hide();
                Skin.Hide();
                nf.Visible = true;
            }
        }

        /// <summary>
        /// The skin is a separate window, so it is hidden explicitly; otherwise it would stay on
        /// screen after the form is minimized.
        /// </summary>
        private void minBtn_Click(object sender, EventArgs e)
        {
            ShowInTaskbar = true;
            WindowState = FormWindowState.Minimized;
            Skin.Hide();
        }

        /// <summary>
        /// Tray icon click restores both the form and its skin window.
        /// </summary>
        private void nfBtn_Click(object sender, EventArgs e)
        {
            Show();
            Skin.Show();
            nf.Visible = true;
        }

        private void onClickServerBtn(object sender, EventArgs e)
        {
            System.Diagnostics.Process.Start("https://support.example");
        }

        private void onClickQQBtn(object sender, EventArgs e)
        {
            System.Diagnostics.Process.Start("https://group.example/join");
        }

        /// <summary>
        /// Asks for confirmation and ends the process only on OK; Cancel leaves everything running.
        /// </summary>
        private void onClickCloseBtn(object sender, EventArgs e)
        {
            var quit = MessageBox.Show("是否退出?", "提示:", MessageBoxButtons.OKCancel, MessageBoxIcon.Information);
            if (quit == DialogResult.OK)
            {
                Environment.Exit(0);
            }
        }

        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            var isok = DialogResult.Cancel;
            if (isok == DialogResult.OK)
            {
                e.Cancel = false;
            }
            else if (isok == DialogResult.Cancel)
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Runs on the UI thread through SetDownloadProgress, and does nothing when total is 0,
        /// which avoids a division by zero. Progress is rounded to two decimals, so 0.896 becomes
        /// 0.9. The first unreported 10% step within ±0.01 is sent as a timing event, and at most
        /// one step is sent per call. The shown value is then replaced by a paced value while the
        /// package stream is at 20% or less. Finally the label and bar are updated, or, before the
        /// package stage, an "initializing" text whose dots cycle.
        /// </summary>
        private void SetDownloadProgressValue(long cur, long total, string speed, string url)
        {
            if (total == 0)
                return;

            // Separates the "dotNet" download from the game package, so each has its own milestone
            // flags and event ids. A null url throws here.
            bool dotNet = url.Contains("dotNet");
            
            double curprogress = Math.Round(cur / (total * 1.0), 2);
            
            // Loop index i maps to milestone (i+1)×10%. Example: curprogress 0.30 matches i=2,
            // because |0.30 − 0.3| ≤ 0.01.
            for (int i = 0; i < 9; i++)
            {
                bool postProgress = false;
                if(dotNet){
                    postProgress = dotNetPost[i];
                }
                else{
                    postProgress = post[i];
                }
                if (Math.Abs(curprogress - 0.1f*(i+1)) <= 0.01f && !postProgress)
                {
                    // TimeCount and lastCount are whole seconds counted by TimerUp. Building
                    // TimeSpans from them and subtracting gives the seconds since the previous
                    // milestone (or since the download success log point).
                    TimeSpan curTs = new TimeSpan(0, 0, (int)TimeCount);
                    TimeSpan lastTS = new TimeSpan(0, 0, (int)lastCount);
                    lastCount = TimeCount;

                    double sec = curTs.TotalSeconds - lastTS.TotalSeconds;

                    int countuePercent = (int)(downloadMgr.GetCountinuePercent() * 100);

                    // A resumed download starts part way, so the first milestone comes early. The
                    // elapsed time is scaled by 10 / (10 − percent % 10). Example: resuming at 35%
                    // and reaching 40% after 6 s gives 6 × 10 / 5 = 12 s.
                    if (countuePercent > 0 && !continueFlag)
                    {
                        LogMgr.Instance.write(string.Format("从 {0} 开始断点续传，原耗时：{1}", countuePercent, sec));

                        sec = sec * 10 / (10 - countuePercent % 10);

                        continueFlag = true;
                    }
                    // Event ids are consecutive: the 10% id plus i gives the 20%…90% ids, for both
                    // the dotNet and the package series.
                    if (dotNet)
                    {
                        ControlServerHelper.PostQQCheck(CSQQCheckSceneId.DownloadDotNetProgress10 + i, (int)sec);
                    }
                    else
                    {
                        ControlServerHelper.PostQQCheck(CSQQCheckSceneId.DownloadProgress10 + i, (int)sec);
                    }
                    // Marks the milestone as sent so later calls near the same value, such as 0.29
                    // and then 0.30, do not send it again; break then stops after a single event.
                    if (dotNet)
                    {
                        dotNetPost[i] = true;
                        break;
                    }
                    post[i] = true;
                    break;
                }
            }

            // While the real package progress is at most 20%, the display follows fakeProcess
            // instead. Once a second has passed since the last step, fakeProcess takes the real
            // percent if it is still 0 and then rises by 2 while below 20. Example: a real value
            // of 4 gives 6, 8, … 20. Convert.ToInt32 rounds half to even.
            if (!dotNet && Convert.ToInt32(curprogress*100) <= 20)
            {
                TimeSpan curTs = new TimeSpan(0, 0, (int)TimeCount);
                TimeSpan lastTS = new TimeSpan(0, 0, (int)lastCount2);
                if (curTs.TotalSeconds-lastTS.TotalSeconds >= 1)
                {
                    lastCount2 = TimeCount;
                    if (fakeProcess == 0f)
                    {
                        fakeProcess = Convert.ToInt32(curprogress * 100);
                    }
                    if (fakeProcess < 20)
                    {
                        fakeProcess = fakeProcess + 2;
                    }
                }
                curprogress = fakeProcess/100f;
            }

            // isDownloadingPackage is set in StartDownloadPackage. Before that, for example while
            // the config file downloads, the label animates instead of showing a percentage.
            if (isDownloadingPackage)
            {
                // The "P2" format shows 0.35 as 35.00% in the current culture's percent style.
                speedLabel.Text = "正在下载: " + curprogress.ToString("P2");
                double per = (double)cur / total;
                Console.WriteLine("==========progress1========" + per);
                Console.WriteLine("==========progress========" + curprogress);
                setProgress(curprogress);
            }
            else
            {
                // tmp_txt_time_count % 4 adds 0 to 3 extra dots on each call, so the text cycles
                // through "正在初始化." up to four dots.
                tmp_txt_time_count++;
                /* 设置动画 */
                String txt = "正在初始化.";
                for (int i = 0; i < tmp_txt_time_count % 4; i++)
                {
                    txt += ".";
                }
                speedLabel.Text = txt;
            }


        }

        /// <summary>
        /// Incremented once per second by TimerUp on a thread-pool thread, and read on the UI
        /// thread to time milestones.
        /// </summary>
        private long TimeCount;// 已使用时间long型
        /// <summary>
        /// TimeCount value at the last reported milestone or at download success. The difference
        /// from TimeCount is the interval that is logged or reported.
        /// </summary>
        private long lastCount;
        /// <summary>
        /// TimeCount at the last paced step. It limits the paced value to one step per elapsed
        /// second.
        /// </summary>
        private long lastCount2;
        /// <summary>
        /// Displayed percent (0–100, as a float) used during the early phase; divided by 100 it
        /// replaces curprogress for the bar and label.
        /// </summary>
        private float fakeProcess = 0;
        /// <summary>
        /// Thread-pool timer created by CreateTimeStamp and paused by StopTimeStamp.
        /// </summary>
        private System.Threading.Timer Mytimer;

        /// <summary>
        /// 解压版进度
        /// </summary>
        private void SetUnzipProgressValue(long cur, long total)
        {
            // Same zero-total guard as the download path. At 100% the label switches to the
            // "starting game" text before UnzipSuccess continues the flow.
            if (total == 0)
                return;

            double curprogress = Math.Round(cur / (total * 1.0), 2);
            if (curprogress >= 1f)
            {
                speedLabel.Text = "正在启动游戏...";
            }
            else
            {
                speedLabel.Text = "解析中...";
            }
            setProgress(curprogress);
        }

        /// <summary>
        /// 获取文件传输速度
        /// </summary>
        /// <param name="size"></param>
        /// <returns></returns>
        private string GetFileTranSpeed(long size)
        {
            if (size > (1024 * 1024))
            {
                double mbSize = Math.Round(size / (1024 * 1024.0), 2);
                return mbSize + "MB/S";
            }
            if (size > (1024))
            {
                double kbSize = Math.Round(size / 1024.0, 2);
                return kbSize + "KB/S";
            }
            return size + "B/S";
        }


        #region 对象回调

        /// <summary>
        /// 下载失败
        /// </summary>
        public void DownloadFauilre(string msg)
        {
            // 更新失败回调
            LogMgr.Instance.write("下载失败的回调！！"+msg);
            StopTimeStamp();
        }

        /// <summary>
        /// Logs the seconds since the last milestone, stops the counter, and refreshes the stored
        /// MD5 before unpacking, so the local record reflects the new archive.
        /// </summary>
        public void DwonloadSuccess(string msg)
        {
            // 更新成功回调
            TimeSpan curTs = new TimeSpan(0, 0, (int)TimeCount);
            TimeSpan lastTS = new TimeSpan(0, 0, (int)lastCount);
            lastCount = TimeCount;
            double sec = curTs.TotalSeconds - lastTS.TotalSeconds;
            LogMgr.Instance.write(string.Format("下载完成，耗时{0}秒",sec));
            StopTimeStamp();
            ConfigMgr.Instance.UpdateLocalMD5();
            StartUnzipProcess();
        }

        /// <summary>
        /// 设置下载进度
        /// </summary>
        public void SetDownloadProgress(long cur, long total, string speed, string url)
        {
            if (this.InvokeRequired)
            {
                var d = new SetProgressValueDelegate(SetDownloadProgress);
                this.Invoke(d, new object[] { cur, total, speed, url });
            }
            else
            {
                SetDownloadProgressValue(cur, total, speed, url);
            }
        }


        /// <summary>
        /// 启动后解压
        /// </summary>
        public void StartUnzipProcess()
        {
            LogMgr.Instance.write("开始解压游戏进程！！！");
            string srcFilePath = string.Format("{0}{1}", ConfigMgr.Instance.GetDowloadSavePath(), ConfigMgr.Instance.GetPackageName());
            string dstFilePath = srcFilePath.Substring(0, srcFilePath.Length - 3);

            FileOperateTools.DeletDirectory(dstFilePath);
            r7zMgr.BeginUnzipPackage(srcFilePath, dstFilePath, "");
        }

        /// <summary>
        /// Uses the same archive-to-folder naming as StartUnzipProcess. If the old folder cannot be
        /// deleted (for example, because files are in use), it is renamed with a random numeric
        /// suffix so the name is free for the new unpack.
        /// </summary>
        public void DeletLastPackage()
        {
            string srcFilePath = string.Format("{0}{1}", ConfigMgr.Instance.GetDowloadSavePath(), ConfigMgr.Instance.GetPackageName());
            string dstFilePath = srcFilePath.Substring(0, srcFilePath.Length - 3);

            LogMgr.Instance.write("重新下载新包，尝试将旧包："+dstFilePath+" 删除！");
            if(!FileOperateTools.DeletDirectory(dstFilePath)){
                int rand = new Random().Next();
                string dstFilePathNew = dstFilePath + "_" + rand;
                FileOperateTools.ReNameDirectory(dstFilePath, dstFilePathNew);
            }
        }


        /// <summary>
        /// 解压失败回调
        /// </summary>
        public void UnzipFauilre (string msg)
        {
            LogMgr.Instance.write("解压失败的回调！！！"+msg);
            ControlServerHelper.PostQQCheck(CSQQCheckSceneId.UnzipFileFail);
        }
        

        /// <summary>
        /// 解压才成功回调
        /// </summary>
        public void UnzipSuccess (string msg)
        {
            LogMgr.Instance.write("解压成功的回调！！！" + msg);
            ControlServerHelper.PostQQCheck(CSQQCheckSceneId.UnzipFileSuccess);
            var srcFilePath = string.Format("{0}{1}", ConfigMgr.Instance.GetDowloadSavePath(), ConfigMgr.Instance.GetPackageName());

            LogMgr.Instance.write("记录原始的压缩文件：" + srcFilePath);
            recordInstallFile(srcFilePath);

            RquestStartGameProcess();
        }

        /// <summary>
        /// Counterpart of recordInstallFile. If the record file exists, its content is taken as the
        /// path to delete, and then the record itself is removed. With no record file, nothing is
        /// deleted.
        /// </summary>
        public void CleanInstallFile() {
            string srcFilePath = string.Format("{0}{1}", ConfigMgr.Instance.GetDowloadSavePath(), ConfigMgr.DelFileRecord);
            if (File.Exists(srcFilePath))
            {
                string delFileName = FileOperateTools.ReadFromFile(srcFilePath);
                LogMgr.Instance.write("delFile：" + delFileName);
                FileOperateTools.DeletFile(delFileName);
                FileOperateTools.DeletFile(srcFilePath);
            }
        }

        /// <summary>
        /// Replaces any existing record with a single path, so only the most recently unpacked
        /// archive is remembered.
        /// </summary>
        public void recordInstallFile(string content) 
        {
            string recordFileName = string.Format("{0}{1}", ConfigMgr.Instance.GetDowloadSavePath(), ConfigMgr.DelFileRecord);
            FileOperateTools.DeletFile(recordFileName);
            FileOperateTools.WriteInFile(content, recordFileName);
        }

        /// <summary>
        /// 设置进度
        /// </summary>
        public void SetUnZipProgress(long cur, long total, string speed, string url)
        {


            if (this.InvokeRequired)
            {
                var d = new SetProgressValueDelegate(SetUnZipProgress);
                this.Invoke(d, new object[] { cur, total, speed, url });
            }
            else
            {
                SetUnzipProgressValue(cur, total);
            }
        }

        /// <summary>
        /// Called after a successful unpack or when no unpack is needed. It fills the bar, sets the
        /// shared ready flag, and passes any login already captured to StartGame; with no login
        /// yet, StartGame returns and the later login triggers the launch.
        /// </summary>
        public void RquestStartGameProcess()
        {
            setProgress(1);
            speedLabel.Text = "";
            isGameReady = true;
            StartGame(gameinfoSrc);
        }

        #endregion

        #region 更新逻辑

        /// <summary>
        /// 开始更新
        /// </summary>
        public void StartDownload()
        {
            GC.Collect();
            // 安装独立模式的包，不需要更新逻辑
            if (ConfigMgr.Instance.GetIsFullPackageUpdateWiteList())
            {
                ConfigMgr.Instance.ParseDownloadConfig();
                downloadProcess[0] = true;
            }
            // 没有获取到配置，则开始更新逻辑
            if (!downloadProcess[0])
            {
                StartDownloadConfigFile();
            }
            else
            {
                // 安装下载逻辑
                if (!this.downloadProcess[1])
                {
                    CreateTimeStamp();
                    StartDownloadPackage();
                }
            }
        }

        /// <summary>
        /// 设置下载阶段标志
        /// </summary>
        public void SetDownloadSwitch(int stage, bool success)
        {
            if (this.downloadProcess.Length > stage)
            {
                this.downloadProcess[stage] = success;
            }
        }

        /// <summary>
        /// 下载配置文件
        /// </summary>
        private void StartDownloadConfigFile()
        {
            var downloadConfigURL = ConfigMgr.Instance.GetDownloadConfigFileURL();
            string saveConfigFilePath = ConfigMgr.Instance.downloadConfigPath;

            LogMgr.Instance.write("开始从：" + downloadConfigURL + "，下载配置文件到：" + saveConfigFilePath);
            downloadMgr.StartDownloadConfigProcess(downloadConfigURL, saveConfigFilePath);
        }

        private bool isDownloadingPackage = false;

        /// <summary>
        /// 下载配置文件对于的更新包文件
        /// </summary>
        private long tmp_txt_time_count = 0;
        /// <summary>
        /// Without the need-unzip setting, the game is marked ready at once. Otherwise the package
        /// file name is the part of the URL after the last '/'. For example, ".../pkg/hsqy_2.7z"
        /// gives "hsqy_2.7z", and it is saved as both the current and the old package name. Every
        /// other folder in the save path is removed or renamed, and every .7z file there is
        /// deleted, before the asynchronous download starts and the 200 ms timer is enabled.
        /// </summary>
        private void StartDownloadPackage()
        {
            isDownloadingPackage = true;
            if (ConfigMgr.Instance.GetNeedUNZIP())
            {
                ControlServerHelper.PostQQCheck(CSQQCheckSceneId.DownloadStart);

                var downloadURL = ConfigMgr.Instance.GetDownloadURL();

                LogMgr.Instance.write("包体下载地址：" + downloadURL);

                string savePath = ConfigMgr.Instance.GetDowloadSavePath();

                int index = downloadURL.LastIndexOf("/");
                var newGamePackageName = downloadURL.Substring(index + 1, downloadURL.Length - index - 1);
                ConfigMgr.Instance.SetValue(ConfigMgr.Instance.localGamePackageName, newGamePackageName);
                ConfigMgr.Instance.SaveGameConfig(ConfigMgr.Instance.oldGamePackageName, newGamePackageName);

                DirectoryInfo TheFolder = new DirectoryInfo(savePath);

                //遍历文件夹
                foreach (DirectoryInfo NextFolder in TheFolder.GetDirectories())
                {
                    // Keeps only the folder that the new archive will unpack into (the name minus
                    // ".7z"); all others are removed.
                    if (NextFolder.Name != newGamePackageName.Substring(0, newGamePackageName.Length-3))
                    {
                        LogMgr.Instance.write("尝试删除旧的文件夹：" + NextFolder.FullName);
                        FileOperateTools.DeletDirectory(NextFolder.FullName);
                        // When deletion fails, the folder is renamed with a random suffix so it no
                        // longer matches any package folder name.
                        if (!FileOperateTools.DeletDirectory(NextFolder.FullName))
                        {
                            int rand =new Random().Next();
                            string dstFilePathNew = NextFolder.FullName + "_" + rand;
                            FileOperateTools.ReNameDirectory(NextFolder.FullName, dstFilePathNew);
                        }
                            
                    }
                }
                // Deletes every archive in the save folder, including a previous copy of the same
                // package, so the download writes a fresh file.
                foreach (FileInfo file in TheFolder.GetFiles())
                {
                    if (file.Extension == ".7z")
                    {
                        FileOperateTools.DeletFile(file.FullName);
                    }
                }

                if (xunlei_task_statu > 0)
                {
                    downloadMgr.StartDownloadPackageProcessAsync(downloadURL, savePath + newGamePackageName);

                    if (xunlei_task_statu < 0)
                    {
                        LogMgr.Instance.write(string.Format("启动迅雷下载任务失败，错误代码：{0}+{1}", this.taskInfo.fail_code, xunlei_task_statu));
                        MessageBox.Show(string.Format("下载器下载任务，初始化失败，请重试（错误码:{0}+{1}）", this.taskInfo.fail_code, xunlei_task_statu));
                        ControlServerHelper.PostQQCheck(CSQQCheckSceneId.DownloadFail);
                        return;
                    }

                    downloadTimer.Enabled = true;
                    downloadTimer.Interval = 200;
                }
            }
            else
            {
                RquestStartGameProcess();
            }
        }

        #endregion

        #region 连接大厅逻辑

        /// <summary>
        /// 连接大厅
        /// </summary>
        public void StartConnect()
        {
            if (webMsgMgr != null && webMsgMgr.handler != null)
            {
                webMsgMgr.handler.BeginLanuch();
            }
            else
            {
                LogMgr.Instance.write("连接失败，没有找到管道通信对象！！");
            }
        }

        /// <summary>
        /// 设置窗口显示层级
        /// </summary>
        private void SetWindowLayer()
        {
            IntPtr curWin = GetProcessWnd();

            LogMgr.Instance.write("当前下载器窗口句柄：" + curWin);
        }

        /// <summary>
        /// 大厅窗口截取
        /// </summary>
        /// <returns></returns>
        public static IntPtr GetProcessWnd()
        {
            IntPtr ptrWnd = IntPtr.Zero;
            uint pid = (uint)Process.GetCurrentProcess().Id;  // 当前进程 ID
            if (!WebGameMsgHandler.EnumWindows(new WebGameMsgHandler.WNDENUMPROC(
                delegate(IntPtr hwnd, uint lParam)
                {
                    uint id = 0;

                    if (WebGameMsgHandler.GetParent(hwnd) == IntPtr.Zero)
                    {
                        WebGameMsgHandler.GetWindowThreadProcessId(hwnd, ref id);
                        if (id == lParam)    // 找到进程对应的主窗口句柄
                        {
                            ptrWnd = hwnd;   // 把句柄缓存起来
                            WebGameMsgHandler.SetLastError(0);    // 设置无错误
                            return false;   // 返回 false 以终止枚举窗口
                        }
                    }

                    return true;

                }), (uint)pid) && Marshal.GetLastWin32Error() != 0)
            {
                return IntPtr.Zero;
            }

            return ptrWnd;
        }

        #endregion





        /// <summary>
        /// 创建时间戳计时器
        /// </summary>
        public void CreateTimeStamp()
        {
            int period = 1000;
            Mytimer = new System.Threading.Timer(TimerUp, null, -1, period);
            Mytimer.Change(0, period);
        }

        void TimerUp(object state)
        {
            TimeCount = TimeCount + 1;
        }

        /// <summary>
        /// 关闭时间戳计时器
        /// </summary>
        public void StopTimeStamp()
        {
            // No timer exists yet when the download info itself could not be fetched.
            if (Mytimer != null)
                Mytimer.Change(-1, 1000);

        }


        /// <summary>
        /// 向大厅进程发送关闭的消息
        /// </summary>
        public void SendWindowMessage(int msgId)
        {
            int parentHandle = FindWindowEx(webMsgMgr.handler.hwndParent, 0, null, "BRIBEDEX360Bkg");
            if (parentHandle == 0)
            {
                LogMgr.Instance.write("找不到子窗口：BRIBEDEX360Bkg");
                return;
            }
            else
            {
                LogMgr.Instance.write("查找到子窗口：BRIBEDEX360Bkg, 窗口id：" + parentHandle);
            }

            SendMessage((IntPtr)parentHandle, msgId, 0, 0);

            LogMgr.Instance.write("发送窗口消息到JYQY360Bkg，msgId：" + msgId);
        }



        /// <summary>
        /// 窗口消息回调
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.WParam.ToInt32() == 0xF020)
            {

                if (Skin != null)
                {
                    Skin.Hide();
                }
                else
                {
                    LogMgr.Instance.write("隐藏窗口，没有skin");
                }

            }
            else if (m.WParam.ToInt32() == 0xF120)
            {
                if (Skin != null)
                {
                    Skin.Show();
                }
                else
                {
                    LogMgr.Instance.write("还原窗口，没有skin");
                }
            }
            base.WndProc(ref m);
        }

        void ResetUIWhenWindownSizeChange()
        {
            Rect lpRect;
            lpRect = new Rect();
            GetWindowRect((IntPtr)m_parentWinId, out lpRect);
            this.Width = lpRect.Right - lpRect.Left;
            this.Height = lpRect.Bottom - lpRect.Top;
            MoveWindow(this.Handle, 0, 0, lpRect.Right - lpRect.Left, lpRect.Bottom - lpRect.Top, false);

            var bottomOffsetPixel = 24;
            var newWdith = 0.65 * this.Width;
            var newLeftPixel = this.Width / 2 - 0.5 * newWdith;
            var newBottomPixel = this.Height - bottomOffsetPixel*2 -50;

            PB_WIDTH = (int)newWdith;
            progressBarPictureBox.Size = new System.Drawing.Size((int)(newWdith), PB_HEIGHT);
            progressBarBGPictureBox.Size = new System.Drawing.Size((int)(newWdith), PB_HEIGHT_BG);
            progressBarBGPictureBox.Location = new System.Drawing.Point((int)(newLeftPixel), (int)(newBottomPixel));

            speedLabel.Location = new System.Drawing.Point((int)(newLeftPixel), (int)(newBottomPixel + bottomOffsetPixel));
        }
        /**
         * 设置进度条
         * */
        public void setProgress(double progress)
        {
            /* 设置大于零的像素坐标 */
            int curWidth = 1;
            if(barBackground.Width * Convert.ToInt32(progress * 100) / 100 > 1){
                curWidth = barBackground.Width * Convert.ToInt32(progress * 100) / 100;
            }
            barFront.Visible = true;
            barFront.Width = curWidth;
        }

        private void XLDownloadTick(object sender, EventArgs e)
        {

        }

        private void descLabel_Click(object sender, EventArgs e)
        {

        }

        private void webBrowser1_Navigated(object sender, WebBrowserNavigatedEventArgs e)
        {
            LogMgr.Instance.write(string.Format("webBrowser1_Navigated  {0}",webBrowser1.Url));
        }

        /// <summary>
        /// Every completed page makes the browser visible and hides the loading image. On the
        /// game_login page, the gameinfo frame's src is taken as the login string. The frame is
        /// collapsed, the browser hidden and sent back to the previous page, and the login is
        /// either used at once or kept until the game is ready.
        /// </summary>
        private void webBrowser1_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            LogMgr.Instance.write(string.Format("webBrowser1_DocumentCompleted  {0}",webBrowser1.Url));
            webBrowser1.Enabled = true;
            webBrowser1.Visible = true;
            loadingPictureBox.Visible = false;
            if (webBrowser1.Url.ToString().StartsWith("http://game.portal.example/game_login.php"))
            {
                LogMgr.Instance.write("Geting the Login Arg ");
                HtmlElement gameinfoElement = webBrowser1.Document.GetElementById("gameinfo");
                
                string ret = gameinfoElement.GetAttribute("src");

                gameinfoElement.SetAttribute("width", "0%");
                gameinfoElement.SetAttribute("height", "0%");
                LogMgr.Instance.write("gameinfo.src =" + ret + " ");
                webBrowser1.Enabled = false;
                webBrowser1.Visible = false;
                loadingPictureBox.Visible = true;
                webBrowser1.GoBack();
                gameinfoSrc = ret;
                // The notice box is modal; messageBoxShowing keeps repeated logins from opening a
                // second box while one is open.
                if (isGameReady)
                {
                    StartGame(ret);
                }
                else
                {
                    if (!messageBoxShowing)
                    {
                        messageBoxShowing = true;
                        var quit = System.Windows.Forms.MessageBox.Show("游戏内容正在拼命加载，稍后将自动进入游戏", "提示:", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        if (quit == DialogResult.OK)
                        {
                            messageBoxShowing = false;
                        }
                    }
                }
            }
            else
            {
                enterGameSwitch = false;
            }
        }

        private bool enterGameSwitch = false;
        /// <summary>
        /// True while the "still loading" notice is open. It is shared by the page path and
        /// AppLogin.
        /// </summary>
        private bool messageBoxShowing = false;

        /// <summary>
        /// Both conditions are needed: the package must be ready, and a login string must exist.
        /// Whichever arrives last calls this with both satisfied, and the launch then ends this
        /// process.
        /// </summary>
        public void StartGame(string srcUrl) {
            if (!isGameReady)
            {
                return;
            }

            if (srcUrl == null)
            {
                return;
            }
            
            ControlServerHelper.PostQQCheck(CSQQCheckSceneId.GameStart);
            way2Flash2144Client(srcUrl);
        }

        /// <summary>
        /// Takes the query after '?', splits it on '&amp;' and '=', renames keys starting with qid,
        /// server_id or isAdult to uid, skey and is_adult, and passes each pair as a quoted
        /// "key:value" argument. Example: "x?qid=7&amp;server_id=3" gives arguments "uid:7 skey:3".
        /// A URL with no '?' or a pair with no '=' throws into the outer catch, which logs and does
        /// not exit.
        /// </summary>
        public void way2Qihu360Client(string srcUrl)
        {
            try
            {
                string[] args = srcUrl.Split(new char[] { '?' });
                string[] arg = args[1].Split(new char[] { '&' });
                LogMgr.Instance.write("paramString[1] = " + args[1]);
                StringBuilder paramString = new StringBuilder();
                for (int i = 0; i < arg.Length; i++)
                {
                    string[] argf = arg[i].Split(new char[] { '=' });
                    string key = argf[0];
                    if (key.StartsWith("qid"))
                    {
                        key = "uid";
                    }
                    if (key.StartsWith("server_id"))
                    {
                        key = "skey";
                    }
                    if (key.StartsWith("isAdult"))
                    {
                        key = "is_adult";
                    }
                    paramString.Append(QuoteArgument(key + ":" + argf[1])).Append(" ");
                }
                Process p = new Process();
                string srcFilePath = string.Format("{0}{1}", ConfigMgr.Instance.GetDowloadSavePath(), ConfigMgr.Instance.GetPackageName());
                string exePath = srcFilePath.Substring(0, srcFilePath.Length - 3) + ConfigMgr.exeSubPath;

                p.StartInfo.FileName = exePath;
                p.StartInfo.Arguments = paramString.ToString();
                LogMgr.Instance.write(string.Format("开始启动游戏进程，启动exe：{0}，新的参数是：{1}", exePath, paramString));
                try
                {
                    p.Start();
                }
                catch (Exception e)
                {
                    LogMgr.Instance.write("启动游戏失败1！ " + e.Message);
                }

                LogMgr.Instance.write("退出下载器");
                // Reached whether or not the process started, so the launcher exits even when the
                // start failed and only the log records it.
                Environment.Exit(0);
            }
            catch (Exception e)
            {
                LogMgr.Instance.write("启动游戏失败2 " + e.Message);
            }
        }

        /// <summary>
        /// Public, so page script can call it through window.external when the form is the
        /// scripting object. It follows the same rules as the game_login page path: store the
        /// login, then start now or show the wait notice once.
        /// </summary>
        public void AppLogin(string message)
        {
            gameinfoSrc = message;
            if (isGameReady)
            {
                StartGame(gameinfoSrc);
            }
            else
            {
                if (!messageBoxShowing)
                {
                    messageBoxShowing = true;
                    var quit = System.Windows.Forms.MessageBox.Show("游戏内容正在拼命加载，稍后将自动进入游戏", "提示:", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    if (quit == DialogResult.OK)
                    {
                        messageBoxShowing = false;
                    }
                }
            }
        }

        /// <summary>
        /// Shows the script-supplied text in a plain message box.
        /// </summary>
        public void syncLogin(string message) {
            System.Windows.Forms.MessageBox.Show(message);
        }
        /**
        * 通知大厅启动游戏
        * */
        public void way2Flash2144Client(string srcUrl)
        {
            try
            {
                var env = System.Environment.GetCommandLineArgs();
                string suffixURL = "";
                if (env.Length != 0)
                {
                    foreach (var e in env)
                    {
                        //适配dotNet 游客时登录cookies的问题
                        if (e.Split(new char[] { '=' }).Length == 2)
                        {
                            suffixURL = suffixURL + QuoteArgument(e) + " ";
                        }
                    }
                }
                var paramString = QuoteArgument("--loginMsg=" + srcUrl) + " " + suffixURL;
                Process p = new Process();
                string srcFilePath = string.Format("{0}{1}", ConfigMgr.Instance.GetDowloadSavePath(), ConfigMgr.Instance.GetPackageName());
                string exePath = srcFilePath.Substring(0, srcFilePath.Length - 3) + ConfigMgr.exeSubPath;

                p.StartInfo.FileName = exePath;
                p.StartInfo.Arguments = paramString;
                LogMgr.Instance.write("大厅同意游戏请求新起连接，启动exe：" + exePath + "，新的参数是：" + WebGameMsgHandler.HideAuthKey(paramString));
                try
                {
                    p.Start();
                }
                catch (Exception e)
                {
                    LogMgr.Instance.write("启动游戏失败！ " + e.Message);
                }

                LogMgr.Instance.write("结束当前下载器进程！！！");
                Environment.Exit(0);

            }
            catch (Exception e)
            {
                LogMgr.Instance.write("发送信息到大厅失败 " + e.Message);
            }
        }

        /// <summary>
        /// Quotes one argument so that standard Windows command-line parsing reads it back
        /// unchanged. Values with no space, tab, newline, vertical tab or quote are returned as
        /// they are; an empty or null value becomes "". Backslashes before a quote are doubled and
        /// the quote is escaped, so say "hi" becomes "say \"hi\"". Trailing backslashes are doubled
        /// before the closing quote, so a\ b\ becomes "a\ b\\".
        /// </summary>
        internal static string QuoteArgument(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "\"\"";
            }
            if (value.IndexOfAny(new char[] { ' ', '\t', '\n', '\v', '"' }) < 0)
            {
                return value;
            }
            StringBuilder sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (c == '"')
                {
                    sb.Append('\\', backslashes * 2 + 1);
                }
                else
                {
                    sb.Append('\\', backslashes);
                }
                sb.Append(c);
                backslashes = 0;
            }
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>
        /// Builds the login query from command-line arguments. All "--" is stripped, and an
        /// argument must split into exactly two parts on '='. A fileparam value keeps the part
        /// after the first '_' with ".exe" removed. Other keys become "key=value&amp;", and winid
        /// is also saved in WinId. Example: "--winid=5 --fileparam=setup_ab.exe" gives
        /// "?winid=5&amp;fileparam=ab".
        /// </summary>
        private string getLogin2144Message()
        {
            string loginMsg = "?";
            string fileparam = "";
            var env = System.Environment.GetCommandLineArgs();

            if (env.Length != 0)
            {
                foreach (var e in env)
                {
                    LogMgr.Instance.write("启动参数" + WebGameMsgHandler.HideAuthKey(e));
                    var ar = e.Replace("--", "").Split(new char[] { '=' });
                    if (ar.Length == 2)
                    {
                        var key = ar[0];
                        var value = ar[1];
                        if (key == "fileparam")
                        {
                            var args = value.Split(new char[] { '_' });
                            if (args.Length > 1)
                            {
                                value = args[1].Replace(".exe", "");
                                fileparam = value;
                            }
                        }
                        else
                        {
                            loginMsg = loginMsg + key + "=" + value + "&";
                        }

                        if (key == "winid")
                        {
                            WinId = value;
                        }
                    }

                }
                // The fileparam value is persisted: when one is given on the command line it
                // replaces the stored file, and when none is given, the value from an earlier
                // launch is read back.
                if (string.IsNullOrEmpty(fileparam))//空的话就读取 配置
                {
                    if (File.Exists(ConfigMgr.fileParamFilePath))
                    {
                        fileparam = FileOperateTools.ReadFromFile(ConfigMgr.fileParamFilePath);
                    }
                }
                else//非空就写入本地的配置
                {
                    FileOperateTools.DeletFile(ConfigMgr.fileParamFilePath);
                    FileOperateTools.WriteInFile(fileparam, ConfigMgr.fileParamFilePath);
                }

                if (!string.IsNullOrEmpty(fileparam))
                {
                    loginMsg = loginMsg + string.Format("fileparam={0}", fileparam);
                }
            }

            initUninstallRegistryKey(getEXEFilePath());
            return loginMsg;
        }

        /// <summary>
        /// Takes the raw command line up to the first match of ".exe", keeps the last path segment
        /// and, if it contains '_' after its first character, returns the second '_' part. For
        /// example, "C:\g\setup_ab.exe" gives "ab". The value is also logged.
        /// </summary>
        private string getFileparam()
        {
            string fileparam = "";

            var cmdStr = System.Environment.CommandLine;
            var cmds = Regex.Split(cmdStr, ".exe", RegexOptions.IgnoreCase)[0].Split(new char[] { '\\' });
            string curKey = cmds[cmds.Length - 1];
            if (!string.IsNullOrEmpty(curKey) && curKey.IndexOf("_") > 0)
            {
                var args = curKey.Split(new char[] { '_' });
                if (args.Length > 1)
                {
                    fileparam = args[1];
                }
            }

            LogMgr.Instance.write("启动参数" + fileparam);
            return fileparam;
        }

        /// <summary>
        /// Cuts the raw command line at the first case-insensitive ".exe" match and appends ".exe"
        /// again, so the arguments after the program path are dropped.
        /// </summary>
        private string getEXEFilePath()
        {
            return Regex.Split(System.Environment.CommandLine, ".exe", RegexOptions.IgnoreCase)[0] + ".exe";
        }

        /// <summary>
        /// Opens the current user's uninstall key for this game for writing, creating it if it is
        /// missing, and logs each value stored under it. Any registry exception is caught and
        /// logged, so launcher start-up is not stopped.
        /// </summary>
        private void initUninstallRegistryKey(string displayIcon) {
            string uninstallRegisterPath="Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\hsqy";
            try {
                Microsoft.Win32.RegistryKey aKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(uninstallRegisterPath, true);
                if(aKey == null)
                {
                    Microsoft.Win32.Registry.CurrentUser.CreateSubKey(uninstallRegisterPath).Close();
                }
                aKey = aKey ?? Microsoft.Win32.Registry.CurrentUser.OpenSubKey(uninstallRegisterPath, true);
                var sTemp = aKey.GetValueNames();
                if (sTemp != null && sTemp.Length != 0) {
                    foreach (string s in sTemp) {
                        var v = aKey.GetValue(s);
                        LogMgr.Instance.write("RegistryKey " + s + ":" + v);
                    }
                }
                aKey.Close();
            } catch (Exception e) {
                LogMgr.Instance.write("initUninstallRegistryKey Error" + e.Message);
            }
        }

        /// <summary>
        /// The target handle comes from --winid; if WinId is null or not a valid unsigned number,
        /// TryParse leaves it as 0. The sender handle is this process's top-level window found
        /// through GetProcessWnd.
        /// </summary>
        public void SendWindowsMessage(uint msgId, string content)
        {
            uint fchwnd = 0;//由C#传给另一个App的指定窗口句柄，接受此消息的App首先判断这个句柄是不是自己之前发过去的
            uint.TryParse(WinId, out fchwnd);
            LogMgr.Instance.write("关闭 SendWindowsMessage:" + fchwnd + "  " + (uint)(int)GetProcessWnd() + "  " + msgId + "  " + content);
            SendWindowsMessage(fchwnd, (uint)(int)GetProcessWnd(), msgId, content);   //客户端自己的消息；        
        }

        /// <summary>
        /// Disposes the container that owns the download timer before the form's own cleanup.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the tray menu, where only the exit item has a handler, and creates the close
        /// button, loading image, label, progress bar parts and browser. It also wires Load to
        /// miniLoad and sets the window borderless and topmost. Image files are loaded from the
        /// Resource folder beside the application, so a missing file throws while the form is being
        /// constructed.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            this.speedLabel = new System.Windows.Forms.Label();
            this.barFront = new System.Windows.Forms.PictureBox();
            this.descLabel = new System.Windows.Forms.Label();
            this.barBackground = new System.Windows.Forms.PictureBox();
            this.webBrowser1 = new System.Windows.Forms.WebBrowser();
            this.pictureBox2 = new System.Windows.Forms.PictureBox();
            this.loadingPictureBox = new System.Windows.Forms.PictureBox();
            this.nf = new System.Windows.Forms.NotifyIcon();
            this.contextMenu1 = new System.Windows.Forms.ContextMenu();
            this.menuItem1 = new System.Windows.Forms.MenuItem();
            this.menuItem2 = new System.Windows.Forms.MenuItem();
            // 
            // contextMenu1
            // 
            this.contextMenu1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] { this.menuItem1, this.menuItem2 });
            // 
            // menuItem1
            // 
            this.menuItem1.Index = 0;
            this.menuItem1.Text = "进入游戏";
            // 
            // menuItem2
            // 
            this.menuItem2.Index = 1;
            this.menuItem2.Text = "退出游戏";
            this.menuItem2.Click += new System.EventHandler(this.nfBtn_Quick);
            this.nf.ContextMenu = this.contextMenu1;
            ((System.ComponentModel.ISupportInitialize)(this.barFront)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.barBackground)).BeginInit();
            this.SuspendLayout();
            // 
            // nf
            // 
            this.nf.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.nf.Visible = false;
            this.nf.Click += new System.EventHandler(this.nfBtn_Click);
            // 
            // pictureBox2
            // 
            this.pictureBox2.BackColor = System.Drawing.Color.Transparent;
            this.pictureBox2.Image = System.Drawing.Image.FromFile(Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "Resource", "Closebtn.png"));
            this.pictureBox2.InitialImage = null;
            this.pictureBox2.Location = new System.Drawing.Point(929, 104);
            this.pictureBox2.Name = "pictureBox2";
            this.pictureBox2.Size = new System.Drawing.Size(37, 37);
            this.pictureBox2.TabIndex = 12;
            this.pictureBox2.TabStop = false;
            this.pictureBox2.Click += new System.EventHandler(this.closeBtn_Click);
            // 
            // loadingPictureBox
            // 
            this.loadingPictureBox.BackColor = System.Drawing.Color.Transparent;
            this.loadingPictureBox.Image = System.Drawing.Image.FromFile(Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "Resource", "loading.gif"));
            this.loadingPictureBox.InitialImage = null;
            this.loadingPictureBox.Location = new System.Drawing.Point(929, 104);
            this.loadingPictureBox.Name = "loadingPictureBox";
            this.loadingPictureBox.Size = new System.Drawing.Size(78, 83);
            this.loadingPictureBox.TabIndex = 22;
            this.loadingPictureBox.TabStop = false;
            // 
            // speedLabel
            // 
            this.speedLabel.AutoSize = true;
            this.speedLabel.Font = new System.Drawing.Font("宋体", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.speedLabel.ForeColor = System.Drawing.Color.White;
            this.speedLabel.Location = new System.Drawing.Point(173, 572);
            this.speedLabel.Name = "speedLabel";
            this.speedLabel.Size = new System.Drawing.Size(120, 16);
            this.speedLabel.TabIndex = 7;
            this.speedLabel.Text = "正在初始化....";
            // 
            // barFront
            // 
            this.barFront.BackgroundImage = System.Drawing.Image.FromFile(Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "Resource", "cube.png"));
            this.barFront.Location = new System.Drawing.Point(176, 591);
            this.barFront.Name = "barFront";
            this.barFront.Size = new System.Drawing.Size(681, 5);
            this.barFront.TabIndex = 9;
            this.barFront.TabStop = false;
            this.barFront.Visible = false;
            // 
            // descLabel
            // 
            this.descLabel.AutoSize = true;
            this.descLabel.ForeColor = System.Drawing.Color.White;
            this.descLabel.Location = new System.Drawing.Point(192, 126);
            this.descLabel.Name = "descLabel";
            this.descLabel.Size = new System.Drawing.Size(29, 12);
            this.descLabel.TabIndex = 12;
            this.descLabel.Text = "描述";
            this.descLabel.Click += new System.EventHandler(this.descLabel_Click);
            // 
            // webBrowser1
            // 
            this.webBrowser1.Location = new System.Drawing.Point(300, 120);
            this.webBrowser1.Name = "webBrowser1";
            this.webBrowser1.Size = new System.Drawing.Size(590, 465);
            this.webBrowser1.TabIndex = 10;
            this.webBrowser1.Url = new System.Uri(loginUrl, System.UriKind.Absolute);
            this.webBrowser1.Visible = false;
            this.webBrowser1.DocumentCompleted += new System.Windows.Forms.WebBrowserDocumentCompletedEventHandler(this.webBrowser1_DocumentCompleted);
            this.webBrowser1.AllowWebBrowserDrop = false;
            // 
            // barBackground
            // 
            this.barBackground.BackColor = System.Drawing.Color.Black;
            this.barBackground.Location = new System.Drawing.Point(176, 591);
            this.barBackground.Name = "barBackground";
            this.barBackground.Size = new System.Drawing.Size(682, 7);
            this.barBackground.TabIndex = 13;
            this.barBackground.TabStop = false;
            // 
            // Form1
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.ClientSize = new System.Drawing.Size(1105, 618);
            this.loadingPictureBox.Location = new System.Drawing.Point(ClientSize.Width / 2, ClientSize.Height / 2);
            this.Controls.Add(this.barFront);
            this.Controls.Add(this.barBackground);
            this.Controls.Add(this.speedLabel);
            this.Controls.Add(this.pictureBox2);
            this.Controls.Add(this.webBrowser1);
            this.Controls.Add(this.loadingPictureBox);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "Form1";
            this.Text = "幻世契约";
            this.TopMost = true;
            this.Load += new System.EventHandler(this.miniLoad);
            ((System.ComponentModel.ISupportInitialize)(this.barFront)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.barBackground)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Adds 0x20000 (WS_MINIMIZEBOX) to the window style, so the borderless form can still be
        /// minimized from the taskbar; the window caption comes from ConfigMgr.appName.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.Caption = ConfigMgr.appName;
                cp.Style = cp.Style | 0x20000;
                return cp;
            }
        }

        /////////////////////////////////////////////////////////////////////////////////////////////

        private void ReInitOnFlash2144()
        {
            this.FormClosing += LoginFormClosing;

            getFileparam();
            webBrowser1.Location = new System.Drawing.Point(259, 104);
            webBrowser1.Size = new System.Drawing.Size(694, 445);
            webBrowser1.Navigating += webBrowser1_Navigating;

            this.pictureBox3 = new PictureBox();
            this.pictureBox3.BackColor = System.Drawing.Color.Transparent;
            this.pictureBox3.Image = System.Drawing.Image.FromFile(Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "Resource", "Minbtn.png"));
            this.pictureBox3.InitialImage = null;
            this.pictureBox2.Location = new System.Drawing.Point(920, 10);
            this.pictureBox3.Location = new System.Drawing.Point(887, 10);
            this.pictureBox3.Name = "pictureBox3";
            this.pictureBox3.Size = new System.Drawing.Size(37, 37);
            this.pictureBox3.TabIndex = 1122;
            this.pictureBox3.TabStop = false;
            this.pictureBox3.Click += new System.EventHandler(this.minBtn_Click);
            this.Controls.Add(this.pictureBox3);
            ClientSize = new System.Drawing.Size(955, 615);
            loadingPictureBox.Location = new System.Drawing.Point(ClientSize.Width / 2, ClientSize.Height / 2);

            // This local loginUrl hides the field of the same name. The field only sets the
            // browser's initial Url in InitializeComponent, and this navigation replaces it.
            string loginUrl = "https://client.launcher.example/client/index/hsqy" + getLogin2144Message();            
            webBrowser1.Navigate(loginUrl);
            webBrowser1.ObjectForScripting = this;
            webBrowser1.ScriptErrorsSuppressed = true;

            barFront.Location = new System.Drawing.Point(36, 604);
            barFront.Size = new System.Drawing.Size(890, 5);
            // Background and front bars share one rectangle. setProgress scales barFront against
            // barBackground.Width, which here is 890.
            barBackground.Location = barFront.Location;
            barBackground.Size = barFront.Size;
            speedLabel.Location = new System.Drawing.Point(40, 572);
        }

        /// <summary>
        /// Runs before each navigation and checks the host of the target URL, so the form's public
        /// members are reachable from script only on the two listed hosts; pages on any other host
        /// get null.
        /// </summary>
        void webBrowser1_Navigating(object sender, WebBrowserNavigatingEventArgs e)
        {
            LogMgr.Instance.write(string.Format("webBrowser1_Navigated  {0}",webBrowser1.Url));
            // Only the launcher's own pages get the form as window.external.
            webBrowser1.ObjectForScripting = e.Url.Host == "client.launcher.example" || e.Url.Host == "game.portal.example" ? this : null;
        }

        /// <summary>
        /// Any close of the form, including Alt+F4, sends message 1 with text "1" to the window
        /// given by --winid and then ends the process, so normal form disposal never runs.
        /// </summary>
        void LoginFormClosing(object sender, FormClosingEventArgs e)
        {
            SendWindowsMessage(1, "1");
            Environment.Exit(0);
        }
        #region ==========================设计器初始化========================

        public delegate void StartUnZipInvokeRequiredDelegate();

        // SetProgressValueDelegate
        public delegate void SetProgressValueDelegate(long cur, long total, string speed, string url);

        #endregion
    }

}
