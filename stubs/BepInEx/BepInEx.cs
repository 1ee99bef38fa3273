// Stand-in for BepInEx, the plugin loader: plugin attributes, the base plugin with its config file
// and log, a .cfg reader and writer with clamped entries, and the host's call that loads a plugin.
using System;
using System.Collections.Generic;
using System.ComponentModel;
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
        /// <summary>
        /// The version argument is dropped in this stub; BepInEx parses it and exposes it as the
        /// attribute's Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    /// <summary>A declaration only: no other plugin is loaded here to depend on.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) { }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", info.GUID + ".cfg"), true);
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static GameObject s_manager;

        /// <summary>Host: puts the plugin on the manager object, so its Awake runs.</summary>
        public static BaseUnityPlugin LoadPlugin(Type pluginType)
        {
            if (!s_manager) s_manager = new GameObject("BepInEx_Manager");
            return (BaseUnityPlugin)s_manager.AddComponent(pluginType);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }
        public void LogInfo(object data) => Write("Info   ", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error  ", data);
        /// <summary>
        /// Messages go straight to the console in this stub; in BepInEx a log source hands them to
        /// the registered log listeners.
        /// </summary>
        private void Write(string level, object data) => Console.WriteLine($"[{level}:{SourceName}] {data}");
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
        /// <summary>
        /// There is no check here that the minimum is below the maximum; BepInEx throws an
        /// ArgumentException when it is not.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            var typed = (T)value;
            return typed.CompareTo(MinValue) < 0 ? MinValue : typed.CompareTo(MaxValue) > 0 ? MaxValue : typed;
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigFile File;
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        public abstract object BoxedValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        public event EventHandler SettingChanged;
        public override object BoxedValue => m_value;

        public T Value
        {
            get => m_value;
            set
            {
                T clamped = Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
                if (Equals(clamped, m_value)) return;
                m_value = clamped;
                File?.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        internal void Load(T value) => m_value = Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
    }

    /// <summary>"[Section]" and "Key = Value" lines, read when the file exists and written back on each change.</summary>
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), string> m_fromFile = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                string section = string.Empty;
                foreach (string raw in File.ReadAllLines(configPath))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    else if (!line.StartsWith("#") && line.Contains("="))
                    {
                        int split = line.IndexOf('=');
                        m_fromFile[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
                    }
                }
            }
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // A second Bind of the same section and key makes another entry here, which is saved
            // twice; BepInEx returns the entry already bound.
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = configDescription };
            T value = defaultValue;
            if (m_fromFile.TryGetValue((section, key), out string text))
            {
                try { value = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text); }
                catch (Exception) { value = defaultValue; }
            }
            entry.Load(value);
            entry.File = this;
            m_entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// Here, values read from the file under keys never bound are dropped on save, and no type,
        /// default or range notes are written. BepInEx keeps such orphaned entries and writes those
        /// notes.
        /// </summary>
        public void Save()
        {
            var lines = new List<string>();
            foreach (var section in m_entries.GroupBy(e => e.Section))
            {
                lines.Add("[" + section.Key + "]");
                foreach (ConfigEntryBase entry in section)
                {
                    lines.Add("");
                    if (!string.IsNullOrEmpty(entry.Description?.Description)) lines.Add("## " + entry.Description.Description);
                    lines.Add(entry.Key + " = " + Convert.ToString(entry.BoxedValue, CultureInfo.InvariantCulture));
                }
                lines.Add("");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}
