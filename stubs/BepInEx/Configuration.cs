// Stands in for BepInEx's configuration (BepInEx.Configuration): a config file of sections and
// entries, where a value already in the file wins over the default, and every entry is written
// back with its description, type, default and acceptable values.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public abstract string ToDescriptionString();
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, string section, string key, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        public string GetSerializedValue() => ToText(BoxedValue);
        /// <summary>
        /// Text the converter can't read throws here; BepInEx instead logs a warning and keeps the
        /// value it had.
        /// </summary>
        public void SetSerializedValue(string text) => BoxedValue = TypeDescriptor.GetConverter(SettingType).ConvertFromInvariantString(text.Trim());
        internal static string ToText(object v) => v is bool b ? (b ? "true" : "false") : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, typeof(T), defaultValue, description)
        {
            m_value = defaultValue;
        }

        // A changed value is saved and raises SettingChanged.
        public T Value
        {
            get => m_value;
            set
            {
                // BepInEx first clamps a new value to the description's acceptable values; this
                // stub stores it as given.
                if (EqualityComparer<T>.Default.Equals(value, m_value)) return;
                m_value = value;
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();
        // Values read from the file, by "section/key", waiting for their entry to be bound.
        private readonly Dictionary<string, string> m_read = new Dictionary<string, string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public IList<ConfigEntryBase> Entries => m_entries.AsReadOnly();

        public void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    // BepInEx's Reload also sets the values of entries already bound; this stub
                    // only keeps the text for entries bound later.
                    m_read[section + "/" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            foreach (ConfigEntryBase e in m_entries)
                if (e.Section == section && e.Key == key) return (ConfigEntry<T>)e;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            m_entries.Add(entry);
            if (m_read.TryGetValue(section + "/" + key, out string text))
            {
                // A value the file can't hold for this type leaves the default.
                try { entry.SetSerializedValue(text); } catch (Exception) { }
            }
            // BepInEx saves the file after binding when SaveOnConfigSet is on; this stub doesn't,
            // so the file is written only by Save or a changed value.
            return entry;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            var text = new StringBuilder();
            var sections = new List<string>();
            foreach (ConfigEntryBase e in m_entries) if (!sections.Contains(e.Section)) sections.Add(e.Section);
            sections.Sort(StringComparer.Ordinal);
            foreach (string section in sections)
            {
                text.Append("[").Append(section).Append("]\n\n");
                foreach (ConfigEntryBase e in m_entries)
                {
                    if (e.Section != section) continue;
                    text.Append("## ").Append(e.Description.Description.Replace("\n", "\n## ")).Append('\n');
                    text.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                    text.Append("# Default value: ").Append(ConfigEntryBase.ToText(e.DefaultValue)).Append('\n');
                    if (e.SettingType.IsEnum) text.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(e.SettingType))).Append('\n');
                    else if (e.Description.AcceptableValues != null) text.Append("# ").Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    text.Append(e.Key).Append(" = ").Append(e.GetSerializedValue()).Append("\n\n");
                }
            }
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
