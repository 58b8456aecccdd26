// Stand-in for BepInEx 5's configuration: a ConfigFile that reads and writes "[Section]" / "Key = Value"
// files, binds typed entries (values read from the file win over defaults), clamps through
// AcceptableValueRange, raises SettingChanged and saves on every set.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        /// <summary>
        /// BepInEx 5 throws for a section or key that holds characters such as '=', '[' or a line
        /// break; this stub takes any text.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition o) => o != null && o.Section == Section && o.Key == Key;
        public override bool Equals(object o) => Equals(o as ConfigDefinition);
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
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
        /// <summary>
        /// BepInEx 5 throws unless minValue is below maxValue; this stub takes any pair.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value)
        {
            var v = (T)value;
            return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
        }
        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        /// <summary>
        /// The tags are dropped, whereas BepInEx 5 keeps them in a Tags property.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition def, Type type, object defaultValue, ConfigDescription desc)
        {
            ConfigFile = file;
            Definition = def;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = desc;
        }

        internal string Serialize() => Text(BoxedValue);
        internal static string Text(object v) => v is bool b ? (b ? "true" : "false") : Convert.ToString(v, CultureInfo.InvariantCulture);
        internal void Deserialize(string text)
        {
            try
            {
                // Only enums and the types Convert.ChangeType handles are read, not every type
                // BepInEx 5 can convert. Text that fails to parse is dropped with no message,
                // where BepInEx 5 logs a warning, and the value stays as it was.
                BoxedValue = SettingType.IsEnum ? Enum.Parse(SettingType, text.Trim(), true)
                    : Convert.ChangeType(text.Trim(), SettingType, CultureInfo.InvariantCulture);
            }
            catch (Exception) { }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, ConfigDefinition def, T defaultValue, ConfigDescription desc)
            : base(file, def, typeof(T), defaultValue, desc)
        {
            _value = Clamp(defaultValue);
        }

        private T Clamp(T v) => Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(v) : v;

        public T Value
        {
            get => _value;
            set
            {
                T v = Clamp(value);
                if (Equals(v, _value)) return;
                _value = v;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSet();
            }
        }

        public override object BoxedValue { get => _value; set => Value = (T)value; }
    }

    /// <summary>
    /// BepInEx 5's ConfigFile also has SettingChanged and ConfigReloaded events. This stub has
    /// neither, so only each entry's own SettingChanged fires.
    /// </summary>
    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin _owner;
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = configPath;
            _owner = ownerMetadata;
            Reload();
            if (saveOnInit) Save();
        }

        public ICollection<ConfigDefinition> Keys => _entries.Keys.ToList();

        public void Reload()
        {
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                string value = line.Substring(eq + 1).Trim();
                if (_entries.TryGetValue(def, out ConfigEntryBase e)) e.Deserialize(value);
                else _orphans[def] = value;
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(ConfigDefinition def, T defaultValue, ConfigDescription configDescription = null)
        {
            if (_entries.TryGetValue(def, out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, def, defaultValue, configDescription);
            _entries[def] = entry;
            bool save = SaveOnConfigSet;
            SaveOnConfigSet = false;
            if (_orphans.TryGetValue(def, out string text)) { entry.Deserialize(text); _orphans.Remove(def); }
            SaveOnConfigSet = save;
            if (save) Save();
            return entry;
        }

        public bool TryGetEntry<T>(ConfigDefinition key, out ConfigEntry<T> entry)
        {
            entry = _entries.TryGetValue(key, out ConfigEntryBase e) ? e as ConfigEntry<T> : null;
            return entry != null;
        }

        public bool Remove(ConfigDefinition key)
        {
            bool removed = _entries.Remove(key) | _orphans.Remove(key);
            if (removed && SaveOnConfigSet) Save();
            return removed;
        }

        internal void OnSet() { if (SaveOnConfigSet) Save(); }

        public void Save()
        {
            var sb = new StringBuilder();
            if (_owner != null)
                sb.Append("## Settings file was created by plugin ").Append(_owner.Name).Append(" v").Append(_owner.Version)
                  .Append("\n## Plugin GUID: ").Append(_owner.GUID).Append("\n\n");
            var all = _entries.Values.Select(e => (e.Definition, Value: e.Serialize(), Entry: e))
                .Concat(_orphans.Select(o => (Definition: o.Key, o.Value, Entry: (ConfigEntryBase)null)));
            foreach (var group in all.GroupBy(x => x.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(group.Key).Append("]\n\n");
                foreach (var x in group)
                {
                    if (x.Entry != null)
                    {
                        if (!string.IsNullOrEmpty(x.Entry.Description?.Description))
                            sb.Append("## ").Append(x.Entry.Description.Description.Replace("\n", "\n## ")).Append('\n');
                        sb.Append("# Setting type: ").Append(x.Entry.SettingType.Name).Append('\n');
                        sb.Append("# Default value: ").Append(ConfigEntryBase.Text(x.Entry.DefaultValue)).Append('\n');
                        if (x.Entry.Description?.AcceptableValues != null)
                            sb.Append(x.Entry.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    }
                    sb.Append(x.Definition.Key).Append(" = ").Append(x.Value).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}
