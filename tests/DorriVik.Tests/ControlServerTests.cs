/*
 * Drives ControlServerHelper.PostDeviceInit against a FakeHost set as the default web proxy, so
 * the control-server request lands on loopback and its full URL can be inspected. The first test
 * checks that the query carries the current device mark, MAC and app version, and that the
 * returned mark is stored both in memory and in config.txt. The second checks that a refusal and
 * an unreachable server both return false and leave the mark as it was.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using PrineNor;
using Xunit;

namespace DorriVik.Tests
{
    public class ControlServerTests
    {
        [Fact]
        public void DeviceInitSendsThisMachineAndSavesTheMarkItGetsBack()
        {
            string dir = TestEnv.NewDir();
            TestEnv.Configure(TestEnv.AppBase, dir);
            using (FakeHost host = new FakeHost((url, range) => FakeHost.Reply("{\"result\":1,\"ts\":1700000000000,\"args\":{\"device_mark\":\"mark-42\"}}")))
            {
                WebRequest.DefaultWebProxy = host.Proxy;
                // Init fills the device data the query reports. The old mark set next is what the
                // request must carry.
                DeviceInfoUtil.Init();
                DeviceInfoUtil.SetDeviceMark("old-mark");

                Assert.True(ControlServerHelper.PostDeviceInit());

                string sent = host.Find("/XControl/v2/servlet/DeviceInit?");
                Assert.Contains("device_mark=old-mark", sent);
                // The MAC is matched in escaped form and bounded by & on both sides, so a mere
                // prefix cannot pass.
                Assert.Contains("&mac=" + HttpRequest.Escape(DeviceInfoUtil.GetMac()) + "&", sent);
                // 7 is the Version from Configure's default config.ini.
                Assert.Contains("&app_ver=7&", sent);
                Assert.Equal("mark-42", DeviceInfoUtil.GetDeviceMark());
                // dir is the download folder, and config.txt lives in it.
                Assert.Contains("\"DeviceMark\":\"mark-42\"", File.ReadAllText(dir + "config.txt"));
            }
        }

        [Fact]
        public void DeviceInitFailsOnARefusalAndOnAnUnreachableServer()
        {
            TestEnv.Configure(TestEnv.AppBase, TestEnv.NewDir());
            DeviceInfoUtil.SetDeviceMark("kept");
            using (FakeHost host = new FakeHost((url, range) => FakeHost.Reply("{\"result\":0,\"args\":{\"error_msg\":\"no mac\"}}")))
            {
                WebRequest.DefaultWebProxy = host.Proxy;
                Assert.False(ControlServerHelper.PostDeviceInit());
                // result 0 is a refusal, and its error_msg is expected in the log.
                Assert.Contains("DeviceInit failed, message:no mac", TestEnv.Log());
            }

            // Binding port 0 and then stopping leaves a free port that nothing listens on, so the
            // proxy connection is refused.
            TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            int port = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", port);
            Assert.False(ControlServerHelper.PostDeviceInit());
            Assert.Equal("kept", DeviceInfoUtil.GetDeviceMark());
            // Neither failure wrote DeviceMark to the game config, so it reads as empty.
            Assert.Equal("", ConfigMgr.Instance.GetGameConfig("DeviceMark"));
        }
    }
}
