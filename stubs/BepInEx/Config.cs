/*
 * Stand-in for the BepInEx configuration file: each plugin's settings live in
 * <ConfigPath>/<GUID>.cfg as [Section] headers and Key = Value lines. Bind returns the value saved
 * in the file, or the default; Save writes every bound entry; binding a new entry or setting a
 * value saves the file while SaveOnConfigSet is on.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string Section;
        internal string Key;
        internal string Description;
        internal abstract string Text { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private T value;

        internal ConfigEntry(ConfigFile file, T value)
        {
            this.file = file;
            this.value = value;
        }

        public T Value
        {
            get { return value; }
            // Unlike BepInEx, which returns without saving when the new value equals the current
            // one and raises SettingChanged otherwise, this stub saves on every set and has no
            // SettingChanged event.
            set
            {
                this.value = value;
                if (file.SaveOnConfigSet) file.Save();
            }
        }

        internal override string Text
        {
            get { return Convert.ToString(value, CultureInfo.InvariantCulture); }
        }
    }

    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<string, string> saved = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            this.path = path;
            SaveOnConfigSet = true;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains("="))
                {
                    int equals = line.IndexOf('=');
                    saved[section + "\n" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
        }

        public bool SaveOnConfigSet { get; set; }

        /// <summary>
        /// A key bound twice gets a second entry here and is written twice, where BepInEx returns
        /// the entry already bound; BepInEx also saves after every new binding, while this stub
        /// saves only when the key was not in the file.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = defaultValue;
            string text;
            if (saved.TryGetValue(section + "\n" + key, out text))
            {
                try { value = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text); }
                catch (Exception) { }
            }
            ConfigEntry<T> entry = new ConfigEntry<T>(this, value) { Section = section, Key = key, Description = description };
            entries.Add(entry);
            if (text == null && SaveOnConfigSet) Save();
            return entry;
        }

        public void Save()
        {
            StringBuilder text = new StringBuilder();
            string section = null;
            foreach (ConfigEntryBase entry in entries)
            {
                if (entry.Section != section)
                {
                    section = entry.Section;
                    text.Append('[').Append(section).Append("]\n\n");
                }
                text.Append("## ").Append(entry.Description).Append('\n');
                text.Append(entry.Key).Append(" = ").Append(entry.Text).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.ToString());
        }
    }
}
