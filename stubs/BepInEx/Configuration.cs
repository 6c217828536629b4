// Stand-in for BepInEx 5 configuration (BepInEx.dll), namespace BepInEx.Configuration: a .cfg
// file of bound entries. Values found in the file are kept as orphans until their entry is bound;
// binding a new entry or changing a value saves the file (SaveOnConfigSet).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        readonly object _lock = new object();
        readonly BepInPlugin _owner;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public bool SaveOnConfigSet { get; set; } = true;

        public int Count
        {
            get { lock (_lock) return _entries.Count; }
        }

        public ICollection<ConfigDefinition> Keys
        {
            get { lock (_lock) return _entries.Keys.ToList(); }
        }

        public ConfigEntryBase this[ConfigDefinition key]
        {
            get { lock (_lock) return _entries[key]; }
        }

        public bool ContainsKey(ConfigDefinition key)
        {
            lock (_lock) return _entries.ContainsKey(key);
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
        {
            List<KeyValuePair<ConfigDefinition, ConfigEntryBase>> copy;
            lock (_lock) copy = _entries.ToList();
            return copy.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description ?? ""));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        }

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!ValueConverter.CanConvert(typeof(T)))
                throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system");
            lock (_lock)
            {
                if (_entries.TryGetValue(configDefinition, out ConfigEntryBase existing))
                {
                    if (existing is ConfigEntry<T> same) return same;
                    throw new InvalidOperationException("The setting " + configDefinition + " is already bound with type " + existing.SettingType);
                }
                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                _entries[configDefinition] = entry;
                if (_orphans.TryGetValue(configDefinition, out string saved))
                {
                    entry.SetSerializedValue(saved);
                    _orphans.Remove(configDefinition);
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        /// <summary>Reads the file again: bound entries take the file's values, the rest are kept
        /// as orphans.</summary>
        public void Reload()
        {
            lock (_lock)
            {
                _orphans.Clear();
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
                    if (eq < 0) continue;
                    ConfigDefinition def;
                    try
                    {
                        def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                    }
                    catch (ArgumentException)
                    {
                        continue;
                    }
                    string value = line.Substring(eq + 1).Trim();
                    if (_entries.TryGetValue(def, out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                    else _orphans[def] = value;
                }
            }
        }

        /// <summary>Writes every entry (and every orphaned value) to <see cref="ConfigFilePath"/>.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Save()
        {
            lock (_lock)
            {
                var sb = new StringBuilder();
                if (_owner != null)
                    sb.Append("## Settings file was created by plugin ").Append(_owner.Name).Append(" v").Append(_owner.Version).Append('\n')
                      .Append("## Plugin GUID: ").Append(_owner.GUID).Append('\n');
                else
                    sb.Append("## Settings file was created by BepInEx\n");

                var sections = _entries.Keys.Select(d => d.Section).Concat(_orphans.Keys.Select(d => d.Section))
                    .Distinct().OrderBy(s => s, StringComparer.Ordinal);
                foreach (string section in sections)
                {
                    sb.Append('\n').Append('[').Append(section).Append("]\n");
                    foreach (var kv in _entries.Where(e => e.Key.Section == section).OrderBy(e => e.Key.Key, StringComparer.Ordinal))
                    {
                        sb.Append('\n');
                        kv.Value.WriteDescription(sb);
                        sb.Append(kv.Key.Key).Append(" = ").Append(kv.Value.GetSerializedValue()).Append('\n');
                    }
                    foreach (var kv in _orphans.Where(e => e.Key.Section == section).OrderBy(e => e.Key.Key, StringComparer.Ordinal))
                        sb.Append('\n').Append(kv.Key.Key).Append(" = ").Append(kv.Value).Append('\n');
                }
                string dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
            }
        }
    }

    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        static readonly char[] InvalidChars = { '=', '\n', '\t', '\\', '"', '\'', '[', ']' };

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ConfigDefinition(string section, string key)
        {
            Check(section, nameof(section));
            Check(key, nameof(key));
            Section = section;
            Key = key;
        }

        static void Check(string value, string name)
        {
            if (value == null) throw new ArgumentNullException(name);
            if (value.Trim() != value) throw new ArgumentException("Cannot have leading or trailing whitespace", name);
            if (value.IndexOfAny(InvalidChars) >= 0) throw new ArgumentException("Cannot contain any of: = \\n \\t \\ \" ' [ ]", name);
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other)
        {
            return other != null && string.Equals(Section, other.Section) && string.Equals(Key, other.Key);
        }

        public override bool Equals(object obj) { return Equals(obj as ConfigDefinition); }

        public override int GetHashCode() { return Section.GetHashCode() * 397 ^ Key.GetHashCode(); }

        public override string ToString() { return Section + "." + Key; }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? throw new ArgumentNullException(nameof(description));
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public static ConfigDescription Empty { get; } = new ConfigDescription("");

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = configDescription ?? ConfigDescription.Empty;
            if (Description.AcceptableValues != null && !settingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
                throw new ArgumentException("AcceptableValues.ValueType does not match the setting type " + settingType);
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() { return ValueConverter.ToText(BoxedValue, SettingType); }

        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = ValueConverter.FromText(value, SettingType);
            }
            catch (Exception e)
            {
                Logger.Internal.LogWarning("Config value of setting \"" + Definition + "\" could not be parsed and will be ignored. Reason: "
                    + e.Message + "; Value: " + value);
            }
        }

        protected T ClampValue<T>(T value)
        {
            return Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        }

        protected void OnSettingChanged()
        {
            if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
        }

        internal void WriteDescription(StringBuilder sb)
        {
            if (!string.IsNullOrEmpty(Description.Description))
            {
                foreach (string line in Description.Description.Replace("\r\n", "\n").Split('\n'))
                    sb.Append("## ").Append(line).Append('\n');
            }
            sb.Append("# Setting type: ").Append(SettingType.Name).Append('\n');
            sb.Append("# Default value: ").Append(ValueConverter.ToText(DefaultValue, SettingType)).Append('\n');
            if (Description.AcceptableValues != null)
                sb.Append(Description.AcceptableValues.ToDescriptionString()).Append('\n');
            else if (SettingType.IsEnum)
                sb.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(SettingType))).Append('\n');
            sb.Append('\n');
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _value = ClampValue(defaultValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get { return _value; }
            set
            {
                value = ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnSettingChanged();
            }
        }

        public override object BoxedValue
        {
            get { return Value; }
            set { Value = (T)value; }
        }
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }

        public Type ValueType { get; }

        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            if (acceptableValues == null || acceptableValues.Length == 0)
                throw new ArgumentException("At least one acceptable value is needed", nameof(acceptableValues));
            AcceptableValues = acceptableValues;
        }

        public virtual T[] AcceptableValues { get; }

        public override object Clamp(object value) { return IsValid(value) ? value : AcceptableValues[0]; }

        public override bool IsValid(object value) { return value is T v && AcceptableValues.Any(x => x.Equals(v)); }

        public override string ToDescriptionString()
        {
            return "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(v => ValueConverter.ToText(v, typeof(T))));
        }
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue has to be higher than minValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public virtual T MinValue { get; }
        public virtual T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override bool IsValid(object value) { return MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0; }

        public override string ToDescriptionString()
        {
            return "# Acceptable value range: From " + ValueConverter.ToText(MinValue, typeof(T)) + " to " + ValueConverter.ToText(MaxValue, typeof(T));
        }
    }

    /// <summary>Text form of setting values (invariant culture): bool, int, long, float, double,
    /// string, enums.</summary>
    internal static class ValueConverter
    {
        /// <summary>
        /// Only these types can be bound in this stub; BepInEx 5's TomlTypeConverter also handles
        /// other numeric types such as byte, short and decimal, and accepts more through
        /// AddConverter.
        /// </summary>
        internal static bool CanConvert(Type t)
        {
            return t.IsEnum || t == typeof(bool) || t == typeof(int) || t == typeof(long) || t == typeof(float)
                || t == typeof(double) || t == typeof(string);
        }

        internal static string ToText(object value, Type t)
        {
            if (value == null) return "";
            if (t == typeof(string)) return Escape((string)value);
            if (t == typeof(bool)) return (bool)value ? "true" : "false";
            if (value is IFormattable f) return t.IsEnum ? value.ToString() : f.ToString(null, CultureInfo.InvariantCulture);
            return value.ToString();
        }

        internal static object FromText(string text, Type t)
        {
            if (t == typeof(string)) return Unescape(text);
            if (t == typeof(bool)) return bool.Parse(text);
            if (t == typeof(int)) return int.Parse(text, CultureInfo.InvariantCulture);
            if (t == typeof(long)) return long.Parse(text, CultureInfo.InvariantCulture);
            if (t == typeof(float)) return float.Parse(text, CultureInfo.InvariantCulture);
            if (t == typeof(double)) return double.Parse(text, CultureInfo.InvariantCulture);
            if (t.IsEnum) return Enum.Parse(t, text, true);
            throw new NotSupportedException("Type " + t + " is not supported");
        }

        static string Escape(string s)
        {
            return s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
        }

        static string Unescape(string s)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c != '\\' || i + 1 >= s.Length)
                {
                    sb.Append(c);
                    continue;
                }
                char n = s[++i];
                sb.Append(n == 'n' ? '\n' : n == 'r' ? '\r' : n == 't' ? '\t' : n);
            }
            return sb.ToString();
        }
    }
}
