using System;
using System.Collections.Generic;
using System.IO;

namespace DorriVik
{
    /// <summary>
    /// Reads an ini file's [section] and key=value lines.
    /// </summary>
    public class INIParser
    {
        private Dictionary<string, string> values = new Dictionary<string, string>();

        /// <summary>
        /// A missing file leaves the parser empty.
        /// </summary>
        public void Open(string path)
        {
            values.Clear();
            if (!File.Exists(path))
            {
                return;
            }
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (equals > 0)
                {
                    values[section + "\n" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
        }

        /// <summary>
        /// The default is given when the key is absent or its value is not a number.
        /// </summary>
        public int ReadValue(string section, string key, int defaultValue)
        {
            string text;
            int value;
            if (values.TryGetValue(section + "\n" + key, out text) && int.TryParse(text, out value))
            {
                return value;
            }
            return defaultValue;
        }

        public void Close()
        {
            values.Clear();
        }
    }
}
