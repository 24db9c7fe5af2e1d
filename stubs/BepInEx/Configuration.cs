// Stand-in for BepInEx 5 (BepInEx.Configuration): ConfigFile in BepInEx's "[Section]" / "Key = value" text form,
// ConfigEntry<T>, ConfigEntryBase, ConfigDefinition, ConfigDescription, AcceptableValueRange, KeyboardShortcut.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        internal string Section { get; }
        internal string Key { get; }

        /// <summary>
        /// Section and key are stored without checks in this stub, unlike BepInEx, whose
        /// ConfigDefinition throws ArgumentException on null or on characters such as "=", "[",
        /// "]", newlines or tabs.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
    }

    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
        internal abstract string Describe();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T min, max;

        /// <summary>
        /// Any pair of bounds is accepted here, unlike BepInEx, where AcceptableValueRange throws
        /// ArgumentException unless minValue is lower than maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            min = minValue;
            max = maxValue;
        }

        internal override object Clamp(object value)
        {
            if (min.CompareTo(value) > 0) return min;
            if (max.CompareTo(value) < 0) return max;
            return value;
        }

        internal override string Describe() => "From " + TomlConvert.Write(min) + " to " + TomlConvert.Write(max);
    }

    public class ConfigDescription
    {
        internal string Description { get; }
        internal AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigFile File;
        internal ConfigDefinition Definition;
        internal ConfigDescription Description;
        internal object Default;

        public abstract object BoxedValue { get; set; }

        internal abstract Type SettingType { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        public event EventHandler SettingChanged;

        public T Value
        {
            get => value;
            set
            {
                T v = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
                if (Equals(this.value, v)) return;
                this.value = v;
                if (File.SaveOnConfigSet) File.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        internal override Type SettingType => typeof(T);

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
        {
            File = file;
            Definition = definition;
            Description = description ?? new ConfigDescription("");
            Default = defaultValue;
            value = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(defaultValue) : defaultValue;
        }
    }

    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly string path;
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values read from the file that no Bind has claimed yet; kept on save.
        private readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();

        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            path = configPath;
            if (System.IO.File.Exists(path)) Read();
            if (saveOnInit) Save();
        }

        private void Read()
        {
            string section = "";
            foreach (string raw in System.IO.File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                orphans[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Any T can be bound here, unlike BepInEx, which throws ArgumentException for a type its
        /// TomlTypeConverter cannot convert.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var def = new ConfigDefinition(section, key);
            if (entries.TryGetValue(def, out ConfigEntryBase had)) return (ConfigEntry<T>)had;
            var entry = new ConfigEntry<T>(this, def, defaultValue, configDescription);
            entries[def] = entry;
            // An entry that takes its value from the file is not saved here and a text that fails
            // to parse is dropped silently, unlike BepInEx, which logs a warning and saves after
            // every new Bind while SaveOnConfigSet is set.
            if (orphans.TryGetValue(def, out string text))
            {
                orphans.Remove(def);
                bool save = SaveOnConfigSet;
                SaveOnConfigSet = false;
                try { entry.Value = (T)TomlConvert.Read(text, typeof(T)); }
                catch (Exception) { }
                SaveOnConfigSet = save;
            }
            else if (SaveOnConfigSet) Save();
            return entry;
        }

        public bool TryGetEntry<T>(ConfigDefinition key, out ConfigEntry<T> entry)
        {
            entries.TryGetValue(key, out ConfigEntryBase e);
            entry = e as ConfigEntry<T>;
            return entry != null;
        }

        public void Save()
        {
            var all = entries.Select(kv => (kv.Key, (ConfigEntryBase)kv.Value, TomlConvert.Write(kv.Value.BoxedValue)))
                .Concat(orphans.Select(kv => (kv.Key, (ConfigEntryBase)null, kv.Value)))
                .OrderBy(t => t.Key.Section, StringComparer.Ordinal).ThenBy(t => t.Key.Key, StringComparer.Ordinal);
            var sb = new StringBuilder();
            string section = null;
            foreach (var (def, entry, text) in all)
            {
                if (def.Section != section)
                {
                    section = def.Section;
                    sb.Append('[').Append(section).Append("]\n\n");
                }
                if (entry != null)
                {
                    if (entry.Description.Description.Length > 0)
                        sb.Append("## ").Append(entry.Description.Description.Replace("\n", "\n## ")).Append('\n');
                    sb.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
                    sb.Append("# Default value: ").Append(TomlConvert.Write(entry.Default)).Append('\n');
                    if (entry.Description.AcceptableValues != null)
                        sb.Append("# Acceptable value range: ").Append(entry.Description.AcceptableValues.Describe()).Append('\n');
                }
                sb.Append(def.Key).Append(" = ").Append(text).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            System.IO.File.WriteAllText(path, sb.ToString());
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => entries.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    // The text form of each setting type (BepInEx's TomlTypeConverter).
    internal static class TomlConvert
    {
        public static string Write(object v)
        {
            switch (v)
            {
                case null: return "";
                case bool b: return b ? "true" : "false";
                case string s: return s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
                case Color c: return ((Color32)c).r.ToString("X2") + ((Color32)c).g.ToString("X2") + ((Color32)c).b.ToString("X2") + ((Color32)c).a.ToString("X2");
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return v.ToString();
            }
        }

        public static object Read(string text, Type type)
        {
            if (type == typeof(string))
            {
                var sb = new StringBuilder();
                for (int i = 0; i < text.Length; i++)
                {
                    char c = text[i];
                    if (c == '\\' && i + 1 < text.Length)
                    {
                        c = text[++i];
                        c = c == 'n' ? '\n' : c == 'r' ? '\r' : c == 't' ? '\t' : c;
                    }
                    sb.Append(c);
                }
                return sb.ToString();
            }
            if (type == typeof(bool)) return bool.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            if (type == typeof(Color))
            {
                uint x = uint.Parse(text.TrimStart('#'), NumberStyles.HexNumber);
                if (text.TrimStart('#').Length == 6) x = x << 8 | 0xFF;
                return (Color)new Color32((byte)(x >> 24), (byte)(x >> 16), (byte)(x >> 8), (byte)x);
            }
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public struct KeyboardShortcut
    {
        private readonly KeyCode[] modifiers;

        public KeyCode MainKey { get; }
        internal IEnumerable<KeyCode> Modifiers => modifiers ?? new KeyCode[0];

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            this.modifiers = modifiers ?? new KeyCode[0];
        }

        // "F7" or "F7 + LeftControl", as BepInEx writes it.
        public static KeyboardShortcut Deserialize(string str)
        {
            // A word that is not a KeyCode name throws here, unlike BepInEx, which logs an error
            // and returns an empty shortcut.
            KeyCode[] keys = str.Split(new[] { '+', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k, true)).ToArray();
            return keys.Length == 0 ? new KeyboardShortcut(KeyCode.None) : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        internal string Serialize() => MainKey == KeyCode.None ? "" : string.Join(" + ", new[] { MainKey }.Concat(Modifiers));

        public override string ToString() => Serialize();

        public override bool Equals(object obj) => obj is KeyboardShortcut k && k.Serialize() == Serialize();
        public override int GetHashCode() => Serialize().GetHashCode();

        private bool ModifiersHeld() => Modifiers.All(k => UnityInput.Current.GetKey(k));

        /// <summary>
        /// Keys held besides the shortcut's do not stop it here, unlike BepInEx, which gives false
        /// while another modifier key is also held.
        /// </summary>
        public bool IsPressed() => MainKey != KeyCode.None && UnityInput.Current.GetKey(MainKey) && ModifiersHeld();
    }
}
