/*
 * Sends a message id and a string to another window with WM_COPYDATA. SendMessages packs them into
 * an FCDATASTRUCT in unmanaged memory and points a COPYDATASTRUCT at it. It then sends
 * synchronously, hands the return value to an optional callback and frees both blocks.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace DorriVik
{

    class Msg
    {
        // 自定义消息字符串（Custom defined message strings）
        public const int FCMsg_SHOWWND = 1;                 // 激活FC窗口
        public const int FCMsg_SYNCTOKEN = 2;              //发送玩家登陆的token
    }

    /// <summary>
    /// Sequential layout with a Unicode charset marshals wszContent as a pointer to a UTF-16 copy
    /// of the string, so the struct itself holds two uints and that pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct FCDATASTRUCT
    {
        public uint dwMsgID;
        public string wszContent;
        public uint dwData;
    }

    /// <summary>
    /// Matches the Win32 COPYDATASTRUCT layout: a pointer-sized value, a byte count and a data
    /// pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct COPYDATASTRUCT
    {
        public IntPtr dwData;
        public int cbData;
        public IntPtr lpData;
    }

    class WinMsgHelper
    {
        private const int WM_COPYDATA = 0x004A;

        [DllImport("user32.dll", EntryPoint = "SendMessageA")]
        private static extern int SendMessage(IntPtr hwnd, int wMsg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// fegtMsg的web改版
        /// </summary>
        /// <param name="msgId"></param>
        /// <param name="buffer"></param>
        /// <param name="callback"></param>
        public static void SendMessages(int windi, Form1 sender, uint msgId, string buffer, Action<int> callback = null)
        {
            //将要传送的数据打包到FCDATASTRUCT结构中
            FCDATASTRUCT FCDataStruct = new FCDATASTRUCT();
            // WM_COPYDATA has the system copy the cbData bytes at lpData into the receiver. msgId
            // goes in FCDATASTRUCT.dwMsgID and COPYDATASTRUCT.dwData. wParam is the sender's window
            // handle.
            FCDataStruct.dwMsgID = msgId;
            FCDataStruct.wszContent = buffer;
            // dwData carries the string length in characters, not bytes, so "abc" gives 3.
            FCDataStruct.dwData = (uint)buffer.Length;

            IntPtr ptrFCDataStruct = Marshal.AllocHGlobal(Marshal.SizeOf(FCDataStruct));    //分配结构体内存
            Marshal.StructureToPtr(FCDataStruct, ptrFCDataStruct, false);                   //将结构体拷到分配好的内存空间  


            //注意：dwData区域中传递的是结构（FCDATASTRUCT）的大小
            COPYDATASTRUCT myCOPYDATASTRUCT;
            myCOPYDATASTRUCT.dwData = (IntPtr)((long)msgId);
            myCOPYDATASTRUCT.cbData = Marshal.SizeOf(FCDataStruct);
            myCOPYDATASTRUCT.lpData = ptrFCDataStruct;
            //重新封装一个新的COPYDATASTRUCT
            IntPtr ptrCOPYDATASTRUCT = Marshal.AllocHGlobal(Marshal.SizeOf(myCOPYDATASTRUCT));  //分配结构体内存
            Marshal.StructureToPtr(myCOPYDATASTRUCT, ptrCOPYDATASTRUCT, false);                 //将结构体拷到分配好的内存空间

            // SendMessage returns only after the target window has processed the message. The
            // unmanaged blocks therefore stay allocated while it reads them and are freed only
            // afterward.
            int result = SendMessage((IntPtr)windi, WM_COPYDATA, sender.Handle, ptrCOPYDATASTRUCT);
            if (callback != null) callback(result);
            Marshal.FreeHGlobal(ptrCOPYDATASTRUCT);
            //释放内存
            Marshal.FreeHGlobal(ptrFCDataStruct);
        }
    }

}
