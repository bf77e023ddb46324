// Stand-in for the BepInEx plug-in loader (plugin attribute, base plugin, config files, logging): plain working replacement, not BepInEx's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : null;
        }
    }

    /// <summary>
    /// ConfigPath can be set by anyone here, unlike BepInEx, where only the loader sets it at
    /// start-up from its own folder layout.
    /// </summary>
    public static class Paths
    {
        // Set by the host; defaults to the usual layout under the working directory.
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        public ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>()
                       ?? throw new InvalidOperationException(GetType().FullName + " has no BepInPlugin attribute");
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false);
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Only the error, warning and info levels exist here, and each line goes straight to the
    /// console and the shared Lines list, unlike BepInEx, which also has fatal, message and debug
    /// levels and hands lines to registered listeners.
    /// </summary>
    public class ManualLogSource
    {
        // Every line written by any source, oldest first; the host clears it between runs.
        public static readonly List<string> Lines = new List<string>();
        public string SourceName { get; }

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public void LogError(object data) => Write("Error", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogInfo(object data) => Write("Info", data);

        private void Write(string level, object data)
        {
            var line = "[" + level + ": " + SourceName + "] " + data;
            lock (Lines) Lines.Add(line);
            Console.Out.WriteLine(line);
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        /// <summary>
        /// There is no check of the section or key here, unlike BepInEx, which throws on names with
        /// leading or trailing spaces or with characters such as =, [ or ].
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section.GetHashCode() * 397) ^ Key.GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }

        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    /// <summary>
    /// With no constructor, MinValue and MaxValue stay the defaults of T, so a real range cannot be
    /// built here, unlike BepInEx, which takes both bounds and checks their order.
    /// </summary>
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString() => "# Acceptable value range: From " + MinValue + " to " + MaxValue;
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected internal ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = description ?? ConfigDescription.Empty;
        }

        public string GetSerializedValue() => ConfigFile.Write(BoxedValue, SettingType);
        public void SetSerializedValue(string text)
        {
            // A value that fails to parse is reported on the console only, outside every
            // ManualLogSource and its Lines, and the entry keeps its value; BepInEx logs such a
            // failure as a warning through its logger.
            try { BoxedValue = ConfigFile.Read(text, SettingType); }
            catch (Exception e) { Console.Out.WriteLine("[Warning: Config] could not read " + Definition + " from \"" + text + "\": " + e.Message); }
        }

        protected T ClampValue<T>(T value) =>
            Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description) => _value = ClampValue(defaultValue);

        public T Value
        {
            get => _value;
            set
            {
                value = ClampValue(value);
                if (Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        // Values read from the file whose key is not bound yet; kept and written back on save.
        private readonly List<KeyValuePair<ConfigDefinition, string>> _orphans = new List<KeyValuePair<ConfigDefinition, string>>();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit = false)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Load();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var def = new ConfigDefinition(section, key);
            var existing = _entries.FirstOrDefault(e => e.Definition.Equals(def));
            if (existing != null)
                return existing as ConfigEntry<T> ?? throw new ArgumentException(def + " is already bound as " + existing.SettingType.Name);

            var entry = new ConfigEntry<T>(this, def, defaultValue, configDescription);
            _entries.Add(entry);
            var stored = _orphans.FindIndex(o => o.Key.Equals(def));
            if (stored >= 0)
            {
                var save = SaveOnConfigSet;
                SaveOnConfigSet = false;
                entry.SetSerializedValue(_orphans[stored].Value);
                SaveOnConfigSet = save;
                _orphans.RemoveAt(stored);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        private void Load()
        {
            _orphans.Clear();
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                var eq = line.IndexOf('=');
                if (eq < 0) continue;
                var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                var text = line.Substring(eq + 1).Trim();
                var entry = _entries.FirstOrDefault(e => e.Definition.Equals(def));
                if (entry != null) entry.SetSerializedValue(text);
                else
                {
                    _orphans.RemoveAll(o => o.Key.Equals(def));
                    _orphans.Add(new KeyValuePair<ConfigDefinition, string>(def, text));
                }
            }
        }

        public void Save()
        {
            var sb = new StringBuilder();
            var rows = _entries.Select(e => (e.Definition, Entry: e, Text: e.GetSerializedValue()))
                .Concat(_orphans.Select(o => (Definition: o.Key, Entry: (ConfigEntryBase)null, Text: o.Value)));
            foreach (var section in rows.GroupBy(r => r.Definition.Section))
            {
                sb.Append('[').Append(section.Key).Append("]\n");
                foreach (var row in section)
                {
                    sb.Append('\n');
                    var e = row.Entry;
                    if (e != null)
                    {
                        foreach (var d in e.Description.Description.Split('\n').Where(d => d.Trim().Length > 0))
                            sb.Append("## ").Append(d.TrimEnd('\r')).Append('\n');
                        sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                        sb.Append("# Default value: ").Append(Write(e.DefaultValue, e.SettingType)).Append('\n');
                        if (e.Description.AcceptableValues != null) sb.Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    }
                    sb.Append(row.Definition.Key).Append(" = ").Append(row.Text).Append('\n');
                }
                sb.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() =>
            _entries.Select(e => new KeyValuePair<ConfigDefinition, ConfigEntryBase>(e.Definition, e)).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        // Text form of a value: invariant culture, enums by name, strings with \ escapes.
        internal static string Write(object value, Type type)
        {
            if (value == null) return "";
            if (type == typeof(string)) return ((string)value).Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (type.IsEnum) return value.ToString();
            if (value is float f) return f.ToString("R", CultureInfo.InvariantCulture);
            if (value is double d) return d.ToString("R", CultureInfo.InvariantCulture);
            // Every other type goes through Convert, so a Unity Color or Vector3, which BepInEx's
            // TomlTypeConverter writes in its own text form, comes out here as Convert's ToString
            // and does not read back.
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        internal static object Read(string text, Type type)
        {
            if (type == typeof(string))
            {
                var sb = new StringBuilder();
                for (int i = 0; i < text.Length; i++)
                {
                    if (text[i] != '\\' || i + 1 == text.Length) { sb.Append(text[i]); continue; }
                    var c = text[++i];
                    sb.Append(c == 'n' ? '\n' : c == 'r' ? '\r' : c == 't' ? '\t' : c);
                }
                return sb.ToString();
            }
            if (type == typeof(bool)) return bool.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
