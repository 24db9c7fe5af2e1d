// Stand-in for STRAFTAT (the game's own classes): the managers: PauseManager, SoundManager, SteamLobby, SceneMotor,
// MapsManager, Map, SpawnerManager, SpawnPoint, PlayerManager, ClientInstance, Settings, CosmeticsManager, MatchLogs,
// KillCam, Crosshair, OutlineHandler.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using FishNet;
using FishNet.Connection;
using FishNet.Managing.Scened;
using FishNet.Object;
using Steamworks;
using TMPro;
using UnityEngine;

public class PauseManager : MonoBehaviour
{
    public static PauseManager Instance;
    public static bool BetweenRounds;
    public bool pause, chatting, inMainMenu = true;
    public GameObject minimalistUi;
    public string selfNameLogColor = "ff5555", enemyNameLogColor = "ffffff";
    public AudioClip pressMenuClip, genericMenuClip, releaseMenuClip;
    private GameObject pauseMenu;

    private void Awake() { Instance = this; }

    internal void Build(GameObject menu, GameObject hud) { pauseMenu = menu; minimalistUi = hud; }

    // Escape opens and shuts the pause menu.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        inMainMenu = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "MainMenu";
        pause = pauseMenu.activeSelf;
        if (Input.GetKeyDown(KeyCode.Escape)) Menu();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Menu()
    {
        pauseMenu.SetActive(!pauseMenu.activeSelf);
        pause = pauseMenu.activeSelf;
        Cursor.lockState = pause ? CursorLockMode.None : CursorLockMode.Locked;
        Cursor.visible = pause;
    }

    public void PlayMenuClip(AudioClip clip)
    {
        SoundManager sm = SoundManager.Instance;
        if (sm != null && sm._effectsSource != null) sm._effectsSource.PlayOneShot(clip);
    }

    // The kill feed and the chat.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void WriteLog(string line) { Console.WriteLine("[game] " + line); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void WriteOfflineLog(string line) { Console.WriteLine("[game] " + line); }
}

public class SoundManager : MonoBehaviour
{
    public static SoundManager Instance;
    public AudioSource _effectsSource;

    private void Awake() { Instance = this; _effectsSource = gameObject.AddComponent<AudioSource>(); }
}

public class SteamLobby : MonoBehaviour
{
    public static SteamLobby Instance;
    public TMP_Dropdown MaxPlayersDropdown;
    public int maxPlayers = 2;
    public ulong CurrentLobbyID;
    public bool inSteamLobby, isInExplorationMap;
    private MenuHUDTween[] lobby3D = new MenuHUDTween[0];
    private string explorationMap;

