/*
 * Checks how ConfigMgr builds its settings from configInfo.txt and config.ini, how values written
 * with SetValue persist across a fresh singleton, how MiniJSON decodes and re-encodes
 * control-server answers, and how the package download info picks a URL. Each test first calls
 * TestEnv.Configure, which rewrites both files and drops the shared instance, so the next
 * ConfigMgr.Instance rereads them. The tests rely on running one after another, since they share
 * that instance and the files in the application base.
 */
using System.Collections;
using System.IO;
using System.Linq;
using Xunit;

namespace DorriVik.Tests
{
    public class ConfigTests
    {
        [Fact]
        public void SettingsComeFromConfigInfoAndConfigIni()
        {
            string dir = TestEnv.NewDir();
            // The 4096 is written into configInfo.txt as bufferLength, and GetCacheBufferLength
            // must return it unchanged.
            TestEnv.Configure(TestEnv.AppBase, dir, bufferLength: 4096);
            ConfigMgr config = ConfigMgr.Instance;
            Assert.Equal(dir, config.GetDowloadSavePath());
            Assert.Equal(4096, config.GetCacheBufferLength());
            // Version=7 and Pos=200 come from Configure's default ini text.
            Assert.Equal(7, config.GameVersion);
            Assert.Equal(200, config.WebPos);
            Assert.False(config.GetIsFullPackageUpdateWiteList());

            // This ini has Version but no Pos, and the test expects WebPos to fall back to 100952.
            TestEnv.Configure(TestEnv.AppBase, dir, ini: "[Public]\nVersion=3\n");
            Assert.Equal(3, ConfigMgr.Instance.GameVersion);
            Assert.Equal(100952, ConfigMgr.Instance.WebPos);
        }

        [Fact]
        public void SetValueSurvivesANewStartEvenWhenTheFileGetsShorter()
        {
            TestEnv.Configure(TestEnv.AppBase, TestEnv.NewDir());
            // Multibyte text longer than ReadFromFile's 1024-byte chunks.
            string longName = string.Concat(Enumerable.Repeat("幻世契约", 120)) + ".7z";
            // The value is written to configInfo.txt, and Reset drops the instance so the next
            // Instance reads it back from disk.
            ConfigMgr.Instance.SetValue(ConfigMgr.Instance.localGamePackageName, longName);
            ConfigReset.Reset();
            Assert.Equal(longName, ConfigMgr.Instance.GetValue(ConfigMgr.Instance.localGamePackageName));

            // Replacing the long name with a short one shrinks the file. Exactly one closing brace
            // shows that no tail of the older, longer text was left after the new JSON.
            ConfigMgr.Instance.SetValue(ConfigMgr.Instance.localGamePackageName, "a.7z");
            ConfigMgr.Instance.SetValue(ConfigMgr.Instance.SecondDownloadPathKey, "");
            Assert.Equal(1, File.ReadAllText(Path.Combine(TestEnv.AppBase, "configInfo.txt")).Count(c => c == '}'));

            ConfigReset.Reset();
            ConfigMgr config = ConfigMgr.Instance;
            Assert.Equal("a.7z", config.GetValue(config.localGamePackageName));
            // Keys that SetValue never touched keep what Configure wrote: the false whitelist flag
            // reads back as the string False, and the buffer is the default 65536.
            Assert.Equal("False", config.GetValue(config.isFullPackageWhiteList));
            Assert.Equal(65536, config.GetCacheBufferLength());
        }

        [Fact]
        public void ControlServerAnswerDecodesAndBrokenTextGivesNull()
        {
            Hashtable answer = (Hashtable)MiniJSON.JsonDecode("{\"result\":1, \"ts\":1700000000123,\"args\":{\"device_mark\":\"m\\\"\\u00e9\\n\"},\"list\":[1.5,true,null]} trailing");
            Assert.Equal(1, System.Convert.ToInt32(answer["result"]));
            // ts is in milliseconds and has more digits than an int holds. 1700000000123 / 1000 =
            // 1700000000 shows the whole number survived.
            Assert.Equal(1700000000L, System.Convert.ToInt64(answer["ts"]) / 1000);
            Assert.Equal("m\"\u00e9\n", ((Hashtable)answer["args"])["device_mark"]);
            Assert.Equal(new ArrayList { 1.5, true, null }, (ArrayList)answer["list"]);
            // Round trip: encoding and then decoding again must keep the long, the escaped string
            // and the mixed list equal.
            Hashtable back = (Hashtable)MiniJSON.JsonDecode(MiniJSON.JsonEncode(answer));
            Assert.Equal(answer["ts"], back["ts"]);
            Assert.Equal("m\"\u00e9\n", ((Hashtable)back["args"])["device_mark"]);
            Assert.Equal(answer["list"], back["list"]);

            // Null input, an HTML error page and truncated JSON each yield null rather than an
            // exception.
            Assert.Null(MiniJSON.JsonDecode(null));
            Assert.Null(MiniJSON.JsonDecode("<html>bad gateway</html>"));
            Assert.Null(MiniJSON.JsonDecode("{\"result\":"));
        }

        [Fact]
        public void DownloadInfoIsKeptOnlyInFullPackageWhiteListMode()
        {
            string info = Path.Combine(TestEnv.AppBase, "PackageDownloadInfo.json");
            // The info file sits in the app folder, and ParseDownloadConfig reads URL, MD5 and
            // Must from it.
            File.WriteAllText(info, "{\"URL\":\"http://download.game.example/hsqy/p_3.7z\",\"MD5\":\"abc\",\"Must\":\"True\"}");
            // true turns on isFullPackageWhiteList in configInfo.txt.
            TestEnv.Configure(TestEnv.AppBase, TestEnv.NewDir(), true);
            ConfigMgr config = ConfigMgr.Instance;
            config.ParseDownloadConfig();
            Assert.Equal("http://download.game.example/hsqy/p_3.7z", config.GetDownloadURL());
            Assert.True(config.GetIsMustUpdate());
            Assert.True(config.GetNeedDownload());

            config.SetValue(config.intranetDonwloadUrl, "http://intranet.example/hsqy-abc.7z");
            // When isWhiteList equals the info file's MD5 (abc), the intranet URL is used. Any
            // other value, such as ab, falls back to the public URL.
            config.SetValue(config.isWhiteList, "abc");
            Assert.Equal("http://intranet.example/hsqy-abc.7z", config.GetDownloadURL());
            config.SetValue(config.isWhiteList, "ab");
            Assert.Equal("http://download.game.example/hsqy/p_3.7z", config.GetDownloadURL());

            // Rebuilding the settings with whitelist mode off and creating the instance removes
            // PackageDownloadInfo.json.
            TestEnv.Configure(TestEnv.AppBase, TestEnv.NewDir(), false);
            Assert.NotNull(ConfigMgr.Instance);
            Assert.False(File.Exists(info));
        }
    }
}
