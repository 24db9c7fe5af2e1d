// Stand-in for STRAFTAT (the game's own match): the main menu's host button; the open lobby's rows and its start button
// (two or more players in it), which loads the first unlocked map as a match with each client's body at the four-player
// spawn points; the rounds: when only one team has a living player, RoundManager.NextRoundCall, that team's point, the
// points HUD and the map again with everyone back; at the points target the victory screen, then the lobby.
using System.Collections;
using FishNet;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class MatchStandIn : MonoBehaviour
{
    public const int Target = 3;
    private static MatchStandIn instance;
    private static string map;                  // the match's map while one is played
    private GameObject host, start;
    private MatchPoitnsHUD hud;
    private bool roundOn;

    private void Awake()
    {
        instance = this;
        host = Button("Host", () => SteamLobby.Instance.CreateLobbyDirect());
        start = Button("Start game", Begin);
        hud = new GameObject("Match points").AddComponent<MatchPoitnsHUD>();
        hud.transform.SetParent(transform, false);
        SceneManager.activeSceneChanged += (was, now) => { if (now.name != map) map = null; };
    }

    private GameObject Button(string text, UnityAction click)
    {
        var b = GameStandIn.Ui<Button>(text, transform);
        b.onClick.AddListener(click);
        GameStandIn.Ui<TextMeshProUGUI>(text, b.transform).text = text;
        return b.gameObject;
    }

    private void Update()
    {
        bool menu = SceneManager.GetActiveScene().name == "MainMenu", lobby = SteamLobby.Instance.inSteamLobby;
        Show(host, menu && !lobby);
        Show(start, menu && lobby && InstanceFinder.IsServer && ClientInstance.playerInstances.Count >= 2);
        Show(LobbyController.Instance.list.gameObject, menu && lobby);
        if (map == null) roundOn = false;
        if (roundOn && TeamsStanding(out int last) <= 1) EndRound(last);
    }

    private static void Show(GameObject go, bool show) { if (go.activeSelf != show) go.SetActive(show); }

    private void Begin()
    {
        foreach (Map m in MapsManager.Instance.allMaps)
            if (m.isUnlocked) { map = m.mapName; break; }
        ScoreManager.Instance.ResetPoints();
        SceneMotor.Instance.EnterScene(map, null);
    }

    // While the match's map is built: each client's body at the four-player spawn point of its seat (seats past the
    // fourth start over from the first). False when no match is played there.
    internal static bool Spawn(string scene, Transform four)
    {
        if (scene != map) return false;
        foreach (ClientInstance c in ClientInstance.playerInstances.Values)
        {
            Transform at = four.GetChild(c.PlayerId % four.childCount);
            c.PlayerSpawner.SpawnPlayer(c.PlayerId, ScoreManager.Instance.GetTeamId(c.PlayerId), at.position, at.rotation);
        }
        instance.roundOn = true;
        return true;
    }

    private static int TeamsStanding(out int last)
    {
        var teams = new System.Collections.Generic.HashSet<int>();
        last = -1;
        foreach (ClientInstance c in ClientInstance.playerInstances.Values)
        {
            FirstPersonController body = c.PlayerSpawner.player;
            if (body != null && !body.GetComponent<PlayerHealth>().isKilled) teams.Add(last = ScoreManager.Instance.GetTeamId(c.PlayerId));
        }
        return teams.Count;
    }

    private void EndRound(int winner)
    {
        roundOn = false;
        FindObjectOfType<RoundManager>().NextRoundCall();
        ScoreManager sm = ScoreManager.Instance;
        if (winner >= 0) sm.AddPoint(winner);
        hud.UpdateVisuals(winner, sm.Scores());
        StartCoroutine(winner >= 0 && sm.GetPoints(winner) >= Target ? Victory() : NextRound());
    }

    private IEnumerator NextRound()
    {
        yield return new WaitForSeconds(3f);
        if (map == null) yield break;
        Despawn();
        SceneMotor.Instance.EnterScene(map, null);
    }

    private IEnumerator Victory()
    {
        var victory = GameStandIn.Ui<VictoryMenuUI>("Victory", transform);
        yield return new WaitForSeconds(5f);
        Destroy(victory.gameObject);
        if (map == null) yield break;
        Despawn();
        SceneManager.LoadScene("MainMenu");
    }

    private static void Despawn()
    {
        foreach (ClientInstance c in ClientInstance.playerInstances.Values)
            if (c.PlayerSpawner.player != null) InstanceFinder.ServerManager.Despawn(c.PlayerSpawner.player.gameObject);
    }
}
