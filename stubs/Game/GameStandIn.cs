// Stand-in for STRAFTAT (the game itself): what the game sets up on its own: the "MainMenu" scene with its managers,
// the weapon and character prefabs, the maps' scenes with their spawn points and item spawners, the local player,
// the players who join the local host's lobby from other machines (Join, Part), and the local user's visit to
// another player's game (Visit) and the host's gun for it (Give).
using System.Collections;
using System.Collections.Generic;
using FishNet;
using FishNet.Component.Transforming;
using FishNet.Connection;
using FishNet.Object;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

/// <summary>
/// Builds the game's world in code rather than loading it. Boot makes the lasting managers, UI,
/// weapon prefabs from the Weapons table and the character prefab, then loads the main menu. Build
/// fills each map scene from the Maps table as it loads. Join, Part, Visit, Give and LeftVisit
/// change the lobby, connection ids and player tables as a remote player or a visit would, and
/// spawn bodies through SpawnBody, which cycles through the map's spawn points. The public methods
/// return a refusal text, or null when they succeed.
/// </summary>
public static class GameStandIn
{
    // The weapons: prefab name, the name the game shows, the kind (w weapon, s shotgun, d launcher, m melee, r revolver, b both hands).
    private static readonly string[] Weapons =
    {
        "Kusma|Kusma|w", "Silenzzio|Silenzzio|w", "SmithCarbine|Smith Carbine|w", "Yangtse|Yangtse|w", "FG42|FG42|w",
        "M2000|M2000|w", "SawedOff|Sawed Off|s", "Havoc|Havoc|s", "Shotgun|Shotgun|s", "Kanye|Kanye|w",
        "Revolver|Revolver|r", "Webley|Webley|r", "Gust|Gust|w", "Flamberge|Flamberge|w", "SMG|SMG|w", "Minigun|Minigun|b",
        "QCW05|QCW05|w", "BeamLoad|Beam Load|w", "HandCanon|Hand Canon|w", "Glock|Glock|w", "Gun|Pistol|w", "AK-K|AK-K|w",
        "AR15|AR15|w", "AAA12|AAA12|s", "Mac10|Mac10|w", "HK_G11|HK G11|w", "Katana|Katana|m", "Warden|Warden|w",
        "Keso|Keso|w", "Elephant|Elephant|w", "Bayshore|Bayshore|w", "Impetus|Impetus|w", "Crisis|Crisis|w",
        "Bender|Bender|w", "DF_Torrent|Torrent|w", "GlaiveGun|Glaive Gun|w", "Dispenser|Dispenser|w", "Hill_H15|Hill H15|w",
        "Gamma|Gamma|w", "GammaGen2|Gamma Gen 2|w", "Bukanee|Bukanee|w", "Phoenix|Phoenix|w", "HK_Caws|HK Caws|s",
        "Mortini|Mortini|w", "Tromblonj|Tromblonj|w", "Serac|Serac|w", "DualLauncher|Dual Launcher|d",
        "RocketLauncher|Rocket Launcher|d", "Prophet|Prophet|w", "BlankState|Blank State|w", "Oklahoma|Oklahoma|w",
        "Stylus|Stylus|m", "HandGrenade|Hand Grenade|w",
    };

    // The maps: spawn points of the 4 player list, of the plain list, and the spawners (item, x, y, z).
    private static readonly Dictionary<string, (Vector3[] four, Vector3[] two, (string, Vector3)[] items)> Maps =
        new Dictionary<string, (Vector3[], Vector3[], (string, Vector3)[])>
        {
            ["Adobe_00"] = (new[] { new Vector3(-10, 0, -10), new Vector3(10, 0, -10), new Vector3(-10, 0, 10), new Vector3(10, 0, 10) },
                new[] { new Vector3(0, 0, -15), new Vector3(0, 0, 15) },
                new[] { ("AK-K", new Vector3(15, 0.5f, 0)), ("AK-K", new Vector3(-15, 1.7f, 10)), ("Gun", new Vector3(0, 0.5f, 8)), ("SawedOff", new Vector3(-8, 0.5f, -8)) }),
            ["Rooftops_00"] = (new[] { new Vector3(-12, 0, -12), new Vector3(12, 0, -12), new Vector3(-12, 0, 12), new Vector3(12, 0, 12) },
                new[] { new Vector3(-16, 0, 0), new Vector3(16, 0, 0) },
                new[] { ("Gun", new Vector3(5, 0.5f, 5)), ("SmithCarbine", new Vector3(-10, 0.5f, 12)), ("HandGrenade", new Vector3(12, 0.5f, -6)) }),
        };

