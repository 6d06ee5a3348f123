// Stand-in for BepInEx 6 (BepInEx.Core, BepInEx.Configuration): .cfg files with bound, range-checked settings.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key)
        {
            // Only null is rejected here. BepInEx's ConfigDefinition also throws on sections and
            // keys with leading or trailing whitespace, or with characters such as '=', '[', ']',
            // quotes or newlines.
            Section = section ?? throw new ArgumentNullException(nameof(section));
            Key = key ?? throw new ArgumentNullException(nameof(key));
        }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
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
            Tags = tags ?? Array.Empty<object>();
        }
    }

    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        // The comment line written above the setting in the .cfg file.
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (minValue == null) throw new ArgumentNullException(nameof(minValue));
            if (maxValue == null) throw new ArgumentNullException(nameof(maxValue));
            if (minValue.CompareTo(maxValue) >= 0) throw new ArgumentException("minValue must be lower than maxValue", nameof(minValue));
            MinValue = minValue;
            MaxValue = maxValue;
        }
        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        public override string ToDescriptionString() => "# Acceptable value range: From " + ConfigText.Write(MinValue) + " to " + ConfigText.Write(MaxValue);
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
            if (Description.AcceptableValues != null && !Description.AcceptableValues.ValueType.IsAssignableFrom(settingType))
                throw new ArgumentException("The acceptable values of " + definition + " are for " + Description.AcceptableValues.ValueType.Name + ", not " + settingType.Name);
        }

        public string GetSerializedValue() => ConfigText.Write(BoxedValue);

        // Applies a value read from the file without saving; an unparsable text leaves the value as it is.
        internal abstract void Load(string text);

        internal void Write(StringBuilder text)
        {
            if (Description.Description.Length > 0)
                foreach (string line in Description.Description.Replace("\r", "").Split('\n')) text.Append("## ").AppendLine(line);
            text.Append("# Setting type: ").AppendLine(SettingType.Name);
            text.Append("# Default value: ").AppendLine(ConfigText.Write(DefaultValue));
            // For flags enums, BepInEx also writes a line saying that several values can be
            // combined with commas; this stub writes only the names.
            if (Description.AcceptableValues != null) text.AppendLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum) text.Append("# Acceptable values: ").AppendLine(string.Join(", ", Enum.GetNames(SettingType)));
            text.Append(Definition.Key).Append(" = ").AppendLine(GetSerializedValue());
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        // Raised after Value changes, whether set in code or by Reload.
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            value = Clamp(defaultValue);
        }

        // Setting clamps to the acceptable values; a change raises SettingChanged and, when
        // ConfigFile.SaveOnConfigSet is on, saves the file.
        public T Value { get => value; set => Set(value, true); }
        public override object BoxedValue { get => Value; set => Value = (T)value; }

        internal override void Load(string text)
        {
            if (ConfigText.TryRead(text, typeof(T), out object parsed)) Set((T)parsed, false);
            else ConfigFile.Log.LogWarning("Config value of setting \"" + Definition + "\" could not be parsed and will be ignored: " + text);
        }

        T Clamp(T candidate) => Description.AcceptableValues == null ? candidate : (T)Description.AcceptableValues.Clamp(candidate);

        void Set(T candidate, bool save)
        {
            candidate = Clamp(candidate);
            if (EqualityComparer<T>.Default.Equals(value, candidate)) return;
            value = candidate;
            if (save && ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            // This stub raises only the entry's event. BepInEx also raises a SettingChanged event
            // on the ConfigFile, which this stub's ConfigFile lacks.
            SettingChanged?.Invoke(this, EventArgs.Empty);
        }

        public override string ToString() => Definition + " = " + GetSerializedValue();
    }

    public class ConfigFile
    {
        internal static readonly ManualLogSource Log = new ManualLogSource("BepInEx");
        readonly object sync = new object();
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Keys read from the file that nothing has bound yet; Save writes them back unchanged.
        readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        readonly BepInPlugin owner;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath ?? throw new ArgumentNullException(nameof(configPath)));
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        // Binding a section and key again returns the entry already bound; a value read from the
        // file replaces the default.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            lock (sync)
            {
                if (entries.TryGetValue(definition, out var existing))
                    return existing as ConfigEntry<T> ?? throw new InvalidOperationException("The setting " + definition + " is already bound as " + existing.SettingType.Name + ", not " + typeof(T).Name);
                var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
                entries.Add(definition, entry);
                if (orphans.Remove(definition, out string text)) entry.Load(text);
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        // Re-reads the file: bound entries take its values (raising SettingChanged where they
        // change); other keys are kept for Save. A missing file changes nothing.
        public void Reload()
        {
            lock (sync)
            {
                // Unlike BepInEx, this Reload raises no ConfigReloaded event; this stub's
                // ConfigFile has none.
                if (!File.Exists(ConfigFilePath)) return;
                orphans.Clear();
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                    int split = line.IndexOf('=');
                    if (split < 0) continue;
                    var definition = new ConfigDefinition(section, line.Substring(0, split).Trim());
                    string text = line.Substring(split + 1).Trim();
                    if (entries.TryGetValue(definition, out var entry)) entry.Load(text);
                    else orphans[definition] = text;
                }
            }
        }

        // Writes every bound and orphaned setting, sections and keys in ordinal order.
        public void Save()
        {
            lock (sync)
            {
                string directory = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                var text = new StringBuilder();
                if (owner != null)
                    text.AppendLine("## Settings file was created by plugin " + owner.Name + " v" + owner.Version).AppendLine("## Plugin GUID: " + owner.GUID).AppendLine();
                var rows = entries.Keys.Concat(orphans.Keys);
                foreach (var group in rows.GroupBy(d => d.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    text.Append('[').Append(group.Key).AppendLine("]").AppendLine();
                    foreach (var definition in group.OrderBy(d => d.Key, StringComparer.Ordinal))
                    {
                        if (entries.TryGetValue(definition, out var entry)) entry.Write(text);
                        else text.Append(definition.Key).Append(" = ").AppendLine(orphans[definition]);
                        text.AppendLine();
                    }
                }
                File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
            }
        }
    }

    // Invariant-culture text of setting values: bools as true/false, numbers round-trip, enums by name.
    internal static class ConfigText
    {
        internal static string Write(object value) => value switch
        {
            null => "",
            string s => s,
            bool b => b ? "true" : "false",
            Enum e => e.ToString(),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString()
        };

        internal static bool TryRead(string text, Type type, out object value)
        {
            try
            {
                value = type == typeof(string) ? text
                    : type.IsEnum ? Enum.Parse(type, text, true)
                    : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception error) when (error is FormatException || error is OverflowException || error is ArgumentException || error is InvalidCastException)
            {
                value = null;
                return false;
            }
        }
    }
}
