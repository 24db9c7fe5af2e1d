using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Cymerio.AimTrainer;
using UnityEngine;
using Xunit;

namespace Cymerio.Tests;

// The stats file (Records): a new best only above the old one and the last ten runs kept; then what a
// restart trusts of the file. The mod's own sealed file is read back, an edited one is left out and kept
// aside, one sealed under an earlier install id is taken and sealed again, and one from an older format
// is backed up and loses its tracking scores. Each runs on a file of its own.
[Collection("game")]
public sealed class RecordsRulesTests : IDisposable
{
    const BindingFlags Static = BindingFlags.Static | BindingFlags.NonPublic;
    static readonly FieldInfo FileField = typeof(Records).GetField("file", Static);
    static Dictionary<ScenarioId, AimTrainer.Record> Map => (Dictionary<ScenarioId, AimTrainer.Record>)typeof(Records).GetField("map", Static).GetValue(null);

    readonly object realFile;
    readonly string path = Path.Combine(TestHost.ConfigDir, "rules-stats-" + Guid.NewGuid().ToString("N") + ".txt");

    public RecordsRulesTests()
    {
        TestHost.Start();
        realFile = FileField.GetValue(null);
        Map.Remove(ScenarioId.BounceHouse);
        Map.Remove(ScenarioId.LeapTracking);
        Records.Load(path);   // no file yet: from here on the records are saved to it
    }

    public void Dispose()
    {
        Map.Remove(ScenarioId.BounceHouse);
        Map.Remove(ScenarioId.LeapTracking);
        FileField.SetValue(null, realFile);
    }

    static float Reloaded(string path, ScenarioId id)
    {
        Map.Remove(id);
        Records.Load(path);
        return Records.Get(id).High;
    }

    [Fact]
    public void OnlyAHigherScoreIsANewBestAndTheLastTenRunsAreKept()
    {
        Assert.True(Records.Add(ScenarioId.BounceHouse, 100f, 0.5f));
        Assert.False(Records.Add(ScenarioId.BounceHouse, 100f, 0.5f));
        Assert.False(Records.Add(ScenarioId.BounceHouse, 50f, 0.5f));
        for (int i = 1; i <= 10; i++) Records.Add(ScenarioId.BounceHouse, i, 0.5f);
        var r = Records.Get(ScenarioId.BounceHouse);
        Assert.Equal(100f, r.High);
        Assert.Equal(new float[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 }, r.Scores);
        Assert.Equal(10, r.At.Count);
    }

    [Fact]
    public void AnEditedStatsFileIsLeftOutAndKeptAside()
    {
        Records.Add(ScenarioId.BounceHouse, 777f, 0.5f);
        Assert.Equal(777f, Reloaded(path, ScenarioId.BounceHouse));

        File.WriteAllText(path, File.ReadAllText(path).Replace("BounceHouse|777|777:", "BounceHouse|999|999:"));
        Assert.Equal(-1f, Reloaded(path, ScenarioId.BounceHouse));
        Assert.Empty(Records.Get(ScenarioId.BounceHouse).Scores);
        Assert.Contains("BounceHouse|999|", File.ReadAllText(path + ".edited"));
    }

    [Fact]
    public void AFileSealedUnderAnEarlierInstallIdIsTakenAndSealedAgain()
    {
        var token = typeof(Leaderboard).GetField("token", Static);
        string now = Leaderboard.InstallId(), before = new string('a', 64), known = PlayerPrefs.GetString("brarafen.id.before", "");
        token.SetValue(null, before);
        try { Records.Add(ScenarioId.BounceHouse, 555f, 0.5f); }
        finally { token.SetValue(null, now); }

        PlayerPrefs.SetString("brarafen.id.before", known.Length == 0 ? before : known + "," + before);
        try { Assert.Equal(555f, Reloaded(path, ScenarioId.BounceHouse)); }
        finally { PlayerPrefs.SetString("brarafen.id.before", known); }
        // sealed again under the current id: read with the earlier one forgotten
        Assert.Equal(555f, Reloaded(path, ScenarioId.BounceHouse));
    }

    [Fact]
    public void AnOlderFormatIsBackedUpAndLosesItsTrackingScores()
    {
        File.WriteAllText(path, "#scores v1\nLeapTracking|500|500:0.5\nBounceHouse|300|300:0.5:1700000000\n");
        Records.Load(path);
        Assert.Equal(300f, Records.Get(ScenarioId.BounceHouse).High);
        Assert.Equal(new long[] { 1700000000 }, Records.Get(ScenarioId.BounceHouse).At);
        Assert.Equal(-1f, Records.Get(ScenarioId.LeapTracking).High);
        Assert.StartsWith("#scores v1\n", File.ReadAllText(path + ".old"));
    }
}
