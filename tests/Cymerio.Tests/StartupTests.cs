using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Cymerio.Tests;

// Start-up (issues 2 to 4): the plug-in loads with every patch on its target and its config written,
// the loading cover lives on the frame loop, and the jobs that rest only on the game's patches run.
[Collection("game")]
public class StartupTests
{
    /// <summary>
    /// Load runs only once per test run, so this test checks the log and config from whichever test
    /// started the host first.
    /// </summary>
    [Fact]
    public void PluginLoadsWithEveryPatchOnItsTargetAndWritesItsConfig()
    {
        TestHost.Start();
        Assert.Contains("CYMERIO 2.0.7", TestHost.StartLog);
        Assert.Contains("loaded.", TestHost.StartLog);
        // Any "Missing " or "failed" anywhere in the start log fails this test, so normal load
        // messages must avoid those words.
        Assert.DoesNotContain("Missing ", TestHost.StartLog);
        Assert.DoesNotContain("failed", TestHost.StartLog);
        // The config file name is fixed here; renaming the plug-in's config file breaks this test.
        string cfg = File.ReadAllText(Path.Combine(TestHost.ConfigDir, "brarafen.straftat.cymerio.cfg"));
        Assert.Contains("[Keys]", cfg);
        Assert.Contains("Menu = F7", cfg);
    }

    [Fact]
    public void CoverIsUpUntilItsDeadline()
    {
        TestHost.Home();
        Cover.Show(2f);
        EngineLoop.Frame();
        Assert.Contains("loading", UiDriver.Screen());
        // 1.5 s in, still under the 2 s deadline, so the cover must be up; 3 s in, past it, so it
        // must be down.
        EngineLoop.Wait(1.5f);
        Assert.True(Cover.Up);
        EngineLoop.Wait(1.5f);
        Assert.False(Cover.Up);
        Assert.DoesNotContain("loading", UiDriver.Screen());
    }

    [Fact]
    public void LobbySizeOffersTwoToEightPlayers()
    {
        TestHost.Home();
        var options = SteamLobby.Instance.MaxPlayersDropdown.options.Select(o => o.text);
        // Range(2, 7) is 2 through 8, so the list must be exactly "2 Players" to "8 Players", in
        // order.
        Assert.Equal(Enumerable.Range(2, 7).Select(n => n + " Players"), options);
    }

    // The host's player comes a couple of frames after its lobby: the map waits for it, then the player stands on its spawn point.
    [Fact]
    public void EnteringAMapWaitsForTheHostsPlayer()
    {
        TestHost.Home();
        TextWriter said = new StringWriter(), was = Console.Out;
        // Output is captured only while entering the map; the finally puts the console back even
        // when an assert throws.
        Console.SetOut(said);
        try
        {
            Assert.True(Game.EnterExplore());
            // Capped at 600 frames so a player that never comes ends the loop and the position
            // check fails instead of hanging.
            for (int i = 0; i < 600 && Game.LocalPlayer == null; i++) EngineLoop.Frame();
        }
        finally { Console.SetOut(was); }
        Assert.Contains("Waited for your player before loading", said.ToString());
        Assert.Equal(GameObject.FindGameObjectWithTag("Spawnpoints").transform.GetChild(0).position, Game.LocalPlayer.transform.position);
        TestHost.Home();
    }

    [Fact]
    public void PauseMenuStaysShutWhileTheMenuIsOpen()
    {
        TestHost.Home();
        EngineLoop.Press(KeyCode.F7);
        EngineLoop.Frames(2);
        Assert.True(Shell.IsOpen);
        EngineLoop.Press(KeyCode.Escape);
        EngineLoop.Frames(2);
        Assert.False(PauseManager.Instance.pause);
    }
}
