using System;
using System.IO;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Cymerio.Tests;

/// <summary>
/// The name must match the [Collection("game")] on each test class; with parallel runs off, the
/// tests take turns on the one game.
/// </summary>
[CollectionDefinition("game")]
public sealed class GameCollection { }

// Does BepInEx's and Unity's part once for the whole run: a fresh config folder, the game in its
// main menu, the plug-in loaded by the chainloader, a few frames run.
internal static class TestHost
{
    /// <summary>
    /// The process id keeps the config folders of two runs at once apart.
    /// </summary>
    public static readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "cymerio-tests-" + Environment.ProcessId);
    static bool started;

    public static void Start()
    {
        // Later calls do nothing, so StartLog always holds the first start's log.
        if (started) return;
        started = true;
        Directory.CreateDirectory(ConfigDir);
        // Set before the chainloader runs, so the plug-in writes its config into ConfigDir, where
        // the tests read it.
        Environment.SetEnvironmentVariable("BEPINEX_CONFIG", ConfigDir);
        GameStandIn.Boot();
        TextWriter was = Console.Out, log = new StringWriter();
        // The capture spans loading and three frames, so messages from the first frames also land
        // in StartLog.
        Console.SetOut(log);
        try
        {
            Chainloader.LoadPlugins(typeof(Plugin).Assembly);
            EngineLoop.Frames(3);
        }
        finally { Console.SetOut(was); }
        StartLog = log.ToString();
    }

    // the menu key, then each text clicked in turn
    public static void Menu(params string[] path)
    {
        // Reads the bound key, so this still works when the menu key is rebound.
        EngineLoop.Press(CoreConfig.MenuKey.Value.MainKey);
        EngineLoop.Frames(2);
        Click(path);
    }

    // each text clicked in turn, a couple of frames apart, as a player does
    public static void Click(params string[] path)
    {
        foreach (string p in path)
        {
            Assert.True(UiDriver.Click(p), "nothing to click: " + p);
            EngineLoop.Frames(2);
        }
    }

    // what the plug-in logged while it loaded and ran its first frames
    public static string StartLog { get; private set; }

    // back to the main menu with nothing running and the menu shut, as a new user finds the game
    public static void Home()
    {
        Start();
        // Each running mode is left before the main-menu check, so the game is not left mid-run.
        if (AimTrainer.Trainer.Active) AimTrainer.Trainer.I.LeaveArena(false);
        if (Duels.DuelSession.Active) Duels.DuelSession.I.LeaveSelf();
        if (Routes.RouteTrainer.Running) Routes.RouteTrainer.I.Stop();
        if (!Game.InMainMenu)
        {
            HomeBox.Leave();
            // At most 600 frames; Home goes on even if the menu never comes back.
            for (int i = 0; i < 600 && !Game.InMainMenu; i++) EngineLoop.Frame();
            EngineLoop.Wait(20f);   // the mod opens no map within 20 s of the last one
        }
        if (Shell.IsOpen) Shell.I.Close(false);
        EngineLoop.Frames(2);
    }
}
