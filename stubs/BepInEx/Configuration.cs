// Stand-in for BepInEx: BepInEx.Configuration — a .cfg file read and written for real ([Section], key = value, # comments).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? ""; AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (minValue.CompareTo(maxValue) > 0) throw new ArgumentException("minValue must be lower than maxValue");
            MinValue = minValue; MaxValue = maxValue;
        }
        public override object Clamp(object value)
        {
            var v = (T)value;
            if (v.CompareTo(MinValue) < 0) return MinValue;
            if (v.CompareTo(MaxValue) > 0) return MaxValue;
            return v;
        }
        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + ConfigFile.Serialize(MinValue) + " to " + ConfigFile.Serialize(MaxValue);
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        /// <summary>
        /// The acceptable-value range is not checked against the setting's type here; BepInEx
        /// throws an ArgumentException when the two differ.
        /// </summary>
        protected ConfigEntryBase(ConfigFile file, string section, string key, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file; Section = section; Key = key; SettingType = type; DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        internal string GetSerializedValue() => ConfigFile.Serialize(BoxedValue);
        internal void SetSerializedValue(string text)
        {
            // A value that does not parse is printed to standard output and the setting keeps its
            // current value; BepInEx sends this warning through its own logger instead.
            try { BoxedValue = ConfigFile.Deserialize(text, SettingType); }
            catch (Exception) { System.Console.Out.WriteLine($"[Warning:BepInEx] Config value of setting \"{Section}.{Key}\" could not be parsed and will be ignored: {text}"); }
        }
        protected object ClampValue(object value) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, typeof(T), defaultValue, description)
        {
            _value = (T)ClampValue(defaultValue);
        }

        public new T DefaultValue => (T)base.DefaultValue;

        public T Value
        {
            get => _value;
            set
            {
                value = (T)ClampValue(value);
                if (Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnEntryChanged();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        private readonly object _lock = new object();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        // Values read from the file that no Bind has claimed yet; kept so that saving does not lose them.
        private readonly List<(string section, string key, string value)> _orphans = new List<(string, string, string)>();
        private bool _loading;

        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Load();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            lock (_lock)
            {
                var existing = _entries.FirstOrDefault(e => e.Section == section && e.Key == key);
                if (existing != null)
                {
                    if (existing is ConfigEntry<T> same) return same;
                    throw new ArgumentException($"The setting {section}.{key} is already bound as {existing.SettingType.Name}");
                }
                var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
                _entries.Add(entry);
                int i = _orphans.FindIndex(o => o.section == section && o.key == key);
                if (i >= 0)
                {
                    _loading = true;
                    try { entry.SetSerializedValue(_orphans[i].value); } finally { _loading = false; }
                    _orphans.RemoveAt(i);
                }
                // Every Bind saves the file; BepInEx does so only while the file's SaveOnConfigSet
                // is true, a switch this stub does not have.
                Save();
                return entry;
            }
        }

        public void Save()
        {
            lock (_lock)
            {
                var sections = _entries.Select(e => e.Section).Concat(_orphans.Select(o => o.section)).Distinct().OrderBy(s => s, StringComparer.Ordinal);
                var sb = new StringBuilder();
                foreach (var section in sections)
                {
                    // No header naming the owning plug-in is written; BepInEx writes one when the
                    // file was created with the plug-in's metadata.
                    sb.Append('[').Append(section).Append("]\n\n");
                    foreach (var e in _entries.Where(e => e.Section == section))
                    {
                        foreach (var line in e.Description.Description.Replace("\r", "").Split('\n'))
                            if (line.Length > 0) sb.Append("## ").Append(line).Append('\n');
                        sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                        sb.Append("# Default value: ").Append(Serialize(e.DefaultValue)).Append('\n');
                        if (e.Description.AcceptableValues != null) sb.Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                        else if (e.SettingType.IsEnum) sb.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(e.SettingType))).Append('\n');
                        sb.Append(e.Key).Append(" = ").Append(e.GetSerializedValue()).Append("\n\n");
                    }
                    foreach (var o in _orphans.Where(o => o.section == section))
                        sb.Append(o.key).Append(" = ").Append(o.value).Append("\n\n");
                }
                var dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
            }
        }

        private void Load()
        {
            lock (_lock)
            {
                _loading = true;
                try
                {
                    string section = "";
                    foreach (var raw in File.ReadAllLines(ConfigFilePath))
                    {
                        var line = raw.Trim();
                        if (line.Length == 0 || line.StartsWith("#")) continue;
                        if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                        int eq = line.IndexOf('=');
                        if (eq < 0) continue;
                        string key = line.Substring(0, eq).Trim(), value = line.Substring(eq + 1).Trim();
                        var entry = _entries.FirstOrDefault(e => e.Section == section && e.Key == key);
                        if (entry != null) entry.SetSerializedValue(value);
                        else { _orphans.RemoveAll(o => o.section == section && o.key == key); _orphans.Add((section, key, value)); }
                    }
                }
                finally { _loading = false; }
            }
        }

        internal void OnEntryChanged()
        {
            // Every change made outside Load, or outside a Bind's read of an orphan value, is
            // saved at once, with no SaveOnConfigSet switch to turn this off.
            if (!_loading) Save();
        }

        internal static string Serialize(object value)
        {
            switch (value)
            {
                case null: return "";
                case bool b: return b ? "true" : "false";
                case string s: return s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
                case float f: return f.ToString("R", CultureInfo.InvariantCulture);
                case double d: return d.ToString("R", CultureInfo.InvariantCulture);
                case IFormattable fm: return fm.ToString(null, CultureInfo.InvariantCulture);
                default: return value.ToString();
            }
        }

        internal static object Deserialize(string text, Type type)
        {
            if (type == typeof(string)) return Unescape(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(bool)) return bool.Parse(text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        private static string Unescape(string text)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c != '\\' || i + 1 == text.Length) { sb.Append(c); continue; }
                char n = text[++i];
                sb.Append(n == 'n' ? '\n' : n == 'r' ? '\r' : n == 't' ? '\t' : n);
            }
            return sb.ToString();
        }
    }
}
