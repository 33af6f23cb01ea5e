using System;
using System.Collections.Generic;
using System.IO;
namespace HDAppLauncherUAC
{
    /// <summary>
    /// Plain INI text ([section] and key=value lines), as the Windows profile API reads it.
    /// A bare name lives in %APPDATA%\HelpDesk\, the folder of HelpDeskLauncher.exe; otherwise the name is a full path.
    /// </summary>
    public class IniFile
    {
        private readonly string path;

        public IniFile(string name, bool isFullPath)
        {
            path = isFullPath ? name : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HelpDesk", name);
        }

        /// <summary>
        /// The key's value, or "" when the file, the section or the key is missing.
        /// </summary>
        public string Read(string key, string section)
        {
            if (!File.Exists(path))
                return string.Empty;
            string[] lines = File.ReadAllLines(path);
            int end;
            int index = Find(lines, key, section, out end);
            return index < 0 ? string.Empty : lines[index].Substring(lines[index].IndexOf('=') + 1).Trim();
        }

        /// <summary>
        /// Replaces the key in its section or adds it (and the section); makes the folder and the file when missing.
        /// </summary>
        public void Write(string key, string value, string section)
        {
            List<string> lines = File.Exists(path) ? new List<string>(File.ReadAllLines(path)) : new List<string>();
            int end;
            int index = Find(lines, key, section, out end);
            string line = key + "=" + value;
            if (index >= 0)
                lines[index] = line;
            else if (end >= 0)
                lines.Insert(end, line);
            else
            {
                lines.Add("[" + section + "]");
                lines.Add(line);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
        }

        /// <summary>
        /// The index of the key's line in the section, or -1; end is where a new key of the section goes (-1: no such section).
        /// </summary>
        private static int Find(IList<string> lines, string key, string section, out int end)
        {
            end = -1;
            bool inSection = false;
            for (int i = 0; i < lines.Count; i++)
            {
                string text = lines[i].Trim();
                if (text.StartsWith("[") && text.EndsWith("]"))
                {
                    inSection = string.Equals(text.Substring(1, text.Length - 2).Trim(), section, StringComparison.OrdinalIgnoreCase);
                    if (inSection)
                        end = i + 1;
                    continue;
                }
                if (!inSection || text.Length == 0)
                    continue;
                end = i + 1;
                int eq = text.IndexOf('=');
                if (eq > 0 && string.Equals(text.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }
    }
}
