using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Cymerio.AimTrainer;
using UnityEngine;
using Xunit;

namespace Cymerio.Tests;

// Trained time: each frame of training is counted once however many parts tick it, and once training
// has stopped for a few frames the time is saved in the stats file.
[Collection("game")]
public class TrainedRulesTests
{
    [Fact]
    public void EachFrameCountsOnceAndTheTimeIsSavedWhenTrainingStops()
    {
        TestHost.Home();
        double before = Trained.Total;
        // Two ticks a frame for 120 frames must add 2.0 s: each frame counts its 1/60 s once, not
        // twice.
        for (int i = 0; i < 120; i++)
        {
            Trained.Tick(true);
            Trained.Tick(true);
            EngineLoop.Frame();
        }
        Assert.Equal(before + 2.0, Trained.Total, 2);
        // Four frames with no tick count as training stopped, which writes the total.
        EngineLoop.Frames(4);
        var line = File.ReadAllLines(Path.Combine(TestHost.ConfigDir, "brarafen.straftat.cymerio.aimtrainer.stats.txt")).Single(l => l.StartsWith("#time|"));
        // Saved as whole seconds with invariant formatting.
        Assert.Equal(Trained.Total.ToString("0", CultureInfo.InvariantCulture), line.Split('|')[1]);
    }
}
