// Stand-in for BepInEx 5 (BepInEx): BaseUnityPlugin, BepInPlugin, BepInDependency, PluginInfo, Paths, UnityInput.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>
    /// Imitates BepInEx's plug-in attributes, plug-in base class, folder paths and key input: the
    /// base class reads its own BepInPlugin attribute to name its logger and config file, and most
    /// folders are built under a BepInEx folder in the working directory.
    /// </summary>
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
            this.Version = System.Version.Parse(Version);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        internal string DependencyGUID { get; }
        internal DependencyFlags Flags { get; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private ManualLogSource logger;
        private ConfigFile config;

        internal BepInPlugin Metadata => GetType().GetCustomAttribute<BepInPlugin>();

        // Made on first use, as BepInEx's constructor would: the log under the plug-in's name,
        // the config in <GUID>.cfg under Paths.ConfigPath.
        protected ManualLogSource Logger => logger ??= new ManualLogSource(Metadata.Name);

        public ConfigFile Config => config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, Metadata.GUID + ".cfg"), false);
    }

    public static class Paths
    {
        /// <summary>
        /// Unlike BepInEx, which takes the game root from the folder of the game's executable, this
        /// stub uses the process's current working directory.
        /// </summary>
        public static string GameRootPath => Directory.GetCurrentDirectory();
        internal static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath
        {
            get
            {
                string env = Environment.GetEnvironmentVariable("BEPINEX_CONFIG");
                return string.IsNullOrEmpty(env) ? Path.Combine(BepInExRootPath, "config") : Path.GetFullPath(env);
            }
        }
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
        public static string PatcherPluginPath => Path.Combine(BepInExRootPath, "patchers");
        public static string BepInExAssemblyDirectory => Path.Combine(BepInExRootPath, "core");
        // The engine's and the game's assemblies: here the stand-ins' own folder.
        public static string ManagedPath => Path.GetDirectoryName(typeof(Paths).Assembly.Location);
    }

    public interface IInputSystem
    {
        bool GetKey(KeyCode key);
        bool GetKeyDown(KeyCode key);
    }

    public static class UnityInput
    {
        private sealed class Legacy : IInputSystem
        {
            public bool GetKey(KeyCode key) => Input.GetKey(key);
            public bool GetKeyDown(KeyCode key) => Input.GetKeyDown(key);
        }

        // Reads the engine stand-in's input state, the one the host sets for each frame.
        public static IInputSystem Current { get; } = new Legacy();
    }
}
