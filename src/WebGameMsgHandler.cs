/*
 * Starts up from the command line a lobby passes in, and later launches the game executable with
 * those same settings. BeginLanuch reads the parent window handle and an '&'-joined key=value list
 * into table, and copies auth_key, uid, extraInfo and platform into fields. It then reports
 * success, which posts a check through ControlServerHelper and raises connectSuccess for
 * WebgameMsgMgr to start the download. StartGame_2144 turns table back into command-line
 * arguments, and Quit runs it and then ends the process. Log lines go through HideAuthKey so the
 * auth key value is masked.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Text;
using System.Text.RegularExpressions;
using System.Timers;
using System.Diagnostics;
using Microsoft.Win32;

namespace DorriVik
{
    class WebGameMsgHandler
    {
        [DllImport("user32.dll")]
        public static extern int SetParent(IntPtr hWndChild, IntPtr hWndNewParent);

        Form1 form = null;
        private int _winid = 0;
        public int hwndParent = 0;

        private string _authKey = string.Empty;
        private string _uId = string.Empty;
        private string _extraInfo = string.Empty;
        private string _source = string.Empty;
        private string _platform = string.Empty;

        /// <summary>
        /// Holds hwndParent and every parsed key=value pair as strings. StartGame_2144 forwards all
        /// of it to the game, so BeginLanuch must fill it first.
        /// </summary>
        public System.Collections.Hashtable table = new System.Collections.Hashtable();

        //结果通知下载器实施回调
        public event EventHandler<ResultEventArgs> connectFailure;
        public event EventHandler<ResultEventArgs> connectSuccess;

        public WebGameMsgHandler(Form1 f)
        {
            this.form = f;
        }



        #region API定义

        [DllImport("GameLoader.dll")]
        public static extern void ResetGameWindowLayer(IntPtr hWndNewParent);

        public delegate bool WNDENUMPROC(IntPtr hwnd, uint lParam);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool EnumWindows(WNDENUMPROC lpEnumFunc, uint lParam);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr GetParent(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern uint GetWindowThreadProcessId(IntPtr hWnd, ref uint lpdwProcessId);

        [DllImport("kernel32.dll")]
        public static extern void SetLastError(uint dwErrCode);

        System.Diagnostics.Process m_process;
        int m_processId = 0;

        System.Windows.Forms.Timer m_timer;

        [DllImport("user32")]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        public void OnTimer(object source, EventArgs e)
        {
            LogMgr.Instance.write("查找窗口");

        }

        /// <summary>
        /// Walks the top-level windows, those with no parent, and returns the first one found that
        /// belongs to processId, or IntPtr.Zero. The callback stops the walk by returning false
        /// after clearing the last error, which tells a stop apart from a failure. EnumWindows
        /// returning true means no match, and false with a nonzero last error means the call
        /// failed.
        /// </summary>
        public static IntPtr GetProcessWnd(int processId)
        {
            IntPtr ptrWnd = IntPtr.Zero;
            uint pid = (uint)processId;

            bool bResult = EnumWindows(delegate (IntPtr hwnd, uint lParam)
            {
                uint id = 0;
                if (GetParent(hwnd) == System.IntPtr.Zero)
                {
                    GetWindowThreadProcessId(hwnd, ref id);
                    if (id == lParam)
                    {
                        ptrWnd = hwnd;
                        SetLastError(0);
                        return false;
                    }
                }

                return true;
            }, pid);

            if (bResult || Marshal.GetLastWin32Error() != 0)
            {
                return IntPtr.Zero;
            }

            return ptrWnd;
        }


        //此结果直接返回给大厅
        public void ConnectFailure(string msg)
        {
            // The check is posted whether or not anyone subscribed. In the event args, result 0
            // marks failure here and 1 marks success in ConnectSuccess.
            ControlServerHelper.PostQQCheck(CSQQCheckSceneId.ConnectFail);
            if (connectFailure != null)
            {
                ResultEventArgs arg = new ResultEventArgs();
                arg.msg = msg;
                arg.result = 0;
                connectFailure(this, arg);
            }
        }
        public void ConnectSuccess(string msg)
        {
            ControlServerHelper.PostQQCheck(CSQQCheckSceneId.ConnectSuccess);
            if (connectSuccess != null)
            {
                ResultEventArgs arg = new ResultEventArgs();
                arg.msg = msg;
                arg.result = 1;
                connectSuccess(this, arg);
            }
        }

        private int DecimalToHexadecimal(int source)
        {
           return int.Parse(source.ToString("X"), System.Globalization.NumberStyles.HexNumber);
        }

        #endregion

        #region 公共函数

        /// <summary>
        /// Masks everything after auth_key= up to the next '&amp;' or whitespace, so
        /// "uid=5&amp;auth_key=abc&amp;x=1" becomes "uid=5&amp;auth_key=***&amp;x=1". Null and
        /// empty text pass through unchanged.
        /// </summary>
        internal static string HideAuthKey(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            return Regex.Replace(text, "auth_key=[^&\\s]*", "auth_key=***");
        }

        public void BeginLanuch()
        {
            LogMgr.Instance.write("开始初始化通信管理器！！！！");
            string[] args = System.Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length; i++)
            {
                //parse it
                LogMgr.Instance.write(string.Format("命令行参数{0}是：{1}", i, HideAuthKey(args[i])));
            }

            // Only args[0], the exe path, means the helper was started directly, so the process
            // exits here with code 0. A parent handle without a pair list adds no pairs.
            if (args.Length < 2)
            {
                LogMgr.Instance.write("不经过大厅启动，没有启动参数！");
                System.Environment.Exit(0);
                return;
            }

            //截取父窗口句柄
            Int32.TryParse(args[1], out hwndParent);
            // TryParse leaves hwndParent at 0 when args[1] is not a number; startup still
            // continues, and 0 is stored in table.
            if (hwndParent == 0)
            {
                LogMgr.Instance.write("没有父窗口句柄！");
            }
            table.Add("hwndParent", hwndParent.ToString());

            string[] paramsArray;

            // args[2] is split on '&', then each piece on '='. "a=b=c" stores only "a" mapped to
            // "b", and a piece with no '=' is skipped. Hashtable.Add throws on a key seen twice,
            // including a pair named hwndParent.
            foreach (var paramPair in args.Length > 2 ? args[2].Split('&') : new string[0])
            {
                LogMgr.Instance.write("解析参数: " + HideAuthKey(paramPair));
                paramsArray = paramPair.Split('=');
                if (paramsArray != null && paramsArray.Length >= 2)
                {
                    LogMgr.Instance.write("解析参数, arg0: " + paramsArray[0] + ", arg1: " + (paramsArray[0] == "auth_key" ? "***" : paramsArray[1]));
                    table.Add(paramsArray[0], paramsArray[1]);
                }
            }
            // The Hashtable indexer yields null for an absent key, and empty values are ignored as
            // well. These fields therefore keep string.Empty unless a non-empty value was given.
            if (table["auth_key"] != null)
            {
                string auth = (string)table["auth_key"];
                if (!string.IsNullOrEmpty(auth))
                    _authKey = auth;
            }
            if (table["uid"] != null)
            {
                string uid = (string)table["uid"];
                if (!string.IsNullOrEmpty(uid))
                    _uId = uid;
            }

            if (table["extraInfo"] != null)
            {
                string extra = (string)table["extraInfo"];
                if (!string.IsNullOrEmpty(extra))
                    _extraInfo = extra;
            }
            LogMgr.Instance.write(string.Format("命令行参数是：父窗口句柄id = {0}, auth_key={1}, uid = {2}, extraInfo = {3}", hwndParent, string.IsNullOrEmpty(_authKey) ? string.Empty : "***", _uId, _extraInfo));


            if (table["platform"] != null)
            {
                string pf = (string)table["platform"];
                if (!string.IsNullOrEmpty(pf))
                {
                    _platform = pf;
                    // Platform is the only parsed value that is also copied into ConfigMgr.
                    ConfigMgr.Instance.platform = _platform;
                }
            }

            // Raises connectSuccess, which WebgameMsgMgr handles by starting the download.
            ConnectSuccess("启动成功！！");
        }

        /// <summary>
        /// Splits an option like "--uid = 5". The last '-' (index 1) and the first '=' (index 6)
        /// give key "uid" and value "5" after the spaces beside '=' are trimmed. Returns an empty
        /// list when either character is missing. The last '-' must come before the '=', or
        /// Substring throws.
        /// </summary>
        private List<string> Parse(string source)
        {
            List<string> result = new List<string>();

            int idx1 = source.LastIndexOf('-');
            int idx2 = source.IndexOf('=');

            if (idx1 <= -1 || idx2 <= -1) return result;

            LogMgr.Instance.write(string.Format("source={0}, idx1={1}，idx2={2}", source, idx1, idx2));
            result.Add(source.Substring(idx1 + 1, idx2 - idx1 - 1).TrimEnd(' '));
            result.Add(source.Substring(idx2 + 1, source.Length - idx2 - 1).TrimStart(' '));

            return result;
        }

        public void SendArguementToHtml()
        {
        }

        public void Login(int windi, string token)
        {
        }

        /// <summary>
        /// An exception thrown while building the game command is logged, and Exit is skipped, so
        /// the process stays alive. A failed p.Start is caught inside StartGame_2144, so that case
        /// still exits.
        /// </summary>
        public void Quit()
        {
            try
            {
                StartGame_2144();
                LogMgr.Instance.write("退出下载器进程！");
                System.Environment.Exit(0);
            }
            catch (Exception e)
            {
                LogMgr.Instance.write("发送信息到大厅失败 " + e.Message);
            }
        }
        #endregion

        #region 消息处理

        public void StartGame_2144()
        {
            // Builds "--key=value " for every table entry, hwndParent included, each quoted as one
            // argument, then ends with "--pos=<WebPos>". Hashtable enumeration order is not defined.
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            System.Collections.IDictionaryEnumerator enumerator = table.GetEnumerator();
            while (enumerator.MoveNext())
            {
                sb.Append(Form1.QuoteArgument("--" + enumerator.Key.ToString() + "=" + enumerator.Value.ToString())).Append(" ");
            }
            sb.Append("--").Append("pos").Append("=").Append(ConfigMgr.Instance.WebPos);
            Process p = new Process();
            // The executable path drops the last three characters of the package path, such as a
            // "zip" extension, and appends ConfigMgr.exeSubPath. "D:\dl\game.zip" becomes
            // "D:\dl\game." followed by exeSubPath.
            string exePath = string.Format("{0}{1}", ConfigMgr.Instance.GetDowloadSavePath(), ConfigMgr.Instance.GetPackageName());
            string jyExePath = exePath.Substring(0, exePath.Length - 3) + ConfigMgr.exeSubPath;
            p.StartInfo.FileName = jyExePath;
            p.StartInfo.Arguments = sb.ToString();
            LogMgr.Instance.write(string.Format("大厅同意游戏请求新起连接，启动exe：{0}，新的参数是：{1}", jyExePath, HideAuthKey(sb.ToString())));

            try
            {
                // The new process is started and not waited on; a start failure is only logged.
                p.Start();
            }
            catch (Exception ex)
            {
                LogMgr.Instance.write("启动游戏失败！ " + ex.Message);
            }
        }

        /// <summary>
        /// Only a result of exactly 1 counts as success. Any other value raises connectFailure,
        /// which WebgameMsgMgr answers by ending the process.
        /// </summary>
        void OnLoginResult(int result)
        {
            LogMgr.Instance.write(string.Format("登录消息通知大厅的返回 result = {0}", result));

            string msg = "登录消息通知大厅成功！";
            if (result != 1)
            {
                msg = "登录消息通知大厅失败！";
                this.ConnectFailure(msg);
            }
            else
            {
                this.ConnectSuccess(msg);
            }
        }
        #endregion 
    }
}
