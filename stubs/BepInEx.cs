// Stand-in for BepInEx (and HarmonyX's PatchAll(Type)): a small working replacement. The config
// is a real file, BepInEx/config/<GUID>.cfg under the working folder; the logger prints.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public string Version { get; } = Version;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency(string DependencyGUID, BepInDependency.DependencyFlags Flags) : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; } = DependencyGUID;
        public DependencyFlags Flags { get; } = Flags;
    }

    public class PluginInfo
    {
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", meta.GUID + ".cfg"));
        }
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource(string sourceName)
    {
        public string SourceName { get; } = sourceName;
        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        public void LogDebug(object data) => Log("Debug", data);
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string Describe();
    }

    public class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; } = minValue;
        public T MaxValue { get; } = maxValue;
        public override object Clamp(object value)
            => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override string Describe() => $"From {Convert.ToString(MinValue, CultureInfo.InvariantCulture)} to {Convert.ToString(MaxValue, CultureInfo.InvariantCulture)}";
    }

    public class ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
    {
        public string Description { get; } = description;
        public AcceptableValueBase AcceptableValues { get; } = acceptableValues;
    }

    public abstract class ConfigEntryBase
    {
        public string Section, Key;
        public ConfigDescription Description;
        public object DefaultValue;
        public abstract object BoxedValue { get; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        /// <summary>
        /// Setting Value here only stores it. BepInEx's entry clamps the new value to its range,
        /// raises SettingChanged and, by default, saves the file.
        /// </summary>
        public T Value { get; set; }
        public override object BoxedValue => Value;
    }

    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<(string, string), string> read = new();
        private readonly List<ConfigEntryBase> entries = new();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
                else if (line.Length > 0 && !line.StartsWith('#') && line.Contains('='))
                    read[(section, line[..line.IndexOf('=')].Trim())] = line[(line.IndexOf('=') + 1)..].Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        // A value in the file is read back, clamped to the range; a missing one gets its default.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            T value = defaultValue;
            if (read.TryGetValue((section, key), out string text))
                try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            if (configDescription.AcceptableValues != null) value = (T)configDescription.AcceptableValues.Clamp(value);
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = configDescription, DefaultValue = defaultValue, Value = value };
            // Each Bind adds a new entry, even for a section and key already bound, whereas
            // BepInEx returns the existing entry.
            entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// Writes only the entries bound so far, so keys read from the file but never bound are
        /// dropped. BepInEx keeps such orphaned entries and writes them back.
        /// </summary>
        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using var w = new StreamWriter(path);
            foreach (var group in entries.GroupBy(e => e.Section))
            {
                w.WriteLine($"[{group.Key}]");
                foreach (ConfigEntryBase e in group)
                {
                    w.WriteLine();
                    w.WriteLine("## " + e.Description.Description);
                    w.WriteLine($"# Setting type: {e.DefaultValue.GetType().Name}");
                    w.WriteLine($"# Default value: {Text(e.DefaultValue)}");
                    if (e.Description.AcceptableValues != null) w.WriteLine("# Acceptable value range: " + e.Description.AcceptableValues.Describe());
                    w.WriteLine($"{e.Key} = {Text(e.BoxedValue)}");
                }
                w.WriteLine();
            }
        }

        private static string Text(object v) => v is bool b ? (b ? "true" : "false") : Convert.ToString(v, CultureInfo.InvariantCulture);
    }
}

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>HarmonyX's PatchAll(Type): the patches declared in that one class.</summary>
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
