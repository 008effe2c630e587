// Stand-in for BepInEx's configuration: ConfigFile (.cfg read and written), ConfigEntry, ConfigDescription, AcceptableValueRange.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>
    /// Unlike the BepInEx constructor, this one takes no saveOnInit argument and never writes a
    /// missing file. Only the first Bind or Save creates it.
    /// </summary>
    public class ConfigFile
    {
        readonly List<(string Section, string Key, ConfigEntryBase Entry)> entries = new List<(string, string, ConfigEntryBase)>();
        // Every value read from the file; unbound ones are written back unchanged.
        readonly Dictionary<(string, string), string> fileValues = new Dictionary<(string, string), string>();
        public string ConfigFilePath { get; }

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            var section = "";
            foreach (var raw in File.ReadAllLines(configPath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                if (line[0] == '[' && line[^1] == ']') { section = line[1..^1].Trim(); continue; }
                var eq = line.IndexOf('=');
                if (eq > 0) fileValues[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var bound = entries.FirstOrDefault(e => e.Section == section && e.Key == key).Entry;
            if (bound != null) return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T>(this, defaultValue, configDescription);
            if (fileValues.TryGetValue((section, key), out var text))
                try { entry.SetQuietly(typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text, true) : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)); }
                catch (Exception) { } // an unreadable value keeps the default
            entries.Add((section, key, entry));
            Save();
            return entry;
        }

        public void Save()
        {
            var text = new StringBuilder();
            var sections = entries.Select(e => e.Section).Concat(fileValues.Keys.Select(k => k.Item1)).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (var section in sections)
            {
                text.Append('[').Append(section).Append("]\n\n");
                foreach (var (_, key, entry) in entries.Where(e => e.Section == section))
                {
                    var description = entry.Description?.Description;
                    if (!string.IsNullOrEmpty(description))
                        foreach (var line in description.Split('\n')) text.Append("## ").Append(line.TrimEnd('\r')).Append('\n');
                    text.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
                    text.Append("# Default value: ").Append(ToText(entry.DefaultValue)).Append('\n');
                    if (entry.Description?.AcceptableValues != null) text.Append(entry.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    text.Append(key).Append(" = ").Append(ToText(entry.BoxedValue)).Append("\n\n");
                }
                foreach (var pair in fileValues.Where(p => p.Key.Item1 == section && !entries.Any(e => e.Section == section && e.Key == p.Key.Item2)))
                    text.Append(pair.Key.Item2).Append(" = ").Append(pair.Value).Append("\n\n");
            }
            var directory = Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath));
            Directory.CreateDirectory(directory);
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal static string ToText(object value) =>
            value is bool b ? (b ? "true" : "false") : value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value?.ToString() ?? "";
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDescription Description { get; }
        public object DefaultValue { get; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }
        protected ConfigEntryBase(ConfigFile file, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            DefaultValue = defaultValue;
            Description = description;
        }
    }

    /// <summary>
    /// Unlike BepInEx's ConfigEntry, setting Value here raises no SettingChanged event.
    /// </summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        internal ConfigEntry(ConfigFile file, T defaultValue, ConfigDescription description) : base(file, defaultValue, description) { SetQuietly(defaultValue); }
        public override Type SettingType => typeof(T);
        // Setting the value clamps it to the acceptable values and saves the file.
        public T Value { get => value; set { SetQuietly(value); ConfigFile.Save(); } }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
        internal void SetQuietly(T newValue) =>
            value = Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(newValue) : newValue;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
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
            if (minValue.CompareTo(maxValue) > 0) throw new ArgumentException("minValue must not exceed maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }
        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + ConfigFile.ToText(MinValue) + " to " + ConfigFile.ToText(MaxValue);
    }
}
