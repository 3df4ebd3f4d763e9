/*
 * Stand-in for the BepInEx mod loader (not the real one): the plugin attribute and base class, a
 * chainloader that loads one plugin the way the loader does, the config file and the log source.
 * Only the members that VoiceGrunts calls are here.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public class PluginInfo
    {
        /// <summary>Path of the plugin's assembly inside its plugin folder.</summary>
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>Set up from the plugin being loaded by Chainloader, before Awake runs.</summary>
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = Chainloader.Loading;
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Path.GetDirectoryName(Info.Location), metadata.GUID + ".cfg"));
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public static class Chainloader
    {
        internal static PluginInfo Loading;

        /// <summary>
        /// Loads the [BepInPlugin] class of an assembly as if the assembly lay in pluginFolder:
        /// Info is set, the plugin is added to a new GameObject (which runs Awake), and Start
        /// follows on the first frame of EngineLoop.
        /// </summary>
        public static BaseUnityPlugin LoadPlugin(Assembly assembly, string pluginFolder)
        {
            Type type = assembly.GetTypes().Single(t => t.GetCustomAttribute<BepInPlugin>() != null);
            Loading = new PluginInfo { Location = Path.Combine(Path.GetFullPath(pluginFolder), Path.GetFileName(assembly.Location)) };
            return (BaseUnityPlugin)new GameObject(type.Name).AddComponent(type);
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueRange<int> acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueRange<int> AcceptableValues { get; }
    }

    public class AcceptableValueRange<T>
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section;
        internal string Key;
        internal ConfigDescription Description;
        internal abstract string Text { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, T value)
        {
            _file = file;
            _value = value;
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value))
                    return;
                _value = value;
                _file.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        internal override string Text => Convert.ToString(_value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// An ini-like file of "[Section]" and "Key = Value" lines. It is read when opened, values read
    /// from it are taken as they are, and it is written whenever a value is bound or set.
    /// </summary>
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<(string, string), string> _fileValues = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path))
                return;

            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && line.Contains('='))
                    _fileValues[(section, line.Substring(0, line.IndexOf('=')).Trim())] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var existing = _entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (existing != null)
                return (ConfigEntry<T>)existing;

            T value = defaultValue;
            if (_fileValues.TryGetValue((section, key), out string text))
                value = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text);

            var entry = new ConfigEntry<T>(this, value) { Section = section, Key = key, Description = configDescription };
            _entries.Add(entry);
            Save();
            return entry;
        }

        internal void Save()
        {
            using var writer = new StreamWriter(_path);
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                writer.WriteLine($"[{group.Key}]");
                foreach (ConfigEntryBase entry in group)
                {
                    if (entry.Description != null)
                        writer.WriteLine($"# {entry.Description.Description}");
                    if (entry.Description?.AcceptableValues is { } range)
                        writer.WriteLine($"# Acceptable value range: From {range.MinValue} to {range.MaxValue}");
                    writer.WriteLine($"{entry.Key} = {entry.Text}");
                }
                writer.WriteLine();
            }
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Prints "[Level:Source] message" lines to standard error, which is the console here.</summary>
    public class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName)
        {
            _sourceName = sourceName;
        }

        public void LogInfo(object data) => Write("Info   ", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error  ", data);
        public void LogDebug(object data) => Write("Debug  ", data);

        private void Write(string level, object data) => Console.Error.WriteLine($"[{level}:{_sourceName}] {data}");
    }
}
