/*
 * STAND-IN for the BepInEx mod loader (BepInEx, BepInEx.Configuration, BepInEx.Logging), which no
 * registry serves. A plug-in is a behaviour that a host adds to an object, as the loader does; it
 * gets its Info (the DLL's path), a logger that writes to the console, and a ConfigFile named after
 * its GUID in Paths.ConfigPath (by default the DLL's own folder) that Bind reads and writes. An entry
 * raises SettingChanged when its value changes, as the loader's do.
 */
using System;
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
        public readonly string GUID, Name, Version;
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
    }

    public static class Paths
    {
        /// <summary>Where plug-ins' .cfg files go; null means beside each plug-in's DLL.</summary>
        public static string ConfigPath { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(meta.Name);
            string folder = Paths.ConfigPath ?? Path.GetDirectoryName(Info.Location);
            Config = new ConfigFile(Path.Combine(folder, meta.GUID + ".cfg"), true);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public string Description { get; internal set; }
        public abstract object BoxedValue { get; }
        public object DefaultValue { get; internal set; }

        /// <summary>Sets the value from its text, as in the file or a settings menu.</summary>
        public abstract void SetSerializedValue(string value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        /// <summary>Setting a different value raises SettingChanged.</summary>
        public T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler SettingChanged;
        public override object BoxedValue => Value;
        public override void SetSerializedValue(string text) => Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
    }

    /// <summary>An ini-style file: [Section] headers, "## description" lines, then "Key = value".</summary>
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), string> read = new();
        private readonly List<ConfigEntryBase> entries = new();

        public string ConfigFilePath { get; }

        public ConfigEntryBase this[string section, string key] => entries.Single(e => e.Section == section && e.Key == key);

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            string section = "";
            if (File.Exists(configPath))
                foreach (string raw in File.ReadAllLines(configPath))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    else if (!line.StartsWith("#") && line.Contains('='))
                        read[(section, line.Substring(0, line.IndexOf('=')).Trim())] = line.Substring(line.IndexOf('=') + 1).Trim();
                }
            if (saveOnInit) Save();
        }

        /// <summary>The file's value when it has one that reads as a T, else the default; the file is
        /// written again with every bound entry.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, DefaultValue = defaultValue, Value = defaultValue };
            if (read.TryGetValue((section, key), out string text))
                try { entry.SetSerializedValue(text); }
                catch (FormatException) { }
            entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            var sb = new StringBuilder();
            string section = null;
            foreach (ConfigEntryBase e in entries.OrderBy(e => e.Section, StringComparer.Ordinal))
            {
                if (e.Section != section) sb.Append($"[{section = e.Section}]\n\n");
                sb.Append($"## {e.Description}\n# Setting type: {e.BoxedValue.GetType().Name}\n# Default value: {Text(e.DefaultValue)}\n{e.Key} = {Text(e.BoxedValue)}\n\n");
            }
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        private static string Text(object v) => v is bool b ? (b ? "true" : "false") : Convert.ToString(v, CultureInfo.InvariantCulture);
    }
}
