// Stand-in for BepInEx's chainloader and its log listeners: host-side API, not seen by the plug-in.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;

namespace StandIn.BepInEx
{
    /// <summary>The current world's log listener: (level Info/Warning/Error, source name, message).</summary>
    public static class LogSink
    {
        [ThreadStatic] private static Action<string, string, string> _listener;

        public static Action<string, string, string> Listener
        {
            get { return _listener; }
            set { _listener = value; }
        }

        internal static void Write(string level, string source, object data)
        {
            _listener?.Invoke(level, source, data?.ToString() ?? "");
        }
    }

    public static class PluginLoader
    {
        /// <summary>Sets this world's BepInEx folder (its config folder is root/config).</summary>
        public static void SetRoot(string bepInExRoot)
        {
            Paths.BepInExRootPath = bepInExRoot == null ? null : Path.GetFullPath(bepInExRoot);
        }

        /// <summary>The BaseUnityPlugin type carrying [BepInPlugin] in the assembly, or null.</summary>
        public static Type FindPluginType(Assembly assembly)
        {
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            return types.FirstOrDefault(t => !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t)
                                             && t.GetCustomAttribute<BepInPlugin>() != null);
        }

        /// <summary>Loads the plug-in into the current world as the chainloader does: sets the root,
        /// logs "Loading [Name Version]", and adds the plug-in to a new kept GameObject.</summary>
        public static BaseUnityPlugin Load(Assembly assembly, string bepInExRoot, string objectName = "BepInEx_Manager")
        {
            SetRoot(bepInExRoot);
            Type type = FindPluginType(assembly)
                        ?? throw new InvalidOperationException("No [BepInPlugin] type in " + assembly.FullName + ".");
            BepInPlugin meta = type.GetCustomAttribute<BepInPlugin>();
            new ManualLogSource("BepInEx").LogInfo("Loading [" + meta.Name + " " + meta.Version + "]");
            GameObject go = new GameObject(objectName);
            UnityEngine.Object.DontDestroyOnLoad(go);
            return (BaseUnityPlugin)go.AddComponent(type);
        }
    }
}
