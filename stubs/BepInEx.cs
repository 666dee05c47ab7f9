// Stand-in for BepInEx 6 (IL2CPP): the plugin attribute, BasePlugin, the config file and the log
// source. The config file really reads and writes a cfg file; the log writes to the console.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    /// <summary>Folder the host keeps plugin config files in; the host sets it before creating a plugin.</summary>
    public static class Paths
    {
        /// <summary>
        /// This is a writable field here; in BepInEx, ConfigPath is a property with a private
        /// setter that the framework fills in itself.
        /// </summary>
        public static string ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        public void LogDebug(object data) => Write("Debug", data);
    }
}

namespace BepInEx.Unity.IL2CPP
{
    using BepInEx.Configuration;
    using BepInEx.Logging;

    public abstract class BasePlugin
    {
        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        protected BasePlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Log = new ManualLogSource(meta?.Name ?? GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (meta?.GUID ?? GetType().Name) + ".cfg"), true);
        }

        public abstract void Load();

        /// <summary>Attaches a new component to the plugin's persistent host object.</summary>
        public T AddComponent<T>() where T : UnityEngine.Component
        {
            if (_host == null)
            {
                _host = new UnityEngine.GameObject(GetType().Name + "_Host");
                UnityEngine.Object.DontDestroyOnLoad(_host);
            }
            return _host.AddComponent<T>();
        }
        private UnityEngine.GameObject _host;
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// There is no check that MinValue is below MaxValue; BepInEx's constructor throws
        /// ArgumentException in that case.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        { Description = description; AcceptableValues = acceptableValues; }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        public abstract Type SettingType { get; }
        public abstract object BoxedDefault { get; }
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        internal ConfigFile File;
        public T DefaultValue { get; internal set; }
        public override Type SettingType => typeof(T);
        public override object BoxedDefault => DefaultValue;
        /// <summary>
        /// Setting BoxedValue clamps but never saves or notifies. In BepInEx it goes through Value,
        /// so a change there also raises SettingChanged and can trigger a save.
        /// </summary>
        public override object BoxedValue { get => _value; set => _value = Clamp((T)value); }
        public T Value
        {
            get => _value;
            // This saves on every write, even of an equal value, and raises no SettingChanged
            // event; BepInEx skips unchanged values and notifies listeners of real changes.
            set { _value = Clamp(value); File?.Save(); }
        }
        private T Clamp(T v) => Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(v) : v;
    }

    /// <summary>Settings stored as "Key = value" lines under [Section] headers.</summary>
    public class ConfigFile
    {
        public string ConfigFilePath { get; }
        private readonly bool _saveOnInit;
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> _saved = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            _saveOnInit = saveOnInit;
            ReadFile();
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            foreach (var e in _entries)
                if (e.Section == section && e.Key == key) return (ConfigEntry<T>)e;
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = configDescription, DefaultValue = defaultValue };
            entry.BoxedValue = _saved.TryGetValue((section, key), out var text) && TryParse(text, typeof(T), out var v) ? v : defaultValue;
            _entries.Add(entry);
            entry.File = this;
            Save();
            return entry;
        }

        /// <summary>Reads the file again and puts its values into the bound entries.</summary>
        public void Reload()
        {
            ReadFile();
            foreach (var e in _entries)
                if (_saved.TryGetValue((e.Section, e.Key), out var text) && TryParse(text, e.SettingType, out var v))
                    e.BoxedValue = v;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            var sections = new List<string>();
            foreach (var e in _entries) if (!sections.Contains(e.Section)) sections.Add(e.Section);
            foreach (var k in _saved.Keys) if (!sections.Contains(k.Item1)) sections.Add(k.Item1);
            foreach (var section in sections)
            {
                sb.Append('[').Append(section).Append("]\n\n");
                var written = new HashSet<string>();
                foreach (var e in _entries)
                {
                    if (e.Section != section) continue;
                    foreach (var line in (e.Description?.Description ?? "").Split('\n')) sb.Append("## ").Append(line).Append('\n');
                    sb.Append("# Default value: ").Append(Format(e.BoxedDefault)).Append('\n');
                    sb.Append(e.Key).Append(" = ").Append(Format(e.BoxedValue)).Append("\n\n");
                    written.Add(e.Key);
                }
                foreach (var kv in _saved)
                    if (kv.Key.Item1 == section && !written.Contains(kv.Key.Item2))
                        sb.Append(kv.Key.Item2).Append(" = ").Append(kv.Value).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            System.IO.File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
        }

        private void ReadFile()
        {
            _saved.Clear();
            if (!System.IO.File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (var raw in System.IO.File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) _saved[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        private static string Format(object v) => v is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture)
            : v is bool b ? (b ? "true" : "false") : v?.ToString() ?? "";

        /// <summary>
        /// Only string, bool, int and float values parse here; for any other setting type, the
        /// saved text is ignored and the entry keeps its default. BepInEx's TomlTypeConverter also
        /// reads enums, double, long and more.
        /// </summary>
        private static bool TryParse(string text, Type type, out object value)
        {
            value = null;
            if (type == typeof(string)) { value = text; return true; }
            if (type == typeof(bool) && bool.TryParse(text, out var b)) { value = b; return true; }
            if (type == typeof(int) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i)) { value = i; return true; }
            if (type == typeof(float) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var f)) { value = f; return true; }
            return false;
        }
    }
}
