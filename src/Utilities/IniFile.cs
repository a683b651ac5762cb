using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Utilities
{
    /// <summary>
    /// Plain text settings file in the usual INI form: "[Section]" lines, each followed by its
    /// "Key=Value" lines. Section and key names are matched without regard to case.
    /// </summary>
    public class IniFile
    {
        #region Members

        /// <summary>
        /// Full path of the file
        /// </summary>
        private string mc_path;

        #endregion


        #region Constructors

        /// <summary>
        /// An empty path means the program's own INI file: in the program's folder and named after
        /// the program, for example J1939Configurator.ini.
        /// </summary>
        public IniFile(string oc_path)
        {
            if (string.IsNullOrEmpty(oc_path))
            {
                string c_name = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Name ?? "J1939Configurator";
                mc_path = Path.Combine(AppContext.BaseDirectory, c_name + ".ini");
            }
            else
            {
                mc_path = oc_path;
            }
        }

        #endregion


        #region Methods

        /// <summary>
        /// Returns true and the value when the key is in the section. A missing file, section or
        /// key returns false and leaves the value untouched.
        /// </summary>
        public bool ReadString(string oc_section, string oc_key, ref string oc_value)
        {
            List<string> c_lines = ReadLines();
            int sn_line = FindKey(c_lines, oc_section, oc_key);
            if (sn_line < 0)
            {
                return false;
            }
            string c_line = c_lines[sn_line];
            oc_value = c_line.Substring(c_line.IndexOf('=') + 1).Trim();
            return true;
        }

        /// <summary>
        /// Sets the key, adding the section or the key when missing; every other line of the file
        /// is kept. Returns false when the file cannot be written.
        /// </summary>
        public bool WriteString(string oc_section, string oc_key, string oc_value)
        {
            List<string> c_lines = ReadLines();
            string c_entry = oc_key + "=" + oc_value;
            int sn_line = FindKey(c_lines, oc_section, oc_key);
            if (sn_line >= 0)
            {
                c_lines[sn_line] = c_entry;
            }
            else
            {
                int sn_section = c_lines.FindIndex(c_line => IsSection(c_line, oc_section));
                if (sn_section < 0)
                {
                    c_lines.Add("[" + oc_section + "]");
                    c_lines.Add(c_entry);
                }
                else
                {
                    // The key goes after the last non-blank line of the section, so a blank line
                    // before the next section stays where it is.
                    int sn_insert = sn_section + 1;
                    for (int i = sn_section + 1; (i < c_lines.Count) && !c_lines[i].Trim().StartsWith("["); i++)
                    {
                        if (c_lines[i].Trim() != "")
                        {
                            sn_insert = i + 1;
                        }
                    }
                    c_lines.Insert(sn_insert, c_entry);
                }
            }

            try
            {
                File.WriteAllLines(mc_path, c_lines);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Lines of the file; a file that is missing or cannot be read gives no lines.
        /// </summary>
        private List<string> ReadLines()
        {
            try
            {
                return File.ReadAllLines(mc_path).ToList();
            }
            catch (Exception)
            {
                return new List<string>();
            }
        }

        private static bool IsSection(string oc_line, string oc_section)
        {
            return string.Equals(oc_line.Trim(), "[" + oc_section + "]", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Index of the key's line within the section, -1 when the section or key is missing.
        /// </summary>
        private static int FindKey(List<string> oc_lines, string oc_section, string oc_key)
        {
            bool q_inSection = false;
            for (int i = 0; i < oc_lines.Count; i++)
            {
                string c_line = oc_lines[i].Trim();
                if (c_line.StartsWith("["))
                {
                    q_inSection = IsSection(c_line, oc_section);
                }
                else if (q_inSection && (c_line.IndexOf('=') > 0) &&
                    string.Equals(c_line.Substring(0, c_line.IndexOf('=')).Trim(), oc_key, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        }

        #endregion
    }
}
