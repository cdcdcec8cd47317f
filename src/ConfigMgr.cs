/*
 * Loads launcher settings from configInfo.txt beside the executable, a per-game config.txt in the
 * download folder and version values from config.ini, then answers where to download, which
 * package name to use and whether to download or unzip again. One shared instance, created on
 * first use of Instance or GetInstance, holds three stores: configDic, written back to
 * configInfo.txt by SetValue; gameConfigDic, written to config.txt by SaveGameConfig; and
 * downloadInfo, filled only by ParseDownloadConfig. ParseDownloadConfig must run before
 * GetDownloadURL, GetIsMustUpdate, CheckMD5 or UpdateLocalMD5 can use server data. GetNeedDownload
 * combines the whitelist check, the forced-update flag, the MD5 comparison and the local-file
 * check.
 */
namespace DorriVik
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;

    public class ConfigMgr
    {
        /// <summary>
        /// Decoded configInfo.txt; GetValue indexes it without a key check, so every key it is
        /// asked for must be present in the file.
        /// </summary>
        private Hashtable configDic;
        /// <summary>
        /// Decoded config.txt from the download folder, empty when that file is absent; if decoding
        /// gives no Hashtable it becomes null, and the game-config methods replace null with an
        /// empty table before use.
        /// </summary>
        private Hashtable gameConfigDic;
        //------------------------ 配置文件KEY值-----------------------------
        public readonly string localMD5 = "localMD5";
        /// <summary>
        /// Like the other key fields, the value is the exact JSON key looked up in the stores, so
        /// changing a string breaks lookups in existing files.
        /// </summary>
        public readonly string FirstDownloadPathKey = "firstDownloadPath";                 // 首选下载路径
        public readonly string SecondDownloadPathKey = "secondDownloadPath";               // 备用下载路径
        public readonly string localGamePackageName = "localGamePackageName";               //游戏包名
        public readonly string oldGamePackageName = "oldGamePackageName";               //旧游戏包名
        public readonly string packageDownloadUrl = "packageDownloadUrl";                   //包上传地址
        public readonly string downloadUrl = "downloadUrl";                                 // 下载地址
        /// <summary>
        /// This key, downloadUrl and mustUpdate index downloadInfo, not configInfo.txt;
        /// ParseDownloadConfig stores the server values under them.
        /// </summary>
        public readonly string serverMD5 = "serverMD5";                                     // MD5值
        public readonly string mustUpdate = "mustUpdate";                                   // 是否要强更
        public readonly string bufferLength = "bufferLength";                               // 缓存大小
        /// <summary>
        /// GetIsWhiteList compares this value with the id cut out of the intranetDonwloadUrl value.
        /// </summary>
        public readonly string isWhiteList = "isWhiteList";                                 // 是否是框架组的名单
        public readonly string intranetDonwloadUrl = "intranetDonwloadUrl";                 // 内网下载地址
        /// <summary>
        /// Its value is compared case-sensitively with "False" in the constructor and with "True"
        /// in GetIsFullPackageUpdateWiteList, so "true" in lower case counts as neither.
        /// </summary>
        public readonly string isFullPackageWhiteList = "isFullPackageWhiteList";
        //------------------------ 配置文件read-only属性-----------------------------
        public static readonly string appName = "HSQYFLASH";
        public static readonly string gameFullName = "幻世契约";
        /// <summary>
        /// With appName as above this is D:\HSQYFLASH\Game\; the trailing backslash matters because
        /// callers append file names directly, as in "{0}config.txt".
        /// </summary>
        public static readonly string FirstDownloadPath = string.Format("D:\\{0}\\Game\\", appName);             // 首选下载路径
        /// <summary>
        /// The constructor writes this fixed path into configInfo.txt on every start, replacing any
        /// stored value.
        /// </summary>
        public static readonly string SecondDownloadPath = string.Format("C:\\{0}\\Game\\", appName);            // 备用下载路径
        /// <summary>
        /// Read from [Public] Version in config.ini, 0 when absent.
        /// </summary>
        public readonly int GameVersion;                    // 游戏版本号
        /// <summary>
        /// Read from [Public] Pos in config.ini, with the shown default when absent.
        /// </summary>
        public readonly int WebPos;                            // webPos
        public readonly string configPath = string.Format("{0}\\configInfo.txt", AppDomain.CurrentDomain.SetupInformation.ApplicationBase);          // 配置文件地址
        public readonly string iniFilePath = string.Format("{0}\\config.ini", AppDomain.CurrentDomain.SetupInformation.ApplicationBase);          // 配置文件地址
        /// <summary>
        /// Read by ParseDownloadConfig; the constructor deletes it when isFullPackageWhiteList is
        /// exactly "False".
        /// </summary>
        public readonly string downloadConfigPath = string.Format("{0}\\PackageDownloadInfo.json", AppDomain.CurrentDomain.SetupInformation.ApplicationBase);  // 下载配置文件地址
        /// <summary>
        /// Appended to the package path minus its last three characters; for a package ending in a
        /// three-letter extension such as .zip only the letters are cut, so the dot stays before
        /// this sub-path.
        /// </summary>
        public static readonly string exeSubPath = @"\autopack\win32\k.exe";
        public string MD5Path = string.Empty;                     // 包的最终解压路径
        public static readonly string DelFileRecord = "DelFileRecord.ini";
        public static readonly string fileParamFilePath = string.Format("{0}\\FileParam.ini", AppDomain.CurrentDomain.SetupInformation.ApplicationBase);
        //------------------------ 下载地址和MD5-----------------------------
        private Dictionary<string, string> downloadInfo = new Dictionary<string, string>();
        //------------------------ 其他参数-----------------------------
        private INIParser ini = new INIParser();
        /// <summary>
        /// ControlServerHelper reads it to send dotnet=1 or dotnet=0; it starts as false.
        /// </summary>
        public bool NeedDownloadDotNet;

        Form1 form;

        protected static ConfigMgr sInstance;
        public static ConfigMgr Instance
        {
            get
            {
                return GetInstance();
            }
        }
        public string platform = string.Empty;
        /// <summary>
        /// The constructor runs inside the first call, so that call reads files and may show a
        /// message box and call Application.Exit.
        /// </summary>
        public static ConfigMgr GetInstance()
        {
            if (sInstance == null)
            {
                sInstance = new ConfigMgr();
            }
            return sInstance;
        }

        /// <summary>
        /// configInfo.txt must load first, because GetDowloadSavePath, used to locate config.txt,
        /// reads FirstDownloadPathKey from configDic.
        /// </summary>
        public ConfigMgr()
        {
            configDic = new Hashtable();
            gameConfigDic = new Hashtable();
            // Application.Exit does not stop this constructor's caller, so after the return
            // GetInstance still hands out an instance with empty tables.
            if (!File.Exists(configPath))
            {
                LogMgr.Instance.write("缺少必要的配置文件：" + configPath);
                MessageBox.Show(new Form() { TopMost = true }, "缺少必要的配置文件：" + configPath);
                Application.Exit();
                return;
            }
            string configText = FileOperateTools.ReadFromFile(configPath);
            // The "as" cast gives null when the top-level JSON is not an object, which the next
            // check catches.
            configDic = MiniJSON.JsonDecode(configText) as Hashtable;
            if (configDic == null || configDic.Count == 0)
            {
                MessageBox.Show(new Form() { TopMost = true }, "解析配置文件失败！文件内容：" + configText);
                Application.Exit();
                return;
            }
            // Fills the default D: path only when the key exists with an empty value, since
            // SetValue ignores unknown keys and GetValue needs the key present.
            if (string.IsNullOrEmpty(this.GetValue(this.FirstDownloadPathKey)))
            {
                this.SetValue(this.FirstDownloadPathKey, FirstDownloadPath);
            }
            // SetValue rewrites configInfo.txt, so every start re-saves the file.
            this.SetValue(this.SecondDownloadPathKey, ConfigMgr.SecondDownloadPath);

            foreach (object key in configDic.Keys)
            {
                LogMgr.Instance.write(string.Format("从配置文件读取的数据是：key = {0}， value = {1}", key, configDic[key]));
            }


            // GetDowloadSavePath may create the download folder; its trailing separator puts
            // config.txt inside it.
            string gameConfigPath = string.Format("{0}config.txt", GetDowloadSavePath());
            if (File.Exists(gameConfigPath))
            {
                string gameConfigText = FileOperateTools.ReadFromFile(gameConfigPath);
                try
                {
                    gameConfigDic = MiniJSON.JsonDecode(gameConfigText) as Hashtable;
                }

                catch (System.Exception e)
                {
                    // On a decode exception the file is deleted, so the next SaveGameConfig writes
                    // a fresh one.
                    LogMgr.Instance.write("读取游戏配置失败，" + e.Message);
                    LogMgr.Instance.write("读取游戏配置失败，删除文件" + gameConfigPath);
                    gameConfigDic = new Hashtable();
                    FileOperateTools.DeletFile(gameConfigPath);
                }
            }
            ini.Open(iniFilePath);

            this.GameVersion = ini.ReadValue("Public", "Version", 0);
            this.WebPos = ini.ReadValue("Public", "Pos", 100952);

            ini.Close();
            // Only the exact string "False" deletes the download config, after which
            // ParseDownloadConfig succeeds only once a new file is written; any other value keeps
            // it.
            if (GetValue(isFullPackageWhiteList) == "False")
            {
                FileOperateTools.DeletFile(downloadConfigPath);
            }
            else
            {
                LogMgr.Instance.write("强更白名单模式！");
            }

        }

        /// <summary>
        /// A missing key yields null and ToString then throws; comparisons elsewhere use "True" and
        /// "False", the forms bool.ToString produces.
        /// </summary>
        public string GetValue(string key)
        {
            return configDic[key].ToString();
        }

        /// <summary>
        /// Only keys already in the file are updated; each successful call re-encodes the whole
        /// table and rewrites configInfo.txt.
        /// </summary>
        public void SetValue(string key, string value)
        {
            if (configDic.ContainsKey(key))
            {
                LogMgr.Instance.write("更新配置文件成功，key：" + key + "，value：" + value);
                configDic[key] = value;

                string json = MiniJSON.JsonEncode(configDic);
                FileOperateTools.WriteInFile(json, configPath);
            }
            else
            {
                LogMgr.Instance.write("更新配置文件失败，key：" + key + "，value：" + value);
            }
        }

        /// <summary>
        /// Whitelisted or not forced: download only when nothing is local. Forced: download when
        /// the MD5s differ or nothing is local; e.g. forced, archive present, server MD5 "a",
        /// config.txt MD5 "b" returns true.
        /// </summary>
        public bool GetNeedDownload()
        {

            bool hasFile = GetHasFileInLocal();
            bool isWhite = GetIsWhiteList();
            LogMgr.Instance.write(string.Format("是否是白名单{0}", isWhite));
            if (isWhite)
            {
                return !hasFile;
            }

            bool mustUpdate = GetIsMustUpdate();
            LogMgr.Instance.write(string.Format("是否强更新{0}", mustUpdate));


            if (!mustUpdate)
            {
                return !hasFile;
            };

          
           bool md5Same = this.CheckMD5();
            
            return !md5Same || !hasFile;
        }

        /// <summary>
        /// True when the archive exists, or when it is missing but the unpacked k.exe exists.
        /// </summary>
        private bool GetHasFileInLocal()
        {
            string packagePath = string.Format("{0}{1}", this.GetDowloadSavePath(), this.GetPackageName());
            if (!File.Exists(packagePath))
            {   //压缩包不存在则检查有无解压的包
                string exePath = packagePath.Substring(0, packagePath.Length - 3) + ConfigMgr.exeSubPath;
                bool unpackExists = File.Exists(exePath);
                string log = unpackExists ? "没有压缩包，解压的 " + exePath + " 文件存在" : "没有压缩包，解压的 " + exePath + " 文件也不存在";
                LogMgr.Instance.write(log);
                return unpackExists;
            }
            else
            {
                LogMgr.Instance.write("压缩包 " + packagePath + " 文件存在，没有解压");
                return true;
            }
        }

        /// <summary>
        /// k.exe missing gives true. k.exe and archive both present: the unpack folder is deleted,
        /// or renamed if deletion fails, and the result says whether that worked, so failing both
        /// returns false and the old files are launched. Archive missing with k.exe present gives
        /// false.
        /// </summary>
        public bool GetNeedUNZIP()
        {
            string packagePath = string.Format("{0}{1}", this.GetDowloadSavePath(), this.GetPackageName());
            string exePath = packagePath.Substring(0, packagePath.Length - 3) + ConfigMgr.exeSubPath;
            if (!File.Exists(exePath))
            {
                LogMgr.Instance.write(exePath + " 文件不存在，需要重新解压");
                return true;
            }
            if (File.Exists(packagePath))
            {

                LogMgr.Instance.write("压缩包 " + packagePath + " 文件存在，同时解压文件存在。删除解压文件，重新解压！");
                string unpackPath = packagePath.Substring(0, packagePath.Length - 3);
                bool succ = FileOperateTools.DeletDirectory(unpackPath);
                if (!succ)
                {
                    // Next() is non-negative; if the new name already exists the rename fails and
                    // false is returned.
                    int rand = new Random().Next();
                    string renamedPath = unpackPath + "_" + rand.ToString();
                    succ = FileOperateTools.ReNameDirectory(unpackPath, renamedPath);
                }
                return succ;
            }
            LogMgr.Instance.write(exePath +" 文件存在，不用重解压，直接启动游戏！！");
            return false;
        }

        /// <summary>
        /// Checks the fixed D: path, not the configured value; exceptions are only logged, so the
        /// result is whether the folder exists afterwards.
        /// </summary>
        public bool checkDiskDReady()
        {

            try
            {
                Directory.CreateDirectory(FirstDownloadPath);
            }
            catch (Exception e)
            {
                LogMgr.Instance.write("on checkDiskDReady: "+e.Message);
            }

            return Directory.Exists(FirstDownloadPath);
            
        }
        /// <summary>
        /// When D: is not usable it falls back to AppData\hsqy\Games\; otherwise it returns the
        /// configured first path. Each call touches the disk again.
        /// </summary>
        public string GetDowloadSavePath()
        {
            string downloadPath = "";

            if (this.checkDiskDReady() == false)
            {
                downloadPath = (System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData)
                        + "\\hsqy\\Games\\");
            }
            else
            {
                downloadPath = GetValue(FirstDownloadPathKey);
            }

             
             try
             {
                    if (!string.IsNullOrEmpty(downloadPath) && !Directory.Exists(downloadPath))
                    {
                        LogMgr.Instance.write("GameSavePath: " + downloadPath);
                        LogMgr.Instance.write("createDirectory start");
                        Directory.CreateDirectory(downloadPath);
                        LogMgr.Instance.write("createDirectory end");
                    }

             }
             catch (IOException e)
             {
                    LogMgr.Instance.write("创建文件夹" + downloadPath + "失败！！" + e.Message);
             }
  
                return downloadPath;



        }



        /// <summary>
        /// Whitelisted clients get the intranet URL from configInfo.txt; others need
        /// ParseDownloadConfig to have stored a URL, or get a message, an exit request and an empty
        /// string.
        /// </summary>
        public string GetDownloadURL()
        {
            if (this.GetIsWhiteList())
            {
                return this.GetValue(this.intranetDonwloadUrl);
            }

            if (this.downloadInfo.ContainsKey(this.downloadUrl))
            {
                return this.downloadInfo[this.downloadUrl];
            }
            MessageBox.Show(new Form() { TopMost = true }, "从下载配置中获取包体的下载地址失败！！！");
            Application.Exit();
            return "";

        }

        /// <summary>
        /// The old name from config.txt wins when set and different; e.g. new "b.zip", old "a.zip"
        /// gives "a.zip", old empty gives "b.zip".
        /// </summary>
        public string GetPackageName()
        {
            string name1 = this.GetValue(this.localGamePackageName); //获取新的游戏包名
            string name2 = this.GetOldPackageName();

            if (name1 == name2)
            {
                LogMgr.Instance.write("新旧名称一样：" + name1);
                return name1;
            }
            else
            {
                if (!string.IsNullOrEmpty(name2))
                {
                    LogMgr.Instance.write("新旧名称不一样：" + name1+"， " +name2);
                    return name2;
                }
                return name1;
            }
           
        }


        /// <summary>
        /// Returns "" when config.txt has no old name, which GetPackageName treats as unset.
        /// </summary>
        public string GetOldPackageName()
        {
            if (gameConfigDic == null)
            {
                gameConfigDic = new Hashtable();
            }
            //万一旧包不存在 导致KEY值访问异常
            if (gameConfigDic.ContainsKey(this.oldGamePackageName))
            {
                return gameConfigDic[oldGamePackageName].ToString();
            }
             return "";
            
        }

        public string GetGameConfig(string key)
        {
            if (gameConfigDic == null)
            {
                gameConfigDic = new Hashtable();
            }
            //万一这个包不存在 导致KEY值访问异常
            if (gameConfigDic.ContainsKey(key))
            {
                return gameConfigDic[key].ToString();
            }
            else 
            {
                return "";
            }
        }

        /// <summary>
        /// 游戏自己的配置文件，动态更新也需要使用这个配置文件。
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        public void SaveGameConfig(string key, string value)
        {
            if (gameConfigDic == null)
            {
                gameConfigDic = new Hashtable();
            }
            if (gameConfigDic.ContainsKey(key))
            {
                LogMgr.Instance.write("更新游戏配置文件成功，key：" + key + "，value：" + value);
                gameConfigDic[key] = value;
            }
            else
            {
                gameConfigDic.Add(key, value);
            }

            string json = MiniJSON.JsonEncode(gameConfigDic);
            string gameConfigPath = string.Format("{0}config.txt",this.GetDowloadSavePath());
            FileOperateTools.WriteInFile(json, gameConfigPath);
        }

        /// <summary>
        /// 获得根据SDKName区分的包体上传地址
        /// </summary>
        public string GetDownloadConfigFileURL()
        {
            return this.GetValue(this.packageDownloadUrl);
        }

        /// <summary>
        /// Expects keys URL and MD5, with Must optional; a missing URL or MD5 makes ToString throw.
        /// Values are only added when absent, so a second call does not replace earlier ones.
        /// </summary>
        public void ParseDownloadConfig()
        {

            if (!File.Exists(this.downloadConfigPath))
            {
                LogMgr.Instance.write("从云端下载下载配置文件失败！！！");
                MessageBox.Show(new Form() { TopMost = true }, "从云端下载下载配置文件失败！！！");
                // After the exit request this method returns normally with downloadInfo unchanged.
                Application.Exit();

            }
            else
            {
                string configText = FileOperateTools.ReadFromFile(this.downloadConfigPath);
                IDictionary dictionary = MiniJSON.JsonDecode(configText) as Hashtable;
                if (dictionary == null || dictionary.Count == 0)
                {
                    LogMgr.Instance.write("解析从云端下载下载配置文件失败！文件内容：" + configText);
                    MessageBox.Show(new Form() { TopMost = true }, "解析从云端下载下载配置文件失败！文件内容：" + configText);
                    Application.Exit();

                }
                else
                {
                    LogMgr.Instance.write(string.Format("解析到的下载地址是：{0}，MD5值是：{1}", dictionary["URL"], dictionary["MD5"]));

                    if (!downloadInfo.ContainsKey(this.serverMD5))
                    {
                        downloadInfo.Add(this.serverMD5, dictionary["MD5"].ToString());
                    }
                    if (!downloadInfo.ContainsKey(this.downloadUrl))
                    {
                        downloadInfo.Add(this.downloadUrl, dictionary["URL"].ToString());
                    }
                    if (!downloadInfo.ContainsKey(this.mustUpdate) && dictionary["Must"] != null)
                    {
                        downloadInfo.Add(this.mustUpdate, dictionary["Must"].ToString());
                    }
                }
            }
        }

        /// <summary>
        /// 更新本地的md5值
        /// </summary>
        public void UpdateLocalMD5()
        {
            LogMgr.Instance.write("更新本地的md5值！！！");
            this.SetValue(this.localMD5, this.downloadInfo[this.serverMD5]);
            this.SaveGameConfig("MD5", this.downloadInfo[this.serverMD5]);
        }

        /// <summary>
        /// 获取本次下载到之前设置的MD5值。
        /// </summary>
        public string GetFirstLocalMD5()
        {
            return this.GetValue(this.localMD5);
        }

        /// <summary>
        /// 获取现在最新包的MD5
        /// </summary>
        public string GetSecondLocalMD5()
        {

            return this.GetGameConfig("MD5");
        }

        /// <summary>
        /// 缓存大小
        /// </summary>
        public int GetCacheBufferLength()
        {
            // Convert.ToInt32 throws FormatException when the stored value is not a whole number.
            return Convert.ToInt32(this.GetValue(this.bufferLength));
        }

        /// <summary>
        /// 是否是内部白名单列表
        /// </summary>
        public bool GetIsWhiteList()
        {
            string intranetUrl = this.GetValue(this.intranetDonwloadUrl);
            if (string.IsNullOrEmpty(intranetUrl))
            {
                return false;
            }
            int dashIndex = intranetUrl.LastIndexOf("-");
            int dotIndex = intranetUrl.LastIndexOf(".");
            if (dashIndex < 0 || dotIndex < 0 || dotIndex - dashIndex - 1 <= 0)
            {
                return false;
            }
            string whiteListId = intranetUrl.Substring(dashIndex + 1, dotIndex - dashIndex - 1);
            return this.GetValue(this.isWhiteList) == whiteListId;
        }

        public bool GetIsMustUpdate()
        {
     
            // Only the exact string "True" counts; without ParseDownloadConfig the answer is
            // false.
            return (this.downloadInfo.ContainsKey(this.mustUpdate)) && (this.downloadInfo[this.mustUpdate] == "True");
        }

        /// <summary>
        /// 检测MD5值是否和下载下来的保存的MD5的一致
        /// </summary>
        public bool CheckMD5()
        {
            if (this.downloadInfo.ContainsKey(this.serverMD5))
            {
                bool md5Same = this.GetSecondLocalMD5() == this.downloadInfo[this.serverMD5];
                string log = md5Same ? "MD5对比相同，不需要下载！" : "MD5对比不同，需要重新下载！";
                LogMgr.Instance.write(log);
                return md5Same;
            }
            LogMgr.Instance.write("获取云端MD5失败，需要下载！");
            return false;
        }

        public bool GetIsFullPackageUpdateWiteList()
        {
            return this.GetValue(this.isFullPackageWhiteList) == "True";
        }
    }
}
