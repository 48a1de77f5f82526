/*
 * Stores settings in a line-based text file and reads the whole file again on each call, with no
 * cache, so changes made to the file between calls are seen. Reads and writes both locate the key
 * with FindKey; a write then replaces, inserts or appends a line and saves every line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace io.api
{
    /// <summary>
    /// INI file of [SECTION] and KEY=value lines. The file is created when first written; a write
    /// changes the key in place and keeps every other line.
    /// </summary>
    public class clsIni
    {
        public string FilePath { get; private set; }

        public clsIni(string filePath)
        {
            FilePath = filePath;
        }

        private List<string> ReadLines()
        {
            // A missing file reads as no lines, so every read returns its default.
            return File.Exists(FilePath) ? File.ReadAllLines(FilePath).ToList() : new List<string>();
        }

        /// <summary>
        /// Index of the key's line inside the section, or -1. sectionEnd is the index after the
        /// section's last line, or -1 when the section is missing.
        /// </summary>
        private int FindKey(List<string> lines, string section, string key, out int sectionEnd)
        {
            sectionEnd = -1;
            bool inSection = false;
            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i].Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    // Reaching the next header ends the search, so only the first section with
                    // this name is searched.
                    if (inSection)
                        return -1;
                    // Section names are compared after trimming and are case-sensitive.
                    inSection = line.Substring(1, line.Length - 2).Trim() == section;
                    if (inSection)
                        sectionEnd = i + 1;
                    continue;
                }
                if (!inSection)
                    continue;
                // Only non-blank lines move sectionEnd, so a new key goes after the section's last
                // entry. For example, with ["[A]", "x=1", "", "[B]"], sectionEnd is 2 and y is
                // inserted before the blank line.
                if (line.Length > 0)
                    sectionEnd = i + 1;
                int eq = line.IndexOf('=');
                // eq > 0 skips lines that have no '=' or start with one; the first matching key
                // wins.
                if (eq > 0 && line.Substring(0, eq).Trim() == key)
                    return i;
            }
            return -1;
        }

        public string ReadString(string section, string key, string defaultValue)
        {
            var lines = ReadLines();
            int i = FindKey(lines, section, key, out _);
            if (i < 0)
                return defaultValue;
            string line = lines[i];
            // The value is everything after the first '=', so "a=b=c" reads as "b=c".
            return line.Substring(line.IndexOf('=') + 1).Trim();
        }

        public int ReadInteger(string section, string key, int defaultValue)
        {
            return int.TryParse(ReadString(section, key, ""), out int value) ? value : defaultValue;
        }

        public void WriteString(string section, string key, string value)
        {
            var lines = ReadLines();
            int i = FindKey(lines, section, key, out int sectionEnd);
            if (i >= 0)
                lines[i] = key + "=" + value;
            else if (sectionEnd >= 0)
                lines.Insert(sectionEnd, key + "=" + value);
            else
            {
                lines.Add("[" + section + "]");
                lines.Add(key + "=" + value);
            }
            File.WriteAllLines(FilePath, lines);
        }

        public void WriteInteger(string section, string key, int value)
        {
            WriteString(section, key, value.ToString());
        }
    }
}
