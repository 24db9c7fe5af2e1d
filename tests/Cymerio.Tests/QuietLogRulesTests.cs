using System;
using System.IO;
using UnityEngine;
using Xunit;

namespace Cymerio.Tests;

// QuietLog: the game's known noise warnings are dropped from the log; any other warning, and an error
// with the same words, still shows.
[Collection("game")]
public class QuietLogRulesTests
{
    [Fact]
    public void OnlyTheGamesKnownNoiseWarningsAreDropped()
    {
        TestHost.Start();
        const string noise = "Cannot complete action because client is not active. This may also occur if the object is not yet initialized.";
        var said = new StringWriter();
        var was = Console.Out;
        Console.SetOut(said);
        try
        {
            Debug.LogWarning(noise);
            Debug.LogWarning("a warning of its own");
            Debug.LogError(noise);
        }
        finally { Console.SetOut(was); }
        var lines = said.ToString();
        Assert.DoesNotContain("[Warning: Unity Log] Cannot complete", lines);
        Assert.Contains("[Warning: Unity Log] a warning of its own", lines);
        Assert.Contains("[Error  : Unity Log] " + noise, lines);
    }
}
