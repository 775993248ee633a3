// Stand-in for the loader's config system (BepInEx.Configuration): a real INI file with commented, typed, range-checked entries.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), ConfigEntryBase> entries = new Dictionary<(string, string), ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> orphans = new Dictionary<(string, string), string>();
        private bool loading;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath))
                Reload();
            else if (saveOnInit)
                Save();
        }

        public string ConfigFilePath { get; }

        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var id = (section, key);
            if (entries.TryGetValue(id, out ConfigEntryBase existing))
            {
                if (existing is ConfigEntry<T> same)
                    return same;
                throw new InvalidOperationException("[" + section + "] " + key + " is already bound as " + existing.SettingType.Name);
            }
            var entry = new ConfigEntry<T>(this, defaultValue, configDescription ?? new ConfigDescription(string.Empty));
            entries[id] = entry;
            if (orphans.TryGetValue(id, out string saved))
            {
                orphans.Remove(id);
                loading = true;
                try { entry.SetSerializedValue(saved); }
                finally { loading = false; }
            }
            if (SaveOnConfigSet)
                Save();
            return entry;
        }

        public void Reload()
        {
            string section = string.Empty;
            loading = true;
            try
            {
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#"))
                        continue;
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2).Trim();
                        continue;
                    }
                    int eq = line.IndexOf('=');
                    if (eq <= 0)
                        continue;
                    var id = (section, line.Substring(0, eq).Trim());
                    string value = line.Substring(eq + 1).Trim();
                    if (entries.TryGetValue(id, out ConfigEntryBase entry))
                        entry.SetSerializedValue(value);
                    else
                        orphans[id] = value;
                }
            }
            finally
            {
                loading = false;
            }
        }

        public void Save()
        {
            var text = new StringBuilder();
            // The same fixed header is always written. BepInEx writes the owning plugin's name,
            // version and GUID instead, and only when the file has an owner.
            text.AppendLine("## Settings file of the loader's config system");
            text.AppendLine();
            var sections = entries.Keys.Concat(orphans.Keys).Select(k => k.Item1).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                text.AppendLine("[" + section + "]");
                text.AppendLine();
                foreach (var pair in entries.Where(e => e.Key.Item1 == section).OrderBy(e => e.Key.Item2, StringComparer.Ordinal))
                {
                    ConfigEntryBase entry = pair.Value;
                    foreach (string line in entry.Description.Description.Split('\n'))
                        if (line.Trim().Length > 0)
                            text.AppendLine("## " + line.Trim());
                    text.AppendLine("# Setting type: " + entry.SettingType.Name);
                    text.AppendLine("# Default value: " + ConfigConverter.ToText(entry.DefaultValue));
                    if (entry.Description.AcceptableValues != null)
                        text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                    text.AppendLine(pair.Key.Item2 + " = " + entry.GetSerializedValue());
                    text.AppendLine();
                }
                foreach (var pair in orphans.Where(o => o.Key.Item1 == section).OrderBy(o => o.Key.Item2, StringComparer.Ordinal))
                {
                    text.AppendLine(pair.Key.Item2 + " = " + pair.Value);
                    text.AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
        }

        internal void OnValueSet()
        {
            if (SaveOnConfigSet && !loading)
                Save();
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            // A null description becomes empty and the tags are dropped, whereas BepInEx throws on
            // a null description and keeps the tags.
            Description = description ?? string.Empty;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }

        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);

        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            // Equal bounds pass here, whereas BepInEx also rejects a minimum equal to the maximum.
            if (maxValue.CompareTo(minValue) < 0)
                throw new ArgumentException("minValue must be lower than maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }

        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0)
                return MinValue;
            if (MaxValue.CompareTo(value) < 0)
                return MaxValue;
            return value;
        }

        public override string ToDescriptionString()
        {
            return "# Acceptable value range: From " + ConfigConverter.ToText(MinValue) + " to " + ConfigConverter.ToText(MaxValue);
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }

        public Type SettingType { get; }

        public object DefaultValue { get; }

        public ConfigDescription Description { get; }

        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue()
        {
            return ConfigConverter.ToText(BoxedValue);
        }

        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = ConfigConverter.FromText(value, SettingType);
            }
            catch (Exception)
            {
                // An unreadable value keeps the one already in memory, as the loader does.
            }
        }

        protected object ClampValue(object value)
        {
            return Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile configFile, T defaultValue, ConfigDescription description)
            : base(configFile, typeof(T), defaultValue, description)
        {
            value = (T)ClampValue(defaultValue);
        }

        public T Value
        {
            get => value;
            set
            {
                T clamped = (T)ClampValue(value);
                if (Equals(this.value, clamped))
                    return;
                this.value = clamped;
                // No SettingChanged event is raised here, whereas BepInEx raises one on the entry
                // and on the file before saving.
                ConfigFile.OnValueSet();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    internal static class ConfigConverter
    {
        internal static string ToText(object value)
        {
            if (value is bool b)
                return b ? "true" : "false";
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        }

        internal static object FromText(string text, Type type)
        {
            // Strings come back exactly as written. BepInEx escapes backslashes, newlines and
            // similar characters on save and unescapes them on load.
            if (type == typeof(string))
                return text;
            if (type.IsEnum)
                return Enum.Parse(type, text, true);
            if (type == typeof(bool))
                return bool.Parse(text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
