/*
 * Process-wide log front end. The first use of Instance creates a LogMgr, which makes the Log
 * folder under the application base, wraps Log\log.txt in a Logger and opens it. Every write then
 * prefixes the current local time.
 */
using System;
using System.IO;

namespace DorriVik
{
    class LogMgr
    {
        protected static LogMgr sInstance = null;

        private Logger logger_;

        public static LogMgr Instance
        {
            get
            {
                return GetInstance();
            }
        }
        /// <summary>
        /// Creates the single instance lazily on the first call; later calls return the same
        /// object.
        /// </summary>
        public static LogMgr GetInstance()
        {
            if (LogMgr.sInstance == null)
            {
                LogMgr.sInstance = new LogMgr();
            }
            return LogMgr.sInstance;
        }

        public LogMgr()
        {
            string strDir = string.Format("{0}\\Log\\", AppDomain.CurrentDomain.SetupInformation.ApplicationBase);
            if (!Directory.Exists(strDir))
                Directory.CreateDirectory(strDir);    //创建目录对象的全部目录树，用来储存文件
            string strFilename = string.Format("{0}log.txt", strDir);
            logger_ = new Logger(strFilename);
            this.start();
        }

        public Logger get_logger()
        {
            return logger_;
        }

        /// <summary>
        /// Closing first lets start be used to reopen the log; Logger.start recreates the file,
        /// emptying it.
        /// </summary>
        public void start()
        {
            logger_.finish();
            logger_.start();
        }

        public void finish()
        {
            logger_.finish();
        }

        public void write(string _s, bool _is_newline = true, bool _is_seperate = false)
        {
            _s = string.Format("{0}: {1}", DateTime.Now.ToString(), _s);
            logger_.write(_s, _is_newline, _is_seperate);
        }
    }
}
