// Stand-in for BepInEx's configuration: a .cfg file of [Section] and "Key = value" lines, written
// on Bind and on every change, read back at creation and on Reload.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }

        /// <summary>
        /// Any section or key is accepted here, whereas BepInEx throws on characters such as =,
        /// newline, brackets or quotes in either.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public override bool Equals(object obj) => obj is ConfigDefinition d && d.Section == Section && d.Key == Key;
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }

        protected AcceptableValueBase(Type valueType) => ValueType = valueType;

        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        /// <summary>
        /// Any bounds are accepted here, whereas BepInEx throws ArgumentException unless minValue
        /// is below maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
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

        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = description ?? ConfigDescription.Empty;
        }

        public string GetSerializedValue() => Write(BoxedValue);
        public void SetSerializedValue(string text)
        {
            // A value that cannot be parsed is dropped silently here; BepInEx also logs a warning
            // that it will be ignored.
            try { BoxedValue = Read(text, SettingType); }
            catch (Exception) { }
        }

        /// <summary>
        /// Strings are written raw here, so one holding a newline breaks the file; BepInEx's
        /// TomlTypeConverter escapes them.
        /// </summary>
        internal static string Write(object value) => value switch
        {
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? ""
        };

        internal static object Read(string text, Type type) => type.IsEnum
            ? Enum.Parse(type, text.Trim(), true)
            : Convert.ChangeType(type == typeof(string) ? text : text.Trim(), type, CultureInfo.InvariantCulture);

        protected object ClampValue(object value) => Description.AcceptableValues?.Clamp(value) ?? value;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            _value = (T)ClampValue(defaultValue);
        }

        public T Value
        {
            get => _value;
            set
            {
                value = (T)ClampValue(value);
                if (Equals(_value, value)) return;
                _value = value;
                ConfigFile.OnSettingChanged(this);
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    public class ConfigFile
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        readonly BepInPlugin _owner;

        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Any T is accepted here, and an unconvertible one fails only when a value is parsed;
        /// BepInEx throws ArgumentException at Bind when TomlTypeConverter cannot handle T.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(definition, out var old)) return (ConfigEntry<T>)old;

            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            _entries[definition] = entry;
            if (_orphans.Remove(definition, out var text)) entry.SetSerializedValue(text);
            // Every Bind and every change saves here; BepInEx saves only while its SaveOnConfigSet
            // property is true, and this class has no such property.
            Save();
            return entry;
        }

        internal void OnSettingChanged(ConfigEntryBase entry) => Save();

        /// <summary>
        /// Reads the file again: bound settings take its values, the rest wait for their Bind.
        /// </summary>
        public void Reload()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }

                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                var definition = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                var value = line.Substring(eq + 1).Trim();
                if (_entries.TryGetValue(definition, out var entry)) entry.SetSerializedValue(value);
                else _orphans[definition] = value;
            }
        }

        public void Save()
        {
            var text = new StringBuilder();
            if (_owner != null)
                text.AppendLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}")
                    .AppendLine($"## Plugin GUID: {_owner.GUID}").AppendLine();

            var all = _entries.Values.Select(e => (e.Definition, Entry: e, Text: e.GetSerializedValue()))
                .Concat(_orphans.Select(o => (Definition: o.Key, Entry: (ConfigEntryBase)null, Text: o.Value)));
            foreach (var group in all.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.AppendLine($"[{group.Key}]").AppendLine();
                foreach (var (definition, entry, value) in group)
                {
                    if (entry != null)
                    {
                        if (entry.Description.Description.Length > 0)
                            text.AppendLine("## " + entry.Description.Description.Replace("\n", "\n## "));
                        text.AppendLine("# Setting type: " + entry.SettingType.Name)
                            .AppendLine("# Default value: " + ConfigEntryBase.Write(entry.DefaultValue));
                        if (entry.Description.AcceptableValues != null)
                            text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                        else if (entry.SettingType.IsEnum)
                            text.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(entry.SettingType)));
                    }
                    text.AppendLine($"{definition.Key} = {value}").AppendLine();
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
