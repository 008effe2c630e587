// Stand-in for BepInEx's Chainloader and PluginInfo: creates each [BepInPlugin] BaseUnityPlugin of an assembly.
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public class PluginInfo
    {
        public BaseUnityPlugin Instance { get; internal set; }
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        static readonly ManualLogSource log = new ManualLogSource("BepInEx");
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        // The object every plug-in is added to; made again when it has been destroyed.
        public static GameObject ManagerObject { get; private set; }

        // Host call: loads the plug-ins of the assembly file at path.
        public static List<BaseUnityPlugin> LoadPlugins(string path) => LoadPlugins(Assembly.LoadFrom(path));

        // Host call: adds each plug-in type to the manager object (its Awake runs there) and records its PluginInfo.
        public static List<BaseUnityPlugin> LoadPlugins(Assembly assembly)
        {
            if (!ManagerObject) ManagerObject = new GameObject("BepInEx_Manager");
            var loaded = new List<BaseUnityPlugin>();
            foreach (var type in assembly.GetTypes())
            {
                var meta = type.GetCustomAttribute<BepInPlugin>();
                if (meta == null || type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                if (PluginInfos.TryGetValue(meta.GUID, out var old) && old.Instance) { log.LogWarning("Skipping " + meta.GUID + ": already loaded"); continue; }
                log.LogInfo("Loading [" + meta.Name + " " + meta.Version + "]");
                var info = new PluginInfo { Metadata = meta, Location = assembly.Location };
                PluginInfos[meta.GUID] = info;
                info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(type);
                loaded.Add(info.Instance);
            }
            return loaded;
        }
    }
}
