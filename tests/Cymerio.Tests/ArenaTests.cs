using System;
using System.Linq;
using System.Reflection;
using Cymerio.AimTrainer;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Cymerio.Tests;

// The arena: a scenario builds its room around the player, the visuals tab repaints the
// standing room, and leaving goes to the box.
[Collection("game")]
public class ArenaTests : IDisposable
{
    const BindingFlags All = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    static Arena Room => (Arena)typeof(Trainer).GetField("arena", All).GetValue(Trainer.I);
    static FirstPersonController Me => Game.LocalPlayer;

    // Into a scenario's room, as the scenario page's play button (or the restart key) does.
    static void StartScenario()
    {
        TestHost.Home();
        Cfg.Countdown.Value = 0;
        Trainer.I.RequestStart(ScenarioId.GroundClicking);
        // This waits up to 1800 frames for the run to be active and past its countdown. Setting
        // the countdown to 0 above keeps the wait short.
        for (int i = 0; i < 1800 && (!Trainer.Active || Trainer.Countdown); i++) EngineLoop.Frame();
        Assert.True(Trainer.Active, "the scenario did not start");
    }

    // the next test finds no run going
    public void Dispose()
    {
        // The menu is shut before leaving, and leaving happens only while in the arena, so a test
        // that failed early leaves no run behind.
        if (Shell.IsOpen) Shell.I.Close(false);
        if (Trainer.I != null && Trainer.I.InArena) Trainer.I.LeaveArena(true);
        EngineLoop.Frames(2);
    }

    [Fact]
    public void ScenarioBuildsItsRoomAroundThePlayer()
    {
        StartScenario();
        ScenarioDef def = Scenarios.Get(ScenarioId.GroundClicking);
        Vector3 at = Me.transform.position;
        Assert.True((Room.Local(at) - def.Start).magnitude < 1f, "not at the scenario's start: " + Room.Local(at));
        foreach (Vector3 way in new[] { Vector3.down, Vector3.forward, Vector3.back, Vector3.left, Vector3.right })
        {
            // Each ray starts one unit up, so the downward ray meets the floor instead of starting
            // inside it. Triggers are ignored and only colliders the room owns count, so each
            // direction needs a solid wall within 100 units.
            Assert.True(Physics.RaycastAll(at + Vector3.up, way, 100f, ~0, QueryTriggerInteraction.Ignore).Any(h => Room.Owns(h.collider)), "no wall " + way);
        }
    }

    [Fact]
    public void VisualsRepaintTheStandingRoom()
    {
        StartScenario();
        TestHost.Menu("visuals", "sky", "blackout");
        Assert.Equal(Color.black, Me.playerCamera.backgroundColor);

        string was = Room.Floor.name;
        // Starting from "Grid Dark" means one press of ">" lands on a known texture. The floor
        // object takes the texture's name with "AT_" in front.
        Cfg.Floor.Texture.Value = "Grid Dark";
        TestHost.Click("visuals", "floor", ">");
        Assert.Equal("Grid Light", Cfg.Floor.Texture.Value);
        Assert.Equal("AT_Grid Light", Room.Floor.name);
    }

    [Fact]
    public void LeavingGoesToTheBox()
    {
        StartScenario();
        TestHost.Menu("leave");
        EngineLoop.Frame();
        Assert.False(Trainer.Active);
        Assert.True(HomeBox.InBox, "not in the box: " + Me.transform.position);
    }

    // A new room goes where no collider stands, the rooms already standing included.
    [Fact]
    public void FindSpaceKeepsClearOfEveryCollider()
    {
        StartScenario();
        // Half extents, so the space searched for is 80 by 16 by 160.
        Vector3 half = new Vector3(40f, 8f, 80f);
        Vector3 site = Arena.FindSpace(half);
        var spot = new Bounds(site, half * 2f);
        Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<Collider>(), c => c.bounds.Intersects(spot));
    }

    // End merges the parts into one drawn mesh; what the player walks on stays solid.
    [Fact]
    public void MergedPartsStaySolid()
    {
        StartScenario();
        var a = new Arena(Arena.FindSpace(new Vector3(10f, 5f, 10f)), 0, "Untagged");
        a.Begin();
        a.Box(new Vector3(-2f, 0f, -2f), new Vector3(2f, 1.5f, 2f));
        a.Ramp(new Vector3(0f, 0f, 3f), new Vector3(0f, 1.5f, 8f), 2f, 0.5f);
        a.End(true);
        Assert.Single(a.Root.GetComponentsInChildren<MeshRenderer>().Where(r => r.enabled));
        // Ground at the box's centre stands on its top, at 1.5.
        Assert.Equal(1.5f, a.Local(a.Ground(0f, 0f)).y, 3);
        // At z 5.5 the point is halfway along the ramp from z 3 to z 8. A rise of 1.5 gives about
        // 0.75 there.
        Assert.InRange(a.Local(a.Ground(0f, 5.5f)).y, 0.7f, 0.8f);
        a.Destroy();
    }
}
