// Stand-in for BepInEx 5: the plugin base class, the attributes, Paths, Chainloader.PluginInfos
// (filled by the host's load step), a ManualLogSource that prints, and a ConfigFile that reads and
// writes real .cfg files (Bind, SettingChanged, the value types the plugin binds).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
            MinimumVersion = new Version(0, 0);
        }
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) : this(DependencyGUID)
        {
            MinimumVersion = new Version(MinimumDependencyVersion);
        }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public Version MinimumVersion { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // A class without the BepInPlugin attribute fails here with a NullReferenceException,
            // unlike BepInEx, which throws an InvalidOperationException that names the class. A
            // plugin missing from PluginInfos gets a PluginInfo whose Instance stays null, whereas
            // BepInEx sets Instance to the new plugin.
            BepInPlugin meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            if (!Chainloader.PluginInfos.TryGetValue(meta.GUID, out PluginInfo info)) info = new PluginInfo { Metadata = meta };
            Info = info;
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string m_name;
        public ManualLogSource(string sourceName) { m_name = sourceName; }
        void Log(string level, object data) { lock (typeof(ManualLogSource)) System.Console.Out.WriteLine("[" + level.PadRight(7) + ":" + m_name + "] " + data); }
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// The section and key are not checked in this stub, unlike BepInEx, which throws on null
        /// and on characters such as '=', '[', ']' or a line break.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition o) => o != null && o.Section == Section && o.Key == Key;
        public override bool Equals(object o) => Equals(o as ConfigDefinition);
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        readonly T m_min, m_max;
        /// <summary>
        /// The bounds are not checked in this stub, unlike BepInEx, which throws an
        /// ArgumentException when minValue is not lower than maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { m_min = minValue; m_max = maxValue; }
        public override object Clamp(object value) => m_min.CompareTo(value) > 0 ? m_min : (m_max.CompareTo(value) < 0 ? m_max : value);
        public override string ToDescriptionString() => "# Acceptable value range: From " + TomlTypeConverter.Write(m_min) + " to " + TomlTypeConverter.Write(m_max);
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        readonly T[] m_values;
        /// <summary>
        /// An empty list is accepted in this stub, unlike BepInEx, which throws. A later Clamp of a
        /// value that is not in the list then fails on m_values[0].
        /// </summary>
        public AcceptableValueList(params T[] acceptableValues) { m_values = acceptableValues; }
        public override object Clamp(object value) => m_values.Any(v => v.Equals((T)value)) ? value : m_values[0];
        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", m_values.Select(v => TomlTypeConverter.Write(v)));
    }

    public class ConfigDescription
    {
        /// <summary>
        /// The tags are dropped in this stub, unlike BepInEx, which keeps them in a Tags property.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public struct KeyboardShortcut
    {
        readonly KeyCode[] m_modifiers;
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { MainKey = mainKey; m_modifiers = modifiers ?? new KeyCode[0]; }
        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => m_modifiers ?? new KeyCode[0];
        public override string ToString() => MainKey == KeyCode.None ? "Not set" : string.Join(" + ", new[] { MainKey }.Concat(Modifiers));
        internal static KeyboardShortcut Parse(string s)
        {
            KeyCode[] keys = s.Split('+').Select(k => k.Trim()).Where(k => k.Length > 0 && k != "Not set").Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k, true)).ToArray();
            return keys.Length == 0 ? new KeyboardShortcut(KeyCode.None) : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }

    /// <summary>Text forms of the value types, as they stand in a .cfg file.</summary>
    internal static class TomlTypeConverter
    {
        internal static string Write(object v)
        {
            switch (v)
            {
                case bool b: return b ? "true" : "false";
                case float f: return f.ToString("R", CultureInfo.InvariantCulture);
                case Color c: return ((int)Math.Round(c.r * 255)).ToString("X2") + ((int)Math.Round(c.g * 255)).ToString("X2") + ((int)Math.Round(c.b * 255)).ToString("X2") + ((int)Math.Round(c.a * 255)).ToString("X2");
                case IFormattable n: return n.ToString(null, CultureInfo.InvariantCulture);
                default: return v?.ToString() ?? "";
            }
        }

        internal static object Read(string s, Type t)
        {
            s = s.Trim();
            if (t == typeof(string)) return s;
            if (t == typeof(bool)) return bool.Parse(s);
            if (t == typeof(KeyboardShortcut)) return KeyboardShortcut.Parse(s);
            if (t.IsEnum) return Enum.Parse(t, s, true);
            if (t == typeof(Color))
            {
                string h = s.TrimStart('#');
                Func<int, float> at = i => i + 2 <= h.Length ? int.Parse(h.Substring(i, 2), NumberStyles.HexNumber) / 255f : 1f;
                return new Color(at(0), at(2), at(4), at(6));
            }
            return Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = description;
        }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }
        internal string Serialized { get => TomlTypeConverter.Write(BoxedValue); set => BoxedValue = TomlTypeConverter.Read(value, SettingType); }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T m_value;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description) { m_value = defaultValue; }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => m_value;
            set
            {
                if (Description?.AcceptableValues != null) value = (T)Description.AcceptableValues.Clamp(value);
                if (Equals(m_value, value)) return;
                m_value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                // Every real change is saved at once, which matches BepInEx only while its
                // SaveOnConfigSet option keeps its default of true. This stub has no such option
                // and no file-wide SettingChanged event.
                ConfigFile.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> m_entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly Dictionary<ConfigDefinition, string> m_orphans = new Dictionary<ConfigDefinition, string>();
        readonly BepInPlugin m_owner;
        bool m_loading;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            m_owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        /// <summary>Reads the file again; values of keys not bound yet wait for their Bind.</summary>
        void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string l = raw.Trim();
                if (l.StartsWith("#") || l.Length == 0) continue;
                if (l.StartsWith("[") && l.EndsWith("]")) { section = l.Substring(1, l.Length - 2); continue; }
                int eq = l.IndexOf('=');
                if (eq > 0) m_orphans[new ConfigDefinition(section, l.Substring(0, eq).Trim())] = l.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var def = new ConfigDefinition(section, key);
            if (m_entries.TryGetValue(def, out ConfigEntryBase had)) return (ConfigEntry<T>)had;
            var entry = new ConfigEntry<T>(this, def, defaultValue, configDescription);
            m_entries[def] = entry;
            if (m_orphans.TryGetValue(def, out string text))
            {
                m_loading = true;
                // A text that fails to parse is dropped silently, so the default stays. BepInEx
                // logs a warning in that case.
                try { entry.Serialized = text; }
                catch (Exception) { }
                finally { m_loading = false; }
                m_orphans.Remove(def);
            }
            Save();
            return entry;
        }

        public bool ContainsKey(ConfigDefinition key) => m_entries.ContainsKey(key);
        public ConfigEntryBase this[ConfigDefinition key] => m_entries[key];

        internal void Save()
        {
            if (m_loading) return;
            var sb = new StringBuilder();
            if (m_owner != null) sb.Append("## Settings file was created by plugin " + m_owner.Name + " v" + m_owner.Version + "\n## Plugin GUID: " + m_owner.GUID + "\n\n");
            // Only bound entries are written, so a key read from the file but never bound is lost
            // on the next save. BepInEx writes such orphaned values back.
            foreach (var group in m_entries.Values.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append("[" + group.Key + "]\n\n");
                foreach (ConfigEntryBase e in group)
                {
                    if (!string.IsNullOrEmpty(e.Description?.Description)) sb.Append("## " + e.Description.Description.Replace("\n", "\n## ") + "\n");
                    sb.Append("# Setting type: " + e.SettingType.Name + "\n# Default value: " + TomlTypeConverter.Write(e.DefaultValue) + "\n");
                    if (e.Description?.AcceptableValues != null) sb.Append(e.Description.AcceptableValues.ToDescriptionString() + "\n");
                    sb.Append(e.Definition.Key + " = " + e.Serialized + "\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}
