/*
 * Stand-in for the BepInEx mod loader (BepInEx, BepInEx.Configuration, BepInEx.Logging): the plug-in
 * attributes, the config folder, a plug-in base class whose Logger writes to the console and whose
 * Config is a ConfigFile at Paths.ConfigPath/<GUID>.cfg. Bind keeps a value already in the file,
 * clamps to an AcceptableValueRange and writes the file in plain `key = value` sections; setting a
 * Value raises SettingChanged; Reload re-reads the file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;

namespace BepInEx
{
    /// <summary>
    /// Imitates BepInEx's plug-in attributes, console logging and config files closely enough for
    /// the plug-in's settings to bind, load from disk, clamp, save and raise change events in a
    /// plain console process.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public string Version { get; } = Version;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency(string DependencyGUID, string MinimumVersion) : Attribute
    {
        public string DependencyGUID { get; } = DependencyGUID;
        public string MinimumVersion { get; } = MinimumVersion;
    }

    public static class Paths
    {
        /// <summary>The folder of the plug-ins' .cfg files; the start may set it.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public Logging.ManualLogSource Logger { get; }
        public Configuration.ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new Logging.ManualLogSource(info.Name);
            Config = new Configuration.ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource(string sourceName)
    {
        void Log(string level, object data) => System.Console.WriteLine($"[{level,-7}:{sourceName}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; } = minValue;
        public T MaxValue { get; } = maxValue;
        internal override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public sealed class ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
    {
        public string Description { get; } = description;
        public AcceptableValueBase AcceptableValues { get; } = acceptableValues;
        public object[] Tags { get; } = tags;
    }

    public sealed class SettingChangedEventArgs(ConfigEntryBase changedSetting) : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; } = changedSetting;
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; internal init; }
        public string Key { get; internal init; }
        public ConfigDescription Description { get; internal init; }
        internal ConfigFile File { get; init; }
        public abstract object BoxedValue { get; set; }
        internal string Text => Convert.ToString(BoxedValue, System.Globalization.CultureInfo.InvariantCulture);
        /// <summary>Sets the value from the file's text; text that doesn't parse leaves it.</summary>
        internal void SetText(string text)
        {
            TypeConverter converter = TypeDescriptor.GetConverter(BoxedValue.GetType());
            try { BoxedValue = converter.ConvertFromInvariantString(text); }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is NotSupportedException) { }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        public T Value
        {
            get => value;
            set
            {
                T clamped = Description.AcceptableValues is { } range ? (T)range.Clamp(value) : value;
                if (EqualityComparer<T>.Default.Equals(this.value, clamped)) return;
                this.value = clamped;
                File.Changed(this);
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
        internal void Initialise(T value) => this.value = Description.AcceptableValues is { } range ? (T)range.Clamp(value) : value;
    }

    public sealed class ConfigFile
    {
        readonly string path;
        readonly List<ConfigEntryBase> entries = new();
        Dictionary<(string, string), string> stored;
        bool loading;

        public string ConfigFilePath => path;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        /// <summary>The bound entry of a section and key, or null.</summary>
        public ConfigEntryBase this[string section, string key] => entries.FirstOrDefault(e => e.Section == section && e.Key == key);

        public ConfigFile(string path) { this.path = path; stored = Read(); }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>A known key returns its entry; a new one takes the file's value if it has one.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            if (entries.FirstOrDefault(e => e.Section == section && e.Key == key) is ConfigEntry<T> known) return known;
            ConfigEntry<T> entry = new() { Section = section, Key = key, Description = description, File = this };
            entry.Initialise(defaultValue);
            entries.Add(entry);
            if (stored.TryGetValue((section, key), out string text)) { loading = true; entry.SetText(text); loading = false; }
            Save();
            return entry;
        }

        /// <summary>Re-reads the file into the bound entries.</summary>
        public void Reload()
        {
            stored = Read();
            foreach (ConfigEntryBase entry in entries)
                if (stored.TryGetValue((entry.Section, entry.Key), out string text)) entry.SetText(text);
        }

        internal void Changed(ConfigEntryBase entry)
        {
            if (loading) return;
            Save();
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        }

        Dictionary<(string, string), string> Read()
        {
            Dictionary<(string, string), string> values = new();
            if (!System.IO.File.Exists(path)) return values;
            string section = "";
            foreach (string raw in System.IO.File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
                else if (!line.StartsWith('#') && line.IndexOf('=') is int at and > 0)
                    values[(section, line[..at].Trim())] = line[(at + 1)..].Trim();
            }
            return values;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            List<string> lines = new();
            // Real BepInEx also writes a header line and, for each setting, its type, default
            // value and acceptable range as extra comment lines. This stub writes only the
            // section, the description and the value.
            foreach (var group in entries.GroupBy(e => e.Section))
            {
                lines.Add($"[{group.Key}]");
                foreach (ConfigEntryBase entry in group)
                    lines.AddRange([$"# {entry.Description.Description}", $"{entry.Key} = {entry.Text}", ""]);
            }
            System.IO.File.WriteAllLines(path, lines);
        }
    }
}
