using System;
using System.Linq;
using System.Reflection;
using Cymerio.AimTrainer;
using Cymerio.Duels;
using Steamworks;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Cymerio.Tests;

// Duels end to end: the multiplayer pages, a match started by a host alone or with joined players, its board and
// its end; then the rules the modes rest on, driven through the session's own methods.
[Collection("game")]
public class DuelsTests
{
    const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    /// <summary>
    /// Join names this player "other 42", from id % 100.
    /// </summary>
    const ulong Other = 76561190000000042UL;

    static DuelSession Duel => DuelSession.I;
    /// <summary>
    /// Reflection reaches the live session's private members. A misspelt name throws.
    /// </summary>
    static object Call(string name, params object[] args) => typeof(DuelSession).GetMethod(name, All).Invoke(Duel, args);
    static T Get<T>(string name) => (T)typeof(DuelSession).GetField(name, All).GetValue(Duel);
    static void Set(string name, object v) => typeof(DuelSession).GetField(name, All).SetValue(Duel, v);
    static bool Shows(string text) => UiDriver.Screen().Any(t => t.Contains(text, StringComparison.OrdinalIgnoreCase));

    static void OpenMultiplayer()
    {
        TestHost.Home();
        TestHost.Menu("play", "multiplayer");
    }

    // A host alone starts the vamp playground from its page (in a lobby of that size) and waits for the countdown.
    static void StartVamp(int players = 2)
    {
        // A match still running is left first, so the page's start begins a new one.
        if (DuelSession.Active) Duel.LeaveSelf();
        TestHost.Home();
        // The lobby size reads "2 Players" until changed. It is raised only when more seats are
        // needed.
        if (players > 2) TestHost.Click("2 Players", players + " Players");
        TestHost.Menu("play", "multiplayer", "vamp playground");
        StartFromPage();
    }

    static void StartFromPage()
    {
        Assert.True(UiDriver.Click("start"));
        for (int i = 0; i < 1200 && !DuelSession.Active; i++) EngineLoop.Frame();
        Assert.True(DuelSession.Active, "the match did not start");
    }

    // A player joins the host's open lobby; with their `hey` (the mod's protocol and version) they have cymerio.
    static void Join(ulong id, bool hey = true)
    {
        // Join returns null when it succeeds, and error text otherwise.
        Assert.Null(GameStandIn.Join(id, "other " + id % 100));
        // Without this message the player counts as having no cymerio, so a mode that needs it
        // does not start.
        if (hey) SteamNetworkingMessages.From(id, "CYMERIO1|hey|8|2.0.7");
        EngineLoop.Frames(3);
    }

    // The host opens its lobby and map (the vamp playground, ended), the others join and say `hey`, and the
    // mode starts from its own page with them.
    static void StartWith(string page, params ulong[] others)
    {
        // Vamp is started and left only to open a lobby of the right size with its map loaded.
        StartVamp(others.Length + 1);
        Duel.LeaveSelf();
        foreach (ulong id in others) Join(id);
        TestHost.Menu("play", "multiplayer", page);
        StartFromPage();
        // A grace time of -1 is already past, so frags driven below count at once.
        Set("graceUntil", -1f);
    }

    static void LeaveAll()
    {
        Duel.LeaveSelf();
        // ToList copies the players first, because Part takes them out of playerInstances during
        // the loop.
        foreach (ClientInstance c in ClientInstance.playerInstances.Values.ToList()) if (c != ClientInstance.Instance) GameStandIn.Part(c.PlayerSteamID);
    }

    [Fact]
    public void MultiplayerListsEveryMode()
    {
        OpenMultiplayer();
        foreach (string name in new[] { "vamp playground", "instagib", "vamp 1v1", "smash", "vamp lg 1v1", "gun game" })
            Assert.True(Shows(name), name);
    }

