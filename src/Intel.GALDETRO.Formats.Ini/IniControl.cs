using System;
using System.Collections.Generic;
using System.IO;

namespace Intel.GALDETRO.Formats.Ini
{
    /// <summary>
    /// Reads and writes keys of ini (profile) files.
    /// A missing file, section or key reads as an empty string; section and key names match regardless of case.
    /// </summary>
    public static class IniControl
    {
        /// <summary>
        /// Reads the value of a key
        /// </summary>
        /// <param name="path">path to the ini file</param>
        /// <param name="section">section name</param>
        /// <param name="key">key name</param>
        /// <returns>the value, empty when the file, the section or the key is missing</returns>
        public static string IniReadValue(string path, string section, string key)
        {
            return IniReadValues(path, section, key)[0];
        }

        /// <summary>
        /// Reads the values of several keys of one section
        /// </summary>
        /// <param name="path">path to the ini file</param>
        /// <param name="section">section name</param>
        /// <param name="keys">key names</param>
        /// <returns>one value for each key, empty when missing</returns>
        public static string[] IniReadValues(string path, string section, params string[] keys)
        {
            string[] values = new string[keys.Length];
            string[] lines = File.Exists(path) ? File.ReadAllLines(path) : new string[0];
            int sectionEnd;
            for (int i = 0; i < keys.Length; i++)
            {
                int index = FindKey(lines, section, keys[i], out sectionEnd);
                values[i] = index < 0 ? string.Empty : lines[index].Substring(lines[index].IndexOf('=') + 1).Trim();
            }
            return values;
        }

        /// <summary>
        /// Writes the value of a key; the file, the section and the key are created when missing,
        /// an existing key is replaced where it stands
        /// </summary>
        /// <param name="path">path to the ini file</param>
        /// <param name="section">section name</param>
        /// <param name="key">key name</param>
        /// <param name="value">the value</param>
        public static void IniWriteValue(string path, string section, string key, string value)
        {
            List<string> lines = new List<string>(File.Exists(path) ? File.ReadAllLines(path) : new string[0]);
            int sectionEnd;
            int index = FindKey(lines, section, key, out sectionEnd);
            if (index >= 0)
            {
                lines[index] = lines[index].Substring(0, lines[index].IndexOf('=') + 1) + value;
            }
            else if (sectionEnd >= 0)
            {
                lines.Insert(sectionEnd, key + "=" + value);
            }
            else
            {
                lines.Add("[" + section + "]");
                lines.Add(key + "=" + value);
            }
            File.WriteAllLines(path, lines);
        }

        /// <summary>
        /// Finds the line of a key in a section
        /// </summary>
        /// <param name="lines">lines of the file</param>
        /// <param name="section">section name</param>
        /// <param name="key">key name</param>
        /// <param name="sectionEnd">the line after the last entry of the section, -1 when there is no such section</param>
        /// <returns>the line of the key, -1 when missing</returns>
        private static int FindKey(IList<string> lines, string section, string key, out int sectionEnd)
        {
            bool inSection = false;
            sectionEnd = -1;
            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i].Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    if (inSection)
                    {
                        break;
                    }
                    inSection = string.Equals(line.Substring(1, line.Length - 2).Trim(), section, StringComparison.OrdinalIgnoreCase);
                }
                else if (inSection && line.IndexOf('=') >= 0 &&
                         string.Equals(line.Substring(0, line.IndexOf('=')).Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }

                if (inSection && line.Length > 0)
                {
                    sectionEnd = i + 1;
                }
            }
            return -1;
        }
    }
}
