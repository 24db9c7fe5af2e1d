using System;
using Cymerio.AimTrainer;
using UnityEngine;
using Xunit;

namespace Cymerio.Tests;

// Posting a finished run: a run whose view dipped under 90 is not posted; a post the site refuses says the
// site's reason; one nobody answers is tried again and then said unreachable. A post that did not go
// keeps the trained time for the next one.
[Collection("game")]
public sealed class LeaderboardRulesTests : IClassFixture<SitesProcess>, IDisposable
{
    const ScenarioId Id = ScenarioId.BounceHouse;
    /// <summary>
    /// Kept, so Dispose restores the site base the game used.
    /// </summary>
    readonly string was = Environment.GetEnvironmentVariable("UNITY_WEB_BASE");

    public LeaderboardRulesTests(SitesProcess sites)
    {
        // Posts go to the local sites process for these tests.
        Environment.SetEnvironmentVariable("UNITY_WEB_BASE", sites.Url);
        TestHost.Home();
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("UNITY_WEB_BASE", was);
        RunLog.Ticket = null;
    }

    // A run's log over a few frames with the view at that fov, then some trained time not yet sent.
    static void Run(float fov)
    {
        var body = new GameObject("runner");
        var me = body.AddComponent<FirstPersonController>();
        me.defaultFOV = fov;
        RunLog.Begin();
        // This runs 120 frames at times i/60, two seconds, each also a trained tick that stays
        // unsent.
        for (int i = 0; i < 120; i++)
        {
            RunLog.Frame(me, i / 60f, false);
            Trained.Tick(true);
            EngineLoop.Frame();
        }
        RunLog.Stop();
        UnityEngine.Object.Destroy(body);
    }

    // Posts the run with a ticket the site never gave.
    static void Post()
    {
        // A ticket of 32 zeros, never handed out, so the site refuses it.
        RunLog.Ticket = new string('0', 32);
        Leaderboard.Post(Plugin.I, Scenarios.Get(Id), 123f, 0.5f, 3, "log");
    }

    // Frames until the line under the run says that.
    static string Line(string until)
    {
        // Retries take time, so this waits up to 24000 frames. A missing line counts as empty.
        for (int i = 0; i < 60 * 400 && !(Leaderboard.LineFor(Id) ?? "").StartsWith(until); i++) EngineLoop.Frame();
        return Leaderboard.LineFor(Id);
    }

    [Fact]
    public void ARunWithTheViewUnder90IsNotPosted()
    {
        Run(80f);
        // No ticket and no waiting: the fov refusal is set at once, before anything is sent.
        Leaderboard.Post(Plugin.I, Scenarios.Get(Id), 123f, 0.5f, 3, "log");
        Assert.Equal("not posted: your fov was under 90, set it to 90 or more for the leaderboard", Leaderboard.LineFor(Id));
    }

    [Fact]
    public void APostTheSiteRefusesSaysWhyAndKeepsTheTrainedTime()
    {
        Run(90f);
        int unsent = Trained.Unsent;
        Assert.True(unsent > 0);
        Post();
        Assert.Equal("not posted: no ticket for this run", Line("not posted"));
        Assert.Equal(unsent, Trained.Unsent);
    }

    [Fact]
    public void APostNobodyAnswersIsTriedAgainThenSaidUnreachable()
    {
        Run(90f);
        int unsent = Trained.Unsent;
        // A base that nobody answers, so each try goes unanswered.
        Environment.SetEnvironmentVariable("UNITY_WEB_BASE", ProfilesRulesTests.Nowhere());
        Post();
        Assert.Equal("scores.example didn't answer, trying again", Line("scores.example didn't"));
        Assert.Equal("scores.example can't be reached", Line("scores.example can't"));
        Assert.Equal(unsent, Trained.Unsent);
    }
}
