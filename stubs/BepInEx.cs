/*
 * Stand-in for the BepInEx plug-in loader: the plug-in base class with its logger and config
 * file, the plug-in attribute, the loaded plug-in registry, the config folder, config entries
 * kept in a plain "Section.Key = value" file, keyboard shortcuts and a console log source.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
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
        /// The Version argument is ignored here. BepInEx keeps it as the plug-in's Version
        /// property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
        public string GUID { get; }
        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info?.Name ?? GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (info?.GUID ?? GetType().Name) + ".cfg"));
        }

        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public sealed class PluginInfo
    {
        public BaseUnityPlugin Instance { get; set; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        /// <summary>
        /// Messages go straight to the console. BepInEx sends them to its registered log listeners
        /// instead.
        /// </summary>
        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section { get; protected set; }
        public string Key { get; protected set; }
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T value)
        {
            _file = file; Section = section; Key = key; _value = value;
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                _file.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue { get => _value; set => Value = (T)value; }
    }

    public sealed class ConfigFile
    {
        private readonly Dictionary<string, string> _stored = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            if (!File.Exists(path)) return;
            foreach (string line in File.ReadAllLines(path))
            {
                int split = line.IndexOf('=');
                if (split > 0) _stored[line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
            }
        }

        public string ConfigFilePath { get; }

        /// <summary>The entry of the section and key, made on the first call.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (_entries.FirstOrDefault(e => e.Section == section && e.Key == key) is ConfigEntry<T> bound) return bound;
            T value = defaultValue;
            if (_stored.TryGetValue(section + "." + key, out string text))
            {
                try { value = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text); }
                catch (Exception) { value = defaultValue; }
            }
            var entry = new ConfigEntry<T>(this, section, key, value);
            _entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            foreach (ConfigEntryBase entry in _entries)
                _stored[entry.Section + "." + entry.Key] = TypeDescriptor.GetConverter(entry.BoxedValue.GetType()).ConvertToInvariantString(entry.BoxedValue);
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            // Entries are written as flat "Section.Key = value" lines. BepInEx writes a [Section]
            // header followed by "Key = value" lines.
            File.WriteAllLines(ConfigFilePath, _stored.Select(pair => pair.Key + " = " + pair.Value));
        }
    }

    [TypeConverter(typeof(KeyboardShortcutConverter))]
    public struct KeyboardShortcut
    {
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { MainKey = mainKey; Modifiers = modifiers ?? Array.Empty<KeyCode>(); }
        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers { get; }

        /// <summary>True while the main key and every modifier are held.</summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKey(MainKey) && (Modifiers ?? Array.Empty<KeyCode>()).All(Input.GetKey);

        public override string ToString() => string.Join(" + ", new[] { MainKey }.Concat(Modifiers ?? Array.Empty<KeyCode>()));
    }

    internal sealed class KeyboardShortcutConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType) => sourceType == typeof(string);
        public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
        {
            KeyCode[] keys = ((string)value).Split('+').Select(key => (KeyCode)Enum.Parse(typeof(KeyCode), key.Trim())).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }
}
