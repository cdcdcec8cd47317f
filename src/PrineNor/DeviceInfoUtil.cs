using System;
using System.Globalization;
using System.Management;
using System.Net.NetworkInformation;
using System.Windows.Forms;
using DorriVik;
using Microsoft.VisualBasic.Devices;

namespace PrineNor
{
    /// <summary>
    /// This machine's facts, read once by Init, and the device mark that the control server gave.
    /// </summary>
    public static class DeviceInfoUtil
    {
        private static bool inited;
        private static string os, osVer, mac, memory, tz, lang, cpu, graph, board, brand, model;
        private static int width, height;
        private static string deviceMark = "";

        public static void Init()
        {
            if (inited)
            {
                return;
            }
            os = Environment.OSVersion.Platform.ToString();
            osVer = Environment.OSVersion.Version.ToString();
            mac = "";
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                byte[] address = adapter.GetPhysicalAddress().GetAddressBytes();
                if (adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback && address.Length > 0)
                {
                    mac = BitConverter.ToString(address);
                    break;
                }
            }
            memory = new ComputerInfo().TotalPhysicalMemory.ToString();
            tz = TimeZoneInfo.Local.Id;
            lang = CultureInfo.CurrentCulture.Name;
            width = Screen.PrimaryScreen.Bounds.Width;
            height = Screen.PrimaryScreen.Bounds.Height;
            cpu = QueryWmi("Win32_Processor", "Name");
            graph = QueryWmi("Win32_VideoController", "Name");
            board = QueryWmi("Win32_BaseBoard", "Product");
            brand = QueryWmi("Win32_ComputerSystem", "Manufacturer");
            model = QueryWmi("Win32_ComputerSystem", "Model");
            inited = true;
        }

        /// <summary>
        /// The first instance's property, or "" where WMI is missing (Mono throws
        /// NotImplementedException).
        /// </summary>
        private static string QueryWmi(string className, string property)
        {
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT " + property + " FROM " + className))
                {
                    foreach (ManagementBaseObject item in searcher.Get())
                    {
                        return Convert.ToString(item[property]);
                    }
                }
            }
            catch (Exception e)
            {
                LogMgr.Instance.write("读取" + className + "失败：" + e.Message);
            }
            return "";
        }

        public static void SetDeviceMark(string mark)
        {
            deviceMark = mark;
        }

        public static string GetDeviceMark()
        {
            return deviceMark;
        }

        public static string GetOS()
        {
            return os;
        }

        public static string GetOSVer()
        {
            return osVer;
        }

        public static string GetMac()
        {
            return mac;
        }

        public static string GetMemory()
        {
            return memory;
        }

        public static string GetTz()
        {
            return tz;
        }

        public static string GetLang()
        {
            return lang;
        }

        public static int GetWidth()
        {
            return width;
        }

        public static int GetHeight()
        {
            return height;
        }

        public static string GetCPU()
        {
            return cpu;
        }

        public static string GetGraph()
        {
            return graph;
        }

        public static string GetBoard()
        {
            return board;
        }

        public static string GetBrand()
        {
            return brand;
        }

        public static string GetModel()
        {
            return model;
        }
    }
}
