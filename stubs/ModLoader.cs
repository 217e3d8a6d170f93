/*
 * Stand-in for the mod loader (its BepInEx, BepInEx.Configuration and BepInEx.Logging parts),
 * written for this project from what the plug-in calls. PluginLoader is the loader's own part: it
 * creates each plug-in of an assembly on a kept, hidden manager object, so the plug-in's Awake runs.
 * Settings are held in memory; the log goes to standard output.
 */
using System;
using System.Collections.Generic;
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

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.GUID);
            Config = new ConfigFile();
        }

        protected ManualLogSource Logger { get; }

        /// <summary>The plug-in's settings, named after its GUID; editing an entry's Value is editing the setting.</summary>
        public ConfigFile Config { get; }
    }

    public static class Paths
    {
        private static string _configPath = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");

        /// <summary>The loader's settings folder, made when first asked for; the host may point it elsewhere.</summary>
        public static string ConfigPath
        {
            get
            {
                Directory.CreateDirectory(_configPath);
                return _configPath;
            }
            set => _configPath = value;
        }
    }

    public static class PluginLoader
    {
        /// <summary>Creates every [BepInPlugin] class of the assembly as a component of one kept, hidden manager object.</summary>
        public static List<BaseUnityPlugin> LoadPlugins(Assembly assembly)
        {
            var log = new ManualLogSource("BepInEx");
            var manager = new GameObject("BepInEx_Manager") { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(manager);
            var plugins = new List<BaseUnityPlugin>();
            foreach (var type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t)))
            {
                var info = type.GetCustomAttribute<BepInPlugin>();
                if (info == null) continue;
                log.LogInfo($"Loading [{info.Name} {info.Version}]");
                plugins.Add((BaseUnityPlugin)manager.AddComponent(type));
            }
            return plugins;
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly Dictionary<(string, string), object> _entries = new Dictionary<(string, string), object>();

        /// <summary>The entry for this section and key, made with the default the first time.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (!_entries.TryGetValue((section, key), out var entry)) _entries[(section, key)] = entry = new ConfigEntry<T>(defaultValue);
            return (ConfigEntry<T>)entry;
        }
    }

    public sealed class ConfigEntry<T>
    {
        private T _value;

        internal ConfigEntry(T defaultValue) => _value = defaultValue;

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>A main key with modifiers; a main key of None turns the shortcut off.</summary>
    public readonly struct KeyboardShortcut
    {
        private readonly KeyCode[] _modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = modifiers;
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => _modifiers ?? Array.Empty<KeyCode>();

        public override string ToString() => MainKey == KeyCode.None ? "None" : string.Join(" + ", Modifiers.Append(MainKey));
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string _source;

        public ManualLogSource(string sourceName) => _source = sourceName;

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{_source,10}] {data}");
    }
}
