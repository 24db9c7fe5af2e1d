using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Cymerio.AimTrainer;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Cymerio.Tests;

// The aim trainer: a scenario played through to its result page and the stats file, the
// restart key, and the scoring rules (kills, clear, track, accuracy) as Trainer scores real shots.
[Collection("game")]
public class TrainerTests
{
    /// <summary>
    /// Trainer's private "arena", "bots" and "stats" fields and its ScoreNow and AccuracyNow
    /// methods are reached by name; renaming them breaks these tests.
    /// </summary>
    const BindingFlags All = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    static FirstPersonController Me => Game.LocalPlayer;
    static Arena Room => (Arena)typeof(Trainer).GetField("arena", All).GetValue(Trainer.I);
    static Bot[] Bots => ((IList)typeof(Trainer).GetField("bots", All).GetValue(Trainer.I)).Cast<Bot>().ToArray();

    static float Stat(string name)
    {
        object stats = typeof(Trainer).GetField("stats", All).GetValue(Trainer.I);
        // Read through Convert, so int and float stat fields both work.
        return Convert.ToSingle(stats.GetType().GetField(name).GetValue(stats));
    }

    static float Call(string method) => (float)typeof(Trainer).GetMethod(method, All).Invoke(Trainer.I, null);

    // A scenario started as its page's play button does, run until its countdown is over.
    static void Begin(ScenarioId id, int countdown = 0)
    {
        TestHost.Home();
        Cfg.Countdown.Value = countdown;
        Trainer.I.RequestStart(id);
        // Capped at 1800 frames; the loop also waits out the countdown, so shots land in the run.
        for (int i = 0; i < 1800 && (!Trainer.Active || Trainer.Countdown); i++) EngineLoop.Frame();
        Assert.True(Trainer.Active && !Trainer.Countdown, "the run did not start");
    }

    /// <summary>
    /// Yaw from x and z, pitch negative upward: (1, 0, 1) gives yaw 45 and pitch 0, and (0, 1, 1)
    /// gives pitch -45.
    /// </summary>
    static void Look(Vector3 d) =>
        GameStandIn.Look(Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg, -Mathf.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg);

    // Turns to the head or the body of the nearest live bot in sight; false when none is.
    static bool AimAtBot(bool head)
    {
        Vector3 eye = Me.playerCamera.transform.position;
        foreach (Bot b in Bots.Where(x => !x.Dead && x.Go != null).OrderBy(x => (x.T.position - eye).sqrMagnitude))
        {
            // The collider's name alone tells head from body.
            Collider c = b.Go.GetComponentsInChildren<Collider>().FirstOrDefault(x => x.gameObject.layer == 11 && (x.name == "Head_Col") == head);
            if (c == null) continue;
            Vector3 d = c.bounds.center - eye;
            // The nearest hit that isn't our own player; the extra 1 m keeps the target's collider
            // in range.
            RaycastHit first = Physics.RaycastAll(eye, d, d.magnitude + 1f).Where(h => !h.transform.IsChildOf(Me.transform)).OrderBy(h => h.distance).FirstOrDefault();
            // Skips a bot when anything else stands first on the line to it.
            if (first.collider == null || first.transform.root != b.T) continue;
            Look(d);
            return true;
        }
        return false;
    }

    static bool AimAway()
    {
        // Pitch -80 is nearly straight up, so these shots are misses.
        GameStandIn.Look(180f, -80f);
        return true;
    }

    // Fires for that long while aim finds something to aim at.
    static void Fire(float seconds, Func<bool> aim)
    {
        // Stops early once the run has a result; each second is 60 frames.
        for (int f = 0; f < seconds * 60f && Trainer.I.LastResult == null; f++)
        {
            if (aim()) EngineLoop.Hold(KeyCode.Mouse0);
            else EngineLoop.Release(KeyCode.Mouse0);
            EngineLoop.Frame();
        }
        // Released so the button is not still held in the next step.
        EngineLoop.Release(KeyCode.Mouse0);
        EngineLoop.Frame();
    }

    [Fact]
    public void RunPlaysThroughToItsResultPageAndTheStatsFile()
    {
        TestHost.Home();
        Cfg.Countdown.Value = 3;
        // The "smith ground strafes" page must start ScenarioId.SmithClicking.
        TestHost.Menu("play", "aim trainer", "smith ground strafes", "play");
        for (int i = 0; i < 1800 && !Trainer.Active; i++) EngineLoop.Frame();
        Assert.Equal(ScenarioId.SmithClicking, Trainer.I.Current);
        Assert.Contains(Bots, b => !b.Dead);

        // The run must end within these 70 s, or there is no result to check.
        Fire(70f, () => AimAtBot(false));
        Trainer.Result r = Trainer.I.LastResult;
        Assert.NotNull(r);
        Assert.True(r.Kills > 0 && r.Score > 0, "nothing scored: " + r.Kills + " kills");
        var shown = UiDriver.Screen();
        Assert.Contains("smith ground strafes", shown);
        Assert.Contains(ArenaFeature.Fmt(r.Score), shown);
        Assert.Contains("first run", shown);

        string line = File.ReadAllLines(Path.Combine(TestHost.ConfigDir, "brarafen.straftat.cymerio.aimtrainer.stats.txt"))
            .Single(l => l.StartsWith("SmithClicking|"));
        string score = r.Score.ToString("0.##", CultureInfo.InvariantCulture);
        // The line reads id|best|score:accuracy:..., score as "0.##" and accuracy as "0.###"; on a
        // first run the best equals the score.
        Assert.StartsWith("SmithClicking|" + score + "|" + score + ":" + r.Acc.ToString("0.###", CultureInfo.InvariantCulture) + ":", line);
    }

