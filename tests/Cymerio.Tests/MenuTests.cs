using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Cymerio.Routes;
using Cymerio.Social;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Cymerio.Tests;

// The F7 menu: its tabs and pages, a setting that outlives a restart, the menu key,
// the search box and the audio picks.
[Collection("game")]
public class MenuTests
{
    static bool Shows(string text) => UiDriver.Screen().Any(t => t.Trim().Equals(text, StringComparison.OrdinalIgnoreCase));

    static void Open()
    {
        TestHost.Home();
        EngineLoop.Press(CoreConfig.MenuKey.Value.MainKey);
        EngineLoop.Frames(2);
        Assert.True(Shell.IsOpen);
    }

    [Fact]
    public void MenuKeyShowsTheTabs()
    {
        Open();
        foreach (string tab in new[] { "play", "visuals", "audio", "settings" }) Assert.True(Shows(tab), tab);
    }

    // Dragging the window's top bar moves it, and where it was let go is kept in Menu/Window.
    [Fact]
    public void WindowDragIsSavedAndReopensThere()
    {
        Open();
        WindowDrag bar = UnityEngine.Object.FindObjectOfType<WindowDrag>();
        Vector2 was = bar.Window.anchoredPosition;
        Assert.True(UiDriver.Drag("cymerio 2.0.7", 0, 40f, -20f));   // the version text sits on the top bar
        Assert.Equal(was + new Vector2(40f, -20f), bar.Window.anchoredPosition);
        Assert.NotEqual("0,0", CoreConfig.MenuSpot.Value);
        Shell.I.Close(true);
        Open();
        Assert.Equal(was + new Vector2(40f, -20f), UnityEngine.Object.FindObjectOfType<WindowDrag>().Window.anchoredPosition);
    }

    [Fact]
    public void EachSettingsPageOpens()
    {
        Open();
        TestHost.Click("settings", "general");
        Assert.True(Shows("menu key"));
        foreach (var page in new[] { ("aim trainer", "stats hud"), ("route trainer", "timer"), ("multiplayer", "weapon keys") })
        {
            TestHost.Click("settings", page.Item1);
            Assert.True(UiDriver.Screen().Any(t => t.Contains(page.Item2, StringComparison.OrdinalIgnoreCase)), page.Item1);
        }
    }

    // A toggle set on the route trainer page is in the config file after quitting, and read back on the next start.
    [Fact]
    public void ToggleOutlivesARestart()
    {
        Open();
        RouteTrainer.TimerHud.Value = true;
        TestHost.Click("settings", "route trainer", "timer");
        Assert.False(RouteTrainer.TimerHud.Value);
        EngineLoop.Quit();
        string file = Path.Combine(TestHost.ConfigDir, "brarafen.straftat.cymerio.cfg");
        Assert.Contains("Timer hud = false", File.ReadAllText(file));
        var again = new ConfigFile(file, false);
        Assert.False(again.Bind("Route trainer", "Timer hud", true, "").Value);
        RouteTrainer.TimerHud.Value = true;
    }

    [Fact]
    public void MenuKeyCanBeRebound()
    {
        Open();
        TestHost.Click("settings", "general", "menu key");
        Assert.True(Shows("press a key"));
        EngineLoop.Press(KeyCode.F6);
        EngineLoop.Frames(2);
        Assert.Equal(KeyCode.F6, CoreConfig.MenuKey.Value.MainKey);
        Shell.I.Close(false);
        EngineLoop.Frames(2);
        EngineLoop.Press(KeyCode.F6);
        EngineLoop.Frames(2);
        Assert.True(Shell.IsOpen);
        CoreConfig.MenuKey.Value = new KeyboardShortcut(KeyCode.F7);
    }

    [Fact]
    public void SearchFindsAScenarioByAWord()
    {
        Open();
        TestHost.Click("settings", "search");
        // typed one key a frame; the nonsense goes on the end of the word
        foreach (var (word, answer) in new[] { ("strafes", "silenzzio ground strafes"), ("qqxq", "nothing matches that") })
        {
            foreach (char c in word) { Assert.True(UiDriver.Type(c.ToString())); EngineLoop.Frame(); }
            EngineLoop.Frames(2);
            Assert.True(UiDriver.Screen().Any(t => t.Contains(answer, StringComparison.OrdinalIgnoreCase)), word);
        }
    }

    // A hit picked with the mouse takes the focus off the search box, so one Escape closes the menu.
    [Fact]
    public void EscapeClosesTheMenuAfterASearchHit()
    {
        Open();
        TestHost.Click("settings", "search");
        Assert.True(UiDriver.Type("strafes"));
        TestHost.Click("silenzzio ground strafes");
        EngineLoop.Press(KeyCode.Escape);
        EngineLoop.Frames(2);
        Assert.False(Shell.IsOpen);
    }

    [Fact]
    public void AudioPicksStepThroughTheirNames()
    {
        Open();
        var picks = new[] { (Cfg.HitSound, "wood knock"), (Cfg.HeadSound, "hollow block"), (Cfg.KillSound, "soft tom") };
        foreach (var (entry, _) in picks) entry.Value = "default";
        TestHost.Click("audio", ">");
        var moved = picks.Where(p => p.Item1.Value != "default").ToList();
        Assert.Single(moved);
        Assert.Equal(moved[0].Item2, moved[0].Item1.Value);
        Assert.True(Shows(moved[0].Item2));
        TestHost.Click("<");
        Assert.All(picks, p => Assert.Equal("default", p.Item1.Value));
    }
}