    private void Awake()
    {
        Instance = this;
        MaxPlayersDropdown = GameStandIn.Ui<TMP_Dropdown>("Max players", transform);
        MaxPlayersDropdown.captionText = GameStandIn.Ui<TextMeshProUGUI>("Label", MaxPlayersDropdown.transform);
        for (int i = 2; i <= 4; i++) MaxPlayersDropdown.options.Add(new TMP_Dropdown.OptionData(i + " Players"));
        MaxPlayersDropdown.RefreshShownValue();
        MaxPlayersDropdown.onValueChanged.AddListener(v => SetMaxPlayers(MaxPlayersDropdown));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { SetMaxPlayers(MaxPlayersDropdown); }

    // The lobby's settings show in the main menu only.
    private void Update()
    {
        bool menu = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "MainMenu";
        if (MaxPlayersDropdown.gameObject.activeSelf != menu) MaxPlayersDropdown.gameObject.SetActive(menu);
    }

    public void SetMaxPlayers(TMP_Dropdown dropdown) { maxPlayers = dropdown.value + 2; }

    // Steam makes the lobby and answers; the host opens the server and its own client.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateLobbyDirect()
    {
        OnLobbyCreated(new LobbyCreated_t { m_eResult = EResult.k_EResultOK, m_ulSteamIDLobby = 109775240000000000UL + SteamUser.GetSteamID().m_SteamID % 1000000 });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnLobbyCreated(LobbyCreated_t callback)
    {
        if (callback.m_eResult != EResult.k_EResultOK) return;
        CurrentLobbyID = callback.m_ulSteamIDLobby;
        inSteamLobby = true;
        InstanceFinder.TransportManager.Transport.StartConnection(true);
        InstanceFinder.TransportManager.Transport.StartConnection(false);
        ClientInstance me = ClientInstance.Instance;
        InstanceFinder.ServerManager.Spawn(me.gameObject, InstanceFinder.ServerManager.Host);
        StartCoroutine(SpawnHostPlayer(me));
        LobbyController.Instance.UpdatePlayerList();
        if (isInExplorationMap) SceneMotor.Instance.EnterScene(explorationMap, InstanceFinder.ServerManager.Host);
    }

    // The host's player controller comes a couple of frames after the lobby is made.
    private System.Collections.IEnumerator SpawnHostPlayer(ClientInstance me)
    {
        yield return null;
        yield return null;
        LobbyController.Instance.LocalPlayerController = me;
    }

    // Explore mode: a lobby of one, then the map.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EnterExplorationMap(string mapName)
    {
        explorationMap = mapName;
        isInExplorationMap = true;
        if (!inSteamLobby) CreateLobbyDirect();
        else SceneMotor.Instance.EnterScene(mapName, InstanceFinder.ServerManager.Host);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LeaveLobby()
    {
        ClientInstance me = ClientInstance.Instance;
        if (me != null && me.PlayerSpawner.player != null) InstanceFinder.ServerManager.Despawn(me.PlayerSpawner.player.gameObject);
        foreach (ulong other in SteamMatchmaking.Members.ToArray()) GameStandIn.Part(other);
        inSteamLobby = isInExplorationMap = false;
        LobbyController.Instance.LocalPlayerController = null;
        CurrentLobbyID = 0;
        InstanceFinder.ServerManager.Started = false;
        InstanceFinder.ClientManager.Started = false;
        GameStandIn.LeftVisit();
        UnityEngine.SceneManagement.SceneManager.LoadScene("MainMenu");
    }
}

public class SceneMotor : NetworkBehaviour
{
    public static SceneMotor Instance;

    private void Awake() { Instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EnterScene(string sceneName, NetworkConnection conn)
    {
        RpcLogic___EnterScene_3294618712(sceneName, conn);
    }

    // The server loads the map for the connection (every client when none).
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RpcLogic___EnterScene_3294618712(string sceneName, NetworkConnection conn)
    {
        var data = new SceneLoadData(sceneName);
        data.ReplaceScenes = ReplaceOption.All;
        InstanceFinder.SceneManager.LoadConnectionScenes(conn ?? InstanceFinder.ServerManager.Host, data);
    }
}

public class MapsManager : MonoBehaviour
{
    public static MapsManager Instance;
    public Map[] allMaps = new Map[0];

    private void Awake() { Instance = this; }
}

public class Map
{
    public string mapName;
    public bool isUnlocked, isAltMap;
}

public class SpawnerManager : MonoBehaviour
{
    public static SpawnerManager Instance;
    public static Dictionary<string, GameObject> NameToWeaponDict = new Dictionary<string, GameObject>();
    internal GameObject[] allWeapons = new GameObject[0];
    private bool randomiseWeapons, swapGuns;
    private Dictionary<string, string> swaps = new Dictionary<string, string>();

    private void Awake() { Instance = this; }

    // Fills the name to prefab table from the weapon list.
    public static void PopulateAllWeapons()
    {
        if (Instance == null) return;
        foreach (GameObject w in Instance.allWeapons) NameToWeaponDict[w.name] = w;
    }

    public void SyncRandomSettings(Dictionary<string, string> settings) { swaps = settings; }

    public void sync___set_value_randomiseWeapons(bool value, bool asServer) { randomiseWeapons = value; }
    public void sync___set_value_swapGuns(bool value, bool asServer) { swapGuns = value; }
}

public class SpawnPoint : MonoBehaviour { }

// Spawns its client's body from the character prefab.
public class PlayerManager : NetworkBehaviour
{
    public FirstPersonController player;
    private GameObject characterPrefab;

    internal void SetPrefab(GameObject prefab) { characterPrefab = prefab; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnPlayer(int playerId, int teamId, Vector3 position, Quaternion rotation)
    {
        GameObject go = Instantiate(characterPrefab, position, rotation);
        go.name = "Player " + playerId;
        go.SetActive(true);
        go.GetComponent<PlayerValues>().sync___set_value_playerClient(GetComponent<ClientInstance>(), true);
        InstanceFinder.ServerManager.Spawn(go, Owner);
        player = go.GetComponent<FirstPersonController>();
        if (IsOwner) Settings.Instance.localPlayer = player;
    }
}

public class ClientInstance : NetworkBehaviour
{
    public static ClientInstance Instance;
    public static Dictionary<int, ClientInstance> playerInstances = new Dictionary<int, ClientInstance>();
    public int PlayerId;
    public string PlayerName;
    public ulong PlayerSteamID;
    public PlayerManager PlayerSpawner;

    private void Awake()
    {
        PlayerSpawner = GetComponent<PlayerManager>();
        if (Instance != null) return;                  // another player's client: GameStandIn.Join sets it up
        PlayerSteamID = SteamUser.GetSteamID().m_SteamID;
        PlayerName = SteamFriends.GetPersonaName();
        Instance = this;
        RpcLogic___AddNewPlayer_1268423153(PlayerId, PlayerName);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RpcLogic___AddNewPlayer_1268423153(int id, string playerName)
    {
        playerInstances[id] = this;
        name = playerName;
    }

    // What the game runs when a player joins: the new player, the lobby size, their lobby preview.
    internal void Joined(int maxPlayers)
    {
        RpcLogic___AddNewPlayer_1268423153(PlayerId, PlayerName);
        RpcLogic___UpdateOnClients_1418345731(maxPlayers);
        RpcLogic___RunIntoLobby_3316948804(PlayerId);
        RpcLogic___DressAboubiObservers_4023813932(PlayerId, 0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RpcLogic___UpdateNameGradientClient_2107287034(string gradient) { }

    // The lobby size every client is told.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RpcLogic___UpdateOnClients_1418345731(int maxPlayers)
    {
        SteamLobby.Instance.maxPlayers = maxPlayers;
    }

    // The lobby previews of a seat.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RpcLogic___RunIntoLobby_3316948804(int id) { Preview(id); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RpcLogic___MenuAnimationObservers_1692629761(int id, int animation) { Preview(id); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RpcLogic___DressAboubiObservers_4023813932(int id, int mat) { Preview(id); }

    private static void Preview(int id)
    {
        AboubiPreviewLobby pv = LobbyController.Instance.previews[id];
        if (pv.previewObject != null) pv.previewObject.SetActive(true);
    }
}

public class Settings : MonoBehaviour
{
    public static Settings Instance;
    public FirstPersonController localPlayer;

    private void Awake() { Instance = this; }
}

public class CosmeticsManager : MonoBehaviour
{
    public static CosmeticsManager Instance;
    public Material[] mats = new Material[0];
    public GameObject[] hats = new GameObject[0];

    private void Awake() { Instance = this; }
}

public class MatchLogs : MonoBehaviour
{
    public static MatchLogs Instance;
    public Transform parentForChatLines;

    private void Awake() { Instance = this; }
}

// The camera's death view: it looks at the killer and the body.
public class KillCam : MonoBehaviour
{
    public Transform enemy, ragdoll;
    public bool isDead, ragdollCam, triggerLookAtBody;
    public Vector3 firstPosition;
    public float timer;
    public bool freeCam;
    private TextMeshProUGUI killerName;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (isDead) timer += Time.deltaTime;
        else timer = 0f;
    }
}

public class Crosshair : MonoBehaviour
{
    public static Crosshair Instance;
    public GameObject hatObj;

    private void Awake() { Instance = this; }
}

public static class OutlineHandler
{
    public static Color EnemyColor = new Color(1f, 0.2f, 0.2f, 1f);
}