    [Fact]
    public void ModePageStepsItsMapPicker()
    {
        OpenMultiplayer();
        Cfg.SmashMap.Value = "apex";
        TestHost.Click("smash");
        Assert.True(Shows("apex (small)"));
        // the map picker's own ">": the first button after the shown map (the page has more pickers)
        Transform shown = UnityEngine.Object.FindObjectsOfType<TMPro.TMP_Text>().First(t => t.text == "apex (small)").transform;
        Transform page = shown.parent;
        // The search starts from the shown map's own place. The first Button at or after it is
        // that picker's ">".
        Enumerable.Range(shown.GetSiblingIndex(), page.childCount - shown.GetSiblingIndex())
            .Select(i => page.GetChild(i).GetComponent<Button>()).First(b => b != null).onClick.Invoke();
        EngineLoop.Frames(2);
        // One step after apex is foundry.
        Assert.Equal("foundry", Cfg.SmashMap.Value);
        Assert.True(Shows("foundry (medium)"));
    }

    [Fact]
    public void StartBuildsTheStageAndCountsDown()
    {
        StartVamp();
        Assert.True(Duel.IsHost);
        Assert.Contains(Net.Me, Duel.Roster);
        Assert.True(Duel.InArenaSpace(GameStandIn.Local.transform.position));
        Assert.True(DuelSession.Frozen);
        // Waiting until 1.5 s are left puts a "2" on the HUD.
        EngineLoop.Wait(Duel.CountdownLeft - 1.5f);
        Assert.Contains("2", UiDriver.Screen());           // the HUD counts down
        EngineLoop.Wait(2f);
        Assert.False(DuelSession.Frozen);
        Assert.False(Duel.Over);
        GameObject held = GameStandIn.Local.GetComponent<PlayerPickup>().sync___get_value_objInHand();
        Assert.NotNull(held);                              // the host handed out the stage's gun
        Assert.Equal(Duel.Stage.Weapon, held.GetComponent<ItemBehaviour>().weaponName);
        Duel.LeaveSelf();
    }

    [Fact]
    public void KillThroughTheHookScoresAndEndLeaves()
    {
        StartVamp();
        EngineLoop.Wait(Duel.CountdownLeft + 0.5f);
        var me = GameStandIn.Local.GetComponent<PlayerHealth>();
        me.RemoveHealth(999f);                             // the game's own damage, hooked by the mod
        Assert.Equal(1, Duel.LineOf(Net.Me).Deaths);
        Assert.True(me.sync___get_value_health() > 0f);     // the session took the kill over: back to full
        TestHost.Menu("end");                              // the menu opens on the match's page
        Assert.False(DuelSession.Active);
        Assert.True(HomeBox.InBox);
    }

    [Fact]
    public void EveryStageBuilds()
    {
        TestHost.Start();
        foreach (ModeDef mode in ModeDef.All)
            foreach (Stage stage in mode.Stages)
            {
                var arena = new Arena(Arena.FindSpace(mode.Space), 0, "");
                stage.Build(arena);
                Assert.True(arena.HasExtent, mode.Name + ", " + stage.Name);
                Assert.NotEmpty(stage.Spawns);
                foreach (Vector3 at in stage.Spawns)
                    Assert.True(Mathf.Abs(at.x) <= stage.Half.x && Mathf.Abs(at.z) <= stage.Half.z, mode.Name + ", " + stage.Name + " spawn " + at);
                arena.Destroy();
            }
    }

    [Fact]
    public void RoundsAndLimitsFollowTheSettings()
    {
        TestHost.Start();
        Cfg.DuelRounds.Value = 17;
        // Seventeen duel rounds give a kill limit of 15.
        DuelSession.Limits(Vamp1v1Maps.Def, out float time, out int kills);
        Assert.Equal(15, kills);
        Cfg.LgRounds.Value = 40;
        DuelSession.Limits(VampLgMaps.Def, out time, out kills);
        Assert.Equal(20, kills);
        Cfg.InstagibMinutes.Value = 12;
        Cfg.InstagibFrags.Value = 5;
        DuelSession.Limits(InstagibMaps.Def, out time, out kills);
        // Twelve minutes come back as 720 s, and 5 instagib frags give a limit of 20.
        Assert.Equal(12 * 60f, time);
        Assert.Equal(20, kills);
    }

