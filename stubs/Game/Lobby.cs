// Stand-in for STRAFTAT (the game's own classes): the lobby and match screens: LobbyController, PlayerListItem(s),
// AboubiPreviewLobby, TabScreen, VictoryMenuUI, MatchPoitnsHUD, RoundManager, ScoreManager, GameManager,
// WindowPositionTween, MenuHUDTween.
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

    private void Awake() { Instance = this; }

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
            PlayerIdToListItem.Remove(id);
        }
        foreach (ClientInstance c in ClientInstance.playerInstances.Values)
        {
            if (PlayerIdToListItem.ContainsKey(c.PlayerId)) continue;
            var row = new GameObject(c.PlayerName).AddComponent<PlayerListItem>();
            row.transform.SetParent(transform, false);
            row.PlayerIdNumber = c.PlayerId;
            row.PlayerSteamID = c.PlayerSteamID;
            PlayerIdToListItem[c.PlayerId] = new PlayerListItems { PlayerListItem = row };
        }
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
    private TextMeshProUGUI scoreOne, scoreTwo, scoreThree, scoreFour;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { }
}

public class VictoryMenuUI : MonoBehaviour
{
    private GameObject cellParent, positionCell;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }
}

public class MatchPoitnsHUD : MonoBehaviour
{
    private MeshRenderer primaryPointMesh;
    private MeshRenderer[] secondaryPointObjects = new MeshRenderer[0];
    private Material[] activeMaterials = new Material[0];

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
            if (c.PlayerId >= names.Length) continue;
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
