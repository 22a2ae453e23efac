/*
 * Keeps only a path and, on each call, loads the whole file as a list of lines, finds the
 * [section] header, ends the section at the next line starting with '[' or at the end of the file,
 * and looks the key up inside that span; writes then write every line back. Headers and keys match
 * case-insensitively, with the outer spaces of the line or key part trimmed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace IniFileParser
{
    /// <summary>
    /// Reads and writes values in the [section] and key=value lines of an INI file.
    /// </summary>
    public class IniFile
    {
        string path_;

        public IniFile(string path)
        {
            path_ = path;
        }

        public void IniWriteValue(string section, string key, string value)
        {
            // A missing file starts as an empty list, so the first write creates it holding just
            // the new section header and key.
            List<string> lines = File.Exists(path_) ? File.ReadAllLines(path_).ToList() : new List<string>();
            int sectionLine = FindSection(lines, section);
            if (sectionLine < 0)
            {
                lines.Add("[" + section + "]");
                lines.Add(key + "=" + value);
            }
            else
            {
                int end = SectionEnd(lines, sectionLine);
                int keyLine = FindKey(lines, sectionLine, end, key);
                if (keyLine < 0)
                {
                    // Inserting at the section's end puts a new key after the section's last line,
                    // or at the end of the file when it is the last section.
                    lines.Insert(end, key + "=" + value);
                }
                else
                {
                    lines[keyLine] = key + "=" + value;
                }
            }
            File.WriteAllLines(path_, lines);
        }

        /// <summary>
        /// Returns the value of the key, or an empty string where file, section or key is missing.
        /// </summary>
        public string IniReadValue(string section, string key)
        {
            if (!File.Exists(path_))
            {
                return "";
            }
            List<string> lines = File.ReadAllLines(path_).ToList();
            int sectionLine = FindSection(lines, section);
            if (sectionLine < 0)
            {
                return "";
            }
            int keyLine = FindKey(lines, sectionLine, SectionEnd(lines, sectionLine), key);
            // The value is everything after the first '=', trimmed: 'Port = 63750' gives '63750'.
            return keyLine < 0 ? "" : lines[keyLine].Substring(lines[keyLine].IndexOf('=') + 1).Trim();
        }

        static int FindSection(List<string> lines, string section)
        {
            return lines.FindIndex(line => string.Equals(line.Trim(), "[" + section + "]", StringComparison.OrdinalIgnoreCase));
        }

        static int SectionEnd(List<string> lines, int sectionLine)
        {
            int end = lines.FindIndex(sectionLine + 1, line => line.TrimStart().StartsWith("["));
            return end < 0 ? lines.Count : end;
        }

        static int FindKey(List<string> lines, int sectionLine, int end, string key)
        {
            // With the header at index 2 and the next header at 5, the count 5-2-1 = 2 searches
            // indexes 3 and 4 only, so a key of the same name in another section is never matched.
            return lines.FindIndex(sectionLine + 1, end - sectionLine - 1,
                line => line.Contains("=") && string.Equals(line.Substring(0, line.IndexOf('=')).Trim(), key, StringComparison.OrdinalIgnoreCase));
        }
    }
}
