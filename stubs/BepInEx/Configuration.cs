// Stands in for BepInEx 5's BepInEx.Configuration: a ConfigFile that reads and writes its .cfg
// file in BepInEx's format, keeps unclaimed keys as orphans, and converts values through
// TomlTypeConverter (invariant culture; Color as hex RRGGBBAA; [Flags] enums as "A, B").
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Configuration
{
    public sealed record ConfigDefinition(string Section, string Key)
    {
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? throw new ArgumentNullException(nameof(description));
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public Type ValueType { get; }
        /// <summary>
        /// Unlike BepInEx's acceptable-value classes, these declare no IsValid, so Clamp alone
        /// decides whether a value is kept.
        /// </summary>
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("minValue has to be lower than maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override string ToDescriptionString() => "# Acceptable value range: From " +
            TomlTypeConverter.ConvertToString(MinValue, typeof(T)) + " to " + TomlTypeConverter.ConvertToString(MaxValue, typeof(T));
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            if (acceptableValues == null || acceptableValues.Length == 0)
                throw new ArgumentException("At least one acceptable value is needed", nameof(acceptableValues));
            AcceptableValues = acceptableValues;
        }
        public T[] AcceptableValues { get; }
        public override object Clamp(object value) =>
            value is T v && AcceptableValues.Any(x => x.Equals(v)) ? value : AcceptableValues[0];
        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues);
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
        public ConfigEntryBase ChangedSetting { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            Description = configDescription ?? ConfigDescription.Empty;
            if (Description.AcceptableValues != null && !settingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
                throw new ArgumentException("configDescription.AcceptableValues is for a different type than the type of this setting");
            DefaultValue = defaultValue;
        }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        // Text that does not parse is ignored (with a warning), as BepInEx does: the value stays.
        public void SetSerializedValue(string value)
        {
            try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (Exception e)
            {
                ConfigFile.Log.LogWarning("Config value of setting \"" + Definition + "\" could not be parsed and will be ignored. Reason: " +
                                          e.Message + "; Value: " + value);
            }
        }

        protected T ClampValue<T>(T value) =>
            Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;

        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);

        internal void WriteDescription(TextWriter w)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                w.WriteLine("## " + Description.Description.Replace("\n", "\n## "));
            w.WriteLine("# Setting type: " + SettingType.Name);
            w.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            if (Description.AcceptableValues != null)
                w.WriteLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum)
            {
                w.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
                if (SettingType.IsDefined(typeof(FlagsAttribute), false))
                    w.WriteLine("# Multiple values can be set at the same time by separating them with , (e.g. Debug, Warning)");
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _value = ClampValue(defaultValue);
            configFile.SettingChanged += (sender, args) =>
            {
                if (args.ChangedSetting == this) SettingChanged?.Invoke(sender, args);
            };
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                value = ClampValue(value);
                if (Equals(_value, value)) return;
                _value = value;
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// <summary>
    /// BepInEx's ConfigFile is an IDictionary of its entries. This one only enumerates them and
    /// offers a read-only indexer, Keys, Count and Remove, so Add, ContainsKey and an indexer
    /// setter are not there.
    /// </summary>
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        internal static readonly ManualLogSource Log = new ManualLogSource("BepInEx");
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly BepInPlugin _owner;

        // Private in BepInEx too: plugins reach it by reflection.
        private Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntryBase this[ConfigDefinition key] => _entries[key];
        public ICollection<ConfigDefinition> Keys => _entries.Keys.ToArray();
        public int Count => _entries.Count;
        public bool Remove(ConfigDefinition key) => _entries.Remove(key);
        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => _entries.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Bind, Reload and Save take no lock here. BepInEx guards all three with one lock shared
        /// by the file.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system.");
            ConfigDefinition def = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(def, out ConfigEntryBase had)) return (ConfigEntry<T>)had;
            ConfigEntry<T> entry = new ConfigEntry<T>(this, def, defaultValue, configDescription);
            _entries[def] = entry;
            if (OrphanedEntries.Remove(def, out string text)) entry.SetSerializedValue(text);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public bool TryGetEntry<T>(ConfigDefinition configDefinition, out ConfigEntry<T> entry)
        {
            entry = _entries.TryGetValue(configDefinition, out ConfigEntryBase e) ? (ConfigEntry<T>)e : null;
            return entry != null;
        }

        /// <summary>
        /// Unlike BepInEx, no ConfigReloaded event is raised once the file has been read.
        /// </summary>
        public void Reload()
        {
            OrphanedEntries.Clear();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }
                string[] kv = line.Split('=', 2);
                if (kv.Length != 2) continue;
                ConfigDefinition def = new ConfigDefinition(section, kv[0].Trim());
                if (_entries.TryGetValue(def, out ConfigEntryBase e)) e.SetSerializedValue(kv[1].Trim());
                else OrphanedEntries[def] = kv[1].Trim();
            }
        }

        // Sections sorted by name; within one, bound entries in binding order, then the orphans.
        public void Save()
        {
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (dir != null) Directory.CreateDirectory(dir);
            var all = _entries.Select(x => (def: x.Key, entry: x.Value, text: x.Value.GetSerializedValue()))
                .Concat(OrphanedEntries.Select(x => (def: x.Key, entry: (ConfigEntryBase)null, text: x.Value)));
            using StreamWriter w = new StreamWriter(ConfigFilePath, false, new UTF8Encoding(false));
            if (_owner != null)
            {
                w.WriteLine("## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version);
                w.WriteLine("## Plugin GUID: " + _owner.GUID);
                w.WriteLine();
            }
            foreach (var section in all.GroupBy(x => x.def.Section).OrderBy(x => x.Key, StringComparer.InvariantCulture))
            {
                w.WriteLine("[" + section.Key + "]");
                foreach (var x in section)
                {
                    w.WriteLine();
                    x.entry?.WriteDescription(w);
                    w.WriteLine(x.def.Key + " = " + x.text);
                }
                w.WriteLine();
            }
        }

        // Each handler runs on its own: one that throws is logged and does not stop the others.
        internal void OnSettingChanged(object sender, ConfigEntryBase entry)
        {
            SettingChangedEventArgs args = new SettingChangedEventArgs(entry);
            if (SettingChanged != null)
                foreach (EventHandler<SettingChangedEventArgs> h in SettingChanged.GetInvocationList())
                    try { h(sender, args); }
                    catch (Exception e) { Log.LogError(e); }
            if (SaveOnConfigSet) Save();
        }
    }

    public static class TomlTypeConverter
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Only string, Color, enums and the type codes from Boolean to Decimal convert, and the
        /// set is fixed. BepInEx also converts Vector2, Vector3, Vector4 and Quaternion and lets
        /// plugins add converters, so binding those types throws here.
        /// </summary>
        public static bool CanConvert(Type type) => type == typeof(string) || type == typeof(Color) || type.IsEnum ||
            Type.GetTypeCode(type) is >= TypeCode.Boolean and <= TypeCode.Decimal;

        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType == typeof(string)) return Escape((string)value);
            if (valueType == typeof(bool)) return (bool)value ? "true" : "false";
            if (valueType == typeof(Color))
            {
                Color32 c = (Color)value;
                return $"{c.r:X2}{c.g:X2}{c.b:X2}{c.a:X2}";
            }
            if (valueType.IsEnum) return value.ToString();
            if (!CanConvert(valueType)) throw new InvalidOperationException("Cannot convert from type " + valueType);
            return Convert.ToString(value, Inv);
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == typeof(string)) return Unescape(value);
            if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
            if (valueType == typeof(Color))
            {
                // Only six or eight hex digits parse here, with six meaning opaque: "FF0000"
                // becomes FF0000FF. Unity's ColorUtility.TryParseHtmlString, which BepInEx uses,
                // also accepts three or four digits and colour names.
                string h = value.Trim('#', ' ');
                if ((h.Length != 6 && h.Length != 8) || !uint.TryParse(h, NumberStyles.HexNumber, Inv, out uint n))
                    throw new FormatException("Invalid color string, expected hex #RRGGBBAA");
                if (h.Length == 6) n = n << 8 | 0xFF;
                return (Color)new Color32((byte)(n >> 24), (byte)(n >> 16), (byte)(n >> 8), (byte)n);
            }
            if (!CanConvert(valueType)) throw new InvalidOperationException("Cannot convert to type " + valueType);
            return Convert.ChangeType(value, valueType, Inv);
        }

        // Backslashes and control characters are escaped so a value stays on its one line.
        static string Escape(string s) => (s ?? "").Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");

        static string Unescape(string s)
        {
            StringBuilder b = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\\' && i + 1 < s.Length)
                    c = s[++i] switch { 'n' => '\n', 'r' => '\r', 't' => '\t', char o => o };
                b.Append(c);
            }
            return b.ToString();
        }
    }
}
