// Stand-in for the BepInEx mod loader (plug-in attributes, BaseUnityPlugin, logging, config files)
// and for LethalLib's network prefabs. Not BepInEx or LethalLib: written from what src/ calls.
// The loader's part is adding the plug-in component to a GameObject, which runs its Awake.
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
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }
        public BepInDependency(string DependencyGUID) => this.DependencyGUID = DependencyGUID;
    }

    public static class Paths
    {
        /// <summary>Where each plug-in's config file is kept: BepInEx/config under the game's folder.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
        /// <summary>Where the loader found the plug-ins; null means beside each plug-in's DLL as built.</summary>
        public static string PluginPath { get; set; }
    }

    public class PluginInfo
    {
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }
        public PluginInfo Info { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            string dll = GetType().Assembly.Location;
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
            Info = new PluginInfo { Location = Paths.PluginPath == null ? dll : Path.Combine(Paths.PluginPath, Path.GetFileName(dll)) };
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Prints BepInEx-like lines to the console.</summary>
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public void LogInfo(object data) => Log("Info   ", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error  ", data);
        private void Log(string level, object data) => Console.WriteLine($"[{level}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }

    /// <summary>
    /// One plug-in's settings file: saved values are read when an entry is bound, and every bound
    /// entry is written back with its description and default.
    /// </summary>
    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<(string, string), string> saved = new Dictionary<(string, string), string>();
        private readonly List<(string section, string key, string description, object defaultValue, Func<object> value)> entries =
            new List<(string, string, string, object, Func<object>)>();

        public ConfigFile(string configPath)
        {
            path = configPath;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                    saved[(section, line.Split('=')[0].Trim())] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Value = defaultValue };
            if (saved.TryGetValue((section, key), out string text))
            {
                try { entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            }
            entries.Add((section, key, description, defaultValue, () => entry.Value));
            Save();
            return entry;
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var w = new StreamWriter(path))
                foreach (var group in entries.GroupBy(e => e.section))
                {
                    w.WriteLine("[" + group.Key + "]");
                    w.WriteLine();
                    foreach (var e in group)
                    {
                        w.WriteLine("## " + e.description);
                        w.WriteLine("# Setting type: " + e.defaultValue.GetType().Name);
                        w.WriteLine("# Default value: " + Convert.ToString(e.defaultValue, CultureInfo.InvariantCulture));
                        w.WriteLine(e.key + " = " + Convert.ToString(e.value(), CultureInfo.InvariantCulture));
                        w.WriteLine();
                    }
                }
        }
    }
}

namespace LethalLib.Modules
{
    public static class NetworkPrefabs
    {
        /// <summary>A GameObject with a NetworkObject, kept out of the live scene: a prefab to instantiate.</summary>
        public static GameObject CreateNetworkPrefab(string name)
        {
            var prefab = new GameObject(name) { asset = true, hideFlags = HideFlags.HideAndDontSave };
            prefab.AddComponent<Unity.Netcode.NetworkObject>();
            return prefab;
        }
    }
}
