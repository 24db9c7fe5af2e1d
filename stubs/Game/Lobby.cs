// Stand-in for STRAFTAT (the game's own classes): the lobby and match screens: LobbyController, PlayerListItem(s),
// AboubiPreviewLobby, TabScreen, VictoryMenuUI, MatchPoitnsHUD, RoundManager, ScoreManager, GameManager,
// WindowPositionTween, MenuHUDTween. The match they belong to is played by MatchStandIn (Match.cs).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using FishNet.Object;
using TMPro;
using UnityEngine;

public class LobbyController : MonoBehaviour
{
    public static LobbyController Instance;
    public ClientInstance LocalPlayerController;
    public AboubiPreviewLobby[] previews = new AboubiPreviewLobby[0];
    public Transform[] clientPosition = new Transform[0], tabclientPosition = new Transform[0];

    private Transform hostPosition, tabhostPosition;
    private Dictionary<int, PlayerListItems> PlayerIdToListItem = new Dictionary<int, PlayerListItems>();
    internal Transform list;                    // the lobby's rows, shown in the main menu while a lobby is open

    // The host's slot and three clients' in the lobby and on the tab screen.
    private void Awake()
    {
        Instance = this;
        list = GameStandIn.Ui<CanvasGroup>("Players", transform).transform;
        hostPosition = Slot(0, 200);
        clientPosition = new[] { Slot(1, 200), Slot(2, 200), Slot(3, 200) };
        tabhostPosition = Slot(0, 600);
        tabclientPosition = new[] { Slot(1, 600), Slot(2, 600), Slot(3, 600) };
    }

    private Transform Slot(int seat, float y)
    {
        var t = new GameObject("Slot " + seat).transform;
        t.SetParent(transform, false);
        t.position = new Vector3(300 + 440 * seat, y, 0);
        return t;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { UpdatePlayerList(); }

    // One row per player in the lobby; the rows of those who left go.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlayerList()
    {
        foreach (int id in new List<int>(PlayerIdToListItem.Keys))
        {
            if (ClientInstance.playerInstances.ContainsKey(id)) continue;
            Destroy(PlayerIdToListItem[id].PlayerListItem.gameObject);
            if (PlayerIdToListItem[id].PlayerListItemTab != null) Destroy(PlayerIdToListItem[id].PlayerListItemTab.gameObject);
            PlayerIdToListItem.Remove(id);
        }
        foreach (ClientInstance c in ClientInstance.playerInstances.Values)
        {
            if (PlayerIdToListItem.ContainsKey(c.PlayerId)) continue;
            PlayerIdToListItem[c.PlayerId] = new PlayerListItems { PlayerListItem = Row(c, list), PlayerListItemTab = Row(c, TabScreen.Rows) };
        }
    }

    // A player's row: their name and whether they are ready.
    private static PlayerListItem Row(ClientInstance c, Transform parent)
    {
        var row = GameStandIn.Ui<PlayerListItem>(c.PlayerName, parent);
        row.PlayerIdNumber = c.PlayerId;
        row.PlayerSteamID = c.PlayerSteamID;
        row.PlayerNameText = GameStandIn.Ui<TextMeshProUGUI>("Name", row.transform);
        row.PlayerNameText.text = c.PlayerName;
        row.PlayerReadyText = GameStandIn.Ui<TextMeshProUGUI>("Ready", row.transform);
        row.PlayerReadyText.text = "Ready";
        return row;
    }
}

public class PlayerListItems
{
    public PlayerListItem PlayerListItem, PlayerListItemTab;
}

public class PlayerListItem : MonoBehaviour
{
    public int PlayerIdNumber;
    public ulong PlayerSteamID;
    public TextMeshProUGUI PlayerNameText, PlayerReadyText;
    public GameObject PlayerIcon;

    private GameObject kickbutton, banbutton, cosmeticbutton, mutebutton, textmutebutton, addButton;
    private TMP_Dropdown teamIdDropdown;
    private PauseManager pauseManager;
    private LobbyController lobbyController;
    private ulong localSteamId;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        pauseManager = PauseManager.Instance;
        lobbyController = LobbyController.Instance;
        localSteamId = ClientInstance.Instance != null ? ClientInstance.Instance.PlayerSteamID : 0;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { }
}

public class AboubiPreviewLobby : MonoBehaviour
{
    public GameObject parentObj, previewObject;
    private Vector3 initialPosition;
    private Transform hatToWearPosition;
}

public class TabScreen : MonoBehaviour
{
    internal static Transform Rows;             // the screen itself, where the lobby puts a row per player
    private TextMeshProUGUI scoreOne, scoreTwo, scoreThree, scoreFour;

    private void Awake()
    {
        Rows = GameStandIn.Ui<CanvasGroup>("-- TAB SCREEN --", transform).transform;
        scoreOne = GameStandIn.Ui<TextMeshProUGUI>("Score one", Rows);
        scoreTwo = GameStandIn.Ui<TextMeshProUGUI>("Score two", Rows);
        scoreThree = GameStandIn.Ui<TextMeshProUGUI>("Score three", Rows);
        scoreFour = GameStandIn.Ui<TextMeshProUGUI>("Score four", Rows);
        Rows.gameObject.SetActive(false);
    }

