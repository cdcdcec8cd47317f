/*
 * Writes text lines to one file through a FileStream that start opens and finish closes; write
 * does nothing while no stream is open.
 */
using System;
using System.Text;
using System.IO;

namespace DorriVik
{
    class Logger
    {
        private FileStream fs_;
        private string file_path_;
        Encoding uniEncoding = Encoding.Default;


        /// <summary>
        /// Removing any old file means each run's log starts empty.
        /// </summary>
        public Logger(string _file_path)
        {
            file_path_ = _file_path;
            // delete this file if have existed before
            FileOperateTools.DeletFile(_file_path);
        }

        public void start()
        {
            if (fs_ != null)
            {
                finish();
            }

            fs_ = new FileStream(file_path_, FileMode.Create);
            if (fs_ == null)
            {
                Console.WriteLine(string.Format("open file to write failed {0}", file_path_));
            }
        }

        public void finish()
        {
            if (fs_ == null)
            {
                return;
            }

            fs_.Flush();
            fs_.Close();
            fs_ = null;
        }

        /// <summary>
        /// The separator goes after the text, then the newline, so setting both flags gives the
        /// text with the slashes on the same line, followed by a blank line.
        /// </summary>
        public void write(string _s, bool _is_newline = true, bool _is_seperate = false)
        {
            if (fs_ == null)
            {
                return;
            }
            if (_is_seperate)
            {
                _s += "///////////////////////////////////////////////////////" + Environment.NewLine;
            }
            if (_is_newline)
            {
                _s += Environment.NewLine;
            }
            fs_.Write(uniEncoding.GetBytes(_s), 0, uniEncoding.GetByteCount(_s));
            // Flushing after every write moves each line out of the stream's buffer at once
            // instead of waiting for finish.
            fs_.Flush();
        }
    }
}
