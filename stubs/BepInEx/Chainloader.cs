// Stand-in for BepInEx 5 (BepInEx.Bootstrap): Chainloader, the part that starts the plug-ins.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        public static void LoadPlugins(string dllPath) => LoadPlugins(Assembly.LoadFrom(System.IO.Path.GetFullPath(dllPath)));

        // Every BaseUnityPlugin with [BepInPlugin] goes on a new GameObject of its own (Awake runs there)
        // and into PluginInfos by GUID.
        public static void LoadPlugins(Assembly asm)
        {
            // BepInEx makes its config folder before any plug-in starts.
            System.IO.Directory.CreateDirectory(Paths.ConfigPath);
            foreach (Type t in asm.GetTypes())
            {
                var meta = t.GetCustomAttribute<BepInPlugin>();
                if (meta == null || t.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(t) || PluginInfos.ContainsKey(meta.GUID))
                    continue;
                var info = new PluginInfo { Metadata = meta, Location = asm.Location };
                PluginInfos[meta.GUID] = info;
                var go = new GameObject(meta.Name);
                UnityEngine.Object.DontDestroyOnLoad(go);
                info.Instance = (BaseUnityPlugin)go.AddComponent(t);
            }
        }
    }
}