    // A joined player's body shot with the stage's gun down to 2 hp, then once in the head: the game's damage kills it and the board counts it.
    [Fact]
    public void ShootingAJoinedPlayersBodyScoresTheKill()
    {
        StartWith("vamp playground", Other);
        EngineLoop.Wait(Duel.CountdownLeft + 0.5f);
        var body = Game.PlayerOf(Other).GetComponent<PlayerHealth>();
        EngineLoop.Hold(KeyCode.Mouse0);
        // Fire is held while the view is turned onto the player each frame, until their health is
        // 2 or less. LookAt returns null when it has aimed.
        for (int i = 0; i < 600 && body.health > 2f; i++) { Assert.Null(GameStandIn.LookAt(Other)); EngineLoop.Frame(); }
        EngineLoop.Release(KeyCode.Mouse0);
        Assert.Equal(0, Duel.LineOf(Net.Me).Kills);
        EngineLoop.Wait(0.5f);
        // The aim point is 1.8 above the body's feet. Yaw comes from atan2(x, z), and the pitch is
        // negative when the point is above the camera.
        Vector3 d = body.transform.position + Vector3.up * 1.8f - GameStandIn.Local.playerCamera.transform.position;
        GameStandIn.Look(Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg, -Mathf.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg);
        EngineLoop.Press(KeyCode.Mouse0);
        EngineLoop.Frames(3);
        Assert.Equal(1, Duel.LineOf(Net.Me).Kills);
        Assert.Equal(1, Duel.LineOf(Other).Deaths);
        LeaveAll();
    }

    // A joined player who has not said `hey` has no cymerio: no 1v1; once they say it, vamp 1v1 starts with them.
    [Fact]
    public void Vamp1v1StartsWithAJoinedPlayerWhoSaidHey()
    {
        StartVamp();
        Duel.LeaveSelf();
        Join(Other, hey: false);
        TestHost.Menu("play", "multiplayer", "vamp 1v1");
        Assert.True(UiDriver.Click("start"));
        EngineLoop.Frames(30);
        Assert.False(DuelSession.Active);
        SteamNetworkingMessages.From(Other, "CYMERIO1|hey|8|2.0.7");
        EngineLoop.Frames(3);
        TestHost.Menu("play", "multiplayer", "vamp 1v1");
        StartFromPage();
        Assert.Same(Vamp1v1Maps.Def, Duel.Mode);
        Assert.Contains(Other, Duel.Roster);
        LeaveAll();
    }

