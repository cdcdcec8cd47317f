/*
 * Event data for multi-part downloads: progress reports positions, total length and speed per
 * part, results report message and error code.
 */
namespace DorriVik
{
    using System;

    public class MultiDownloadProgresEventArgs : EventArgs
    {
        public long startValue;		//文件位置的起止值
        public long curValue;		//当前下载的值
        public long TotalVlue;		//文件总长度
        public long Speed;
        public int id;
        public string Url;
    }
    public class MultiResultEventArgs : EventArgs
    {
        public int id;
        public object msg;
        public int error;
        public string Url;
    }
}
