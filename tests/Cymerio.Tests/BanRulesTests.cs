using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace Cymerio.Tests;

// The ban gate's own sources, without the status server: the id on the built-in list and the marker an
// earlier session's answer left. Either one keeps the mod off: the menu stays shut.
[Collection("game")]
public sealed class BanRulesTests : IDisposable
{
    const BindingFlags Static = BindingFlags.Static | BindingFlags.NonPublic;
    static readonly FieldInfo Reason = typeof(Ban).GetField("reason", Static);
    static readonly FieldInfo NetMe = typeof(Net).GetField("me", Static);
    readonly ulong me;

    /// <summary>
    /// Each test starts with the real id saved and the cached answer cleared, so Banned is worked
    /// out again from the list and the marker.
    /// </summary>
    public BanRulesTests()
    {
        TestHost.Home();
        me = Net.Me;
        Reason.SetValue(null, null);   // a new session: nothing asked yet
    }

    public void Dispose()
    {
        // The real id and an empty reason are put back, so a ban does not carry into the next
        // test.
        NetMe.SetValue(null, me);
        Reason.SetValue(null, null);
    }

    /// <summary>
    /// The marker lives in BepInEx's config folder and is named by the id modulo 9973, so it must
    /// match the file the gate reads.
    /// </summary>
    static string Marker(ulong id) => Path.Combine(BepInEx.Paths.ConfigPath, "brarafen.straftat.cymerio.b" + (id % 9973));

    // The menu key as a player presses it, and what the game told them.
    static string PressMenuKey()
    {
        var said = new StringWriter();
        var was = Console.Out;
        // The refusal is read from Console.Out. The writer is put back in finally, even if the
        // press throws.
        Console.SetOut(said);
        try { EngineLoop.Press(CoreConfig.MenuKey.Value.MainKey); EngineLoop.Frames(2); }
        finally { Console.SetOut(was); }
        return said.ToString();
    }

    [Fact]
    public void AnIdOnTheBuiltInListIsRefused()
    {
        Assert.False(Ban.Banned);
        NetMe.SetValue(null, 76561199177625612UL);
        Assert.True(Ban.Banned);
        Assert.Equal("CYMERIO is off for you: banned for cheating", Ban.Message);
        Assert.Contains(Ban.Message, PressMenuKey());
        Assert.False(Shell.IsOpen);
    }

    [Fact]
    public void TheMarkerOfAnEarlierAnswerKeepsTheIdOutNextSession()
    {
        File.WriteAllText(Marker(me), "1");
        try
        {
            Assert.True(Ban.Banned);
            Assert.Equal("CYMERIO is off for you: banned for cheating", Ban.Message);
            Assert.Contains(Ban.Message, PressMenuKey());
            Assert.False(Shell.IsOpen);
        }
        finally { File.Delete(Marker(me)); }
        // Deleting the marker is not enough while the reason stays cached. Once it is cleared, the
        // same id is let in.
        Reason.SetValue(null, null);
        Assert.False(Ban.Banned);
    }
}
