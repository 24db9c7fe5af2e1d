/*
 * Entry point the plugin loader creates. Awake sets the shared statics, binds settings, installs
 * the Harmony patches, adds the mod's components to the plugin object and initializes each
 * registered feature. Autosave is off during startup, so a single Save at the end writes all bound
 * entries. Quitting saves the config again along with aim-trainer data.
 */
using System;
using System.Globalization;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Cymerio
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("kestrel.straftat.modmenu", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "brarafen.straftat.cymerio";
        public const string Name = "CYMERIO";
        public const string Version = "2.0.7";

        internal static ManualLogSource Log;
        internal static Harmony Harmony;
        internal static ConfigFile Settings;
        internal static Plugin I;

        private void Awake()
        {
            I = this;
            Log = Logger;
            Settings = Config;

            QuietLog.Install();

            // With autosave off, the Bind calls below don't each write the file; the Save after
            // setup writes it once.
            Config.SaveOnConfigSet = false;
            CoreConfig.Bind(Config);

            FreshStart.Run();

            Harmony = new Harmony(Guid);

            CorePatches.Apply();
            Game.PatchEnterScene();
            Lobby.Apply();
            RealNames.Patch();

            gameObject.AddComponent<Shell>();
            gameObject.AddComponent<Net>();
            gameObject.AddComponent<Ban>();
            gameObject.AddComponent<ShareSync>();

            Features.Add(new ArenaFeature());
            Features.Add(new Cymerio.Social.SocialFeature());

            // Each feature is initialized in its own try block, so one failure is logged and the
            // rest still load.
            foreach (Feature f in Features.All)
            {
                try { f.Init(Config, gameObject); }
                catch (Exception e) { Log.LogError(f.Name + " failed to load: " + e); }
            }


            // The menu page is registered only when that optional plugin is loaded.
            if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("kestrel.straftat.modmenu"))
                try { ModMenuBridge.Register(); }
                catch (Exception e) { Log.LogWarning("Mod Menu page failed to register: " + e.Message); }

            Config.Save();

            string stamp = "";
            try { stamp = " (build " + File.GetLastWriteTime(typeof(Plugin).Assembly.Location)
                .ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + ")"; } catch { }
            Log.LogInfo(Name + " " + Version + stamp + " loaded. Brarafen was here.");

            // DontSave keeps the plugin object from being saved or destroyed with scenes, and Hide
            // keeps it out of the hierarchy.
            gameObject.hideFlags = HideFlags.HideAndDontSave;
        }

        private void OnApplicationQuit()
        {
            Config.Save();
            // Each save runs in its own try block, so a failure in one doesn't skip the other.
            try { AimTrainer.Trained.Save(); } catch { }
            try { AimTrainer.Leaderboard.HandBackTickets(); } catch { }
        }
    }

    internal static class CoreConfig
    {
        public static ConfigEntry<KeyboardShortcut> MenuKey;
        public static ConfigEntry<string> MenuSpot;

        public static void Bind(ConfigFile c)
        {
            MenuKey = c.Bind("Keys", "Menu",   new KeyboardShortcut(KeyCode.F7),
                "Opens the CYMERIO menu.");

            // An "x,y" offset from the screen's center; "0,0" means centered.
            MenuSpot = c.Bind("Menu", "Window", "0,0",
                "Where the menu window is, from the middle of the screen. Drag " +
                "its top bar to move it, double-click the bar to center it.");

            // Autosave is off, so a changed menu key is written out here.
            MenuKey.SettingChanged += (s, e) => { c.Save(); };
        }
    }
}
