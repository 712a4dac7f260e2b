// Stand-in for BepInEx (the plug-in loader): paths, plug-in attributes, BaseUnityPlugin, the chainloader,
// and HarmonyX's UnpatchSelf. Plain behaviour so the plug-in's code runs here.
// Stand-in only: Paths.SetRoot(string gameRoot) sets the folder that holds BepInEx/ (default: the program's
// folder); Chainloader.Load(params Assembly[] assemblies) creates each [BepInPlugin] class found in them as a
// component on one manager GameObject, in dependency order. Engine.Reset forgets the loaded plug-ins.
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
    public static class Paths
    {
        public static string GameRootPath { get; private set; }
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static string CachePath { get; private set; }

        static Paths() => SetRoot(AppContext.BaseDirectory);

        public static void SetRoot(string gameRoot)
        {
            GameRootPath = Path.GetFullPath(gameRoot);
            BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            CachePath = Path.Combine(BepInExRootPath, "cache");
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        /// <summary>
        /// Only HardDependency is defined here, while BepInEx also defines SoftDependency. Load
        /// checks only the HardDependency bit, so a dependency without it only affects the start
        /// order.
        /// </summary>
        [Flags]
        public enum DependencyFlags { HardDependency = 1 }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    public class PluginInfo
    {
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException(
                GetType().FullName + " has no BepInPlugin attribute, so it is not started as a plug-in.");
            Logger = Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        static readonly ManualLogSource log = Logging.Logger.CreateLogSource("BepInEx");

        public static GameObject ManagerObject { get; private set; }
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        static Chainloader() => Engine.Resetting += () => { PluginInfos.Clear(); ManagerObject = null; };

        public static void Load(params Assembly[] assemblies)
        {
            var found = new SortedDictionary<string, (Type type, BepInPlugin meta, BepInDependency[] deps)>(StringComparer.Ordinal);
            foreach (var type in assemblies.SelectMany(a => a.GetTypes()))
            {
                var meta = type.GetCustomAttribute<BepInPlugin>();
                if (meta == null || type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                if (PluginInfos.ContainsKey(meta.GUID) || found.ContainsKey(meta.GUID))
                {
                    log.LogWarning(meta.Name + " " + meta.Version + " is left out: its GUID " + meta.GUID + " is taken");
                    continue;
                }
                found[meta.GUID] = (type, meta, type.GetCustomAttributes<BepInDependency>().ToArray());
            }

            // Dependencies that are being loaded come first; a cycle is cut where it closes.
            var order = new List<string>();
            var seen = new HashSet<string>();
            void Visit(string guid)
            {
                if (!found.ContainsKey(guid) || !seen.Add(guid)) return;
                foreach (var d in found[guid].deps) Visit(d.DependencyGUID);
                order.Add(guid);
            }
            foreach (var guid in found.Keys) Visit(guid);

            foreach (var guid in order)
            {
                var (type, meta, deps) = found[guid];
                var missing = deps.Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(d.DependencyGUID))
                    .Select(d => d.DependencyGUID).ToArray();
                if (missing.Length > 0)
                {
                    log.LogError(meta.Name + " " + meta.Version + " is not started; it needs " + string.Join(", ", missing));
                    continue;
                }
                if (!ManagerObject)
                {
                    ManagerObject = new GameObject("BepInEx_Manager");
                    UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
                }
                log.LogInfo("Starting " + meta.Name + " " + meta.Version);
                var info = new PluginInfo();
                PluginInfos[guid] = info;
                info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(type);
            }
            log.LogInfo("All plug-ins started");
        }
    }
}

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
