// Stand-in for BepInEx (the plugin loader): plugin attributes, BaseUnityPlugin, Paths, logging and the
// chainloader that creates plugins on GameObjects; plus HarmonyX's Harmony.UnpatchSelf.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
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
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    }

    public class PluginInfo
    {
        public BaseUnityPlugin Instance { get; internal set; }
        public BepInPlugin Metadata { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private ManualLogSource logger;
        private PluginInfo info;
        protected BaseUnityPlugin() { info = Chainloader.InfoFor(this); }
        // Lazy, so they work whatever way the engine constructs the component, and already in Awake.
        public ManualLogSource Logger => logger ??= BepInEx.Logging.Logger.CreateLogSource(Info.Metadata?.Name ?? GetType().Name);
        public PluginInfo Info => info ??= Chainloader.InfoFor(this);
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Fatal, Error, Warning, Message, Info, Debug }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void Log(LogLevel level, object data) => Logger.Write(level, SourceName, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }

    public static class Logger
    {
        /// <summary>Every line logged, formatted "[Level  : Source] text".</summary>
        public static List<string> History { get; } = new List<string>();
        public static bool Echo = true;
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
        internal static void Write(LogLevel level, string source, object data)
        {
            string line = $"[{level,-7}: {source}] {data}";
            lock (History) History.Add(line);
            if (Echo) Console.WriteLine(line);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        private static readonly List<string> order = new List<string>();
        private static readonly ManualLogSource log = Logger.CreateLogSource("BepInEx");

        /// <summary>Creates a plugin as the loader does: on its own GameObject, entered in PluginInfos before Awake.
        /// Returns null (error logged) when the type is no plugin, is loaded already or lacks a hard dependency.</summary>
        public static BaseUnityPlugin Load(Type pluginType)
        {
            BepInPlugin meta = pluginType?.GetCustomAttribute<BepInPlugin>();
            if (meta == null || pluginType.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(pluginType)) { log.LogError($"{pluginType} is not a BepInEx plugin"); return null; }
            if (PluginInfos.ContainsKey(meta.GUID)) { log.LogError($"Skipping [{meta.Name} {meta.Version}]: {meta.GUID} is already loaded"); return null; }
            string[] missing = pluginType.GetCustomAttributes<BepInDependency>()
                .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(d.DependencyGUID))
                .Select(d => d.DependencyGUID).ToArray();
            if (missing.Length > 0) { log.LogError($"Could not load [{meta.Name} {meta.Version}] because it has missing dependencies: {string.Join(", ", missing)}"); return null; }
            log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
            var info = new PluginInfo { Metadata = meta };
            PluginInfos[meta.GUID] = info;
            order.Add(meta.GUID);
            var go = new GameObject(meta.GUID);
            UnityEngine.Object.DontDestroyOnLoad(go);
            BaseUnityPlugin plugin;
            try { plugin = (BaseUnityPlugin)go.AddComponent(pluginType); }
            catch (Exception e)
            {
                // As in the engine, an exception in Awake is logged and the component stays.
                log.LogError($"Error in Awake of [{meta.Name} {meta.Version}]: {e}");
                plugin = go.GetComponent(pluginType) as BaseUnityPlugin;
            }
            if (plugin == null)
            {
                PluginInfos.Remove(meta.GUID); order.Remove(meta.GUID);
                UnityEngine.Object.DestroyImmediate(go);
                return null;
            }
            if (info.Instance == null) info.Instance = plugin;
            return plugin;
        }

        /// <summary>Destroys the plugin's GameObject at once (OnDestroy runs) and removes it from PluginInfos.</summary>
        public static void Unload(string guid)
        {
            if (!PluginInfos.TryGetValue(guid, out PluginInfo info)) return;
            if (info.Instance) UnityEngine.Object.DestroyImmediate(info.Instance.gameObject);
            PluginInfos.Remove(guid);
            order.Remove(guid);
        }

        /// <summary>Unloads every plugin, last loaded first.</summary>
        public static void Reset()
        {
            foreach (string guid in order.AsEnumerable().Reverse().ToArray()) Unload(guid);
            PluginInfos.Clear();
            order.Clear();
        }

        // The loader's entry for a plugin being created (Instance set here so Awake sees it); a plugin
        // added outside the loader gets a detached PluginInfo.
        internal static PluginInfo InfoFor(BaseUnityPlugin plugin)
        {
            BepInPlugin meta = plugin.GetType().GetCustomAttribute<BepInPlugin>();
            if (meta != null && PluginInfos.TryGetValue(meta.GUID, out PluginInfo info) && (info.Instance == null || info.Instance == plugin))
            {
                info.Instance = plugin;
                return info;
            }
            return new PluginInfo { Metadata = meta, Instance = plugin };
        }
    }
}

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>HarmonyX's UnpatchSelf: removes every patch made with this instance's id.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
