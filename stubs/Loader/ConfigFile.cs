// Stand-in for the mod loader's settings (BepInEx.Configuration: ConfigFile, ConfigEntry<T>,
// ConfigDefinition, ConfigDescription, acceptable values): reads and writes a real .cfg file of
// "[Section]" headers and "Key = value" lines, each setting preceded by its description as "## "
// comments and its type and default as "# " comments. Settings in the file that nothing has bound
// yet are kept and written back.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public partial class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            Check(section, nameof(section)); Check(key, nameof(key));
            Section = section; Key = key;
        }

        static void Check(string s, string what)
        {
            if (s == null) throw new ArgumentNullException(what);
            if (s != s.Trim()) throw new ArgumentException("Config " + what + " can't start or end with whitespace: '" + s + "'");
            if (s.IndexOfAny(new[] { '=', '\n', '\t', '\\', '"', '\'', '[', ']' }) >= 0)
                throw new ArgumentException("Config " + what + " holds a character not allowed there: '" + s + "'");
        }

        public bool Equals(ConfigDefinition other) => other is object && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section.GetHashCode() * 397) ^ Key.GetHashCode();
        public static bool operator ==(ConfigDefinition a, ConfigDefinition b) => ReferenceEquals(a, b) || (a is object && a.Equals(b));
        public static bool operator !=(ConfigDefinition a, ConfigDefinition b) => !(a == b);
        public override string ToString() => Section + "." + Key;
    }

    public partial class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? throw new ArgumentNullException(nameof(description));
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }
    }

    public abstract partial class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public partial class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue must be at least minValue");
            MinValue = minValue; MaxValue = maxValue;
        }
        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        public override string ToDescriptionString() => "# Acceptable value range: From " + MinValue + " to " + MaxValue;
    }

    public partial class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public T[] AcceptableValues { get; }
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            // A null array throws ArgumentException in this stub, while BepInEx throws
            // ArgumentNullException for null and keeps ArgumentException for an empty array.
            if (acceptableValues == null || acceptableValues.Length == 0) throw new ArgumentException("At least one acceptable value is needed");
            AcceptableValues = acceptableValues;
        }
        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];
        public override bool IsValid(object value) => value is T v && AcceptableValues.Any(x => x.Equals(v));
        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(x => x.ToString()));
    }

    public class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
        public ConfigEntryBase ChangedSetting { get; }
    }

    public abstract partial class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            Description = configDescription ?? ConfigDescription.Empty;
            if (Description.AcceptableValues != null && !settingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
                throw new ArgumentException("The acceptable values are of another type than the setting");
            DefaultValue = defaultValue;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => ConfigValueText.ToText(BoxedValue, SettingType);
        public void SetSerializedValue(string value)
        {
            try { BoxedValue = ConfigValueText.FromText(value, SettingType); }
            catch (Exception e)
            {
                BepInEx.Logging.Logger.Write(BepInEx.Logging.LogLevel.Warning, "BepInEx",
                    "Config value of setting \"" + Definition + "\" could not be read and will be ignored: " + e.Message + "; value: " + value);
            }
        }

        protected T ClampValue<T>(T value)
        {
            if (Description.AcceptableValues != null) return (T)Description.AcceptableValues.Clamp(value);
            return value;
        }

        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);

        public void WriteDescription(TextWriter writer)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                foreach (var line in Description.Description.Replace("\r", "").Split('\n'))
                    writer.WriteLine("## " + line);
            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + ConfigValueText.ToText(DefaultValue, SettingType));
            if (Description.AcceptableValues != null) writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum)
            {
                writer.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
                if (SettingType.IsDefined(typeof(FlagsAttribute), false))
                    writer.WriteLine("# Multiple values can be set at the same time by separating them with , (e.g. Debug, Warning)");
            }
        }
    }

    public sealed partial class ConfigEntry<T> : ConfigEntryBase
    {
        T typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            configFile.SettingChanged += (sender, args) =>
            {
                if (ReferenceEquals(args.ChangedSetting, this)) SettingChanged?.Invoke(sender, args);
            };
            typedValue = ClampValue(defaultValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => typedValue;
            set
            {
                value = ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(typedValue, value)) return;
                typedValue = value;
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        public override string ToString() => Definition + " = " + GetSerializedValue();
    }

    public partial class ConfigFile
    {
        readonly object ioLock = new object();
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly Dictionary<ConfigDefinition, string> orphaned = new Dictionary<ConfigDefinition, string>();
        readonly BepInPlugin ownerMetadata;
        bool disableSaving;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler ConfigReloaded;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            this.ownerMetadata = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ICollection<ConfigDefinition> Keys { get { lock (ioLock) return entries.Keys.ToList(); } }
        public int Count { get { lock (ioLock) return entries.Count; } }
        public bool ContainsKey(ConfigDefinition key) { lock (ioLock) return entries.ContainsKey(key); }
        public ConfigEntryBase this[ConfigDefinition key] { get { lock (ioLock) return entries[key]; } }
        public ConfigEntryBase this[string section, string key] => this[new ConfigDefinition(section, key)];

        public bool TryGetEntry<T>(ConfigDefinition configDefinition, out ConfigEntry<T> entry)
        {
            lock (ioLock)
            {
                entry = entries.TryGetValue(configDefinition, out var e) ? e as ConfigEntry<T> : null;
                return entry != null;
            }
        }
        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry) => TryGetEntry(new ConfigDefinition(section, key), out entry);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description ?? ""));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
            => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!ConfigValueText.CanConvert(typeof(T)))
                throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system");
            lock (ioLock)
            {
                if (entries.TryGetValue(configDefinition, out var existing))
                    return existing as ConfigEntry<T> ?? throw new InvalidOperationException("Setting " + configDefinition + " is already bound with type " + existing.SettingType.Name);
                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                entries[configDefinition] = entry;
                if (orphaned.TryGetValue(configDefinition, out var text))
                {
                    disableSaving = true;
                    try { entry.SetSerializedValue(text); } finally { disableSaving = false; }
                    orphaned.Remove(configDefinition);
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        public bool Remove(ConfigDefinition key) { lock (ioLock) { bool r = entries.Remove(key); if (r && SaveOnConfigSet) Save(); return r; } }
        public void Clear() { lock (ioLock) { entries.Clear(); if (SaveOnConfigSet) Save(); } }

        /// <summary>Reads the file again: bound settings take its values, the rest are kept for later binds.</summary>
        public void Reload()
        {
            lock (ioLock)
            {
                orphaned.Clear();
                string section = "";
                foreach (var raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    string key = line.Substring(0, eq).Trim(), value = line.Substring(eq + 1).Trim();
                    ConfigDefinition def;
                    try { def = new ConfigDefinition(section, key); } catch (ArgumentException) { continue; }
                    if (entries.TryGetValue(def, out var entry))
                    {
                        disableSaving = true;
                        try { entry.SetSerializedValue(value); } finally { disableSaving = false; }
                    }
                    else orphaned[def] = value;
                }
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Writes every setting, bound or only read from the file, sorted by section and key.</summary>
        public void Save()
        {
            lock (ioLock)
            {
                var dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                var sb = new StringBuilder();
                using (var w = new StringWriter(sb, CultureInfo.InvariantCulture))
                {
                    w.NewLine = "\n";
                    if (ownerMetadata != null)
                    {
                        w.WriteLine("## Settings file was created by plugin " + ownerMetadata.Name + " v" + ownerMetadata.Version);
                        w.WriteLine("## Plugin GUID: " + ownerMetadata.GUID);
                        w.WriteLine();
                    }
                    var all = entries.Select(kv => new { kv.Key, Entry = kv.Value, Text = (string)null })
                        .Concat(orphaned.Select(kv => new { kv.Key, Entry = (ConfigEntryBase)null, Text = kv.Value }));
                    foreach (var section in all.GroupBy(x => x.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                    {
                        w.WriteLine("[" + section.Key + "]");
                        foreach (var item in section.OrderBy(x => x.Key.Key, StringComparer.Ordinal))
                        {
                            w.WriteLine();
                            item.Entry?.WriteDescription(w);
                            w.WriteLine(item.Key.Key + " = " + (item.Entry != null ? item.Entry.GetSerializedValue() : item.Text));
                        }
                        w.WriteLine();
                    }
                }
                File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
            }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
        {
            if (changedEntry == null) throw new ArgumentNullException(nameof(changedEntry));
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changedEntry));
            if (SaveOnConfigSet && !disableSaving) Save();
        }

        public override string ToString() => ConfigFilePath;
    }

    /// <summary>Text form of setting values: invariant-culture numbers, lowercase bools, escaped strings, enum names.</summary>
    internal static class ConfigValueText
    {
        static readonly Type[] Numbers = { typeof(byte), typeof(sbyte), typeof(short), typeof(ushort), typeof(int), typeof(uint),
            typeof(long), typeof(ulong), typeof(float), typeof(double), typeof(decimal) };

        /// <summary>
        /// Only strings, bools, enums and the built-in numeric types convert in this stub.
        /// BepInEx's converter also handles further types, such as Unity's Color and Vector types,
        /// so binding one of those throws here but works in the loader.
        /// </summary>
        public static bool CanConvert(Type t) => t == typeof(string) || t == typeof(bool) || t.IsEnum || Numbers.Contains(t);

        public static string ToText(object value, Type t)
        {
            if (t == typeof(string)) return Escape((string)value ?? "");
            if (t == typeof(bool)) return (bool)value ? "true" : "false";
            if (t.IsEnum) return value.ToString();
            if (value is IFormattable f) return f.ToString(t == typeof(float) || t == typeof(double) ? "R" : null, CultureInfo.InvariantCulture);
            return value?.ToString() ?? "";
        }

        public static object FromText(string text, Type t)
        {
            if (t == typeof(string)) return Unescape(text);
            if (t == typeof(bool)) return bool.Parse(text.Trim());
            if (t.IsEnum) return Enum.Parse(t, text.Trim(), true);
            return Convert.ChangeType(text.Trim(), t, CultureInfo.InvariantCulture);
        }

        static string Escape(string s)
        {
            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '"': sb.Append("\\\""); break;
                    default: sb.Append(c); break;
                }
            return sb.ToString();
        }

        static string Unescape(string s)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c != '\\' || i + 1 == s.Length) { sb.Append(c); continue; }
                char n = s[++i];
                switch (n)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    default: sb.Append(n); break;
                }
            }
            return sb.ToString();
        }
    }
}
