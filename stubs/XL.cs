// Stand-in for the managed face of the Xunlei download engine, a native Windows engine that this
// machine can't have: a task is kept behind a handle and downloaded with WebClient.
using System;
using System.Collections.Generic;
using System.Net;

namespace DorriVik
{
    public class XL
    {
        public struct DownTaskInfo
        {
            public int fail_code;
        }

        public class DownTaskParam
        {
            public string szTaskUrl;
            public string szFilename;
            public string szSavePath;
        }

        private static Dictionary<IntPtr, DownTaskParam> tasks = new Dictionary<IntPtr, DownTaskParam>();

        public static bool XL_Init()
        {
            return true;
        }

        public static IntPtr XL_CreateTask(DownTaskParam param)
        {
            IntPtr handle = (IntPtr)(tasks.Count + 1);
            tasks[handle] = param;
            return handle;
        }

        public static bool XL_StartTask(IntPtr task)
        {
            DownTaskParam param = tasks[task];
            new WebClient().DownloadFileAsync(new Uri(param.szTaskUrl), param.szSavePath + param.szFilename);
            return true;
        }
    }
}
