using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Cymerio.Tests;

// The game's own match with six players through the mod's lobby patches: the bodies past the fourth seat spawned
// apart, the tab screen's six rows with the team scores hidden, a round's end on the points HUD, the victory screen in two columns.
[Collection("game")]
public class LobbyTests
{
    static void KillOthers()
    {
        foreach (ClientInstance c in ClientInstance.playerInstances.Values)
            if (c != ClientInstance.Instance) c.PlayerSpawner.player.GetComponent<PlayerHealth>().RemoveHealth(4f);
        EngineLoop.Frames(2);
    }

    [Fact]
    public void SixPlayerMatchRunsThroughTheLobbyPatches()
    {
        TestHost.Home();
        // The caption holds the current size, whatever an earlier test left it at.
        TestHost.Click(SteamLobby.Instance.MaxPlayersDropdown.captionText.text, "6 Players", "host");
        // Five guests with ids ending 101 to 105. Join returns null when it succeeds.
        for (ulong id = 1; id <= 5; id++) Assert.Null(GameStandIn.Join(76561190000000100UL + id, "guest " + id));
        EngineLoop.Frames(2);
        TestHost.Click("start game");
        // Six distinct positions, so no two bodies spawned on the same spot.
        Assert.Equal(6, ClientInstance.playerInstances.Values.Select(c => c.PlayerSpawner.player.transform.position).Distinct().Count());

        EngineLoop.Hold(KeyCode.Tab);
        EngineLoop.Frames(3);
        Transform tab = GameObject.Find("-- TAB SCREEN --").transform;
        PlayerListItem[] rows = tab.GetComponentsInChildren<PlayerListItem>();
        // Six rows, each at its own place and scaled under 1 so all of them fit.
        Assert.Equal(6, rows.Select(r => r.transform.position).Distinct().Count());
        Assert.All(rows, r => Assert.True(r.transform.localScale.x < 1f));
        Assert.DoesNotContain(tab.GetComponentsInChildren<TextMeshProUGUI>(), t => t.transform.parent == tab);   // the four team scores
        EngineLoop.Release(KeyCode.Tab);

        KillOthers();
        MatchPoitnsHUD hud = Object.FindObjectOfType<MatchPoitnsHUD>();
        Assert.Equal(3, hud.GetComponentsInChildren<MeshRenderer>().Length);   // the secondary points shown for more teams
        Assert.Equal("point won", hud.GetComponent<MeshRenderer>().sharedMaterials[0].name);
        // Rounds two and three, each after a 3.5 s wait, bring the match to its victory screen.
        for (int round = 2; round <= 3; round++)
        {
            EngineLoop.Wait(3.5f);
            KillOthers();
        }
        Transform victory = Object.FindObjectOfType<VictoryMenuUI>().transform;
        var cells = victory.GetComponentsInChildren<TextMeshProUGUI>().Where(t => t.transform.parent != victory).ToList();
        Assert.Equal(6, cells.Count);
        // Two columns, grouped by x, each holding three cells.
        Assert.Equal(new[] { 3, 3 }, cells.GroupBy(c => c.transform.localPosition.x).Select(g => g.Count()));
        EngineLoop.Wait(5.5f);
        Assert.True(Game.InMainMenu);
        Assert.Contains("Start game", UiDriver.Screen());

        // Leaving and setting the size back to 2 players means later tests find the default lobby.
        SteamLobby.Instance.LeaveLobby();
        TestHost.Click("6 Players", "2 Players");
    }
}
