// Stand-in for the BepInEx plug-in loader (BepInEx, BepInEx.Bootstrap, BepInEx.Configuration,
// BepInEx.Logging), not BepInEx itself: plug-in attributes, console logging, a .cfg file under the
// working directory's config folder and the loading of one plug-in class.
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
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version argument is dropped here, while BepInEx keeps it as the plug-in's Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        /// <summary>
        /// The process name is ignored here, while BepInEx uses it to load the plug-in only in that
        /// process.
        /// </summary>
        public BepInProcess(string ProcessName) { }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(metadata.Name);
            // Relative to the working directory here; BepInEx places the file in its own config
            // folder.
            Config = new ConfigFile(Path.Combine("config", metadata.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>Registers a plug-in class by its BepInPlugin attribute, then creates its object
        /// and adds it as a component, which runs its Awake.</summary>
        public static BaseUnityPlugin LoadPlugin(Type type)
        {
            var info = new PluginInfo { Metadata = type.GetCustomAttribute<BepInPlugin>() };
            PluginInfos[info.Metadata.GUID] = info;
            return (BaseUnityPlugin)new GameObject(info.Metadata.Name).AddComponent(type);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string sourceName;
        public ManualLogSource(string sourceName) => this.sourceName = sourceName;
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        private void Log(string level, object data) => Console.WriteLine($"[{level}: {sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, string description)
        {
            ConfigFile = file;
            Definition = definition;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public string Description { get; }
        public abstract string GetSerializedValue();
        public abstract void SetSerializedValue(string value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, string description)
            : base(file, definition, description) => value = defaultValue;

        public event EventHandler SettingChanged;

        /// <summary>Setting it saves the file and raises SettingChanged.</summary>
        public T Value
        {
            get => value;
            set
            {
                this.value = value;
                // Saves and raises SettingChanged even when the new value equals the old one,
                // while BepInEx returns early on an equal value.
                ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override string GetSerializedValue() => Convert.ToString(value, CultureInfo.InvariantCulture);
        public override void SetSerializedValue(string text) => Value = Parse(text);
        internal T Parse(string text) => (T)Convert.ChangeType(text.Trim(), typeof(T), CultureInfo.InvariantCulture);
    }

    /// <summary>An ini-style file: [Section], "## description" and "Key = Value" lines. Values read
    /// from it win over defaults; entries not bound yet are kept when it is written again.</summary>
    public class ConfigFile
    {
        private readonly string path;
        private readonly List<(string section, string key, string value)> read = new List<(string, string, string)>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path))
                return;
            var section = "";
            foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                    read.Add((section, line.Substring(0, line.IndexOf('=')).Trim(), line.Substring(line.IndexOf('=') + 1).Trim()));
            }
        }

        public IEnumerable<ConfigEntryBase> Values => entries;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, description);
            var saved = read.FindIndex(r => r.section == section && r.key == key);
            if (saved >= 0)
            {
                entry.Value = entry.Parse(read[saved].value);
                read.RemoveAt(saved);
            }
            entries.Add(entry);
            Save();
            return entry;
        }

        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            var lines = entries.Select(e => (e.Definition.Section, text: $"## {e.Description}\n{e.Definition.Key} = {e.GetSerializedValue()}\n"))
                .Concat(read.Select(r => (r.section, text: $"{r.key} = {r.value}\n")));
            File.WriteAllText(path, string.Concat(lines.GroupBy(l => l.Item1).Select(g => $"[{g.Key}]\n\n" + string.Join("\n", g.Select(l => l.text)) + "\n")));
        }
    }
}