    // The guest's side: the local user visits a host's game, says `hey`; the host's mod sends it to the box, starts vamp
    // playground with it (the `start` its StartNow sends), gives it its gun (in hand, it fires), sends its board and ends the match; the guest follows each.
    [Fact]
    public void AVisitorPlaysTheHostsMatch()
    {
        const ulong Host = Other + 10;
        TestHost.Home();
        EngineLoop.Wait(60f);   // a map loaded within a minute of the mod's own explore counts as its own visit (Game.HookVisit)
        Assert.Null(GameStandIn.Visit(Host, "the host"));
        EngineLoop.Wait(3f);
        Assert.Equal(Host, Game.HostSteamId);
        Assert.Contains(SteamNetworkingMessages.Sent(), s => s.StartsWith("to " + Host + ": CYMERIO1|hey|8|"));
        Arena.GroundStyle(Game.PlayerOf(Host), out int layer, out string ground);
        Vector3 site = Arena.FindSpace(ModeDef.Get(DuelMode.Vamp).Space);
        SteamNetworkingMessages.From(Host, "CYMERIO1|box");
        EngineLoop.Frames(3);
        Assert.True(HomeBox.InBox);
        // This is the start as the host sends it, with the roster listing the host first.
        // Invariant formatting keeps a decimal comma out of the '|' fields.
        SteamNetworkingMessages.From(Host, FormattableString.Invariant(
            $"CYMERIO1|start|{site.x}|{site.y}|{site.z}|{layer}|{ground}|{Host},{Net.Me}|{(int)DuelMode.Vamp}|0||2,1,0,0,1,2,2,0|0|0||0||0"));
        EngineLoop.Frames(3);
        Assert.True(DuelSession.Active);
        Assert.False(Duel.IsHost);
        Assert.Equal(ModeDef.Get(DuelMode.Vamp).Stages[0], Duel.Stage);
        Assert.True(Duel.InArenaSpace(GameStandIn.Local.transform.position));
        Assert.Contains("3", UiDriver.Screen());           // the HUD counts down
        Assert.Null(GameStandIn.Give(Duel.Stage.Weapon, out int gun));   // the host's gun for the guest, as FishNet brings it
        SteamNetworkingMessages.From(Host, "CYMERIO1|gun|" + gun);
        EngineLoop.Wait(Duel.CountdownLeft + 0.5f);
        Assert.Equal(gun, GameStandIn.Local.GetComponent<PlayerPickup>().objInHand.GetComponent<FishNet.Object.NetworkObject>().ObjectId);
        // This drains what was sent so far, so the next check sees only the shot's message.
        SteamNetworkingMessages.Sent();
        EngineLoop.Press(KeyCode.Mouse0);
        EngineLoop.Wait(1f);
        Assert.Contains(SteamNetworkingMessages.Sent(), s => s.StartsWith("to " + Host + ": CYMERIO1|acc|1|"));   // the shot's count, sent to the host
        string row = ":0:0:0:0/0/0/0_0/0/0/0_0/0/0/0_0/0/0/0:0:0";
        // The host has 3 kills and 1 death, giving a k/d of 3.00. We have 1 and 3, giving 0.33.
        SteamNetworkingMessages.From(Host, $"CYMERIO1|board|{Host}:3:1:10:5{row},{Net.Me}:1:3:8:2{row}");
        EngineLoop.Hold(KeyCode.Tab);
        EngineLoop.Frames(3);
        Assert.True(Shows("the host") && Shows("3.00") && Shows("0.33"));   // each row's k/d
        EngineLoop.Release(KeyCode.Tab);
        SteamNetworkingMessages.From(Host, "CYMERIO1|end");
        EngineLoop.Frames(3);
        Assert.False(DuelSession.Active);
        Assert.True(HomeBox.InBox);
        TestHost.Home();
        Assert.True(Game.InMainMenu);
    }

    [Fact]
    public void FragLimitEndsTheMatch()
    {
        StartWith("vamp playground", Other);
        Set("killLimit", 2);
        // Frag takes the player killed first, then the killer.
        Call("Frag", Other, Net.Me, false);
        Assert.False(Duel.Over);
        Call("Frag", Other, Net.Me, false);
        Assert.True(Duel.Over);
        Assert.Equal(2, Duel.LineOf(Net.Me).Kills);
        Assert.Equal(2, Duel.LineOf(Other).Deaths);
        LeaveAll();
    }

    [Fact]
    public void TimeLimitGivesTheLeaderTheMatch()
    {
        StartWith("vamp playground", Other);
        // With no frag limit, only the time can end the match. The one frag below makes us the
        // leader.
        Set("killLimit", 0);
        Call("Frag", Other, Net.Me, false);
        Set("timeLimit", 1f);
        EngineLoop.Wait(Duel.CountdownLeft + 1.5f);
        Assert.True(Duel.Over);
        Assert.Equal(Net.Me, (ulong)Call("Leader"));
        LeaveAll();
    }