    public const int HitboxLayer = 11, BodyLayer = 8;

    private static GameObject prefabs, canvas, character;
    private static Transform[] spawns;          // the map's spawn points while the host is in a map
    private static int nextSpawn;

    public static FirstPersonController Local => ClientInstance.Instance != null ? ClientInstance.Instance.PlayerSpawner.player : null;

    // Turns the local player to the yaw (degrees around up) and pitch (degrees down).
    public static void Look(float yaw, float pitch)
    {
        FirstPersonController p = Local;
        if (p == null) return;
        p.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        p.rotationX = Mathf.Clamp(pitch, -90f, 90f);
        p.playerCameraHolder.transform.localRotation = Quaternion.Euler(p.rotationX, 0f, 0f);
    }

    // Turns the local player to face the chest of that player's body (`look STEAMID`). The refusal, or null.
    public static string LookAt(ulong steamId)
    {
        foreach (ClientInstance c in ClientInstance.playerInstances.Values)
        {
            if (c.PlayerSteamID != steamId || c.PlayerSpawner.player == null || Local == null) continue;
            Vector3 d = c.PlayerSpawner.player.transform.position + Vector3.up - Local.playerCamera.transform.position;
            Look(Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg, -Mathf.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg);
            return null;
        }
        return "no body of that player";
    }