    // Shown while Tab is held in a map: the first four teams' points and the players' rows.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        bool show = Input.GetKey(KeyCode.Tab) && !PauseManager.Instance.inMainMenu;
        if (Rows.gameObject.activeSelf != show) Rows.gameObject.SetActive(show);
        TextMeshProUGUI[] scores = { scoreOne, scoreTwo, scoreThree, scoreFour };
        for (int i = 0; i < scores.Length; i++) scores[i].text = ScoreManager.Instance.GetPoints(i).ToString();
    }
}

public class VictoryMenuUI : MonoBehaviour
{
    private GameObject cellParent, positionCell;

    private void Awake()
    {
        GameStandIn.Ui<TextMeshProUGUI>("Title", transform).text = "VICTORY";
        cellParent = GameStandIn.Ui<CanvasGroup>("Cells", transform).gameObject;
        positionCell = GameStandIn.Ui<TextMeshProUGUI>("Cell", cellParent.transform).gameObject;
        positionCell.SetActive(false);
    }

    // A cell per player from the template, most points first, one under the other.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        ScoreManager sm = ScoreManager.Instance;
        var players = new List<ClientInstance>(ClientInstance.playerInstances.Values);
        players.Sort((a, b) => sm.GetPoints(sm.GetTeamId(b.PlayerId)).CompareTo(sm.GetPoints(sm.GetTeamId(a.PlayerId))));
        for (int i = 0; i < players.Count; i++)
        {
            GameObject cell = Instantiate(positionCell, cellParent.transform);
            cell.GetComponent<TextMeshProUGUI>().text = players[i].PlayerName + "  " + sm.GetPoints(sm.GetTeamId(players[i].PlayerId));
            cell.transform.localPosition = new Vector3(0, i * -3, 0);
            cell.SetActive(true);
        }
    }
}

public class MatchPoitnsHUD : MonoBehaviour
{
    private MeshRenderer primaryPointMesh;
    private MeshRenderer[] secondaryPointObjects = new MeshRenderer[0];
    private Material[] activeMaterials = new Material[0];

    // A point mesh with a slot for each of four teams (two drawn by the secondary objects, shown for more teams).
    private void Awake()
    {
        primaryPointMesh = gameObject.AddComponent<MeshRenderer>();
        primaryPointMesh.sharedMaterials = Points("point", 4);
        activeMaterials = Points("point won", 4);
        secondaryPointObjects = new MeshRenderer[2];
        for (int i = 0; i < 2; i++)
        {
            secondaryPointObjects[i] = new GameObject("Secondary points " + i).AddComponent<MeshRenderer>();
            secondaryPointObjects[i].transform.SetParent(transform, false);
            secondaryPointObjects[i].gameObject.SetActive(false);
        }
    }

    private static Material[] Points(string name, int n)
    {
        var mats = new Material[n];
        for (int i = 0; i < n; i++) mats[i] = new Material(Shader.Find("Standard")) { name = name };
        return mats;
    }

    // Each team's points on the scoreboard mesh.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateVisuals(int winnerTeamId, Dictionary<int, int> roundScores)
    {
        if (primaryPointMesh == null) return;
        Material[] mats = primaryPointMesh.sharedMaterials;
        int i = 0;
        foreach (var kv in roundScores) UpdateVisuals(i++, kv.Value, kv.Key == winnerTeamId, mats);
        primaryPointMesh.sharedMaterials = mats;
    }

    private void UpdateVisuals(int slot, int points, bool won, Material[] mats)
    {
        if (slot < mats.Length && slot < activeMaterials.Length && won) mats[slot] = activeMaterials[slot];
    }
}

public class RoundManager : NetworkBehaviour
{
    private string[] lastNames;
    private int[] lastTeams;

    // The end of a round: each player's team, for the round screen.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void NextRoundCall()
    {
        var names = new string[4];
        var teams = new int[4];
        ScoreManager sm = ScoreManager.Instance;
        foreach (ClientInstance c in ClientInstance.playerInstances.Values)
        {
            names[c.PlayerId] = c.PlayerName;
            teams[c.PlayerId] = sm.GetTeamId(c.PlayerId);
        }
        lastNames = names;
        lastTeams = teams;
    }
}

public class ScoreManager : NetworkBehaviour
{
    public static ScoreManager Instance;
    public Dictionary<int, int> PlayerIdToTeamId = new Dictionary<int, int>();
    public Dictionary<int, List<int>> TeamIdToPlayerIds = new Dictionary<int, List<int>>();
    private readonly Dictionary<int, int> points = new Dictionary<int, int>();

    private void Awake() { Instance = this; }

    public int GetTeamId(int playerId) => PlayerIdToTeamId[playerId];

    public int GetPoints(int teamId) => points.TryGetValue(teamId, out int p) ? p : 0;

    // The round's winner scores; a match starts from none.
    internal void AddPoint(int teamId) { points[teamId] = GetPoints(teamId) + 1; }
    internal void ResetPoints() { points.Clear(); }

    // Every team's points.
    internal Dictionary<int, int> Scores()
    {
        var scores = new Dictionary<int, int>();
        foreach (int team in TeamIdToPlayerIds.Keys) scores[team] = GetPoints(team);
        return scores;
    }
}

public class GameManager : NetworkBehaviour
{
    public static GameManager Instance;
    public bool playingTeams;

    private void Awake() { Instance = this; }

    public bool sync___get_value_playingTeams() => playingTeams;
}

// The pause window's slide in.
public class WindowPositionTween : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { }
}

// A menu stand in the 3D lobby.
public class MenuHUDTween : MonoBehaviour { }
