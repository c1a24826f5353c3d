// Stand-in for the BepInEx loader, which can't be had here: only the members that MountTweaks, its example
// and its tests call. A plugin gets its settings from BepInEx/config/<GUID>.cfg and a log that prints.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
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

    public class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }

        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// Settings read from a .cfg file of [Section] headers and "Key = Value" lines; a key the file lacks
    /// keeps its default.
    /// </summary>
    public class ConfigFile
    {
        readonly string m_path;
        readonly List<Action<Dictionary<string, string>>> m_loads = new();

        public ConfigFile(string path) => m_path = path;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Each call makes a new entry and adds another loader, and the file is never written;
        /// BepInEx returns the entry already bound to that section and key, and by default saves
        /// the file with its defaults.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T>();
            void Load(Dictionary<string, string> values)
            {
                T value = values.TryGetValue(section + "." + key, out string text) ? Parse<T>(text) : defaultValue;
                AcceptableValueBase range = configDescription.AcceptableValues;
                entry.Value = range == null ? value : (T)range.Clamp(value);
            }
            m_loads.Add(Load);
            Load(Read());
            return entry;
        }

        /// <summary>Reads the file again into every bound entry.</summary>
        public void Reload()
        {
            Dictionary<string, string> values = Read();
            foreach (Action<Dictionary<string, string>> load in m_loads)
                load(values);
        }

        Dictionary<string, string> Read()
        {
            var values = new Dictionary<string, string>();
            if (!File.Exists(m_path))
                return values;
            string section = "";
            foreach (string line in File.ReadAllLines(m_path).Select(l => l.Trim()))
            {
                int equals = line.IndexOf('=');
                if (line.StartsWith('[') && line.EndsWith(']'))
                    section = line[1..^1];
                else if (!line.StartsWith('#') && equals > 0)
                    values[section + "." + line[..equals].Trim()] = line[(equals + 1)..].Trim();
            }
            return values;
        }

        static T Parse<T>(string text) => typeof(T) == typeof(KeyboardShortcut)
            ? (T)(object)KeyboardShortcut.Deserialize(text)
            : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
    }

    public class ConfigEntry<T>
    {
        /// <summary>
        /// A plain setter in this stub; in BepInEx, setting Value clamps it to the acceptable
        /// range, raises SettingChanged and by default saves the file.
        /// </summary>
        public T Value { get; set; }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) =>
            AcceptableValues = acceptableValues;

        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        readonly T m_min, m_max;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            m_min = minValue;
            m_max = maxValue;
        }

        public override object Clamp(object value) =>
            m_min.CompareTo(value) > 0 ? m_min : m_max.CompareTo(value) < 0 ? m_max : value;
    }

    /// <summary>A main key and its modifiers, written in a .cfg file as "F9 + LeftControl".</summary>
    public struct KeyboardShortcut
    {
        readonly KeyCode m_mainKey;
        readonly KeyCode[] m_modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            m_mainKey = mainKey;
            m_modifiers = modifiers;
        }

        /// <summary>The main key went down in this frame and each modifier is held.</summary>
        public bool IsDown() => Input.GetKeyDown(m_mainKey) && m_modifiers.All(Input.GetKey);

        /// <summary>
        /// Throws on an unknown key name, where BepInEx logs an error and returns an empty
        /// shortcut.
        /// </summary>
        public static KeyboardShortcut Deserialize(string text)
        {
            KeyCode[] keys = text.Split('+').Select(key => Enum.Parse<KeyCode>(key.Trim())).ToArray();
            return new KeyboardShortcut(keys[0], keys[1..]);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string m_sourceName;

        public ManualLogSource(string sourceName) => m_sourceName = sourceName;

        public void LogInfo(object data) => Log("Info", data);

        public void LogWarning(object data) => Log("Warning", data);

        void Log(string level, object data) => System.Console.WriteLine($"[{level,-7}:{m_sourceName,10}] {data}");
    }
}
