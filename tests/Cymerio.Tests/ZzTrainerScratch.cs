using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using Cymerio.AimTrainer;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace Cymerio.Tests;

[Collection("game")]
public class ZzTrainerScratch
{
    readonly ITestOutputHelper o;
    public ZzTrainerScratch(ITestOutputHelper o) { this.o = o; }
    const BindingFlags All = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    [Fact]
    public void EveryScenario()
    {
        foreach (var d in Scenarios.All)
        {
            TestHost.Home();
            Cfg.Countdown.Value = 0;
            Trainer.I.RequestStart(d.Id);
            for (int i = 0; i < 1800 && (!Trainer.Active || Trainer.Countdown); i++) EngineLoop.Frame();
            var bots = (IList)typeof(Trainer).GetField("bots", All).GetValue(Trainer.I);
            int maxBots = 0, aimed = 0;
            EngineLoop.Hold(KeyCode.Mouse0);
            for (int f = 0; f < 300; f++)
            {
                maxBots = Math.Max(maxBots, bots.Count);
                var b = bots.Cast<Bot>().FirstOrDefault(x => !x.Dead && x.Go != null);
                if (b != null)
                {
                    var c = b.Go.GetComponentsInChildren<Collider>().FirstOrDefault(x => x.gameObject.layer == 11);
                    if (c != null) { var eye = Game.LocalPlayer.playerCamera.transform.position; var dd = c.bounds.center - eye; GameStandIn.Look(Mathf.Atan2(dd.x, dd.z) * Mathf.Rad2Deg, -Mathf.Atan2(dd.y, new Vector2(dd.x, dd.z).magnitude) * Mathf.Rad2Deg); aimed++; }
                }
                EngineLoop.Frame();
            }
            EngineLoop.Release(KeyCode.Mouse0);
            object stats = typeof(Trainer).GetField("stats", All).GetValue(Trainer.I);
            o.WriteLine(d.Id + " active " + Trainer.Active + " cur " + Trainer.I.Current + " maxbots " + maxBots + " aimed " + aimed + " gun " + Trainer.I.HeldKind + " " + string.Join(",", stats.GetType().GetFields().Select(x => x.Name + "=" + x.GetValue(stats))) + " score " + typeof(Trainer).GetMethod("ScoreNow", All).Invoke(Trainer.I, null));
        }
        Trainer.I.LeaveArena(true);
    }
}
