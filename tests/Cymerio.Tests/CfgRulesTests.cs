/*
 * Each case writes a config's text to its own file, binds Cfg to it, checks the settings it then
 * holds, and binds Cfg back to the plugin's settings.
 */
using System;
using System.IO;
using BepInEx.Configuration;
using Xunit;

namespace Cymerio.Tests;

// Cfg: a config from an older version is moved onto today's settings once, and what a player picks after
// the move is theirs to keep.
[Collection("game")]
public class CfgRulesTests
{
    /// <summary>
    /// The rebind in finally runs even when an assertion fails, so later tests never read a
    /// leftover file.
    /// </summary>
    static void BindOld(string text, Action check)
    {
        TestHost.Start();
        // A fresh Guid per call keeps files from separate calls apart.
        var path = Path.Combine(TestHost.ConfigDir, "rules-" + Guid.NewGuid().ToString("N") + ".cfg");
        File.WriteAllText(path, text);
        try
        {
            Cfg.Bind(new ConfigFile(path, true));
            check();
        }
        finally { Cfg.Bind(Plugin.Settings); }
    }

    [Fact]
    public void AnOlderConfigIsMovedOntoTodaysSettings()
    {
        // For example, Skip countdown = true with Countdown = 3 is expected to read as a countdown
        // of 0.
        BindOld("[Arena]\nSky = void\n[Settings]\nSkip countdown = true\nCountdown = 3\n[Audio]\nHit sound = wood knock\nKill sound = soft tom\n", () =>
        {
            Assert.Equal("blackout", Cfg.Sky.Value);
            Assert.Equal(0, Cfg.Countdown.Value);
            Assert.Equal("default", Cfg.HitSound.Value);
            Assert.Equal("default", Cfg.KillSound.Value);
        });
        BindOld("[Arena]\nSky = map default\n", () => Assert.Equal("clear day", Cfg.Sky.Value));
    }

    [Fact]
    public void ChoicesMadeAfterTheMoveAreKept()
    {
        // With Game sounds by default = true and Skip countdown = false, wood knock and Countdown
        // = 2 are expected to stay as written.
        BindOld("[Arena]\nSky = blackout\n[Settings]\nSkip countdown = false\nCountdown = 2\n[Audio]\nGame sounds by default = true\nHit sound = wood knock\n", () =>
        {
            Assert.Equal("blackout", Cfg.Sky.Value);
            Assert.Equal(2, Cfg.Countdown.Value);
            Assert.Equal("wood knock", Cfg.HitSound.Value);
        });
    }
}
