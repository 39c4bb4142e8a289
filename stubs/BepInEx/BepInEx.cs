// Stand-in for BepInEx 5 (the plug-in loader): the plug-in base class and attribute, the log
// sources, the config file and the folder paths. Paths are per world (thread-static).
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using StandIn.BepInEx;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out Version v) ? v : null;
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    public static class Paths
    {
        [ThreadStatic] private static string _root;

        /// <summary>The BepInEx folder of this world; set by the loader.</summary>
        public static string BepInExRootPath
        {
            get { return _root; }
            internal set { _root = value; }
        }

        public static string ConfigPath
        {
            get { return _root == null ? null : Path.Combine(_root, "config"); }
        }
    }

    /// <summary>Base of every plug-in: Logger and Config are ready before Awake, as the loader makes them.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            if (meta == null)
                throw new InvalidOperationException("Plugin type " + GetType().FullName + " has no [BepInPlugin] attribute.");
            Logger = new ManualLogSource(meta.Name);
            string dir = Paths.ConfigPath;
            Config = new ConfigFile(dir == null ? null : Path.Combine(dir, meta.GUID + ".cfg"), false);
        }

        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    /// <summary>A named log source; lines go to the current world's listener (StandIn.BepInEx.LogSink).</summary>
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void LogInfo(object data) { LogSink.Write("Info", SourceName, data); }
        public void LogWarning(object data) { LogSink.Write("Warning", SourceName, data); }
        public void LogError(object data) { LogSink.Write("Error", SourceName, data); }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>A plug-in's config file (its path); nothing is written.</summary>
    public class ConfigFile
    {
        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
        }

        public string ConfigFilePath { get; }
    }
}
