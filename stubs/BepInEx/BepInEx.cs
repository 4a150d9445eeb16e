// Stand-in for BepInEx (the mod loader): only the API the plug-in calls, written from its callers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1 }

        /// <summary>
        /// Both arguments are dropped in this stub, unlike BepInEx, which keeps the GUID and flags
        /// so its loader can order plug-ins and skip one whose hard dependency is missing.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    public static class Paths
    {
        /// <summary>
        /// This stub roots the path at the process's working directory, where BepInEx puts its
        /// folder under the game's root.
        /// </summary>
        public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }

        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        /// <summary>
        /// This stub prints straight to standard output, where BepInEx passes each message to its
        /// registered log listeners, such as the console and the disk log.
        /// </summary>
        private void Write(string level, object data) => Console.Out.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly BepInPlugin _owner;
        private readonly Dictionary<ConfigDefinition, IConfigEntry> _entries = new Dictionary<ConfigDefinition, IConfigEntry>();
        // Raw values read from the file that no Bind has claimed yet; written back on Save.
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = configPath;
            _owner = ownerMetadata;
            if (File.Exists(configPath)) Read();
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var def = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(def, out var existing))
                return (ConfigEntry<T>)existing;

            var entry = new ConfigEntry<T>(defaultValue, configDescription ?? new ConfigDescription(""));
            if (_orphans.TryGetValue(def, out var raw))
            {
                _orphans.Remove(def);
                // This stub reads back only string, bool, int and float; a saved value of any
                // other type, such as an enum, is dropped and the default kept, where BepInEx's
                // converter parses those types too.
                if (ValueText.TryParse(typeof(T), raw, out var parsed)) entry.SetWithoutSaving((T)parsed);
            }
            _entries[def] = entry;
            Save();
            return entry;
        }

        public void Save()
        {
            var rows = _entries.ToDictionary(e => e.Key, e => (object)e.Value);
            foreach (var o in _orphans) rows[o.Key] = o.Value;

            var sb = new StringBuilder();
            if (_owner != null)
            {
                sb.AppendLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
                sb.AppendLine($"## Plugin GUID: {_owner.GUID}");
                sb.AppendLine();
            }
            foreach (var section in rows.GroupBy(r => r.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.AppendLine("[" + section.Key + "]");
                sb.AppendLine();
                foreach (var row in section.OrderBy(r => r.Key.Key, StringComparer.Ordinal))
                {
                    if (row.Value is IConfigEntry e)
                    {
                        e.WriteDescription(sb);
                        sb.AppendLine(row.Key.Key + " = " + ValueText.Write(e.BoxedValue));
                    }
                    else sb.AppendLine(row.Key.Key + " = " + row.Value);
                    sb.AppendLine();
                }
            }

            var dir = Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        private void Read()
        {
            string section = "";
            foreach (var rawLine in File.ReadAllLines(ConfigFilePath))
            {
                var line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                _orphans[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }
    }

    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
    }

    internal interface IConfigEntry
    {
        object BoxedValue { get; }
        void WriteDescription(StringBuilder sb);
    }

    public sealed class ConfigEntry<T> : IConfigEntry
    {
        private T _value;

        internal ConfigEntry(T defaultValue, ConfigDescription description)
        {
            DefaultValue = defaultValue;
            Description = description;
            SetWithoutSaving(defaultValue);
        }

        public ConfigDescription Description { get; }
        public T DefaultValue { get; }

        /// <summary>
        /// Value is read-only in this stub, unlike BepInEx, where setting it clamps the value,
        /// raises SettingChanged and by default saves the file.
        /// </summary>
        public T Value => _value;
        public object BoxedValue => _value;

        // Ranges clamp; a value the check still rejects after Clamp (e.g. not in a list) becomes the default.
        internal void SetWithoutSaving(T value)
        {
            var check = Description.AcceptableValues;
            if (check != null)
            {
                object v = check.Clamp(value);
                value = check.IsValid(v) ? (T)v : DefaultValue;
            }
            _value = value;
        }

        void IConfigEntry.WriteDescription(StringBuilder sb)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                foreach (var line in Description.Description.Replace("\r", "").Split('\n'))
                    sb.AppendLine("## " + line);
            sb.AppendLine("# Setting type: " + typeof(T).Name);
            sb.AppendLine("# Default value: " + ValueText.Write(DefaultValue));
            if (Description.AcceptableValues != null)
                sb.AppendLine(Description.AcceptableValues.ToDescriptionString());
        }
    }

    public class ConfigDescription
    {
        /// <summary>
        /// This stub drops the tags, where BepInEx keeps them in Tags.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        // The whole comment line for the .cfg file, "# ..." included.
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (!(value is T v)) return MinValue;
            if (v.CompareTo(MinValue) < 0) return MinValue;
            if (v.CompareTo(MaxValue) > 0) return MaxValue;
            return v;
        }

        public override bool IsValid(object value)
            => value is T v && v.CompareTo(MinValue) >= 0 && v.CompareTo(MaxValue) <= 0;

        public override string ToDescriptionString()
            => $"# Acceptable value range: From {ValueText.Write(MinValue)} to {ValueText.Write(MaxValue)}";
    }

    /// <summary>
    /// BepInEx's list answers Clamp with its first value when the value is not listed, so there an
    /// unlisted setting becomes that value rather than the entry's default.
    /// </summary>
    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues)
        {
            AcceptableValues = acceptableValues;
        }

        public T[] AcceptableValues { get; }

        // A list can't "clamp": an unlisted value is returned unchanged, so IsValid stays false and the entry uses its default.
        public override object Clamp(object value) => value;

        public override bool IsValid(object value) => value is T v && AcceptableValues.Any(a => a.Equals(v));

        public override string ToDescriptionString()
            => "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(a => ValueText.Write(a)));
    }

    // How values are written to and read from the .cfg file (invariant culture).
    internal static class ValueText
    {
        public static string Write(object value)
        {
            switch (value)
            {
                case null: return "";
                case bool b: return b ? "true" : "false";
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return value.ToString();
            }
        }

        public static bool TryParse(Type t, string text, out object value)
        {
            value = null;
            if (t == typeof(string)) { value = text; return true; }
            if (t == typeof(bool) && bool.TryParse(text, out var b)) { value = b; return true; }
            if (t == typeof(int) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i)) { value = i; return true; }
            if (t == typeof(float) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var f)) { value = f; return true; }
            return false;
        }
    }
}
