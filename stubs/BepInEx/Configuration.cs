// Stand-in for the mod loader's configuration (BepInEx.Configuration): a ConfigFile backed by a
// "[Section]" / "Key = Value" text file. Bind reads the value set in the file, or writes the default
// (with its description as a "## " comment) keeping every other line of the file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        // The file's lines as read or last written; unknown entries and comments survive rewrites.
        private readonly List<string> _lines = new List<string>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
                _lines.AddRange(File.ReadAllLines(configPath));
        }

        public string ConfigFilePath { get; private set; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            string text;
            // A missing or unparsable value gets the default written into the file at once, with
            // only ## description lines and the rest of the file kept; BepInEx instead rewrites
            // the whole file in its own layout, adding Setting type and Default value comment
            // lines.
            if (TryRead(section, key, out text) && TryParse(text, out T parsed))
                entry.SetQuietly(parsed);
            else
                Write(section, key, Format(defaultValue), description);
            return entry;
        }

        internal void Write(string section, string key, string value, string description)
        {
            int valueLine = FindKey(section, key);
            if (valueLine >= 0)
            {
                _lines[valueLine] = key + " = " + value;
            }
            else
            {
                int end = SectionEnd(section);
                if (end < 0)
                {
                    if (_lines.Count > 0 && _lines[_lines.Count - 1].Trim().Length > 0) _lines.Add(string.Empty);
                    _lines.Add("[" + section + "]");
                    end = _lines.Count;
                }
                var block = new List<string> { string.Empty };
                if (!string.IsNullOrEmpty(description))
                    foreach (string d in description.Split('\n'))
                        block.Add("## " + d.TrimEnd('\r'));
                block.Add(key + " = " + value);
                _lines.InsertRange(end, block);
            }
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllLines(ConfigFilePath, _lines);
        }

        private bool TryRead(string section, string key, out string value)
        {
            int i = FindKey(section, key);
            value = i >= 0 ? _lines[i].Substring(_lines[i].IndexOf('=') + 1).Trim() : null;
            return i >= 0;
        }

        // Index of the "Key = Value" line under [section], or -1.
        private int FindKey(string section, string key)
        {
            string current = null;
            for (int i = 0; i < _lines.Count; i++)
            {
                string line = _lines[i].Trim();
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                    current = line.Substring(1, line.Length - 2).Trim();
                else if (current == section && !line.StartsWith("#", StringComparison.Ordinal)
                         && line.IndexOf('=') > 0 && line.Substring(0, line.IndexOf('=')).Trim() == key)
                    return i;
            }
            return -1;
        }

        // Index after the last non-blank line of [section], header included (where a new entry goes), or -1.
        private int SectionEnd(string section)
        {
            int end = -1;
            string current = null;
            for (int i = 0; i < _lines.Count; i++)
            {
                string line = _lines[i].Trim();
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    current = line.Substring(1, line.Length - 2).Trim();
                    if (current == section) end = i + 1;
                }
                else if (current == section && line.Length > 0)
                {
                    end = i + 1;
                }
            }
            return end;
        }

        internal static string Format<T>(T value)
        {
            if (value is bool) return (bool)(object)value ? "true" : "false";
            if (value is IFormattable) return ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture);
            return value == null ? string.Empty : value.ToString();
        }

        private static bool TryParse<T>(string text, out T value)
        {
            value = default(T);
            try
            {
                Type type = typeof(T);
                object parsed;
                if (type.IsEnum)
                {
                    if (!Enum.TryParse(type, text, true, out parsed)) return false;
                }
                else if (type == typeof(bool))
                {
                    bool b;
                    if (!bool.TryParse(text, out b)) return false;
                    parsed = b;
                }
                else
                {
                    parsed = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                }
                value = (T)parsed;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public class ConfigEntry<T>
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description;
            _value = defaultValue;
        }

        public ConfigFile ConfigFile { get; private set; }
        public string Section { get; private set; }
        public string Key { get; private set; }
        public T DefaultValue { get; private set; }
        public string Description { get; private set; }

        // Setting the value saves it to the file, as the mod loader does.
        public T Value
        {
            get { return _value; }
            set
            {
                // Every set writes the file and raises nothing; BepInEx clamps to the entry's
                // acceptable values and raises SettingChanged.
                _value = value;
                ConfigFile.Write(Section, Key, ConfigFile.Format(value), Description);
            }
        }

        internal void SetQuietly(T value)
        {
            _value = value;
        }
    }
}