    internal static T Ui<T>(string name, Transform parent) where T : Component
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return go.AddComponent<T>();
    }

    private static TextMeshProUGUI Text(string text, Transform parent)
    {
        var t = Ui<TextMeshProUGUI>(text, parent);
        t.text = text;
        return t;
    }

    public static void Boot()
    {
        UnityEngine.SceneManagement.SceneManager.Builder = Build;
        FishNet.Managing.Scened.SceneManager.Loader = (conn, scene) => UnityEngine.SceneManagement.SceneManager.LoadScene(scene);

        prefabs = new GameObject("Prefabs");
        prefabs.SetActive(false);
        Object.DontDestroyOnLoad(prefabs);
        var root = new GameObject("Game");
        Object.DontDestroyOnLoad(root);
        canvas = Ui<Canvas>("Game UI", root.transform).gameObject;

        var pause = root.AddComponent<PauseManager>();
        var menu = new GameObject("Pause menu", typeof(RectTransform));
        menu.transform.SetParent(canvas.transform, false);
        Text("PAUSED", menu.transform);
        menu.SetActive(false);
        var hud = new GameObject("Minimalist UI", typeof(RectTransform));
        hud.transform.SetParent(canvas.transform, false);
        Text("4", hud.transform);
        hud.SetActive(false);
        pause.Build(menu, hud);
        pause.pressMenuClip = AudioClip.Create("press", 2205, 1, 44100, false);
        pause.genericMenuClip = AudioClip.Create("hover", 2205, 1, 44100, false);
        pause.releaseMenuClip = AudioClip.Create("release", 2205, 1, 44100, false);

        root.AddComponent<SoundManager>();
        root.AddComponent<Settings>();
        root.AddComponent<MatchLogs>().parentForChatLines = root.transform;
        root.AddComponent<Crosshair>();
        var maps = root.AddComponent<MapsManager>();
        maps.allMaps = new[]
        {
            new Map { mapName = "Adobe_00", isUnlocked = true }, new Map { mapName = "Adobe_00 night", isUnlocked = false, isAltMap = true },
            new Map { mapName = "Rooftops_00", isUnlocked = true },
        };
        // the maps' pictures in Resources: the art is missing, each is a blank placeholder
        foreach (Map m in maps.allMaps) Resources.Entries["MapSprites/" + m.mapName] = new Texture2D(16, 9, TextureFormat.RGBA32, false) { name = m.mapName };
        var cosmetics = root.AddComponent<CosmeticsManager>();
        cosmetics.mats = new[] { Named(new Material(Shader.Find("Standard")), "default suit"), Named(new Material(Shader.Find("Standard")), "red suit"), Named(new Material(Shader.Find("Standard")), "blue suit") };
        cosmetics.hats = new[] { Prefab("cap"), Prefab("crown"), Prefab("tophat") };

        var spawner = root.AddComponent<SpawnerManager>();
        var weapons = new List<GameObject>();
        foreach (string w in Weapons) weapons.Add(WeaponPrefab(w.Split('|')));
        spawner.allWeapons = weapons.ToArray();
        SpawnerManager.PopulateAllWeapons();

        var net = new GameObject("Network");
        Object.DontDestroyOnLoad(net);
        net.AddComponent<NetworkObject>();
        net.AddComponent<SceneMotor>();
        net.AddComponent<GameManager>();
        net.AddComponent<ScoreManager>();
        net.AddComponent<RoundManager>();

        Ui<SteamLobby>("Steam lobby", canvas.transform);
        Ui<TabScreen>("Tab", canvas.transform);
        Ui<MatchStandIn>("Match", canvas.transform);
        var lobby = Ui<LobbyController>("Lobby", canvas.transform);
        lobby.previews = new AboubiPreviewLobby[4];
        for (int i = 0; i < 4; i++)
        {
            lobby.previews[i] = new GameObject("Preview " + i).AddComponent<AboubiPreviewLobby>();
            lobby.previews[i].transform.SetParent(lobby.transform, false);
            lobby.previews[i].transform.position = new Vector3(2f * i - 3f, 0f, 5f);
            lobby.previews[i].previewObject = new GameObject("Aboubi");
            lobby.previews[i].previewObject.transform.SetParent(lobby.previews[i].transform, false);
            lobby.previews[i].previewObject.SetActive(false);
        }

        var client = new GameObject("Client");
        Object.DontDestroyOnLoad(client);
        client.AddComponent<NetworkObject>();
        character = CharacterPrefab();
        client.AddComponent<PlayerManager>().SetPrefab(character);
        client.AddComponent<ClientInstance>();
        ScoreManager.Instance.PlayerIdToTeamId[0] = 0;
        ScoreManager.Instance.TeamIdToPlayerIds[0] = new List<int> { 0 };

        UnityEngine.SceneManagement.SceneManager.LoadNow("MainMenu");
    }

    // Another player joins the local host's open lobby: Steam lets them in, FishNet gives them a connection and
    // their client, the game adds them; in a map their body is spawned. The refusal, or null.
    public static string Join(ulong steamId, string name)
    {
        SteamLobby lobby = SteamLobby.Instance;
        if (!lobby.inSteamLobby || !InstanceFinder.IsServer) return "no lobby is open";
        if (!SteamMatchmaking.Join(steamId, name, lobby.maxPlayers)) return "Steam refused: the lobby is full or they are in it";
        var go = new GameObject("Client " + name);
        Object.DontDestroyOnLoad(go);
        go.AddComponent<NetworkObject>();
        go.AddComponent<PlayerManager>().SetPrefab(character);
        var c = go.AddComponent<ClientInstance>();
        int id = 0;
        while (ClientInstance.playerInstances.ContainsKey(id)) id++;
        c.PlayerId = id;
        c.PlayerSteamID = steamId;
        c.PlayerName = name;
        InstanceFinder.ServerManager.Spawn(go, InstanceFinder.ServerManager.Connect());
        ScoreManager.Instance.PlayerIdToTeamId[id] = id;
        ScoreManager.Instance.TeamIdToPlayerIds[id] = new List<int> { id };
        c.Joined(lobby.maxPlayers);
        LobbyController.Instance.UpdatePlayerList();
        if (spawns != null) SpawnBody(c);
        return null;
    }

    // That player leaves: their body and client go, Steam's lobby loses them, the list is updated. The refusal, or null.
    public static string Part(ulong steamId)
    {
        ClientInstance c = null;
        foreach (ClientInstance ci in ClientInstance.playerInstances.Values)
            if (ci != ClientInstance.Instance && ci.PlayerSteamID == steamId) c = ci;
        if (c == null) return "not in the lobby";
        if (c.PlayerSpawner.player != null) InstanceFinder.ServerManager.Despawn(c.PlayerSpawner.player.gameObject);
        ClientInstance.playerInstances.Remove(c.PlayerId);
        ScoreManager.Instance.PlayerIdToTeamId.Remove(c.PlayerId);
        ScoreManager.Instance.TeamIdToPlayerIds.Remove(c.PlayerId);
        AboubiPreviewLobby[] seats = LobbyController.Instance.previews;
        if (c.PlayerId < seats.Length && seats[c.PlayerId] != null) seats[c.PlayerId].previewObject.SetActive(false);
        InstanceFinder.ServerManager.Despawn(c.gameObject);
        SteamMatchmaking.Members.Remove(steamId);
        LobbyController.Instance.UpdatePlayerList();
        return null;
    }

    // The local user joins the lobby of that player, who owns it and hosts the game in their explore map: Steam lets
    // the local user in, FishNet opens a client only, the game adds the host's client as player 0 and the local one
    // next, and the client loads the host's map (the bodies: Build). The refusal, or null.
    public static string Visit(ulong steamId, string name)
    {
        SteamLobby lobby = SteamLobby.Instance;
        if (lobby.inSteamLobby || UnityEngine.SceneManagement.SceneManager.GetActiveScene().name != "MainMenu") return "only from the main menu, out of any lobby";
        if (!SteamMatchmaking.Join(steamId, name, lobby.maxPlayers)) return "Steam refused: that is the local user";
        SteamMatchmaking.Owner = steamId;
        // Steam gives each lobby its own id. Here the id is made from the host's Steam id, so
        // visits to the same host always get the same lobby id.
        lobby.CurrentLobbyID = 109775240000000000UL + steamId % 1000000;
        lobby.inSteamLobby = lobby.isInExplorationMap = true;
        InstanceFinder.TransportManager.Transport.StartConnection(false);
        var go = new GameObject("Client " + name);
        Object.DontDestroyOnLoad(go);
        go.AddComponent<NetworkObject>();
        go.AddComponent<PlayerManager>().SetPrefab(character);
        var host = go.AddComponent<ClientInstance>();
        host.PlayerSteamID = steamId;
        host.PlayerName = name;
        InstanceFinder.ServerManager.Spawn(go, InstanceFinder.ServerManager.Host);
        ClientInstance me = ClientInstance.Instance;
        ClientInstance.playerInstances.Remove(me.PlayerId);
        me.PlayerId = NetworkConnection.Local = 1;
        var mine = new NetworkConnection(1);
        InstanceFinder.ServerManager.Spawn(me.gameObject, mine);
        me.NetworkObject.Owner = mine;
        ScoreManager.Instance.PlayerIdToTeamId[1] = 1;
        ScoreManager.Instance.TeamIdToPlayerIds[1] = new List<int> { 1 };
        host.Joined(lobby.maxPlayers);
        me.Joined(lobby.maxPlayers);
        LobbyController.Instance.LocalPlayerController = me;
        LobbyController.Instance.UpdatePlayerList();
        UnityEngine.SceneManagement.SceneManager.LoadScene(MapsManager.Instance.allMaps[0].mapName);
        return null;
    }

    // While visiting, the host spawns that weapon for the local client (`give WEAPON`): FishNet brings the host's object
    // over, with its object id, beside the local body; the host's mod then sends `gun|ID`. The refusal, or null.
    public static string Give(string weapon, out int objectId)
    {
        objectId = -1;
        if (SteamMatchmaking.Owner == 0 || Local == null) return "only while visiting, in the host's map";
        GameObject prefab = null;
        foreach (GameObject w in SpawnerManager.NameToWeaponDict.Values)
            if (string.Equals(w.name, weapon, System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(w.GetComponent<ItemBehaviour>().weaponName, weapon, System.StringComparison.OrdinalIgnoreCase)) prefab = w;
        if (prefab == null) return "no weapon of that name";
        GameObject go = Object.Instantiate(prefab, Local.transform.position + Vector3.up, Quaternion.identity);
        InstanceFinder.ServerManager.Spawn(go, ClientInstance.Instance.Owner);
        objectId = go.GetComponent<NetworkObject>().ObjectId;
        return null;
    }

    // Out of the visited lobby (SteamLobby.LeaveLobby, after the host's client is gone): the local client is player 0
    // on connection 0 again, as the local user hosting its own.
    internal static void LeftVisit()
    {
        if (SteamMatchmaking.Owner == 0) return;
        SteamMatchmaking.Owner = 0;
        ClientInstance me = ClientInstance.Instance;
        ClientInstance.playerInstances.Remove(me.PlayerId);
        LobbyController.Instance.previews[me.PlayerId].previewObject.SetActive(false);
        ScoreManager.Instance.PlayerIdToTeamId.Remove(me.PlayerId);
        ScoreManager.Instance.TeamIdToPlayerIds.Remove(me.PlayerId);
        me.PlayerId = NetworkConnection.Local = 0;
        me.NetworkObject.Owner = InstanceFinder.ServerManager.Host;
        ClientInstance.playerInstances[0] = me;
        ScoreManager.Instance.PlayerIdToTeamId[0] = 0;
        ScoreManager.Instance.TeamIdToPlayerIds[0] = new List<int> { 0 };
    }

    // A visitor's map: the host's body at its spawn point, the others' (the local one's among them) at the next.
    private static void VisitBodies(Transform spawn)
    {
        foreach (ClientInstance c in ClientInstance.playerInstances.Values)
            if (c.PlayerId == 0) c.PlayerSpawner.SpawnPlayer(0, 0, spawn.position, spawn.rotation);
            else SpawnBody(c);
    }

    // A player's body at the map's next spawn point.
    private static void SpawnBody(ClientInstance c)
    {
        Transform at = spawns[nextSpawn++ % spawns.Length];
        c.PlayerSpawner.SpawnPlayer(c.PlayerId, ScoreManager.Instance.GetTeamId(c.PlayerId), at.position, at.rotation);
    }

    // In explore a dead player is brought back a few seconds later, at a spawn point.
    internal static void BringBack(ClientInstance c) { c.StartCoroutine(Back(c, c.PlayerSpawner.player)); }

    private static IEnumerator Back(ClientInstance c, FirstPersonController body)
    {
        yield return new WaitForSeconds(3f);
        if (body == null || c.PlayerSpawner.player != body || spawns == null) yield break;
        InstanceFinder.ServerManager.Despawn(body.gameObject);
        SpawnBody(c);
    }

    private static Material Named(Material m, string name) { m.name = name; return m; }

    private static GameObject Prefab(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(prefabs.transform, false);
        return go;
    }

    private static readonly AudioClip[] clips =
    {
        AudioClip.Create("head hit", 4410, 1, 44100, false), AudioClip.Create("body hit", 4410, 1, 44100, false),
        AudioClip.Create("death", 8820, 1, 44100, false),
    };

    private static GameObject WeaponPrefab(string[] w)
    {
        GameObject go = Prefab(w[0]);
        go.AddComponent<NetworkObject>();
        go.AddComponent<AudioSource>();
        Weapon weapon = w[2] == "s" ? go.AddComponent<Shotgun>() : w[2] == "d" ? go.AddComponent<DualLauncher>()
            : w[2] == "m" ? go.AddComponent<MeleeWeapon>() : go.AddComponent<Weapon>();
        weapon.revolverShake = w[2] == "r";
        weapon.requireBothHands = w[2] == "b";
        weapon.needsAmmo = w[2] != "m";
        weapon.audio = go.GetComponent<AudioSource>();
        weapon.headHitClip = clips[0];
        weapon.bodyHitClip = clips[1];
        weapon.deathClip = clips[2];
        weapon.playerLayer = ~(1 << BodyLayer);
        if (weapon is DualLauncher d) d.projectile = Rocket();
        go.AddComponent<ItemBehaviour>().weaponName = w[1];
        return go;
    }

    private static PredictedProjectile rocket;
    private static PredictedProjectile Rocket()
    {
        if (rocket != null) return rocket;
        GameObject go = Prefab("Rocket");
        go.AddComponent<NetworkObject>();
        rocket = go.AddComponent<PredictedProjectile>();
        rocket.explosionAudio = go.AddComponent<AudioSource>();
        return rocket;
    }

    // The body every player and bot is made from.
    private static GameObject CharacterPrefab()
    {
        GameObject go = Prefab("Player");
        go.layer = BodyLayer;
        go.AddComponent<NetworkObject>();
        go.AddComponent<NetworkTransform>();
        var cc = go.AddComponent<CharacterController>();
        cc.height = 2f;
        cc.radius = 0.4f;
        cc.center = new Vector3(0f, 1f, 0f);
        go.AddComponent<Animator>();
        go.AddComponent<CustomAddForce>();
        go.AddComponent<SlopeSlide>();

        var holder = new GameObject("CameraHolder");
        holder.transform.SetParent(go.transform, false);
        holder.transform.localPosition = new Vector3(0f, 1.7f, 0f);
        var lean = new GameObject("Lean");
        lean.transform.SetParent(holder.transform, false);
        var camera = new GameObject("Camera");
        camera.tag = "MainCamera";
        camera.transform.SetParent(lean.transform, false);
        var cam = camera.AddComponent<Camera>();
        cam.fieldOfView = 103f;
        var arms = new GameObject("FPArms");
        arms.transform.SetParent(camera.transform, false);

        var graphics = new GameObject("Graphics");
        graphics.transform.SetParent(go.transform, false);
        Hitbox("Body_Col", graphics.transform, new Vector3(0f, 1f, 0f), new Vector3(0.6f, 1.2f, 0.4f));
        Hitbox("Neck_1_Col", graphics.transform, new Vector3(0f, 1.55f, 0f), new Vector3(0.2f, 0.2f, 0.2f));
        GameObject head = Hitbox("Head_Col", graphics.transform, new Vector3(0f, 1.8f, 0f), new Vector3(0.35f, 0.35f, 0.35f));
        var hatSpot = new GameObject("HatPosition");
        hatSpot.transform.SetParent(head.transform, false);
        var info = new GameObject("VisualInfo");
        info.transform.SetParent(go.transform, false);
        var tag = new GameObject("Container");
        tag.transform.SetParent(info.transform, false);

        var p = go.AddComponent<FirstPersonController>();
        p.characterController = cc;
        p.playerCameraHolder = holder;
        p.playerCamera = cam;
        p.customForceScript = go.GetComponent<CustomAddForce>();
        p.slopeSlideScript = go.GetComponent<SlopeSlide>();
        p.move = new InputAction("Move", KeyCode.W, KeyCode.S, KeyCode.A, KeyCode.D);
        p.jump = new InputAction("Jump", KeyCode.Space);
        p.crouch = new InputAction("Crouch", KeyCode.LeftControl);
        p.fire1 = new InputAction("Fire1", KeyCode.Mouse0);
        p.fire2 = new InputAction("Fire2", KeyCode.Mouse1);
        p.zoom = new InputAction("Zoom", KeyCode.Mouse1);
        p.leanLeft = new InputAction("LeanLeft", KeyCode.Q);
        p.leanRight = new InputAction("LeanRight", KeyCode.E);
        var health = go.AddComponent<PlayerHealth>();
        health.graphics = graphics;
        var pickup = go.AddComponent<PlayerPickup>();
        pickup.fpArms = arms.AddComponent<FPArms>();
        pickup.globalAnimator = go.GetComponent<Animator>();
        p.playerPickupScript = pickup;
        var setup = go.AddComponent<PlayerSetup>();
        setup.hatToWearPosition = hatSpot.transform;
        setup.normalMat = new Material(Shader.Find("Standard"));
        go.AddComponent<PlayerValues>();
        go.AddComponent<PlayerShoot>();
        info.AddComponent<VisualInfo>().container = tag;
        return go;
    }

    private static GameObject Hitbox(string name, Transform parent, Vector3 at, Vector3 size)
    {
        var go = new GameObject(name);
        go.layer = HitboxLayer;
        go.transform.SetParent(parent, false);
        go.transform.localPosition = at;
        go.AddComponent<BoxCollider>().size = size;
        return go;
    }

    // Fills a scene that is loading: a map gets its ground, spawn points and spawners, the host's player and the joined ones'.
    private static void Build(Scene scene)
    {
        spawns = null;
        if (!Maps.TryGetValue(scene.name, out var map)) return;
        var ground = GameObject.CreatePrimitive(PrimitiveType.Cube);
        ground.name = "Ground";
        ground.transform.position = new Vector3(0f, -0.5f, 0f);
        ground.transform.localScale = new Vector3(120f, 1f, 120f);
        var balcony = GameObject.CreatePrimitive(PrimitiveType.Cube);
        balcony.name = "Balcony";
        balcony.transform.position = new Vector3(-15f, 0.6f, 10f);
        balcony.transform.localScale = new Vector3(6f, 1.2f, 6f);
        var camera = new GameObject("Main Camera");
        camera.AddComponent<KillCam>();

        Transform four = Points("Spawnpoints4Player", map.four);
        Transform two = Points("Spawnpoints", map.two);
        spawns = new Transform[two.childCount + four.childCount];
        for (int i = 0; i < spawns.Length; i++) spawns[i] = i < two.childCount ? two.GetChild(i) : four.GetChild(i - two.childCount);
        nextSpawn = 1;
        foreach (var (item, at) in map.items)
        {
            var sp = new GameObject("ItemSpawner " + item).AddComponent<ItemSpawner>();
            sp.transform.position = at;
            sp.itemToSpawn = SpawnerManager.NameToWeaponDict[item];
        }

        if (SteamMatchmaking.Owner != 0) VisitBodies(two.GetChild(0));
        if (!InstanceFinder.IsServer || ClientInstance.Instance == null) return;
        Transform spawn = two.GetChild(0);
        if (MatchStandIn.Spawn(scene.name, four)) return;
        ClientInstance.Instance.PlayerSpawner.SpawnPlayer(0, 0, spawn.position, spawn.rotation);
        foreach (ClientInstance c in ClientInstance.playerInstances.Values)
            if (c != ClientInstance.Instance) SpawnBody(c);
    }

    private static Transform Points(string tag, Vector3[] at)
    {
        var list = new GameObject(tag);
        list.tag = tag;
        for (int i = 0; i < at.Length; i++)
        {
            var sp = new GameObject("SpawnPoint " + i).AddComponent<SpawnPoint>();
            sp.transform.SetParent(list.transform, false);
            sp.transform.position = at[i];
            sp.transform.rotation = Quaternion.LookRotation(-at[i].normalized);
        }
        return list.transform;
    }
}