    [Fact]
    public void RoundModeMovesToTheNextRoundThenEnds()
    {
        StartWith("vamp 1v1", Other);
        Set("killLimit", 2);
        Call("Frag", Other, Net.Me, false);
        Assert.False(Duel.Over);
        Assert.Equal(1, Duel.LineOf(Net.Me).Kills);
        // A killer of 0 is no player: a fall. It gives the round to the other player.
        Call("Frag", Net.Me, 0UL, false);                  // a fall gives the round to the other player
        Assert.Equal(1, Duel.LineOf(Other).Kills);
        EngineLoop.Wait(Duel.CountdownLeft + 2f);        // the next round's stage holds the player up
        Assert.True(Physics.Raycast(GameStandIn.Local.transform.position + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 2f));
        Assert.True(Get<Arena>("arena").Owns(hit.collider));
        Assert.Equal(1, Duel.LineOf(Net.Me).Deaths);
        Call("Frag", Other, Net.Me, false);
        Assert.True(Duel.Over);
        LeaveAll();
    }

    [Fact]
    public void SmashHitsRaisePercentAndLivesRunOut()
    {
        StartWith("smash", Other);
        Assert.Equal(5, Duel.LineOf(Other).Lives);
        // our smith hit on the other player: 12 percent a hit
        Call("OnSmashHit", Net.Me, new[] { Other.ToString(), ((int)GunKind.Smith).ToString(), "1", "1", "0", "0" });
        Assert.Equal(12f, Duel.LineOf(Other).Pct, 3);
        Call("OnSmashHit", Net.Me, new[] { Other.ToString(), ((int)GunKind.Smith).ToString(), "1", "1", "0", "0" });
        Assert.Equal(24f, Duel.LineOf(Other).Pct, 3);
        // Each knock out takes a life and sets percent back to 0. State is put back to 0 between
        // knock outs. With no lives left, State is 2 and the match is over.
        for (int life = 4; life >= 0; life--)
        {
            Call("HostKnockedOut", Other);
            Assert.Equal(life, Duel.LineOf(Other).Lives);
            Assert.Equal(0f, Duel.LineOf(Other).Pct);
            if (life > 0) Duel.LineOf(Other).State = 0;
        }
        Assert.Equal(2, Duel.LineOf(Other).State);
        Assert.Equal(1, Duel.LineOf(Net.Me).Kills);      // only the first knock out followed our hits
        Assert.True(Duel.Over);
        LeaveAll();
    }

    [Fact]
    public void SmashKnockbackGrowsWithPercentUpToTheCap()
    {
        StartWith("smash", Other);
        var me = GameStandIn.Local;
        Duel.LineOf(Net.Me).Pct = 990f;
        // The move is zeroed, so the y measured afterwards is the knock alone.
        me.moveDirection = Vector3.zero;
        Call("OnSmashHit", Other, new[] { Net.Me.ToString(), ((int)GunKind.Rocket).ToString(), "1", "1", "0", "0" });
        EngineLoop.Frame();                               // the push comes back to us as a message
        Assert.Equal(999f, Duel.LineOf(Net.Me).Pct, 1);   // percent stops at 999
        Assert.InRange(me.moveDirection.y, 60f * 0.55f - 1f, 60f * 0.55f); // the knock is capped at 60, less a frame's fall
        LeaveAll();
    }

    [Fact]
    public void GunGameKillsAndAssistsClimbTheLadder()
    {
        const ulong Third = Other + 1;
        StartWith("gun game", Other, Third);
        Call("GgFrag", Other, Net.Me, false);
        Assert.Equal(1, Duel.LevelOf(Net.Me));
        // Other dealt 2 to Third before we killed Third, which earns Other an assist.
        Call("NoteDealt", Third, Other, 2f);
        Call("GgFrag", Third, Net.Me, false);
        Assert.Equal(1, Duel.LineOf(Other).Assists);
        Call("NoteDealt", Third, Other, 2f);
        Call("GgFrag", Third, Net.Me, false);
        Assert.Equal(1, Duel.LevelOf(Other));              // two assists are a level
        Assert.Equal(0, Duel.LineOf(Other).Assists);
        Duel.LineOf(Net.Me).Level = GunGame.Last;
        Call("GgFrag", Other, Net.Me, false);              // at the last gun only the impetus wins
        Assert.False(Duel.Over);
        LeaveAll();
    }
}
