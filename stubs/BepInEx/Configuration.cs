// Stand-in for BepInEx's settings (BepInEx.Configuration): ConfigFile, ConfigEntry<T>, ConfigDefinition.
// A small working replacement: reads and writes the plug-in's .cfg file in BepInEx's text format
// ("[Section]", "## description", "# Setting type", "# Default value", "Key = value"); a value the user
// wrote in the file wins over the default, and the file is rewritten after every Bind and every change.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>Section and key of one setting.</summary>
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            // This stub checks only for null; BepInEx's ConfigDefinition also throws an
            // ArgumentException for a section or key that holds characters such as '=', '[', ']'
            // or a line break, which this stub accepts as they are.
            Section = section ?? throw new ArgumentNullException(nameof(section));
            Key = key ?? throw new ArgumentNullException(nameof(key));
        }

        public bool Equals(ConfigDefinition other) => other != null && other.Section == Section && other.Key == Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section.GetHashCode() * 397) ^ Key.GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    /// <summary>One bound setting, untyped.</summary>
    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public string Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, string description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = description;
        }

        /// <summary>The value as written in the file.</summary>
        public string GetSerializedValue() => ConfigValues.ToText(BoxedValue, SettingType);

        /// <summary>Takes a value read from the file; returns false (and keeps the value) if it does not parse.</summary>
        public bool SetSerializedValue(string text)
        {
            if (!ConfigValues.TryParse(text, SettingType, out object v)) return false;
            BoxedValue = v;
            return true;
        }
    }

    /// <summary>One bound setting. Setting Value saves the file.</summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, string description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            value = defaultValue;
        }

        public T Value
        {
            get => value;
            set
            {
                if (Equals(this.value, value)) return;
                this.value = value;
                ConfigFile.OnEntryChanged(this);
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    /// <summary>A settings file: the entries bound so far plus the values read from disk for keys not bound yet.</summary>
    public class ConfigFile
    {
        private readonly object gate = new object();
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values read from the file whose keys are not bound (yet); they are written back unchanged.
        private readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin owner;
        private bool binding;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            if (!ConfigValues.Supports(typeof(T)))
                throw new ArgumentException($"Settings of type {typeof(T).Name} are not supported");
            var def = new ConfigDefinition(section, key);
            lock (gate)
            {
                if (entries.TryGetValue(def, out var existing))
                {
                    if (existing is ConfigEntry<T> same) return same;
                    throw new InvalidOperationException($"{def} is already bound as {existing.SettingType.Name}");
                }
                var entry = new ConfigEntry<T>(this, def, defaultValue, description);
                binding = true;
                try
                {
                    // A value in the file that parses wins over the default.
                    if (orphans.TryGetValue(def, out string text) && entry.SetSerializedValue(text))
                        orphans.Remove(def);
                }
                finally { binding = false; }
                entries[def] = entry;
                Save();
                return entry;
            }
        }

        /// <summary>Reads the file again: bound entries take the values there, other keys are kept for later Binds.</summary>
        public void Reload()
        {
            lock (gate)
            {
                orphans.Clear();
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
                    if (eq <= 0) continue;
                    var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                    string value = line.Substring(eq + 1).Trim();
                    binding = true;
                    try
                    {
                        if (entries.TryGetValue(def, out var entry)) entry.SetSerializedValue(value);
                        else orphans[def] = value;
                    }
                    finally { binding = false; }
                }
            }
        }

        /// <summary>Writes every bound entry (with its comments) and every unbound value read from the file.</summary>
        public void Save()
        {
            lock (gate)
            {
                var sb = new StringBuilder();
                if (owner != null)
                {
                    sb.Append("## Settings file was created by plugin ").Append(owner.Name).Append(" v").Append(owner.Version).Append('\n');
                    sb.Append("## Plugin GUID: ").Append(owner.GUID).Append('\n').Append('\n');
                }
                var sections = entries.Keys.Select(d => d.Section).Concat(orphans.Keys.Select(d => d.Section))
                    .Distinct().OrderBy(s => s, StringComparer.Ordinal);
                foreach (string section in sections)
                {
                    sb.Append('[').Append(section).Append(']').Append('\n').Append('\n');
                    foreach (var entry in entries.Values.Where(e => e.Definition.Section == section)
                                 .OrderBy(e => e.Definition.Key, StringComparer.Ordinal))
                    {
                        if (!string.IsNullOrEmpty(entry.Description))
                            foreach (string l in entry.Description.Replace("\r", "").Split('\n'))
                                sb.Append("## ").Append(l).Append('\n');
                        sb.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
                        sb.Append("# Default value: ").Append(ConfigValues.ToText(entry.DefaultValue, entry.SettingType)).Append('\n');
                        if (entry.SettingType.IsEnum)
                            sb.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(entry.SettingType))).Append('\n');
                        sb.Append(entry.Definition.Key).Append(" = ").Append(entry.GetSerializedValue()).Append('\n').Append('\n');
                    }
                    foreach (var orphan in orphans.Where(o => o.Key.Section == section).OrderBy(o => o.Key.Key, StringComparer.Ordinal))
                        sb.Append(orphan.Key.Key).Append(" = ").Append(orphan.Value).Append('\n').Append('\n');
                }
                string dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
            }
        }

        internal void OnEntryChanged(ConfigEntryBase entry)
        {
            if (binding || !SaveOnConfigSet) return;
            lock (gate)
                if (entries.ContainsKey(entry.Definition)) Save();
        }
    }

    /// <summary>Text form of the supported setting types (string, bool, numbers, enums), culture-invariant.</summary>
    internal static class ConfigValues
    {
        /// <summary>
        /// Only these plain types are accepted, so Bind throws an ArgumentException for anything
        /// else; BepInEx's own type converter also handles Unity types such as Color and Vector3,
        /// which this stub rejects.
        /// </summary>
        public static bool Supports(Type t) =>
            t == typeof(string) || t == typeof(bool) || t.IsEnum || t == typeof(int) || t == typeof(long)
            || t == typeof(float) || t == typeof(double) || t == typeof(decimal) || t == typeof(byte)
            || t == typeof(short) || t == typeof(uint) || t == typeof(ulong) || t == typeof(ushort) || t == typeof(sbyte);

        public static string ToText(object value, Type t)
        {
            if (value == null) return "";
            if (t == typeof(string)) return Escape((string)value);
            if (t == typeof(bool)) return (bool)value ? "true" : "false";
            if (t.IsEnum) return value.ToString();
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static bool TryParse(string text, Type t, out object value)
        {
            value = null;
            try
            {
                if (t == typeof(string)) { value = Unescape(text); return true; }
                if (t == typeof(bool))
                {
                    if (!bool.TryParse(text, out bool b)) return false;
                    value = b;
                    return true;
                }
                if (t.IsEnum)
                {
                    if (string.IsNullOrWhiteSpace(text)) return false;
                    value = Enum.Parse(t, text, true);
                    return true;
                }
                value = Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is ArgumentException || e is InvalidCastException)
            {
                return false;
            }
        }

        // Backslashes and line breaks are escaped so a value stays on its line.
        private static string Escape(string s) =>
            s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");

        // Only the escapes written above are undone; any other backslash (a hand-typed Windows path) stays as it is.
        private static string Unescape(string s)
        {
            if (s.IndexOf('\\') < 0) return s;
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\\' && i + 1 < s.Length)
                {
                    char n = s[i + 1];
                    string r = n == '\\' ? "\\" : n == 'n' ? "\n" : n == 'r' ? "\r" : n == 't' ? "\t" : null;
                    if (r != null) { sb.Append(r); i++; continue; }
                }
                sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