    [Fact]
    public void RestartKeyStartsTheRunAgain()
    {
        Begin(ScenarioId.GroundClicking, 3);
        Fire(1f, () => AimAtBot(false));
        Assert.True(Stat("Shots") > 0);
        // Restart must reset Shots to zero and start a new countdown.
        EngineLoop.Press(Cfg.RestartKey.Value.MainKey);
        EngineLoop.Frames(2);
        Assert.True(Trainer.Countdown, "no countdown after the restart key");
        Assert.Equal(0f, Stat("Shots"));
    }

    // Kills: a hundred a kill, times the head multiplier for a head kill, less up to half for misses.
    [Fact]
    public void KillsScoreAHundredTimesTheHeadMultiplierLessTheAccuracyPenalty()
    {
        Begin(ScenarioId.SmithPeek);
        // Misses first, so hits stay below shots and the penalty shows.
        Fire(0.5f, AimAway);
        // out of cover on the side of the bot that peeks
        Fire(5f, () =>
        {
            Bot b = Bots.FirstOrDefault(x => !x.Dead && x.T != null);
            if (b == null) return false;
            float side = Mathf.Sign(Room.Local(b.T.position).x);
            // Stands at x ±9, z 6 in arena space on the peeking bot's side, moving only when more
            // than 1 m off.
            if (Mathf.Abs(Room.Local(Me.transform.position).x - side * 9f) > 1f) Gear.Teleport(Me, Room.World(new Vector3(side * 9f, 0f, 6f)), 0f);
            return AimAtBot(true);
        });
        float shots = Stat("Shots"), hits = Stat("Hits"), kills = Stat("Kills"), heads = Stat("HeadHits");
        // one hit kills here, so every hit is a kill and every head hit a head kill
        Assert.True(heads > 0 && kills == hits && hits < shots, heads + " heads, " + kills + " kills, " + hits + " hits of " + shots);
        // 4 kills, 2 of them head, 4 hits of 8 shots: (200 + 300) × 0.75 = 375.
        Assert.Equal(Mathf.Round((100f * (kills - heads) + 150f * heads) * (0.5f + 0.5f * hits / shots)), Call("ScoreNow"));
    }

    // Clear: a hundred a kill with a quarter at most taken for misses.
    [Fact]
    public void ClearScoresAHundredAKillWithASmallAccuracyPenalty()
    {
        Begin(ScenarioId.Switching);
        Fire(0.5f, AimAway);
        Fire(3f, () => AimAtBot(false));
        float shots = Stat("Shots"), hits = Stat("Hits"), kills = Stat("Kills");
        Assert.True(kills > 0 && hits < shots, kills + " kills, " + hits + " of " + shots);
        // 4 kills, 8 hits of 16 shots: 400 × 0.875 = 350.
        Assert.Equal(Mathf.Round(100f * kills * (0.75f + 0.25f * hits / shots)), Call("ScoreNow"));
    }

    // Track: ten a hit, times the head multiplier on the head, and misses cost nothing.
    [Fact]
    public void TrackScoresEveryHitWithHeadsDoubledAndNoAccuracyPenalty()
    {
        Begin(ScenarioId.Tracking);
        Fire(1.5f, () => AimAtBot(false));
        Fire(1.5f, () => AimAtBot(true));
        Fire(0.5f, AimAway);
        float shots = Stat("Shots"), hits = Stat("Hits"), heads = Stat("HeadHits");
        Assert.True(heads > 0 && hits > heads && hits < shots, heads + " heads, " + hits + " hits of " + shots);
        // 30 hits, 10 of them head: 200 + 200 = 400, whatever the misses.
        Assert.Equal(10f * (hits - heads) + 20f * heads, Call("ScoreNow"));
    }

    // Accuracy counts the run's shots only, every pellet of a shotgun, while a shotgun blast scores once.
    [Fact]
    public void AccuracyCountsTheRunsShotsAndEachPellet()
    {
        TestHost.Home();
        Cfg.Countdown.Value = 3;
        Trainer.I.RequestStart(ScenarioId.SawedFlat);
        // Waits only for the countdown to begin, so the next shots fall inside it.
        for (int i = 0; i < 1800 && !Trainer.Countdown; i++) EngineLoop.Frame();
        EngineLoop.Wait(1f);
        Weapon gun = Me.GetComponent<PlayerPickup>().sync___get_value_objInHand().GetComponent<Weapon>();
        int ammo = gun.sync___get_value_currentAmmo();
        Fire(1f, () => Trainer.Countdown && AimAtBot(false));
        // A countdown shot must really fire, or the zero Shots below proves nothing.
        Assert.True(gun.sync___get_value_currentAmmo() < ammo, "no shot in the countdown");
        for (int i = 0; i < 600 && Trainer.Countdown; i++) EngineLoop.Frame();
        Assert.True(Trainer.Active && !Trainer.Countdown);
        Assert.Equal(0f, Stat("Shots"));
        const int blasts = 4;
        for (int i = 0; i < blasts; i++)
        {
            Assert.True(AimAtBot(false));
            EngineLoop.Press(KeyCode.Mouse0);
            // One blast per press.
            EngineLoop.Frames(40);
        }
        float shots = Stat("Shots"), hits = Stat("Hits");
        // Every pellet counts as a shot and each blast has as many, so 4 blasts of 8 pellets are
        // 32 shots.
        Assert.True(shots > blasts && shots % blasts == 0, shots + " shots");
        // Each blast scores 10 once however many pellets hit, so 4 blasts give 40.
        Assert.Equal(10f * blasts, Call("ScoreNow"));
        // Accuracy is per pellet: hits over pellet shots.
        Assert.Equal(hits / shots, Call("AccuracyNow"));
    }
}
