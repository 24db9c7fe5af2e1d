using System.Linq;
using UnityEngine;
using Xunit;

namespace Cymerio.Tests;

// The announcer: one waiting line a kind, a lower ranked one of the same kind dropped and a higher one
// taking its place; the highest ranked goes first, and a line that waited past its life is not said.
// Loud settings are split into one-shots of at most full volume, and at nought nothing is said.
[Collection("game")]
public class AnnouncerRulesTests
{
    /// <summary>
    /// Only keys starting with "ST_" are announcer lines. Each is shown as the name after that
    /// prefix and its volume to two places, so a line at full volume reads "Fight@1".
    /// </summary>
    static string[] Said(int from) =>
        AudioSource.Played.Skip(from).Where(p => p.Key.StartsWith("ST_")).Select(p => p.Key.Substring(3) + "@" + p.Value.ToString("0.##")).ToArray();

    static int Quiet()
    {
        // Clear drops any waiting lines, and the wait below lets a line already playing end. The
        // count returned therefore marks where this test's own plays begin.
        TestHost.Home();
        Announcer.Clear();
        EngineLoop.Wait(6f);   // nothing still speaking
        return AudioSource.Played.Count;
    }

    [Fact]
    public void TheHighestRankedLineOfEachKindIsSaidFirstAndAStaleOneNever()
    {
        float was = Cfg.AnnouncerVolume.Value;
        Cfg.AnnouncerVolume.Value = 0.5f;
        try
        {
            int from = Quiet();
            Announcer.Say(Announcer.Line.DoubleKill, 2, "kill");
            Announcer.Say(Announcer.Line.OneMinute, 1, "clock", 0.5f); // stale by the time its turn comes
            Announcer.Say(Announcer.Line.TakenLead, 5, "lead");
            Announcer.Say(Announcer.Line.Streak5, 3, "kill");          // higher: takes the kill slot
            Announcer.Say(Announcer.Line.MultiKill, 1, "kill");        // lower than the one waiting: dropped
            EngineLoop.Wait(6f);
            // Rank 5 is said before rank 3. No DoubleKill or MultiKill appears, because Streak5
            // took the only kill slot.
            Assert.Equal(new[] { "TakenLead@1", "Streak5@1" }, Said(from));
        }
        finally { Cfg.AnnouncerVolume.Value = was; }
    }

    [Fact]
    public void LoudLinesAreSplitIntoFullVolumeShotsAndNoughtIsSilence()
    {
        float was = Cfg.AnnouncerVolume.Value;
        try
        {
            Cfg.AnnouncerVolume.Value = 1f;
            int from = Quiet();
            Announcer.Say(Announcer.Line.Fight, 1, "fight");
            // Two frames are enough, because both shots go out together.
            EngineLoop.Frames(2);
            // A setting of 1 gives two shots, each held to full volume.
            Assert.Equal(new[] { "Fight@1", "Fight@1" }, Said(from));

            Cfg.AnnouncerVolume.Value = 0f;
            from = Quiet();
            Announcer.Say(Announcer.Line.Fight, 1, "fight");
            EngineLoop.Wait(2f);
            Assert.Empty(Said(from));
        }
        finally { Cfg.AnnouncerVolume.Value = was; }
    }
}
