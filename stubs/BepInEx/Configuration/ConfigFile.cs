// Stand-in for BepInEx's ConfigFile, written from the plug-in's calls: binds settings to a .cfg text file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly BepInPlugin owner;
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly List<ConfigDefinition> order = new List<ConfigDefinition>();
        // Values read from the file, bound or not; unbound ones are written back on Save.
        private Dictionary<ConfigDefinition, string> fileValues = new Dictionary<ConfigDefinition, string>();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            fileValues = ReadFile();
            // This saves whether or not the file exists. In BepInEx an existing file is reloaded,
            // and saveOnInit only writes a file that is missing.
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            ConfigDefinition definition = new ConfigDefinition(section, key);
            ConfigEntryBase existing;
            if (entries.TryGetValue(definition, out existing)) return (ConfigEntry<T>)existing;

            Write(defaultValue, typeof(T)); // fails here for a type the file cannot hold
            ConfigEntry<T> entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            string text;
            if (fileValues.TryGetValue(definition, out text)) entry.SetFromFile(text);
            entries[definition] = entry;
            order.Add(definition);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Save()
        {
            StringBuilder sb = new StringBuilder();
            if (owner != null) sb.AppendLine("## Settings file was created by plugin " + owner.Name + " v" + owner.Version).AppendLine("## Plugin GUID: " + owner.GUID).AppendLine();
            IEnumerable<ConfigDefinition> all = order.Concat(fileValues.Keys.Where(d => !entries.ContainsKey(d)));
            foreach (IGrouping<string, ConfigDefinition> section in all.GroupBy(d => d.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.AppendLine("[" + section.Key + "]").AppendLine();
                foreach (ConfigDefinition definition in section)
                {
                    ConfigEntryBase entry;
                    if (!entries.TryGetValue(definition, out entry))
                    {
                        sb.AppendLine(definition.Key + " = " + fileValues[definition]).AppendLine();
                        continue;
                    }
                    foreach (string line in entry.Description.Description.Split('\n').Where(l => l.Trim().Length > 0))
                        sb.AppendLine("## " + line.TrimEnd('\r'));
                    sb.AppendLine("# Setting type: " + entry.SettingType.Name);
                    sb.AppendLine("# Default value: " + Write(entry.DefaultValue, entry.SettingType));
                    if (entry.Description.AcceptableValues != null) sb.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                    sb.AppendLine(definition.Key + " = " + entry.GetSerializedValue()).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        /// <summary>Re-reads the file; each bound entry whose value changed is set without saving and raises SettingChanged.</summary>
        public void Reload()
        {
            // No ConfigReloaded event is raised afterwards, unlike BepInEx's Reload.
            fileValues = ReadFile();
            List<ConfigEntryBase> changed = new List<ConfigEntryBase>();
            foreach (ConfigDefinition definition in order)
            {
                string text;
                if (fileValues.TryGetValue(definition, out text) && entries[definition].SetFromFile(text)) changed.Add(entries[definition]);
            }
            foreach (ConfigEntryBase entry in changed) entry.OnChanged();
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        }

        private Dictionary<ConfigDefinition, string> ReadFile()
        {
            Dictionary<ConfigDefinition, string> values = new Dictionary<ConfigDefinition, string>();
            if (!File.Exists(ConfigFilePath)) return values;
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq > 0) values[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
            return values;
        }

        /// <summary>
        /// Only six types are covered here, whereas BepInEx's TomlTypeConverter also handles enums,
        /// double, long and other types.
        /// </summary>
        internal static string Write(object value, Type type)
        {
            if (type == typeof(string)) return (string)value ?? "";
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (type == typeof(int)) return ((int)value).ToString(CultureInfo.InvariantCulture);
            if (type == typeof(float)) return ((float)value).ToString(CultureInfo.InvariantCulture);
            if (type == typeof(Color)) return ColorUtility.ToHtmlStringRGBA((Color)value);
            if (type == typeof(KeyboardShortcut)) return ((KeyboardShortcut)value).ToString();
            throw new NotSupportedException("The config stand-in cannot hold settings of type " + type.Name);
        }

        internal static bool TryRead<T>(string text, out T value)
        {
            object result = null;
            Type type = typeof(T);
            if (type == typeof(string)) result = text;
            else if (type == typeof(bool) && bool.TryParse(text, out bool b)) result = b;
            else if (type == typeof(int) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) result = i;
            else if (type == typeof(float) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) result = f;
            else if (type == typeof(Color) && ColorUtility.TryParseHtmlString("#" + text, out Color c)) result = c;
            else if (type == typeof(KeyboardShortcut)) result = KeyboardShortcut.Deserialize(text);
            value = result == null ? default(T) : (T)result;
            return result != null;
        }
    }
}
