/*
 * Static helpers for files and folders. Text files are written and read whole in the system's
 * default ANSI code page. Delete and rename catch exceptions, log them through LogMgr and return
 * false. A file's bytes can be copied into a caller's buffer, and a suffix or bare name can be cut
 * out of a path string. Logger calls DeletFile to clear its log file before opening it.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Text;

namespace DorriVik
{
    class FileOperateTools
    {
        /// <summary>
        /// Bytes come from Encoding.Default, which is also what ReadFromFile decodes with, so a
        /// file written here reads back through it in the same code page.
        /// </summary>
        public static void WriteInFile(string content, string path)
        {
            // Create truncates, so shorter text replaces a longer file whole.
            using (FileStream w = new FileStream(path, FileMode.Create))
            {
                w.Write(Encoding.Default.GetBytes(content), 0, Encoding.Default.GetByteCount(content));
            }
        }

        public static string ReadFromFile(string path)
        {
            StringBuilder buffer = new StringBuilder();
            // FileShare.ReadWrite lets the read go ahead while another stream, such as Logger's
            // open log, still has the file open for writing. The length is taken once here, so
            // bytes appended after opening are not read.
            using (FileStream r = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                long length = r.Length;
                byte[] bufferTemp = new byte[1024];
                int convleng = bufferTemp.Length;
                int result = 0;
                int offset = 0;
                // The decoder keeps a character's bytes that a chunk boundary splits for the next
                // chunk.
                Decoder decoder = Encoding.Default.GetDecoder();
                // Sized by GetMaxCharCount for a full 1024-byte chunk, so GetChars has room for
                // the characters of any one read.
                char[] chars = new char[Encoding.Default.GetMaxCharCount(convleng)];
                // Reads chunks of at most 1024 bytes, tracking the bytes still to read and the
                // next offset; a 2500-byte file takes reads of 1024, 1024 and 452. A zero-byte
                // read ends the loop early if the file shrank.
                while (length > 0)
                {
                    r.Position = offset;
                    if (length < convleng)
                    {
                        result = r.Read(bufferTemp, 0, Convert.ToInt32(length));
                    }
                    else
                    {
                        result = r.Read(bufferTemp, 0, convleng);
                    }

                    if (result == 0)
                    {
                        break;
                    }

                    offset += result;
                    length -= result;

                    buffer.Append(chars, 0, decoder.GetChars(bufferTemp, 0, result, chars, 0));

                    Array.Clear(bufferTemp, 0, 1024);
                }
            }
            return buffer.ToString();
        }

        /// <summary>
        /// Returns true when the file is absent afterwards, including when it never existed;
        /// returns false only when File.Delete threw, after logging the message.
        /// </summary>
        public static bool DeletFile(string path)
        {
            bool result = true;
            if (File.Exists(path))
            {
                try
                {
                    File.Delete(path);
                }
                catch (Exception e)
                {
                    result = false;
                    LogMgr.Instance.write("删除文件失败，" + e.Message);
                }
            }
            return result;
        }

        /// <summary>
        /// Deletes recursively, contents included. It follows the same result rule as DeletFile, so
        /// a missing folder counts as success.
        /// </summary>
        public static bool DeletDirectory(string path)
        {
            bool result = true;
            if (Directory.Exists(path))
            {
                try
                {
                    Directory.Delete(path, true);
                }
                catch (Exception e)
                {
                    result = false;
                    LogMgr.Instance.write("删除文件夹失败，" + e.Message);
                }
            }
            return result;
        }

        /// <summary>
        /// Copies the whole file into buffer, which must already be at least as long as the file,
        /// and returns the file length. Returns -1 for a missing file or an IOException; other
        /// exceptions, such as the one a too-small buffer causes, reach the caller.
        /// </summary>
        public static int ReadFileToBuffer(string path, ref byte[] buffer)
        {
            if (!File.Exists(path))
            {
                return -1;
            }
            try
            {
                using (FileStream fs = File.OpenRead(path))//打开文件输入流
                {
                    fs.Read(buffer, 0, (int)fs.Length);//开始读文件到buffer
                    return (int)fs.Length;
                }
            }
            catch (System.IO.IOException e)
            {
                LogMgr.Instance.write("拷贝文件到byte失败，" + e.Message);
                return -1;
            }
        }

        /// <summary>
        /// A dot in a folder name also counts, so "a.b\c" gives ".b\c".
        /// </summary>
        public static string GetFileSuffix(string path)
        {
            // The result keeps the dot: "a\b.txt" gives ".txt". A path with no '.' gives "".
            int suffixIndex = path.LastIndexOf(".");
            if (suffixIndex < 0) return "";
            return path.Substring(suffixIndex, path.Length - suffixIndex);
        }

        public static string GetFileNameWhithoutSuffix(string path)
        {
            if (File.Exists(path))
                return Path.GetFileNameWithoutExtension(new FileInfo(path).Name);
            // For a path that does not exist, "C:\d\game.zip" gives "game". With no '\' the name
            // starts at index 0, and with no '.' after it the name runs to the end.
            int fileNameBeginIndex = path.LastIndexOf("\\");
            int fileNameEndIndex = path.LastIndexOf(".");
            if (fileNameEndIndex <= fileNameBeginIndex) fileNameEndIndex = path.Length;
            return path.Substring(fileNameBeginIndex + 1, fileNameEndIndex - fileNameBeginIndex - 1);
        }

        /// <summary>
        /// Returns true without moving anything when originName does not exist. Returns false, with
        /// a log line, when Directory.Move throws, for example when newName already exists.
        /// </summary>
        public static bool ReNameDirectory(string originName, string newName)
        {
            bool result = true;
            if (Directory.Exists(originName))
            {
                try
                {
                    Directory.Move(originName, newName);
                }
                catch (Exception e)
                {
                    result = false;
                    LogMgr.Instance.write("重命名文件夹失败，" + e.Message);
                }
            }
            return result;
        }
    }
}
