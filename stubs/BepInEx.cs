// Stand-in for BepInEx (the plug-in loader): the plug-in attributes, BaseUnityPlugin, a config
// file of "[Section]" and "Key = Value" lines, console logging and a loader that adds a plug-in
// to a GameObject. Only what EnemyReport, the example and the tests call; it is not BepInEx.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = new Version(version);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        /// <summary>
        /// The flags argument is ignored in this stub; BepInEx keeps it in a Flags property and
        /// treats a hard dependency as required.
        /// </summary>
        public BepInDependency(string guid, DependencyFlags flags) => DependencyGUID = guid;
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = metadata };
            Logger = Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
        }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public static class Utility
    {
        public static bool IsNullOrWhiteSpace(string text) => string.IsNullOrWhiteSpace(text);
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>As BepInEx loads a plug-in: each BaseUnityPlugin type with a BepInPlugin attribute is added to a new GameObject.</summary>
        public static List<BaseUnityPlugin> LoadPlugins(Assembly assembly)
        {
            // BepInEx adds every plug-in to one shared BepInEx_Manager object kept across scenes
            // with DontDestroyOnLoad and orders plug-ins by their dependencies; this stub makes a
            // new object for each plug-in and does neither.
            return assembly.GetTypes()
                .Where(type => typeof(BaseUnityPlugin).IsAssignableFrom(type) && !type.IsAbstract && type.GetCustomAttribute<BepInPlugin>() != null)
                .Select(type => (BaseUnityPlugin)new GameObject("BepInEx_Manager").AddComponent(type))
                .ToList();
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T min, T max)
        {
            MinValue = min;
            MaxValue = max;
        }
        internal override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptable_values = null)
        {
            Description = description;
            AcceptableValues = acceptable_values;
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        internal ConfigFile file;
        internal abstract string Serialized { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        public T Value
        {
            get => value;
            set
            {
                this.value = Description?.AcceptableValues is { } range ? (T)range.Clamp(value) : value;
                file.Save();
            }
        }
        internal override string Serialized => value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public class ConfigFile
    {
        public string ConfigFilePath { get; }
        readonly Dictionary<(string section, string key), string> saved = new();
        readonly List<ConfigEntryBase> entries = new();

        public ConfigFile(string path, bool save_on_init)
        {
            ConfigFilePath = path;
            // save_on_init is ignored in this stub: BepInEx writes a missing file at once when the
            // flag is set, while here the file first appears when Bind sets a value and so saves.
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string line in File.ReadAllLines(path).Select(line => line.Trim()))
            {
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.IndexOf('=') is int equals and > 0)
                    saved[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T default_value, string description) => Bind(section, key, default_value, new ConfigDescription(description));

        /// <summary>Returns the saved value where there is one that reads as T, else the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T default_value, ConfigDescription description = null)
        {
            if (entries.OfType<ConfigEntry<T>>().FirstOrDefault(entry => entry.Section == section && entry.Key == key) is { } existing) return existing;
            ConfigEntry<T> made = new() { Section = section, Key = key, Description = description, file = this };
            entries.Add(made);
            T value = default_value;
            try
            {
                if (saved.TryGetValue((section, key), out string text)) value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (FormatException)
            {
            }
            made.Value = value;
            return made;
        }

        public void Save()
        {
            foreach (ConfigEntryBase entry in entries) saved[(entry.Section, entry.Key)] = entry.Serialized;
            List<string> lines = new();
            foreach (IGrouping<string, KeyValuePair<(string section, string key), string>> section in saved.GroupBy(pair => pair.Key.section))
            {
                lines.Add($"[{section.Key}]");
                foreach (KeyValuePair<(string section, string key), string> pair in section)
                {
                    string description = entries.FirstOrDefault(entry => entry.Section == section.Key && entry.Key == pair.Key.key)?.Description?.Description;
                    // BepInEx also writes a file header and, for each setting, comment lines
                    // giving its type, default value and acceptable range; this stub writes only
                    // the description lines and the key.
                    if (description != null) lines.AddRange(description.Split('\n').Select(line => "## " + line));
                    lines.Add($"{pair.Key.key} = {pair.Value}");
                }
                lines.Add("");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string name) => new(name);
    }

    /// <summary>Writes each line to the console, as BepInEx's console does.</summary>
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string name) => SourceName = name;
        public void Log(LogLevel level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}
