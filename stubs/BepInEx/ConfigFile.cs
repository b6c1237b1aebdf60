// Stand-in for BepInEx's config file: Bind makes a typed entry whose value is read from the .cfg
// file if it holds one, and the file is written again whenever an entry is bound or set. Values
// the file holds for entries nobody bound are kept. The bound entries can be listed.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> fileValues = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                Read();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => entries.Select(entry => new KeyValuePair<ConfigDefinition, ConfigEntryBase>(entry.Definition, entry)).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Only entries of type T are searched, so binding a section and key already bound with
            // another type adds a second entry for them. BepInEx returns the existing entry cast
            // to T, which throws when the types differ.
            var existing = entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key);
            if (existing != null)
            {
                return existing;
            }
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, description);
            if (fileValues.TryGetValue((section, key), out string text))
            {
                entry.SetSerializedValue(text);
            }
            entries.Add(entry);
            Save();
            return entry;
        }

        private void Read()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                }
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains("="))
                {
                    int split = line.IndexOf('=');
                    fileValues[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
                }
            }
        }

        public void Save()
        {
            foreach (ConfigEntryBase entry in entries)
            {
                fileValues[(entry.Definition.Section, entry.Definition.Key)] = entry.GetSerializedValue();
            }
            var text = new StringBuilder();
            foreach (var section in fileValues.GroupBy(pair => pair.Key.Item1))
            {
                text.AppendLine($"[{section.Key}]").AppendLine();
                foreach (var pair in section)
                {
                    ConfigEntryBase entry = entries.FirstOrDefault(e => e.Definition.Section == section.Key && e.Definition.Key == pair.Key.Item2);
                    if (entry != null)
                    {
                        text.AppendLine($"## {entry.Description}");
                        text.AppendLine($"# Setting type: {entry.SettingType.Name}");
                        text.AppendLine($"# Default value: {entry.Serialize(entry.DefaultValue)}");
                    }
                    text.AppendLine($"{pair.Key.Item2} = {pair.Value}").AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }

    public sealed class ConfigDefinition
    {
        /// <summary>
        /// Names are not checked here, and the class keeps reference equality. BepInEx rejects
        /// sections or keys holding characters such as = or a newline, and compares definitions by
        /// section and key.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, string description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public string Description { get; }
        public abstract object BoxedValue { get; set; }

        internal string GetSerializedValue() => Serialize(BoxedValue);

        internal string Serialize(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        // A value the file cannot give as this type leaves the entry as it was.
        internal void SetSerializedValue(string text)
        {
            try
            {
                BoxedValue = SettingType.IsEnum ? Enum.Parse(SettingType, text, true) : Convert.ChangeType(text, SettingType, CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
            {
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, string description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            value = defaultValue;
        }

        public T Value
        {
            get => value;
            // Every set writes the file, even when the value is unchanged. BepInEx ignores a set
            // to an equal value and saves only on a change.
            set
            {
                this.value = value;
                ConfigFile.Save();
            }
        }

        public override object BoxedValue
        {
            get => value;
            set => this.value = (T)value;
        }
    }
}
