// Stand-in for BepInEx's configuration: a .cfg file of [Section] headers and "Key = value" lines.
// Binding takes the value already in the file, and every change writes all entries back to it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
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
        internal ConfigEntryBase(ConfigFile file, ConfigDefinition definition, string description)
        {
            ConfigFile = file;
            Definition = definition;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public string Description { get; }
        internal abstract string Serialized { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T value, string description)
            : base(file, definition, description)
        {
            _value = value;
        }

        public T Value
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => _value;
            // Every set writes the whole file here, even when the value is unchanged, and raises
            // no SettingChanged event, which BepInEx's entry does.
            set
            {
                _value = value;
                ConfigFile.Save();
            }
        }

        internal override string Serialized => Convert.ToString(_value, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigFile
    {
        // Values read from the file, kept in file order so that entries nobody binds survive a save.
        private readonly List<(string Section, string Key)> _order = new List<(string, string)>();
        private readonly Dictionary<(string, string), string> _raw = new Dictionary<(string, string), string>();
        private readonly Dictionary<(string, string), ConfigEntryBase> _entries = new Dictionary<(string, string), ConfigEntryBase>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string line in File.ReadAllLines(configPath).Select(l => l.Trim()))
            {
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains("="))
                {
                    int split = line.IndexOf('=');
                    Remember((section, line.Substring(0, split).Trim()), line.Substring(split + 1).Trim());
                }
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var id = (section, key);
            T value = defaultValue;
            if (_raw.TryGetValue(id, out string text))
            {
                // Text is parsed with Convert.ChangeType, so an enum or other non-IConvertible
                // type quietly keeps its default here, while BepInEx parses such types with its
                // own converters.
                try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException) { }
            }
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), value, description);
            Remember(id, entry.Serialized);
            _entries[id] = entry;
            Save();
            return entry;
        }

        /// <summary>
        /// The file is written without BepInEx's header and without the setting-type and
        /// default-value lines that BepInEx puts under each description.
        /// </summary>
        public void Save()
        {
            var text = new StringBuilder();
            foreach (var group in _order.GroupBy(id => id.Section))
            {
                text.AppendLine($"[{group.Key}]").AppendLine();
                foreach (var id in group)
                {
                    if (_entries.TryGetValue(id, out ConfigEntryBase entry))
                    {
                        text.AppendLine("## " + entry.Description).AppendLine($"{id.Key} = {entry.Serialized}").AppendLine();
                    }
                    else text.AppendLine($"{id.Key} = {_raw[id]}").AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        private void Remember((string, string) id, string text)
        {
            if (!_raw.ContainsKey(id)) _order.Add(id);
            _raw[id] = text;
        }
    }
}
