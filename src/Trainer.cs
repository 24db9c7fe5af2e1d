using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using FishNet;
using FishNet.Connection;
using FishNet.Object;
using HarmonyLib;
using ModDetails;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using Random = UnityEngine.Random;

namespace Cymerio.AimTrainer;

/// <summary>
/// Everything the mod does once you're in a run:
/// spawning bots, weapons, pausing, the HUD arrow, counting hits, finishing.
/// </summary>
internal sealed class Trainer : MonoBehaviour
{
    /// <summary>The live trainer, or null once it is destroyed.</summary>
    public static Trainer I;

    /// <summary>Our clock when a run is live. The bots also sync to it.</summary>
    public static float Clock;

    /// <summary>
    /// Per-run counters, replaced by a fresh instance in StartScenario. Shots and Hits count every
    /// call to OnShot during a running run, so each shotgun pellet adds to them, while Points only
    /// grows for Track hits and Kills-kind kills.
    /// </summary>
    private sealed class Stats
    {
        public int Shots, Hits, Kills, HeadHits;
        public float Points;
    }

    private Stats stats = new Stats();

    /// <summary>
    /// Snapshot Finish builds for the page that opens after a run. NewHigh is true only when
    /// Records accepted the score and a previous high existed (PrevHigh &gt;= 0), so a first run of
    /// a scenario never counts as a new high.
    /// </summary>
    internal sealed class Result
    {
        public ScenarioId Id;
        public float Score, Acc, PrevHigh;
        public bool NewHigh;
        public int Kills;
        /// <summary>
        /// Head hits over all hits, 0 when nothing hit: 3 head hits out of 12 hits gives 0.25.
        /// </summary>
        public float HeadRate;
    }
    /// <summary>
    /// None between runs, Countdown while bots wait frozen and the player is held, Running while
    /// Clock counts toward runEnd.
    /// </summary>
    private enum RunState { None, Countdown, Running }

    /// <summary>Points for a body hit in tracking scenarios.</summary>
    public const float PerHit = 10f;

    /// <summary>Length of a run in seconds.</summary>
    private const float Duration = 60f;

    /// <summary>
    /// Non-null while the trainer owns an arena; Active, InArena and the whole lower half of Update
    /// depend on it, and it survives restarts until LeaveArena or a scene change.
    /// </summary>
    private Arena arena;
    /// <summary>
    /// Health of the player prefab, read at each start when positive; it scales normal bot health
    /// and is the damage a teleporting bot must take to count as a kill. Stays 10 until a prefab
    /// supplies a value.
    /// </summary>
    private float realHealth = 10f;
    /// <summary>
    /// Set from the active scene name on every scene change; Update uses it to keep the game's
    /// minimal HUD hidden in the main menu.
    /// </summary>
    private bool inMainMenu;

    // run state
    private RunState state = RunState.None;
    /// <summary>
    /// Scenario of the current or last-started run. ClearRun keeps it, so room, spawn rules and the
    /// page after Finish still see it between runs; only LeaveArena and scene changes null it.
    /// </summary>
    private ScenarioDef cur;
    /// <summary>
    /// Every bot this trainer tracks; dead ones stay listed until UpdateBots retires them in the
    /// same pass.
    /// </summary>
    private readonly List<Bot> bots = new List<Bot>();
    /// <summary>
    /// Objects paired with the Time.time after which CleanDebris may destroy them.
    /// </summary>
    private readonly List<KeyValuePair<GameObject, float>> debris = new List<KeyValuePair<GameObject, float>>();
    /// <summary>
    /// countdownEnd and runEnd are on the Clock scale, so pauses push them back; nextSpawnAt is
    /// also a Clock time, set by spawn, kill and expiry handling.
    /// </summary>
    private float countdownEnd, runEnd, nextSpawnAt;
    /// <summary>
    /// Last whole second announced by a tick; it starts one above CountdownSeconds so the first
    /// full second ticks too, and -1 means no ticks or the countdown already ended.
    /// </summary>
    private int countTick;
    /// <summary>
    /// Bots of the opening wave still to spawn, one per frame during the countdown, with
    /// FinishInitial spawning any remainder when the run starts.
    /// </summary>
    private int initialLeft;
    /// <summary>
    /// Side PeekZone used last; flipped on every peek spawn and randomised at each start.
    /// </summary>
    private bool peekLeft;

    // pause
    private bool menuPause, halted;
    /// <summary>
    /// Pauses allowed per run. The counter resets when the countdown ends, and pausing during a
    /// countdown does not use one.
    /// </summary>
    private const int MaxPauses = 3;
    private int pausesUsed;
    /// <summary>
    /// Limits the out-of-pauses notice to once per held pause request; cleared when the request
    /// ends.
    /// </summary>
    private bool toldNoPauses;
    /// <summary>
    /// World point the player is held at by LateUpdate while Locked, equal to the scenario start.
    /// </summary>
    private Vector3 lockPos;
    /// <summary>
    /// Unscaled time a pause of a running run began, or -1; used to log how long the pause lasted.
    /// </summary>
    private float pausedSince = -1f;

    // the finished run, for the page that opens after it
    private Result last;

    // hat sweep
    private float nextHatSweep;

    // starting from the menu
    private ScenarioId? pending;
    /// <summary>
    /// Unscaled deadline for a menu start; past it TickPending gives up and falls back.
    /// </summary>
    private float pendingUntil;
    /// <summary>
    /// Set once the game has left the main menu for this request, which separates the map load from
    /// an early menu state.
    /// </summary>
    private bool pendingLeftMenu;
    /// <summary>
    /// Unscaled time after which a menu start may fire; -1 until every readiness condition holds in
    /// one frame.
    /// </summary>
    private float pendingReadyAt = -1f;
    /// <summary>
    /// Scenario last started from the menu, kept 8 seconds so TickPending can queue it again if the
    /// arena vanishes right away.
    /// </summary>
    private ScenarioId? retryId;
    private float retryUntil;
    /// <summary>
    /// Seconds between lobby retries while a menu start still sits in the main menu; at most three
    /// retries are made.
    /// </summary>
    private const float LobbyRetryDelay = 5f;
    private float lobbyRetryAt;
    private int lobbyRetries;

    // player cache for the position lock
    private FirstPersonController pCached;
    /// <summary>
    /// Cached with pCached by CachePlayer so LateUpdate only looks the component up when the player
    /// object changes.
    /// </summary>
    private CustomAddForce pForce;

    // the room
    private ScenarioId? roomFor;
    /// <summary>
    /// Factor the head bone and head hitbox of head-only bots are scaled by.
    /// </summary>
    public const float HeadScale = 1.35f;
    /// <summary>
    /// Lets HeadOnly log the skinned part names once per session.
    /// </summary>
    private static bool seenParts;
    /// <summary>
    /// Half width of each leap wall box; walls span x ± 2.5 around their centre, from z 11 to 12.5.
    /// </summary>
    private const float LeapWallHalf = 2.5f;
    /// <summary>
    /// Height of each step in BuildRoom's three stacked tier boxes.
    /// </summary>
    private const float TierStep = 2.6f;
    /// <summary>
    /// Near-terrain base slope: UnevenHeight eases from 0 at z 2.5 to 0.6 at z 6 before hills and
    /// dips are added.
    /// </summary>
    private const float Rise = 0.6f;
    private const float RiseFrom = 2.5f;
    private const float RiseTo = 6f;
    /// <summary>
    /// Far-terrain base slope: UnevenFarHeight eases from 0 at z 12 to 0.6 at z 17.
    /// </summary>
    private const float FarRise = 0.6f;
    private const float FarRiseFrom = 12f;
    private const float FarRiseTo = 17f;
    /// <summary>
    /// Radius of each pillar built for column scenarios.
    /// </summary>
    private const float ColumnR = 0.75f;
    /// <summary>
    /// PillarRowZ is the z of the pillars and RunZ the z runners spawn and run on; BehindColumn
    /// projects from one to the other.
    /// </summary>
    private const float PillarRowZ = 13f;
    private const float RunZ = 15f;
    /// <summary>
    /// Largest angle, seen from the player, StayPaired lets two duo bots drift apart.
    /// </summary>
    public const float DuoAngle = 40f;
    /// <summary>
    /// Seconds Hop's dash takes to carry a teleporting bot to its new spot.
    /// </summary>
    private const float DashTime = 0.1f;
    /// <summary>
    /// Seconds a flick bot stands still after spawning, and the gap before the next flick bot
    /// appears after one dies.
    /// </summary>
    private const float FlickStill = 0.3f;

    /// <summary>
    /// Local z of the four rows used by stepped and evolved bots. Row 0 is on the floor before the
    /// first step at z 15; rows 1 to 3 sit on the steps that begin at z 15, 18 and 21.
    /// </summary>
    public static readonly float[] TierZ = { 13.5f, 16.5f, 19.5f, 22.5f };
    /// <summary>
    /// Each row is x, z, x radius, z radius and height of one bump UnevenHeight adds.
    /// </summary>
    private static readonly float[,] Hills =
    {
        { -9f, 6.5f, 5.2f, 4.4f, 1.3f }, { 5f, 7f, 5.2f, 4.4f, 1f }, { -3f, 13.5f, 5.8f, 4.8f, 1.8f },
        { 10f, 13.5f, 5.2f, 4.6f, 1.4f }, { -14f, 14.5f, 4.4f, 4.2f, 1f }, { 14f, 6.5f, 4.2f, 4f, 0.8f },
    };
    /// <summary>
    /// For each dip x and y are the centre's x and z and z is its radius; each subtracts almost the
    /// full Rise.
    /// </summary>
    private static readonly Vector3[] Dips =
    {
        new Vector3(-1.5f, 6f, 1.8f), new Vector3(3f, 12.5f, 1.8f), new Vector3(-10f, 13f, 1.8f),
        new Vector3(9.5f, 8f, 1.8f), new Vector3(-13f, 10f, 1.8f),
    };
    /// <summary>
    /// Same row layout as Hills, read by UnevenFarHeight for the far terrain.
    /// </summary>
    private static readonly float[,] FarHills =
    {
        { 1.5f, 24.4f, 4.9f, 3.9f, 1.65f }, { -18.5f, 19.2f, 4.8f, 4.5f, 1.9f }, { 5.5f, 35.5f, 5.6f, 5.1f, 1.76f },
        { 15.4f, 23f, 5.3f, 4.5f, 1.63f }, { -13.7f, 28.6f, 3.8f, 4.6f, 1.68f }, { -3.5f, 31.9f, 4f, 3f, 0.97f },
        { 11.4f, 28.4f, 3.4f, 3.2f, 1.3f }, { -18.9f, 30.8f, 4.3f, 4.2f, 1.3f }, { -18f, 26f, 2.9f, 3.2f, 1.27f },
        { -9.5f, 25.4f, 3.8f, 4.2f, 1.42f }, { -13.9f, 21.9f, 3.5f, 4.2f, 0.99f }, { 0.7f, 29.2f, 3.5f, 3.5f, 1.31f },
        { 16.1f, 32.7f, 3.9f, 2.5f, 1.1f }, { 4.9f, 20.3f, 3.1f, 3.1f, 1.38f }, { 15f, 36.4f, 2f, 2.1f, 0.4f },
        { -6.8f, 22.5f, 2.2f, 2.4f, 0.39f }, { 1.2f, 20.3f, 1.7f, 2.8f, 0.73f }, { -6.2f, 18.1f, 2.6f, 2.8f, 0.56f },
        { 19.6f, 26f, 1.9f, 1.8f, 0.63f }, { -7.2f, 32.7f, 2.2f, 2.7f, 0.67f }, { 9.7f, 20.7f, 2.1f, 3f, 0.73f },
        { -15.2f, 33.2f, 2f, 1.7f, 0.67f }, { 12.2f, 34.5f, 1.8f, 1.9f, 0.62f }, { 21.1f, 33.3f, 2.9f, 2.1f, 0.54f },
    };
    /// <summary>
    /// Same layout as Dips, read by UnevenFarHeight and subtracting almost the full FarRise.
    /// </summary>
    private static readonly Vector3[] FarHoles =
    {
        new Vector3(-11f, 35.8f, 2f), new Vector3(21.2f, 29.5f, 1.7f), new Vector3(20.5f, 17.6f, 2.1f),
        new Vector3(-5f, 36.2f, 1.7f), new Vector3(7.9f, 25f, 1.7f), new Vector3(-19.6f, 36.4f, 1.7f),
        new Vector3(-4.6f, 27.3f, 1.6f), new Vector3(-2f, 17.8f, 1.7f),
    };
    /// <summary>
    /// x of the three pillars; the outer two also decide where a pillar runner stops.
    /// </summary>
    private static readonly float[] ColumnX = { -7.5f, 0f, 7.5f };
    /// <summary>
    /// Centres of the two leap walls; WallFree chooses between them and SpawnFor projects spawns
    /// behind them.
    /// </summary>
    private static readonly float[] LeapWallX = { -9f, 9f };

    // shots
    private static readonly RaycastHit[] rayHits = new RaycastHit[64];
    /// <summary>
    /// RaycastNonAlloc does not return hits in order, so RayBot sorts the filled part of the
    /// 64-slot buffer with this; hits beyond 64 are dropped.
    /// </summary>
    private static readonly DistanceOrder ByDistance = new DistanceOrder();
    /// <summary>
    /// Weapon and frame of the last shot and whether any of that frame's pellets hit; together they
    /// let OnShot treat one shotgun blast as one shot for sounds and points.
    /// </summary>
    private Weapon pelletGun;
    private int pelletFrame = -1;
    private bool pelletHit;

    // spawning
    private LineRenderer spawnMark;
    /// <summary>
    /// Static and kept across scenes with DontDestroyOnLoad, so the ring material is made once per
    /// session.
    /// </summary>
    private static Material spawnMarkMat;
    /// <summary>
    /// Slide sound taken once from the player prefab by reflection; SpawnSound stays silent while
    /// it is null.
    /// </summary>
    private static AudioClip slideClip;
    /// <summary>
    /// Capsule height and centre of the first freshly built bot; reused bodies get them back, since
    /// crouching and sliding change the capsule.
    /// </summary>
    private float standHeight;
    private Vector3 standCenter;
    /// <summary>
    /// Dress-change method on PlayerSetup, found once by name prefix in ApplyCosmetics.
    /// </summary>
    private static MethodInfo changeDress;
    /// <summary>
    /// Suit index of a fresh body, read once; Restyle resets to it before applying a new look. -1
    /// until read.
    /// </summary>
    private static int defaultMat = -1;
    /// <summary>
    /// Heights above the feet InSightOf tests, low, middle and high; one visible point is enough.
    /// </summary>
    private static readonly float[] SightHeights = { 0.3f, 1.1f, 1.8f };
    /// <summary>
    /// Private fields read or written by reflection; each is null when the field is missing, and
    /// every user checks that first.
    /// </summary>
    private static readonly FieldInfo SlideClipField = AccessTools.Field(typeof(FirstPersonController), "groundSlideClip");
    private static readonly FieldInfo DeathBlood = AccessTools.Field(typeof(PlayerHealth), "bloodFX");
    private static readonly FieldInfo DeathGibs = AccessTools.Field(typeof(PlayerHealth), "bodyParts");
    private static readonly FieldInfo RagdollSpawned = AccessTools.Field(typeof(PlayerHealth), "spawnedRagdoll");
    private static readonly GameObject[] NoGibs = new GameObject[0];
    /// <summary>
    /// Shared scratch lists and caches. Every user fills and clears them within one call, so
    /// nothing may keep them across calls or frames.
    /// </summary>
    private static readonly List<Component> spawnParts = new List<Component>(256);
    /// <summary>
    /// Animator parameter names per controller, so ParamsOf only reads the parameters once per
    /// controller.
    /// </summary>
    private static readonly Dictionary<RuntimeAnimatorController, HashSet<string>> paramNames = new Dictionary<RuntimeAnimatorController, HashSet<string>>();
    private static readonly List<Material> restyleMats = new List<Material>(8);
    private static readonly List<Renderer> despawnRenderers = new List<Renderer>(64);
    private static readonly List<Material> despawnMats = new List<Material>(8);
    private static readonly List<ParticleSystem> strayFx = new List<ParticleSystem>(16);
    private static readonly HashSet<GameObject> strayRoots = new HashSet<GameObject>();
    private static readonly List<Collider> headCols = new List<Collider>(32);
    private static readonly List<SkinnedMeshRenderer> headSkins = new List<SkinnedMeshRenderer>(16);

    // body smoothing
    private const float SmoothTime = 0.035f;
    /// <summary>
    /// Decided once per session from the first bot: smoothing runs only when that bot's head hitbox
    /// sits under the graphics transform, so moving the graphics also moves the hitbox.
    /// </summary>
    private static bool smoothChecked, smoothOk;
    private static readonly List<Collider> smoothCols = new List<Collider>(32);

    // ------------------------------------------------------------ state

    public static bool Active => I != null && I.arena != null;
    public static bool HasBots => I != null && I.bots.Count > 0;
    public static bool Countdown => I != null && I.arena != null && I.state == RunState.Countdown;
    /// <summary>
    /// True during every countdown, and during running scenarios not marked Free; LateUpdate uses
    /// it to hold the player.
    /// </summary>
    public static bool Locked => I != null && I.arena != null && I.cur != null &&
                                 (I.state == RunState.Countdown || (I.state == RunState.Running && !I.cur.Free));
    /// <summary>
    /// True only while a running run is halted, not during a paused countdown.
    /// </summary>
    public static bool RunPaused => I != null && I.halted && I.state == RunState.Running;
    public bool InArena => arena != null;
    public Result LastResult => last;

    /// <summary>
    /// Scenario id while an arena and a scenario are both set, including between runs.
    /// </summary>
    public ScenarioId? Current
    {
        get
        {
            if (arena == null || cur == null) return null;
            return cur.Id;
        }
    }

    /// <summary>
    /// Seconds since the countdown ended: runEnd is Clock at the start plus Duration, so with
    /// runEnd 75 and Clock 40 this is 40 - (75 - 60) = 25.
    /// </summary>
    private float RunTime => Clock - (runEnd - Duration);

    /// <summary>
    /// Registers the instance and the scene hook. A sound loading failure is logged and the trainer
    /// carries on silently.
    /// </summary>
    private void Awake()
    {
        I = this;
        SceneManager.activeSceneChanged += OnSceneChanged;
        try { Sounds.Init(gameObject); }
        catch (Exception e) { Plugin.Log.LogError("Sounds failed to load, hits will be silent: " + e); }
    }

    /// <summary>
    /// Runs after every Awake, so the patches and sound lookups happen once the other components
    /// exist; the look subscriptions are undone in OnDestroy.
    /// </summary>
    private void Start()
    {
        TrainerPatches.PatchOtherMods();
        Sounds.LookUpCombatSounds();
        RunLogCode.Warm();
        Cfg.BotSuit.SettingChanged += LookChanged;
        Cfg.BotHat.SettingChanged += LookChanged;
    }

    private void OnDestroy()
    {
        SceneManager.activeSceneChanged -= OnSceneChanged;
        Cfg.BotSuit.SettingChanged -= LookChanged;
        Cfg.BotHat.SettingChanged -= LookChanged;
        if (I == this) I = null;
    }

    /// <summary>
    /// Any scene change drops the run at once: bots are only forgotten, neither retired nor
    /// despawned, the pool is left as is, the arena is destroyed and every coroutine stops.
    /// </summary>
    private void OnSceneChanged(Scene from, Scene to)
    {
        // The scene is read from SceneManager rather than the arguments, so Abandon can call this
        // with default scenes.
        inMainMenu = SceneManager.GetActiveScene().name == "MainMenu";
        Skies.Forget();
        RestoreHud();
        state = RunState.None;
        menuPause = halted = false;
        cur = null;
        bots.Clear();
        debris.Clear();
        if (arena != null) arena.Destroy();
        arena = null;
        roomFor = null;
        // Gear forgets its weapons without despawning them; they went with the scene.
        gear.Reset();
        granting = false;
        Gear.RestoreTrails();
        // Stopping coroutines can end a Grant halfway, which is why granting is cleared by hand
        // above.
        StopAllCoroutines();
        if (hudCanvas != null) hudCanvas.gameObject.SetActive(false);
    }

    /// <summary>Something ended the run without the usual teardown.</summary>
    private void Abandon()
    {
        ClearRun();
        DrainPool();
        gear.Despawn();
        Skies.Restore();
        RestoreHud();
        OnSceneChanged(default, default);
    }
    // ------------------------------------------------------------ requests

    /// <summary>From our own menu. May have to go back to the lobby first.</summary>
    public void RequestStart(ScenarioId id)
    {
        if (Ban.Stop()) return;
        string why;
        if (!Game.CanTrain(out why)) { Plugin.Log.LogInfo("Can't start " + id + ": " + why); Game.Notify(why); return; }
        Cfg.Scenario.Value = id;
        if (Shell.I != null) Shell.I.Close(false);
        // From the main menu the start is deferred: EnterExplore loads a map and TickPending
        // starts the scenario once the player is in; inside a map it starts at once.
        if (Game.InMainMenu)
        {
            // Already queued and still in the menu: just take the new choice.
            if (pending.HasValue && !pendingLeftMenu)
            {
                pending = id;
                Plugin.Log.LogInfo("Already opening a map, " + id + " starts when it's in (" + Game.EnterState() + ")");
                return;
            }
            // Load into a map alone first, then start once the player is there.
            if (Game.EnterExplore())
            {
                // The whole menu start has Duration (60) seconds; the first lobby retry may come 5
                // seconds in, and the counters from an earlier request are cleared.
                pending = id;
                pendingUntil = Time.unscaledTime + Duration;
                pendingLeftMenu = false;
                retryId = null;
                lobbyRetryAt = Time.unscaledTime + LobbyRetryDelay;
                lobbyRetries = 0;
                Cover.Show(65f);       // hide the searching until the map is loaded and ready
            }
        }
        else StartScenario(Scenarios.Get(id));
    }

    /// <summary>Waits out the warp back to the lobby before starting the real thing, skipping the
    /// partial start the warp itself causes. Gives up after <see cref="Duration"/> seconds.</summary>
    private void TickPending()
    {
        // Retry path: a scenario started from the menu less than 8 seconds ago whose arena is
        // gone, while still in a map, is queued again with a 20 second deadline and already marked
        // as out of the menu.
        if (!pending.HasValue && retryId.HasValue && Time.unscaledTime < retryUntil && !Game.InMainMenu)
        {
            Plugin.Log.LogInfo("Scenario arena went away right after it started, starting it again");
            pending = retryId;
            pendingUntil = Time.unscaledTime + 20f;
            pendingLeftMenu = true;
            retryId = null;
            Cover.Show(25f);
        }
        if (!pending.HasValue) return;

        // Leaving the menu once marks the request for good; until then the lobby is asked again at
        // most three times, five seconds apart.
        if (!Game.InMainMenu) pendingLeftMenu = true;
        else if (!pendingLeftMenu && lobbyRetries < 3 && Time.unscaledTime > lobbyRetryAt && Game.RetryLobby())
        {
            lobbyRetries++;
            lobbyRetryAt = Time.unscaledTime + LobbyRetryDelay;
            Plugin.Log.LogInfo("No lobby yet after starting from the menu, asking Steam again (" + lobbyRetries + ")");
        }
        // Gives up at the deadline, or when a request that had left the menu lands back in it with
        // no local player.
        if (Time.unscaledTime > pendingUntil || (Game.InMainMenu && pendingLeftMenu && Game.LocalPlayer == null))
        {
            Plugin.Log.LogInfo("Scenario start from the menu gave up (" + Game.EnterState() + ")");
            pending = null;
            HomeBox.Fallback();
            return;
        }
        // Only runs alone: if somebody else is there, give up.
        if (Game.LocalPlayer != null && Game.OthersPresent)
        {
            pending = null;
            Game.Notify("only works when you're alone in the lobby");
            HomeBox.Fallback();
            return;
        }
        // Not ready: any failing condition resets the settle timer, so the half-second wait only
        // counts once all of them hold in the same frame.
        if (Game.LocalPlayer == null || !InstanceFinder.IsServer || !Game.InExploration || Cymerio.Duels.DuelSession.Active) { pendingReadyAt = -1f; return; }
        if (pendingReadyAt < 0f) { pendingReadyAt = Time.unscaledTime + 0.5f; return; }   // let it settle first
        if (Time.unscaledTime < pendingReadyAt) return;
        var id = pending.Value;
        pending = null;
        pendingReadyAt = -1f;
        Plugin.Log.LogInfo("Starting " + id + " from the menu");
        StartScenario(Scenarios.Get(id));
        // Remember it for a short while, in case the arena goes away again right away.
        if (arena != null) { retryId = id; retryUntil = Time.unscaledTime + 8f; }
    }

    /// <summary>
    /// Works whether or not an arena exists. A failed room build leaves the arena and returns
    /// before any run state changes.
    /// </summary>
    private void StartScenario(ScenarioDef def)
    {
        var p = Game.LocalPlayer;
        if (p == null) return;
        // Retires the previous run's bots into the pool before anything of the new run exists, so
        // SpawnInitial can reuse their bodies.
        ClearRun();
        TrainerPatches.ResetPose(p);
        // Clock restarts at zero; countdownEnd, nextSpawnAt and bot timers are all measured from
        // here.
        Clock = 0f;
        RunLog.Ticket = null;
        Leaderboard.RequestTicket(this, def);
        // The arena is made once and reused across restarts; only the first start drops what the
        // player holds.
        if (arena == null)
        {
            Gear.DropHeld(p);
            MakeArena(p);
        }
        try
        {
            // The room is only rebuilt for a different scenario or a lost root. roomFor is cleared
            // before building, so a throw leaves it unset and the next start builds again.
            if (roomFor != def.Id || arena.Root == null)
            {
                roomFor = null;
                BuildRoom(def);
                roomFor = def.Id;
            }
            if (arena.Floor == null) arena.ApplyLook();
            Skies.Apply(Cfg.Sky.Value);
            // Pushes the new colliders into physics now, so spawn ground queries and sight rays
            // this frame see the room.
            Physics.SyncTransforms();
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("Arena build failed: " + e);
            LeaveArena(true);
            Cover.Hide();
            Game.Notify("the arena failed to load, check the log");
            return;
        }
        // Health is only taken from the prefab when positive; otherwise the last known value
        // stays.
        var prefab = Game.CharacterPrefab();
        if (prefab != null)
        {
            var health = prefab.GetComponent<PlayerHealth>();
            if (health != null && health.health > 0f) realHealth = health.health;
        }
        cur = def;
        stats = new Stats();
        last = null;
        menuPause = halted = false;
        // lockPos is the same world point the player was sent to, so LateUpdate holds them exactly
        // at the start.
        Gear.Teleport(p, arena.World(def.Start), 0f);
        lockPos = arena.World(def.Start);
        ApplyViewmodelSetting(p);
        // Zoom is set from the live button state, so a hold-to-zoom player who keeps holding
        // through a restart stays zoomed.
        p.isZooming = !p.aimToggle && ZoomHeld(p);
        // Runs a coroutine, so the weapons may arrive a few frames into the countdown.
        EnsureWeapons(def);
        gear.FreshMags();
        peekLeft = Random.value < 0.5f;
        state = RunState.Countdown;
        countdownEnd = Clock + Cfg.CountdownSeconds;
        // With a 3 second countdown countTick starts at 4, so the first frame of second 3 ticks;
        // with 0 it is -1 and no tick or go sound plays.
        countTick = Cfg.CountdownSeconds > 0 ? Cfg.CountdownSeconds + 1 : -1;
        nextSpawnAt = 0f;
        // One bot appears now; the rest of the opening wave follows one per countdown frame.
        SpawnInitial();
        ShowHud(true);
        Cover.Hide();
    }

    /// <summary>
    /// Drops a zoom left on after the button was released, only for hold-to-zoom players and never
    /// while the game's pause is up.
    /// </summary>
    private static void UnstickZoom(FirstPersonController p, PauseManager pm)
    {
        if (p == null || p.aimToggle || !p.isZooming || (pm != null && pm.pause)) return;
        if (!ZoomHeld(p)) p.isZooming = false;
    }

    /// <summary>
    /// Any exception while reading the input counts as not held.
    /// </summary>
    private static bool ZoomHeld(FirstPersonController p)
    {
        try { return p.zoom != null && p.zoom.IsPressed(); }
        catch { return false; }
    }

    /// <summary>
    /// Ends the run but keeps the arena, room, weapons and cur; each bot goes through Retire, which
    /// pools or despawns it, before the list is emptied.
    /// </summary>
    private void ClearRun()
    {
        RunLog.Stop();
        pausedSince = -1f;
        if (arena != null) TrainerPatches.ResetPose(Game.LocalPlayer);
        state = RunState.None;
        initialLeft = 0;
        menuPause = halted = false;
        for (int i = bots.Count - 1; i >= 0; i--) Retire(bots[i]);
        bots.Clear();
    }

    /// <summary>
    /// Full exit: ends the run, empties the pool, restores the viewmodel, removes the weapons by
    /// coroutine, optionally sends the player home, then destroys the arena and all debris
    /// regardless of their timers.
    /// </summary>
    public void LeaveArena(bool teleportBack)
    {
        retryId = null;
        ClearRun();
        DrainPool();
        // Without an arena only the run and pool are cleared, so a second call stops here.
        if (arena == null) return;
        var p = Game.LocalPlayer;
        gear.RestoreViewmodel();
        RemoveWeapons();
        if (teleportBack && p != null) HomeBox.Send(p);
        arena.Destroy();
        arena = null;
        roomFor = null;
        Skies.Restore();
        RestoreHud();
        Gear.RestoreTrails();
        cur = null;
        foreach (var d in debris)
            if (d.Key != null) Destroy(d.Key);
        debris.Clear();
        ShowHud(false);
    }

    /// <summary>
    /// Marks our menu as a pause source for a countdown or run; Update turns it into a halt on the
    /// next frame.
    /// </summary>
    public void OnMenuOpened()
    {
        if (state != RunState.None) menuPause = true;
    }

    /// <summary>
    /// Closing a menu that paused a run only resumes it; closing it by the user in an idle arena
    /// starts the configured scenario, if training is allowed.
    /// </summary>
    public void OnMenuClosed(bool byUser)
    {
        if (menuPause) { menuPause = false; return; }
        string why;
        if (byUser && arena != null && state == RunState.None && Game.CanTrain(out why))
            StartScenario(Scenarios.Get(Cfg.Scenario.Value));
    }

    /// <summary>
    /// Asks Arena for a free 40 by 8 by 80 space and takes the ground layer and style from the
    /// player's surroundings; a new arena never has a room yet.
    /// </summary>
    private void MakeArena(FirstPersonController p)
    {
        int layer;
        string ground;
        Arena.GroundStyle(p, out layer, out ground);
        arena = new Arena(Arena.FindSpace(new Vector3(40f, 8f, 80f)), layer, ground);
        roomFor = null;
    }

    // ------------------------------------------------------------ scoring

    private float AccuracyNow()
    {
        if (cur == null) return 0f;
        if (stats.Shots <= 0) return 0f;
        return Mathf.Clamp01((float)stats.Hits / stats.Shots);
    }

    /// <summary>
    /// Accuracy scales points by kind: Kills keeps 50 to 100 percent of its points, Clear 75 to 100
    /// percent of 100 per kill, Track none.
    /// </summary>
    private float ScoreNow()
    {
        if (cur == null) return 0f;
        var acc = AccuracyNow();
        switch (cur.Kind)
        {
            // For example 1200 kill points at 75 percent accuracy give 1200 * (0.5 + 0.375) =
            // 1050.
            case ScoreKind.Kills: return Mathf.Round(stats.Points * (0.5f + 0.5f * acc));
            // For example 12 kills at 50 percent accuracy give 12 * 100 * (0.75 + 0.125) = 1050.
            case ScoreKind.Clear: return Mathf.Round(stats.Kills * 100f * (0.75f + 0.25f * acc));
            default: return Mathf.Round(stats.Points);
        }
    }

    /// <summary>
    /// Called from Update on the frame Clock reaches runEnd; the arena stays, so the player can
    /// restart in place.
    /// </summary>
    private void Finish()
    {
        var score = ScoreNow();
        var acc = AccuracyNow();
        // The previous high is read before Records.Add can replace it, so PrevHigh and NewHigh
        // compare with the old value.
        var prev = Records.Get(cur.Id).High;
        // The run log is finished before ClearRun, which would stop it.
        var log = RunLog.Finish(Game.LocalPlayer, Duration, prev);
        var isHigh = Records.Add(cur.Id, score, acc);
        Leaderboard.Post(this, cur, score, acc, stats.Kills, log);
        last = new Result
        {
            Id = cur.Id,
            Score = score,
            Acc = acc,
            PrevHigh = prev,
            NewHigh = isHigh && prev >= 0f,
            Kills = stats.Kills,
            HeadRate = stats.Hits > 0 ? (float)stats.HeadHits / stats.Hits : 0f,
        };
        if (last.NewHigh) Sounds.Highscore();
        var id = cur.Id;
        ClearRun();
        // The scenario page opens after the run is cleared; it can read LastResult for the
        // numbers.
        if (Shell.I != null) Shell.I.Open(TrainerPages.ScenarioPageFor(id));
    }

    // ------------------------------------------------------------ frame

    private void Update()
    {
        if (inMainMenu) HideHudInMenu();
        Game.TickEnter();
        // Trained only advances during an unpaused running run.
        Trained.Tick(arena != null && cur != null && state == RunState.Running && !halted);
        HandleKeys();
        Arena.Tick();
        if (arena == null)
        {
            if (debris.Count > 0) CleanDebris(true);
            TickPending();
            return;
        }
        var p = Game.LocalPlayer;
        // The player is gone, so no teleport is possible and the whole state is dropped.
        if (p == null) { Abandon(); return; }
        // Losing the server role or leaving exploration closes the arena without sending the
        // player home.
        if (!InstanceFinder.IsServer || !Game.InExploration) { LeaveArena(false); return; }
        if (Game.OthersPresent)
        {
            LeaveArena(true);
            Game.Notify("closed the arena, someone joined");
            return;
        }

        var pm = PauseManager.Instance;
        // A pause comes from our menu, from the game's pause during a running run, or from its
        // pause menu in any state.
        var pause = menuPause || (state == RunState.Running && pm != null && pm.pause) || TrainerPatches.PauseMenuOpen(pm);
        // The budget is only checked on the frame a running run would halt. The first pause leaves
        // 2 and shows "paused, 2 pauses left this run"; a fourth request is refused and the run
        // goes on.
        if (pause && !halted && state == RunState.Running)
        {
            if (pausesUsed >= MaxPauses)
            {
                pause = false;
                if (!toldNoPauses)
                {
                    toldNoPauses = true;
                    Game.Notify("no pauses left this run, it goes on");
                }
            }
            else
            {
                pausesUsed++;
                var left = MaxPauses - pausesUsed;
                Game.Notify(left == 0 ? "paused, that was the last pause this run" : "paused, " + left + (left == 1 ? " pause" : " pauses") + " left this run");
            }
        }
        else if (!pause) toldNoPauses = false;
        SetHalted(pause);
        // Clock stops while halted, so every deadline kept on it (countdown, run end, spawns,
        // expiry) moves back by the length of the pause.
        if (!halted) Clock += Time.deltaTime;
        gear.HoldReloads(halted && state == RunState.Running);
        var t = Clock;
        CleanDebris(false);
        // Hats are swept four times a second rather than every frame.
        if (Time.time >= nextHatSweep)
        {
            nextHatSweep = Time.time + 0.25f;
            Bodies.SweepHats(arena);
        }
        MaintainWeapons(p);
        ForceMinimalHud(p);
        UnstickZoom(p, pm);
        // Opening-wave spawns continue even while halted; the bots stay frozen until the countdown
        // ends.
        if (state == RunState.Countdown) SpawnNextInitial();
        // While the loading cover is up the countdown restarts every frame, so it only counts down
        // once the arena is visible.
        var covered = state == RunState.Countdown && Cover.Up;
        if (covered)
        {
            countdownEnd = t + Cfg.CountdownSeconds;
            countTick = Cfg.CountdownSeconds > 0 ? Cfg.CountdownSeconds + 1 : -1;
        }
        if (!halted)
        {
            if (!covered && state == RunState.Countdown && countTick > 0)
            {
                // With countdownEnd 3 and t 0.01, secs is 3, below countTick 4, so a tick plays
                // and countTick becomes 3; the next tick comes when secs drops to 2.
                var secs = Mathf.CeilToInt(countdownEnd - t);
                if (secs >= 1 && secs < countTick)
                {
                    countTick = secs;
                    Sounds.Tick();
                }
            }
            // Countdown over: the rest of the opening wave spawns, bots unfreeze and get their
            // stay timers, and runEnd is set Duration ahead.
            if (!covered && state == RunState.Countdown && t >= countdownEnd)
            {
                if (countTick > 0) Sounds.Go();
                countTick = -1;
                FinishInitial();
                state = RunState.Running;
                runEnd = t + Duration;
                pausesUsed = 0;
                toldNoPauses = false;
                RunLog.Begin();
                foreach (var b in bots)
                {
                    b.Frozen = false;
                    if (cur.Stay > 0f) b.Expire = t + cur.Stay;
                }
                // The first flick bot appears 0.4 seconds after the start.
                if (cur.Id == ScenarioId.FgFlick) nextSpawnAt = t + 0.4f;
            }
            // Bots update in both countdown and running, but only running bots think; frozen ones
            // just fall and animate.
            UpdateBots(p, t);
            SpawnMarkTick(t);
            if (state == RunState.Running)
            {
                LogFrame(p, t);
                ScenarioTick(t);
                // Finish clears the run in this same frame, so nothing after it sees a running
                // state.
                if (t >= runEnd) Finish();
            }
        }
        // Any theme rebuild happens before the HUD text is updated this frame.
        HudColorsChanged();
        UpdateHud(t);
    }

    /// <summary>
    /// Marks a bot acquired the first frame the crosshair lands on it; if the bot spawned in view,
    /// its time since being seen and its starting angle are logged once.
    /// </summary>
    private void LogFrame(FirstPersonController p, float clock)
    {
        var cam = p.playerCamera;
        Bot bot = null;
        bool head;
        var onTarget = cam != null && RayBot(cam.transform.position, cam.transform.forward, out bot, out head, false);
        var runTime = clock - (runEnd - Duration);
        if (bot != null && !bot.Acquired)
        {
            bot.Acquired = true;
            if (bot.SeenAt >= 0f && bot.SeenAngle >= 0f) RunLog.Acquire(runTime, clock - bot.SeenAt, bot.SeenAngle);
        }
        RunLog.Frame(p, runTime, onTarget);
    }

    /// <summary>Angle from the shot to the nearest live bot's chest.</summary>
    private float AimError(Vector3 origin, Vector3 dir)
    {
        var best = 180f;
        foreach (var b in bots)
        {
            if (b.Dead || b.T == null) continue;
            best = Mathf.Min(best, Vector3.Angle(dir, Drawn(b) + Vector3.up * 1.2f - origin));
        }
        return best;
    }

    /// <summary>
    /// Acts only on a change. Halting freezes both animators by speed; a pause begun while running
    /// is logged with its length when it ends.
    /// </summary>
    private void SetHalted(bool on)
    {
        if (on == halted) return;
        halted = on;
        if (on && state == RunState.Running) pausedSince = Time.unscaledTime;
        else if (!on && pausedSince >= 0f)
        {
            RunLog.Pause(RunTime, Time.unscaledTime - pausedSince);
            pausedSince = -1f;
        }
        foreach (var b in bots)
        {
            if (b.Anim != null) b.Anim.speed = on ? 0f : 1f;
            if (b.Pose != null && b.Pose != b.Anim) b.Pose.speed = on ? 0f : 1f;
        }
    }

    /// <summary>
    /// Hides the game's minimal HUD whenever it shows in the main menu.
    /// </summary>
    private static void HideHudInMenu()
    {
        var pm = PauseManager.Instance;
        if (pm != null && pm.minimalistUi != null && pm.minimalistUi.activeSelf) pm.minimalistUi.SetActive(false);
    }

    private void ForceMinimalHud(FirstPersonController p) => HudLock.Force(p);

    private void RestoreHud() => HudLock.Restore();

    /// <summary>
    /// Runs after the frame's movement so the position lock has the last word; smoothing and head
    /// aiming are wrapped so their exceptions never skip the lock.
    /// </summary>
    private void LateUpdate()
    {
        ArenaPatches.FrameCap();
        try { SmoothBodies(); } catch { }
        try { AimHeads(); } catch { }
        if (!Locked) return;
        var p = Game.LocalPlayer;
        if (p == null) return;
        var pos = p.transform.position;
        // Allows 3 cm sideways (0.0009 is 0.03 squared) and 0.6 m above the start; any larger
        // drift is pulled back while downward movement is left alone.
        if (new Vector2(pos.x - lockPos.x, pos.z - lockPos.z).sqrMagnitude > 0.0009f || pos.y > lockPos.y + 0.6f)
        {
            var cc = p.characterController;
            // The target keeps the current height, capped at 0.6 m above the start.
            var target = new Vector3(lockPos.x, Mathf.Min(pos.y, lockPos.y + 0.6f), lockPos.z);
            if (cc != null && cc.enabled)
            {
                var move = target - pos;
                // Adds 2 cm downward so a grounded controller's corrective move also presses into
                // the floor.
                if (cc.isGrounded) move.y -= 0.02f;
                cc.Move(move);
            }
            else p.transform.position = target;
        }
        // Any pending force from the game is dropped each locked frame, so pushes cannot move the
        // player.
        p.customForceFinal = Vector3.zero;
        CachePlayer(p);
        Gear.StopPush(pForce);
    }

    /// <summary>
    /// Looks the force component up only when the player object changes.
    /// </summary>
    private void CachePlayer(FirstPersonController p)
    {
        if (p == pCached) return;
        pCached = p;
        pForce = p != null ? p.GetComponent<CustomAddForce>() : null;
    }

    /// <summary>
    /// The restart key starts the configured scenario from inside the arena. It is ignored during a
    /// rebind or on the frame one finished, while typing, and while the game is paused unless our
    /// menu is open, a countdown runs or the main menu shows.
    /// </summary>
    private void HandleKeys()
    {
        if (!InArena || !Shell.KeyDown(Cfg.RestartKey.Value.MainKey)) return;
        if (Shell.I != null && (Shell.I.Rebinding != null || Shell.I.ReboundFrame == Time.frameCount)) return;
        var pm = PauseManager.Instance;
        if (Game.Typing) return;
        if (pm != null && pm.pause && !Shell.IsOpen && state != RunState.Countdown && !Game.InMainMenu) return;
        RequestStart(Cfg.Scenario.Value);
    }

    /// <summary>
    /// Queued debris lives at least 2 seconds before CleanDebris may remove it.
    /// </summary>
    public void AddDebris(GameObject go)
    {
        if (go != null) debris.Add(new KeyValuePair<GameObject, float>(go, Time.time + 2f));
    }

    /// <summary>
    /// Walks backwards so RemoveAt skips nothing; entries whose object is already gone are always
    /// dropped, and all=true destroys everything regardless of time.
    /// </summary>
    private void CleanDebris(bool all)
    {
        for (int i = debris.Count - 1; i >= 0; i--)
        {
            if (!all && debris[i].Key != null && Time.time < debris[i].Value) continue;
            if (debris[i].Key != null) Destroy(debris[i].Key);
            debris.RemoveAt(i);
        }
    }

    // ------------------------------------------------------------ weapons

    /// <summary>True for a weapon this trainer handed out while in the arena.</summary>
    public bool IsTrainerWeapon(Weapon w) => arena != null && gear.Holds(w);

    /// <summary>The gun kind last handed out.</summary>
    public GunKind HeldKind => gearKind;

    /// <summary>Called by Game when the viewmodel setting may have changed.</summary>
    public void ApplyViewmodelSetting(FirstPersonController p)
    {
        // Only applies while a scenario is set in the arena; outside one the viewmodel is left to
        // the game.
        if (arena != null && cur != null) gear.ApplyViewmodel(p);
    }

    /// <summary>Reapplies the tuning to the weapons in hand.</summary>
    public void RetuneWeapons() => gear.Retune();

    /// <summary>
    /// Kind and dual flag of the last grant; compared with the scenario to decide whether new
    /// weapons are needed.
    /// </summary>
    private GunKind gearKind;
    /// <summary>
    /// True while a Grant coroutine runs; new grants wait for it, so two never overlap.
    /// </summary>
    private bool gearDual, granting;
    private readonly Gear gear = new Gear();
    /// <summary>
    /// MaintainWeapons stops retrying at 3 failures; a missing weapon prefab sets 99 so no retry
    /// happens this run.
    /// </summary>
    private int grantFailures;
    private float nextWeaponCheck;

    /// <summary>
    /// Each start resets the failure count and pending kick; weapons that already match the
    /// scenario's gun and hand count are kept.
    /// </summary>
    private void EnsureWeapons(ScenarioDef def)
    {
        grantFailures = 0;
        kickLeft = Vector2.zero;
        if (gear.Has && gearKind == def.Gun && gearDual == def.Dual) return;
        if (!granting) StartCoroutine(Grant(def.Gun, def.Dual));
    }

    private void RemoveWeapons()
    {
        if (!gear.Has) return;
        StartCoroutine(gear.Remove());
    }

    /// <summary>Puts the gun back if something knocked it out of your hand.</summary>
    private void MaintainWeapons(FirstPersonController p)
    {
        gear.Maintain(p);
        TickKick(p);
        if (Time.time < nextWeaponCheck || granting || grantFailures >= 3 || cur == null) return;
        nextWeaponCheck = Time.time + 0.5f;
        var pickup = p.GetComponent<PlayerPickup>();
        if (pickup == null) return;
        var inRight = gear.Right != null && pickup.sync___get_value_objInHand() == gear.Right;
        if (cur.Dual && (gear.Left == null || pickup.sync___get_value_objInLeftHand() != gear.Left)) inRight = false;
        if (!cur.Dual && gear.Left != null) inRight = false;
        if (!inRight || gearKind != cur.Gun || gearDual != cur.Dual) StartCoroutine(Grant(cur.Gun, cur.Dual));
    }

    /// <summary>
    /// Removes old weapons, empties the player's hands, then for each hand spawns a networked copy
    /// of the prefab at the hand anchor, waits for it to spawn and equips it. Every early exit
    /// clears granting so later grants can run.
    /// </summary>
    private IEnumerator Grant(GunKind kind, bool dual)
    {
        granting = true;
        if (gear.Has) yield return gear.Remove();

        var p = Game.LocalPlayer;
        if (p == null || arena == null) { granting = false; yield break; }
        var pickup = p.GetComponent<PlayerPickup>();
        if (pickup == null) { granting = false; yield break; }

        for (int i = 0; i < 1; i++) { Gear.DropHeld(p); yield return null; }

        var name = Scenarios.WeaponName(kind);
        var prefab = Game.FindWeapon(name);
        // A prefab without a weapon or item component is treated as missing, which ends retries
        // for this run.
        if (prefab == null || prefab.GetComponent<Weapon>() == null || prefab.GetComponent<ItemBehaviour>() == null)
        {
            Game.Notify("could not find the " + name.ToLowerInvariant());
            grantFailures = 99;
            granting = false;
            yield break;
        }
        gearKind = kind;
        gearDual = dual;
        // Tuning and visibility flags are set before any copy spawns, so both hands get the same
        // treatment.
        gear.Tuned = !Scenarios.Vanilla(kind);
        gear.ShowAlways = Scenarios.AlwaysVisible(kind);
        var ok = true;
        var hands = dual ? 2 : 1;
        for (int i = 0; i < hands; i++)
        {
            var right = i == 0;
            var beh = prefab.GetComponent<ItemBehaviour>();
            var anchor = Gear.Anchor(pickup, prefab.GetComponent<Weapon>().requireBothHands, right,
                right ? beh.camChildIndex : beh.camChildIndexLeftHand);
            GameObject go = null;
            try
            {
                // The copy is made under the arena root and hidden before the network spawn.
                go = UnityEngine.Object.Instantiate(prefab, anchor.position, anchor.rotation, arena.Root.transform);
                gear.HideNew(go);
                InstanceFinder.ServerManager.Spawn(go);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Weapon spawn failed: " + e);
                if (go != null) UnityEngine.Object.Destroy(go);
                grantFailures++; granting = false; yield break;
            }
            var nob = go.GetComponent<NetworkObject>();
            // Waits up to 90 frames for the network object to report spawned, then two more frames
            // before using it.
            for (int tries = 0; tries < 90 && go != null && nob != null && !nob.IsSpawned; tries++) yield return null;
            yield return null;
            yield return null;
            // The player, arena or weapon can vanish during the waits; any of them counts as a
            // failure.
            if (go == null || arena == null || Game.LocalPlayer == null)
            {
                Gear.Despawn(go);
                grantFailures++; granting = false; yield break;
            }

            SetUpWeapon(go.GetComponent<Weapon>(), kind);
            gear.Set(go, right);

            if (!Gear.Equip(pickup, go, right)) ok = false;
            yield return null;
        }
        // One failed equip in either hand counts as one failure for the whole grant.
        if (ok) grantFailures = 0;
        else { grantFailures++; Game.Notify("could not put the weapon in your hand, check the log"); }
        ApplyViewmodelSetting(p);
        granting = false;
    }

    // ------------------------------------------------------------ recoil

    /// <summary>
    /// Gives the camera kick back as a recoil recovery: the view still lifts, but settles back
    /// over the weapon's recoil duration instead of holding the raised angle.
    /// </summary>
    private static readonly FieldInfo RecoilField = AccessTools.Field(typeof(Weapon), "recoil");
    /// <summary>
    /// Pitch and yaw still to be eased into the view; each accepted shot adds its negated recoil.
    /// </summary>
    private Vector2 kickLeft;
    /// <summary>
    /// Time scale of the recovery, taken from the weapon's recoil duration.
    /// </summary>
    private float kickTime = 0.05f;

    /// <summary>Lets us recover recoil ourselves instead of letting the aim offset fight it.</summary>
    public static bool KickInstead(Weapon w, float times)
    {
        var t = I;
        if (t == null || t.arena == null || t.cur == null || !Scenarios.KeepsRecoil(t.cur.Gun) || !t.gear.Holds(w) || !w.akAnim || RecoilField == null) return false;
        var r = (Vector3)RecoilField.GetValue(w);
        t.kickLeft += new Vector2(-r.x, -r.y) * times;
        // Kept at least 0.01 so TickKick never divides by zero.
        t.kickTime = Mathf.Max(0.01f, w.duration);
        return true;
    }

    /// <summary>Eases the pending kick back into the view.</summary>
    private void TickKick(FirstPersonController p)
    {
        // Remainders below 1e-4 degrees are dropped so the loop ends.
        if (kickLeft.sqrMagnitude < 1e-08f) { kickLeft = Vector2.zero; return; }
        var k = 1f - Mathf.Exp(-Time.deltaTime * 3f / kickTime);
        var eased = kickLeft * k;
        kickLeft -= eased;
        // Pitch stays within ±90 degrees; the camera holder is rebuilt from it, keeping its roll.
        p.rotationX = Mathf.Clamp(p.rotationX + eased.x, -90f, 90f);
        if (p.playerCameraHolder != null)
        {
            var t = p.playerCameraHolder.transform;
            t.localRotation = Quaternion.Euler(p.rotationX, 0f, t.localEulerAngles.z);
        }
        // Yaw kick turns the whole player body.
        if (Mathf.Abs(eased.y) > 1e-05f) p.transform.rotation *= Quaternion.Euler(0f, eased.y, 0f);
    }

    // ------------------------------------------------------------ weapon tuning

    /// <summary>Tags a spawned weapon for its gun kind. The real work lives in GunTags.</summary>
    internal static void SetUpWeapon(Weapon w, GunKind kind) => GunTags.Tag(w, kind);

    // ------------------------------------------------------------ HUD

    private sealed class Pooled { public GameObject Go, Hat; public string Suit, HatName; }

    /// <summary>
    /// At most 12 idle bodies are kept; further retirees are despawned.
    /// </summary>
    private const int PoolMax = 12;
    /// <summary>
    /// Idle bodies with the look they wore; TakePooled pops the latest first.
    /// </summary>
    private readonly Stack<Pooled> pool = new Stack<Pooled>();

    /// <summary>
    /// Look of the body TakePooled last returned, read by WireBot right after.
    /// </summary>
    private string takenSuit, takenHat;
    /// <summary>
    /// Last values written to each HUD text; int.MinValue forces the next write.
    /// </summary>
    private int shownCount = int.MinValue, shownTenths = int.MinValue, shownScore = int.MinValue,
                shownAcc = int.MinValue, shownHint = int.MinValue, shownPb = int.MinValue;
    private string shownArrow = "";
    /// <summary>
    /// HUD version PbColors last read the theme at.
    /// </summary>
    private int pbColorsAt = -1;
    private int hudVer = -1;          // the colours the HUD texts were made with

    private Canvas hudCanvas;
    private TextMeshProUGUI hudTime, hudScore, hudAcc, hudCount, hudHint, hudArrow, hudPaused;
    private GameObject hudPanel, pbPanel;
    private RectTransform pbFill, pbArrow;
    private Image pbFillImg;
    /// <summary>
    /// HUD layout sizes in canvas units: the stats strip is three 140-wide cells, and the best bar
    /// sits 26 below it.
    /// </summary>
    private const float StatsH = 68f;
    private const float PbGap = 26f;
    private const float CellW = 140f;
    private const float PbBarW = 240f;
    private const float PbBarH = 22f;
    private const float PbArrowW = 17f;
    private const float PbArrowH = 13f;
    private Color pbOnPace, pbBehind;
    private static Sprite upArrow;

    /// <summary>
    /// Re-reads the theme colours only when the HUD version changed, at 70 percent opacity.
    /// </summary>
    private void PbColors()
    {
        if (pbColorsAt == UI.HudVersion) return;
        pbColorsAt = UI.HudVersion;
        pbOnPace = Theme.OnPace;
        pbOnPace.a = 0.7f;
        pbBehind = Theme.Behind;
        pbBehind.a = 0.7f;
    }

    /// <summary>Rebuilds the HUD when the theme colours changed.</summary>
    private void HudColorsChanged()
    {
        if (hudCanvas == null || hudVer == UI.HudVersion) return;
        var shown = hudCanvas.gameObject.activeSelf;
        Destroy(hudCanvas.gameObject);
        hudCanvas = null;
        BuildHud();
        hudCanvas.gameObject.SetActive(shown);
        shownCount = shownTenths = shownScore = shownAcc = shownHint = shownPb = int.MinValue;
        shownArrow = "";
    }

    /// <summary>
    /// The HUD is built on first show and then only toggled.
    /// </summary>
    private void ShowHud(bool on)
    {
        if (on && hudCanvas == null) BuildHud();
        if (hudCanvas != null) hudCanvas.gameObject.SetActive(on);
    }

    /// <summary>
    /// The theme scope wraps the building, and the version is stored so HudColorsChanged knows what
    /// was used.
    /// </summary>
    private void BuildHud()
    {
        using (Theme.Hud()) BuildHudIn();
        hudVer = UI.HudVersion;
    }

    /// <summary>
    /// Builds the stats strip, the personal-best bar with its pace arrow, and the countdown, peek
    /// arrow, hint and paused labels; everything starts blank or hidden until UpdateHud fills it.
    /// </summary>
    private void BuildHudIn()
    {
        UI.Prepare();
        hudCanvas = UI.MakeCanvas("ST_Hud", 400, null);
        // Without a raycaster the HUD never takes mouse clicks.
        Destroy(hudCanvas.GetComponent<GraphicRaycaster>());
        var root = (RectTransform)hudCanvas.transform;

        // stats strip
        var panel = UI.Glass(root, 0.4f, null, false);
        var prt = panel.rectTransform;
        prt.anchorMin = prt.anchorMax = new Vector2(0.5f, 1f);
        prt.pivot = new Vector2(0.5f, 1f);
        prt.anchoredPosition = new Vector2(0f, -18f);
        // Three cells wide (420) and 68 high, hanging 18 below the top edge.
        prt.sizeDelta = new Vector2(CellW * 3f, StatsH);
        hudPanel = panel.gameObject;
        hudTime = Cell(panel.transform, 0f, "time");
        hudScore = Cell(panel.transform, CellW, "score");
        hudAcc = Cell(panel.transform, CellW * 2f, "accuracy");

        // personal best bar
        var bar = UI.Node("pb bar", root);
        bar.anchorMin = bar.anchorMax = new Vector2(0.5f, 1f);
        bar.pivot = new Vector2(0.5f, 1f);
        // The bar hangs at -18 - 68 - 26 = -112, below the stats strip.
        bar.anchoredPosition = new Vector2(0f, -18f - StatsH - PbGap);
        bar.sizeDelta = new Vector2(PbBarW, 29.15f);
        pbPanel = bar.gameObject;
        var back = UI.Glass(bar, 0.4f, null, false);
        back.sprite = null;
        back.type = Image.Type.Simple;
        UI.At(back.rectTransform, 0f, 0f, PbBarW, PbBarH);
        PbColors();
        pbFillImg = UI.Panel(bar, pbOnPace, null);
        // The fill starts at zero width; UpdatePb widens it with the score.
        pbFill = UI.At(pbFillImg.rectTransform, 0f, 0f, 0f, PbBarH);
        var arrow = UI.Node("arrow", bar).gameObject.AddComponent<Image>();
        arrow.sprite = UpArrow();
        arrow.color = UI.Txt;
        arrow.raycastTarget = false;
        // The arrow is centred on the bar's left edge and moved right as the run elapses.
        pbArrow = UI.At(arrow.rectTransform, -PbArrowW * 0.5f, 16.15f, PbArrowW, PbArrowH);
        pbPanel.SetActive(false);

        // countdown
        hudCount = UI.Label(root, "", 150f, UI.Txt, TextAlignmentOptions.Center, null);
        var crt = hudCount.rectTransform;
        crt.anchorMin = crt.anchorMax = new Vector2(0.5f, 0.5f);
        crt.sizeDelta = new Vector2(400f, 220f);
        crt.anchoredPosition = new Vector2(0f, 140f);

        // peek arrow
        hudArrow = UI.Label(root, "", 20f, UI.A(UI.Txt, 0.45f), TextAlignmentOptions.Center, null);
        var art = hudArrow.rectTransform;
        art.anchorMin = art.anchorMax = new Vector2(0.5f, 0.5f);
        art.sizeDelta = new Vector2(500f, 60f);
        art.anchoredPosition = new Vector2(0f, -110f);

        // hint
        hudHint = UI.Label(root, "", 20f, UI.Mix(0.75f), TextAlignmentOptions.Center, null);
        UI.Secondary(hudHint);
        var hrt = hudHint.rectTransform;
        hrt.anchorMin = hrt.anchorMax = new Vector2(0.5f, 1f);
        hrt.pivot = new Vector2(0.5f, 1f);
        hrt.sizeDelta = new Vector2(800f, 40f);
        hrt.anchoredPosition = new Vector2(0f, -24f);

        // paused
        hudPaused = UI.Label(root, "paused", 40f, UI.Txt, TextAlignmentOptions.Center, null);
        var srt = hudPaused.rectTransform;
        srt.anchorMin = srt.anchorMax = new Vector2(0.5f, 0.5f);
        srt.sizeDelta = new Vector2(400f, 60f);
        srt.anchoredPosition = new Vector2(0f, 140f);
    }

    /// <summary>
    /// Caption on top, value below, and a 1-wide divider on every cell but the first; returns the
    /// value label.
    /// </summary>
    private TextMeshProUGUI Cell(Transform parent, float x, string caption)
    {
        UI.At(UI.Label(parent, caption, 13f, UI.Dim, TextAlignmentOptions.Center, null).rectTransform, x, 6f, CellW, 18f);
        var value = UI.Label(parent, "", 30f, UI.Txt, TextAlignmentOptions.Center, null);
        UI.At(value.rectTransform, x, 22f, CellW, 40f);
        if (x > 0f) UI.At(UI.Panel(parent, UI.Tint(0.2f), null).rectTransform, x, 12f, 1f, 44f);
        return value;
    }

    /// <summary>
    /// Drawn once into a 24 by 18 texture: each row's half width shrinks from about 11.7 pixels at
    /// row 0 to 0.33 at row 17, and texture rows count from the bottom, so the point faces up.
    /// </summary>
    private static Sprite UpArrow()
    {
        if (upArrow != null) return upArrow;
        var tex = new Texture2D(24, 18, TextureFormat.RGBA32, false)
        {
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp,
        };
        for (int y = 0; y < 18; y++)
        {
            for (int x = 0; x < 24; x++)
            {
                var halfWidth = (18 - y - 0.5f) / 18f * 12f;
                var fromMid = Mathf.Abs(x + 0.5f - 12f);
                // Alpha fades over about one pixel at the edge, which smooths the sides.
                tex.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(halfWidth - fromMid + 0.5f)));
            }
        }
        tex.Apply();
        upArrow = Sprite.Create(tex, new Rect(0f, 0f, 24f, 18f), new Vector2(0.5f, 0.5f), 100f);
        return upArrow;
    }

    /// <summary>
    /// The bar shows only while running, when enabled and when the scenario has a positive best.
    /// </summary>
    private void UpdatePb(bool running)
    {
        var high = running && cur != null ? Records.Get(cur.Id).High : -1f;
        var show = running && Cfg.PbBar.Value && high > 0f;
        if (pbPanel.activeSelf != show)
        {
            pbPanel.SetActive(show);
            shownPb = int.MinValue;
        }
        if (!show) return;
        var rt = (RectTransform)pbPanel.transform;
        // Sits under the stats strip when that is shown, otherwise at its place.
        var y = Cfg.StatsHud.Value ? -18f - StatsH - PbGap : -18f;
        if (rt.anchoredPosition.y != y) rt.anchoredPosition = new Vector2(0f, y);
        var score = Mathf.RoundToInt(ScoreNow());
        // Score 600 against a best of 1200 fills half the bar; at 30 of 60 seconds the arrow is
        // also half way, so the fill shows the on-pace colour.
        var filled = Mathf.Clamp01(score / high);
        var elapsed = Mathf.Clamp01(1f - (runEnd - Clock) / Duration);
        pbArrow.anchoredPosition = new Vector2(PbBarW * elapsed - PbArrowW * 0.5f, pbArrow.anchoredPosition.y);
        PbColors();
        pbFillImg.color = filled >= elapsed ? pbOnPace : pbBehind;
        // Colour and arrow move every frame, but the fill width only changes when the rounded
        // score does.
        if (score == shownPb) return;
        shownPb = score;
        pbFill.sizeDelta = new Vector2(PbBarW * filled, pbFill.sizeDelta.y);
    }

    /// <summary>
    /// Writes the label only when the number changed, in invariant culture.
    /// </summary>
    private static void SetNum(TextMeshProUGUI label, ref int shown, int value, string suffix)
    {
        if (value == shown) return;
        shown = value;
        label.text = suffix == null
            ? value.ToString(CultureInfo.InvariantCulture)
            : value.ToString(CultureInfo.InvariantCulture) + suffix;
    }

    /// <summary>
    /// Toggles each part for the current state, then updates only the texts whose values changed.
    /// </summary>
    private void UpdateHud(float t)
    {
        if (hudCanvas == null || !hudCanvas.gameObject.activeSelf) return;
        var running = state == RunState.Running && cur != null;
        hudPanel.SetActive(running && Cfg.StatsHud.Value);
        UpdatePb(running);
        var menuOpen = Shell.IsOpen;
        hudPaused.gameObject.SetActive(halted && !menuOpen);
        // The countdown number hides while halted or covered, and once its time has passed.
        hudCount.gameObject.SetActive(state == RunState.Countdown && countdownEnd > t && !halted && !Cover.Up);
        hudHint.gameObject.SetActive(state == RunState.None && !menuOpen);

        var arrow = "";
        // Peek scenarios point toward the first live bot's side in arena space.
        if (running && cur.Peek)
        {
            foreach (var b in bots)
            {
                if (b.Dead || b.T == null) continue;
                arrow = arena.Local(b.T.position).x < 0f ? "< left" : "right >";
                break;
            }
        }
        hudArrow.gameObject.SetActive(arrow.Length > 0);
        if (arrow != shownArrow)
        {
            shownArrow = arrow;
            hudArrow.text = arrow;
        }

        if (state == RunState.Countdown) SetNum(hudCount, ref shownCount, Mathf.CeilToInt(countdownEnd - t), null);
        if (running)
        {
            // Rounded up to tenths: 12.34 seconds left gives 124, shown as "12.4".
            var tenths = Mathf.CeilToInt(Mathf.Max(0f, runEnd - t) * 10f);
            if (tenths != shownTenths)
            {
                shownTenths = tenths;
                hudTime.text = (tenths / 10f).ToString("0.0", CultureInfo.InvariantCulture);
            }
            SetNum(hudScore, ref shownScore, Mathf.RoundToInt(ScoreNow()), null);
            SetNum(hudAcc, ref shownAcc, Mathf.RoundToInt(AccuracyNow() * 100f), "%");
        }
        else shownTenths = shownScore = shownAcc = int.MinValue;

        if (state == RunState.None)
        {
            // Packs restart key, scenario and menu key into one number so the hint is only rebuilt
            // when one of them changes; the parts stay apart while scenario ids are below 64 and
            // menu key codes below 1024.
            var key = ((int)Cfg.RestartKey.Value.MainKey * 64 + (int)Cfg.Scenario.Value) * 1024 + (int)CoreConfig.MenuKey.Value.MainKey;
            if (key != shownHint)
            {
                shownHint = key;
                hudHint.text = "press " + PageUI.KeyLabel(Cfg.RestartKey.Value.MainKey) + " to play " +
                               Scenarios.Get(Cfg.Scenario.Value).Title + "      " +
                               PageUI.KeyLabel(CoreConfig.MenuKey.Value.MainKey) + " for the menu";
            }
        }
    }

    // ------------------------------------------------------------ body smoothing

    private void SmoothBodies()
    {
        var k = 1f - Mathf.Exp(-Time.deltaTime / SmoothTime);
        foreach (var b in bots)
        {
            if (b == null || b.Dead || b.Health == null || b.Health.graphics == null) continue;
            var g = b.Health.graphics.transform;
            if (!b.GraphicsHome.HasValue)
            {
                // The check runs once per session, on the first bot smoothed.
                if (!smoothChecked)
                {
                    smoothChecked = true;
                    var head = FindHead(b.Go);
                    smoothOk = head != null && head.IsChildOf(g);
                    Plugin.Log.LogInfo("Bot smoothing " + (smoothOk ? "on" : "off (the hitboxes aren't on the body)"));
                }
                if (!smoothOk) continue;
                // The graphics' own local position is remembered on first use as its home.
                b.GraphicsHome = g.localPosition;
                b.SmoothPos = g.position;
            }
            var home = g.parent != null ? g.parent.TransformPoint(b.GraphicsHome.Value) : b.GraphicsHome.Value;
            // Gaps over 3 m (9 squared) and dashes snap instead of easing.
            if ((home - b.SmoothPos).sqrMagnitude > 9f || b.DashUntil > 0f) b.SmoothPos = home;
            else b.SmoothPos = Vector3.Lerp(b.SmoothPos, home, k);
            g.position = b.SmoothPos;
        }
    }

    /// <summary>
    /// FG bots move at 87 percent and jump at 115 percent; every other gun uses 1.
    /// </summary>
    public static void MoveOf(GunKind g, out float move, out float jump)
    {
        if (g == GunKind.FG)
        {
            move = 0.87f;
            jump = 1.15f;
            return;
        }
        move = 1f;
        jump = 1f;
    }

    /// <summary>Where the bot is drawn, which lags its real position while smoothing.</summary>
    private static Vector3 Drawn(Bot b)
    {
        if (!b.GraphicsHome.HasValue || b.Health == null || b.Health.graphics == null) return b.T.position;
        var g = b.Health.graphics.transform;
        var home = g.parent != null ? g.parent.TransformPoint(b.GraphicsHome.Value) : b.GraphicsHome.Value;
        return b.T.position + (b.SmoothPos - home);
    }

    /// <summary>
    /// Puts the graphics back at home before pooling, so a reused body starts unshifted and is
    /// measured fresh.
    /// </summary>
    private static void Unsmooth(Bot b)
    {
        if (b == null || !b.GraphicsHome.HasValue || b.Health == null || b.Health.graphics == null) return;
        b.Health.graphics.transform.localPosition = b.GraphicsHome.Value;
        b.GraphicsHome = null;
    }

    /// <summary>
    /// First collider named Head_Col in the body, inactive ones included, or null.
    /// </summary>
    private static Transform FindHead(GameObject go)
    {
        go.GetComponentsInChildren(true, smoothCols);
        Transform head = null;
        foreach (var c in smoothCols)
        {
            if (c != null && c.gameObject.name == "Head_Col")
            {
                head = c.transform;
                break;
            }
        }
        smoothCols.Clear();
        return head;
    }

    /// <summary>
    /// Schedules a jump 0.22 to 0.4 s ahead and stretches the segment so it ends 0.15 to 0.4 s
    /// after the jump about a third of the time, otherwise 0.58 to 0.75 s after.
    /// </summary>
    private static void JumpSoon(Bot b, float t)
    {
        b.JumpAt = t + Random.Range(0.22f, 0.4f);
        var hold = Random.value < 0.35f ? Random.Range(0.15f, 0.4f) : Random.Range(0.58f, 0.75f);
        b.SegEnd = Mathf.Max(b.SegEnd, b.JumpAt + hold);
    }

    // ------------------------------------------------------------ sight

    internal static bool InSightOf(Arena arena, Vector3 feet)
    {
        var p = Game.LocalPlayer;
        var cam = p != null ? p.playerCamera : null;
        if (cam == null) return true;
        var eye = cam.transform.position;
        foreach (var h in SightHeights)
        {
            var point = feet + Vector3.up * h;
            var vp = cam.WorldToViewportPoint(point);
            if (vp.z <= 0f || vp.x < -0.02f || vp.x > 1.02f || vp.y < -0.02f || vp.y > 1.02f) continue;
            var to = point - eye;
            var blocked = false;
            foreach (var hit in Physics.RaycastAll(eye, to.normalized, to.magnitude, -1, QueryTriggerInteraction.Ignore))
            {
                if (arena != null && arena.Owns(hit.collider))
                {
                    blocked = true;
                    break;
                }
            }
            if (!blocked) return true;
        }
        return false;
    }

    /// <summary>
    /// Removes effects spawned onto a body: for each particle system it takes the outermost
    /// ancestor named "(Clone)" below the bot root, skips anything under the hat spot, and destroys
    /// each such root once.
    /// </summary>
    private static void StripEffects(GameObject go, PlayerSetup setup)
    {
        if (go == null) return;
        var hatSpot = setup != null && setup.hatToWearPosition != null ? setup.hatToWearPosition.transform : null;
        go.GetComponentsInChildren(true, strayFx);
        foreach (var fx in strayFx)
        {
            if (fx == null) continue;
            Transform stray = null;
            for (var t = fx.transform; t != null && t != go.transform; t = t.parent)
            {
                if (hatSpot != null && t == hatSpot)
                {
                    stray = null;
                    break;
                }
                if (t.name.EndsWith("(Clone)", StringComparison.Ordinal)) stray = t;
            }
            if (stray != null) strayRoots.Add(stray.gameObject);
        }
        strayFx.Clear();
        foreach (var root in strayRoots)
        {
            // Deactivated first because Destroy only takes effect at the end of the frame.
            root.SetActive(false);
            UnityEngine.Object.Destroy(root);
        }
        strayRoots.Clear();
    }

    /// <summary>
    /// Turns a bot into a floating head: hides skinned parts without "head" in the name outside the
    /// hat, enlarges the head bone and hitbox by HeadScale, turns off the other hitboxes on layer
    /// 11, and adds a sphere on the head collider when no head mesh exists.
    /// </summary>
    private static void HeadOnly(Bot b)
    {
        if (b == null || b.Go == null) return;
        b.HeadOnly = true;
        try
        {
            Collider head = null;
            b.Go.GetComponentsInChildren(true, headCols);
            foreach (var col in headCols)
            {
                if (col != null && col.gameObject.name == "Head_Col")
                {
                    head = col;
                    break;
                }
            }
            if (head == null)
            {
                headCols.Clear();
                Plugin.Log.LogWarning("Head only: no head hitbox");
                return;
            }
            var hatSpot = b.Setup != null ? b.Setup.hatToWearPosition : null;
            b.Go.GetComponentsInChildren(true, headSkins);
            Transform bone = null;
            // The head bone is the first skin bone met when walking up from the head hitbox toward
            // the body root.
            foreach (var skin in headSkins)
            {
                if (skin == null || skin.bones == null) continue;
                var bones = new HashSet<Transform>(skin.bones);
                for (var t = head.transform; t != null && t != b.T; t = t.parent)
                {
                    if (bones.Contains(t))
                    {
                        bone = t;
                        break;
                    }
                }
                if (bone != null) break;
            }
            var hasHead = false;
            Material mat = null;
            var parts = new List<string>();
            foreach (var skin in headSkins)
            {
                if (skin == null) continue;
                if (hatSpot != null && skin.transform.IsChildOf(hatSpot)) continue;
                var name = skin.gameObject.name;
                parts.Add(name);
                if (mat == null) mat = skin.sharedMaterial;
                if (name.IndexOf("head", StringComparison.OrdinalIgnoreCase) >= 0) hasHead = true;
                else
                {
                    skin.enabled = false;
                    b.HiddenParts.Add(skin);
                }
            }
            headSkins.Clear();
            if (!seenParts)
            {
                seenParts = true;
                Plugin.Log.LogInfo("Head only: body parts " + string.Join(", ", parts));
            }
            if (!hasHead)
            {
                Plugin.Log.LogWarning("Head only: no head part, a ball instead");
                var ball = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                UnityEngine.Object.Destroy(ball.GetComponent<Collider>());
                ball.name = "AT_Head";
                ball.transform.SetParent(head.transform, false);
                var bounds = head.bounds;
                // The sphere's local scale undoes the parent's scale: a 0.3 m hitbox under a world
                // scale of 0.01 gets a local scale of 30, so it ends 0.3 m wide.
                var size = Mathf.Max(bounds.size.x, bounds.size.y, bounds.size.z);
                var scale = head.transform.lossyScale;
                var maxScale = Mathf.Max(0.0001f, Mathf.Max(scale.x, scale.y, scale.z));
                ball.transform.localScale = Vector3.one * (size / maxScale);
                ball.transform.position = bounds.center;
                if (mat != null) ball.GetComponent<Renderer>().sharedMaterial = mat;
            }
            if (bone != null)
            {
                var inv = Quaternion.Inverse(bone.rotation);
                b.HeadBone = bone;
                // Stores how the bone is turned relative to a face-forward look, so AimHeads can
                // point it at the player and keep its own rest rotation.
                b.HeadFix = Quaternion.Inverse(Quaternion.LookRotation(inv * b.T.forward, inv * Vector3.up));
            }
            if (bone != null) bone.localScale *= HeadScale;
            // A hitbox under the bone already grew with it; scaling it too would enlarge it twice.
            if (bone == null || !head.transform.IsChildOf(bone)) head.transform.localScale *= HeadScale;
            foreach (var col in headCols)
            {
                // Character controllers keep working even on layer 11.
                if (col != null && col != head && col.gameObject.layer == 11 && !(col is CharacterController)) col.enabled = false;
            }
            headCols.Clear();
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Head only failed: " + e.Message);
            headCols.Clear();
            headSkins.Clear();
        }
    }

    /// <summary>Keeps head-only bots facing the player.</summary>
    private void AimHeads()
    {
        var p = Game.LocalPlayer;
        if (p == null) return;
        var eye = p.playerCamera != null ? p.playerCamera.transform.position : p.transform.position + Vector3.up * 1.6f;
        foreach (var b in bots)
        {
            if (b == null || !b.HeadOnly || b.Dead) continue;
            foreach (var r in b.HiddenParts)
                if (r != null && r.enabled) r.enabled = false;
            if (b.HeadBone == null) continue;
            var to = eye - b.HeadBone.position;
            if (to.sqrMagnitude < 0.01f) continue;
            b.HeadBone.rotation = Quaternion.LookRotation(to, Vector3.up) * b.HeadFix;
        }
    }

    // ------------------------------------------------------------ room

    private static float Bump(float r)
    {
        if (r >= 1f) return 0f;
        return 0.5f * (1f + Mathf.Cos(r * Mathf.PI));
    }

    /// <summary>
    /// Base slope plus hills minus dips, never below 2 cm. At hill 0's centre (-9, 6.5) the slope
    /// is fully up and no other hill or dip reaches, so the height is 0.6 + 1.3 = 1.9.
    /// </summary>
    private static float UnevenHeight(float x, float z)
    {
        var h = Rise * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(RiseFrom, RiseTo, z));
        for (int i = 0; i < Hills.GetLength(0); i++)
        {
            var dx = (x - Hills[i, 0]) / Hills[i, 2];
            var dz = (z - Hills[i, 1]) / Hills[i, 3];
            h += Hills[i, 4] * Bump(Mathf.Sqrt(dx * dx + dz * dz));
        }
        foreach (var dip in Dips)
        {
            var dx = x - dip.x;
            var dz = z - dip.y;
            h -= (Rise - 0.03f) * Bump(Mathf.Sqrt(dx * dx + dz * dz) / dip.z);
        }
        return Mathf.Max(0.02f, h);
    }

    /// <summary>
    /// Same sum as UnevenHeight over the far tables, with the slope starting at z 12 and the same 2
    /// cm floor.
    /// </summary>
    private static float UnevenFarHeight(float x, float z)
    {
        var h = FarRise * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(FarRiseFrom, FarRiseTo, z));
        for (int i = 0; i < FarHills.GetLength(0); i++)
        {
            var dx = (x - FarHills[i, 0]) / FarHills[i, 2];
            var dz = (z - FarHills[i, 1]) / FarHills[i, 3];
            h += FarHills[i, 4] * Bump(Mathf.Sqrt(dx * dx + dz * dz));
        }
        foreach (var hole in FarHoles)
        {
            var dx = x - hole.x;
            var dz = z - hole.y;
            h -= (FarRise - 0.03f) * Bump(Mathf.Sqrt(dx * dx + dz * dz) / hole.z);
        }
        return Mathf.Max(0.02f, h);
    }

    /// <summary>The x on the run line that stays hidden behind a column at x.</summary>
    private float BehindColumn(float x) => x * (RunZ - cur.Start.z) / (PillarRowZ - cur.Start.z);

    /// <summary>
    /// Everything between Begin and End belongs to the room. Coordinates are arena-local, with x
    /// across and z away from the start.
    /// </summary>
    private void BuildRoom(ScenarioDef d)
    {
        arena.Begin();
        var halfW = d.HalfW;
        var front = d.Front;
        var wallH = d.WallH;
        arena.Room(halfW, d.Back, front, wallH);
        // Peek rooms get a wall from z 3 to 4 with gaps at x -12 to -6 and 6 to 12, and a divider
        // from z 4 to the front between the gaps.
        if (d.Peek)
        {
            arena.Box(new Vector3(-halfW, 0f, 3f), new Vector3(-12f, wallH, 4f));
            arena.Box(new Vector3(-6f, 0f, 3f), new Vector3(6f, wallH, 4f));
            arena.Box(new Vector3(12f, 0f, 3f), new Vector3(halfW, wallH, 4f));
            arena.Box(new Vector3(-1f, 0f, 4f), new Vector3(1f, wallH, front));
        }
        if (d.Id == ScenarioId.RevolverLeap)
        {
            arena.DarkBox(new Vector3(-LeapWallHalf, 0f, 11f), new Vector3(LeapWallHalf, 3f, 12.5f));
            arena.Sign(new Vector3(0f, 1.75f, 10.98f), new Vector2(3.4f, 1.7f), JumperSign.Texture());
        }
        // Terrain is sampled every 0.4 m from where each slope starts to the front.
        if (d.Bumps) arena.Terrain(-d.HalfW, d.HalfW, RiseFrom, d.Front, 0.4f, UnevenHeight);
        if (d.FarBumps) arena.Terrain(-d.HalfW, d.HalfW, FarRiseFrom, d.Front, 0.4f, UnevenFarHeight);
        if (d.Columns)
        {
            // Each pillar is a 64-sided column as tall as the walls.
            foreach (var x in ColumnX) arena.DarkColumn(new Vector3(x, 0f, PillarRowZ), ColumnR, 0f, wallH, 64);
        }
        if (d.LeapWalls)
        {
            foreach (var x in LeapWallX)
                arena.DarkBox(new Vector3(x - LeapWallHalf, 0f, 11f), new Vector3(x + LeapWallHalf, 3f, 12.5f));
        }
        // The ramp covers the whole floor plus half a metre all round, rising Scenarios.RampRise.
        if (d.Ramp)
            arena.Ramp(new Vector3(0f, 0f, -d.Back - 0.5f), new Vector3(0f, Scenarios.RampRise, front + 0.5f), halfW * 2f + 1f, 1.2f);
        if (d.Tiers)
        {
            // Three stacked blocks make steps 2.6 m high beginning at z 15, 18 and 21, each
            // running to the front wall.
            arena.Box(new Vector3(-14f, 0f, 15f), new Vector3(14f, TierStep, front));
            arena.Box(new Vector3(-14f, TierStep, 18f), new Vector3(14f, TierStep * 2f, front));
            arena.Box(new Vector3(-14f, TierStep * 2f, 21f), new Vector3(14f, TierStep * 3f, front));
        }
        arena.End(true);
    }

    // ------------------------------------------------------------ shots

    private Bot BotFor(Transform root)
    {
        foreach (var b in bots)
            if (b.T == root) return b;
        return null;
    }

    /// <summary>
    /// Walks hits from nearest to farthest up to 600 m, triggers included, skipping the player's
    /// own body. A layer 11 collider of a live bot is a hit; an arena collider not on a bot stops
    /// the ray as a miss; anything else lets the ray pass.
    /// </summary>
    private bool RayBot(Vector3 origin, Vector3 dir, out Bot bot, out bool head, bool wantHead = true)
    {
        bot = null;
        head = false;
        var count = Physics.RaycastNonAlloc(origin, dir, rayHits, 600f, -1, QueryTriggerInteraction.Collide);
        Array.Sort(rayHits, 0, count, ByDistance);
        var p = Game.LocalPlayer;
        var self = p != null ? p.transform.root : null;
        for (int i = 0; i < count; i++)
        {
            var hit = rayHits[i];
            var root = hit.collider.transform.root;
            if (root == self) continue;
            var b = BotFor(root);
            if (hit.collider.gameObject.layer == 11)
            {
                if (b != null && !b.Dead)
                {
                    bot = b;
                    if (wantHead)
                    {
                        var name = hit.collider.gameObject.name;
                        // Head and neck hitboxes both count as head hits.
                        head = name == "Head_Col" || name == "Neck_1_Col";
                    }
                    return true;
                }
            }
            else if (b == null && arena != null && arena.Owns(hit.collider)) return false;
        }
        return false;
    }

    public bool Hurts(PlayerHealth h) => true;

    /// <summary>
    /// Sounds play for trainer shots in any state, but stats and the run log only count while
    /// running.
    /// </summary>
    public void OnShot(Weapon w, Vector3 origin, Vector3 dir)
    {
        if (!IsTrainerWeapon(w)) return;
        var p = Game.LocalPlayer;
        var cam = p != null ? p.playerCamera : null;
        // Angle between the shot and the camera's aim, -1 without a camera; logged as spread.
        var spread = cam != null ? Vector3.Angle(dir, cam.transform.forward) : -1f;
        Bot bot;
        bool head;
        var hit = RayBot(origin, dir, out bot, out head, true);
        // a shotgun fires several pellets in one frame, which count as one shot for sounds and points
        var samePellets = w is Shotgun && w == pelletGun && pelletFrame == Time.frameCount;
        if (!samePellets)
        {
            pelletGun = w;
            pelletFrame = Time.frameCount;
            pelletHit = false;
        }
        // A blast counts once: 8 pellets in one frame with 3 hits give one hit sound and one Track
        // award, though Shots gets 8 and Hits 3.
        var counts = hit && (!samePellets || !pelletHit);
        if (hit) pelletHit = true;
        if (counts)
        {
            if (head) Sounds.Head();
            else Sounds.Body(false);
        }
        if (state != RunState.Running) return;
        stats.Shots++;
        if (!hit)
        {
            // A miss logs how far the shot was from the nearest live bot.
            RunLog.Shot(RunTime, 0, false, AimError(origin, dir), spread);
            return;
        }
        bot.LastHead = head;
        stats.Hits++;
        if (head) stats.HeadHits++;
        // Track awards 10 per counting hit, times the scenario's head multiplier on a head hit.
        if (counts && cur.Kind == ScoreKind.Track) stats.Points += PerHit * (head ? cur.HeadMult : 1f);
        RunLog.Shot(RunTime, head ? 2 : 1, counts, AimError(origin, dir), spread);
    }

    // ------------------------------------------------------------ spawning

    private int AliveCount()
    {
        var n = 0;
        foreach (var b in bots)
            if (!b.Dead) n++;
        return n;
    }

    /// <summary>
    /// Flick and pillar scenarios start empty and rely on ScenarioTick; others spawn one bot now
    /// and Count - 1 over the next countdown frames, or all at once when there is no countdown.
    /// </summary>
    private void SpawnInitial()
    {
        initialLeft = 0;
        if (cur.Id == ScenarioId.FgFlick || cur.Columns) return;
        SpawnFor(cur);
        initialLeft = cur.Count - 1;
        if (Cfg.CountdownSeconds <= 0) FinishInitial();
    }

    private void SpawnNextInitial()
    {
        if (initialLeft <= 0 || cur == null) return;
        initialLeft--;
        SpawnFor(cur);
    }

    private void FinishInitial()
    {
        while (initialLeft > 0 && cur != null)
        {
            initialLeft--;
            SpawnFor(cur);
        }
    }

    /// <summary>
    /// Flick keeps one bot at a time, 0.3 s after the last, living 2.2 s. Pillars add a runner
    /// every 0.45 to 0.85 s while fewer than Count live. Others refill to Count 0.05 s apart,
    /// waiting 1 s after a failed spawn.
    /// </summary>
    private void ScenarioTick(float t)
    {
        var alive = AliveCount();
        if (cur.Id == ScenarioId.FgFlick)
        {
            if (alive == 0 && t >= nextSpawnAt)
            {
                var b = SpawnFor(cur);
                if (b != null)
                {
                    b.Frozen = false;
                    b.Expire = t + 2.2f;
                    b.Sign = Random.value < 0.5f ? -1 : 1;
                }
                nextSpawnAt = t + FlickStill;
            }
        }
        else if (cur.Columns)
        {
            if (t >= nextSpawnAt)
            {
                if (alive < cur.Count)
                {
                    var b = SpawnFor(cur);
                    if (b != null)
                    {
                        b.Frozen = false;
                        b.Expire = t + 3f;
                    }
                }
                nextSpawnAt = t + Random.Range(0.45f, 0.85f);
            }
        }
        else if (alive < cur.Count && t >= nextSpawnAt)
        {
            var b = SpawnFor(cur);
            if (b != null)
            {
                b.Frozen = false;
                if (cur.Stay > 0f) b.Expire = t + cur.Stay;
            }
            nextSpawnAt = t + (b != null ? 0.05f : 1f);
        }
    }

    /// <summary>
    /// Counted only while running. Sets the next spawn time by scenario, adds Kills points and logs
    /// time to kill.
    /// </summary>
    private void OnBotKilled(Bot b, float t)
    {
        if (state != RunState.Running) return;
        stats.Kills++;
        if (cur.Id == ScenarioId.FgFlick) nextSpawnAt = t + FlickStill;
        else if (!cur.Columns) nextSpawnAt = t + (cur.Peek ? 0.35f : 0.05f);
        // Kills scoring gives 100 per kill, times the head multiplier when the last hit was a head
        // hit.
        if (cur.Kind == ScoreKind.Kills) stats.Points += 100f * (b.LastHead ? cur.HeadMult : 1f);
        RunLog.Kill(RunTime, b.LastHead, t - b.Born);
    }

    /// <summary>
    /// Player position in arena space, or zero with no player.
    /// </summary>
    private Vector3 PlayerLocal()
    {
        var p = Game.LocalPlayer;
        if (p == null) return Vector3.zero;
        return arena.Local(p.transform.position);
    }

    private float CameraYaw()
    {
        var p = Game.LocalPlayer;
        if (p == null || p.playerCamera == null) return 0f;
        return p.playerCamera.transform.eulerAngles.y;
    }

    /// <summary>
    /// The Vector2 bounds hold x and z, so their y clamps the z axis.
    /// </summary>
    private static Vector3 Clamp(Vector3 l, Vector2 min, Vector2 max)
    {
        l.x = Mathf.Clamp(l.x, min.x, max.x);
        l.z = Mathf.Clamp(l.z, min.y, max.y);
        return l;
    }

    /// <summary>
    /// Starts from the zone's centre line, which centred scenarios use as is, and places the first
    /// lone tracking bot ahead at mid range (row 0 for evolved). Otherwise up to 24 random spots
    /// are tried by scenario rule, stopping at the first that is within MinDist to MaxDist ±10
    /// percent, Spread from every live bot and, for the duo, 10 to 32 degrees from the others.
    /// </summary>
    private Vector3 PickSpot(ScenarioDef d)
    {
        var me = PlayerLocal();
        var spot = Clamp(new Vector3(0f, 0f, (d.ZoneMin.y + d.ZoneMax.y) * 0.5f), d.ZoneMin, d.ZoneMax);
        if (d.Centered) return spot;
        if (state != RunState.Running && d.Count == 1 && d.Group == "tracking")
        {
            if (d.Id == ScenarioId.EvolvedTracking) return new Vector3(Mathf.Clamp(me.x, -8f, 8f), 0f, TierZ[0]);
            return Clamp(new Vector3(me.x, 0f, me.z + Mathf.Lerp(d.MinDist, d.MaxDist, 0.5f)), d.ZoneMin, d.ZoneMax);
        }
        var yaw = CameraYaw();
        for (int tries = 0; tries < 24; tries++)
        {
            Vector3 at;
            if (d.Id == ScenarioId.FgFlick)
            {
                var angle = yaw + (Random.value < 0.5f ? -1f : 1f) * Random.Range(30f, 100f);
                var raw = me + Quaternion.Euler(0f, angle, 0f) * Vector3.forward * Random.Range(d.MinDist, d.MaxDist);
                at = Clamp(raw, d.ZoneMin, d.ZoneMax);
                // For the first 20 tries, spots the zone clamp moved more than 0.5 m are rejected
                // so the angle from the player holds; the last tries accept clamped spots.
                if (tries < 20 && new Vector2(at.x - raw.x, at.z - raw.z).sqrMagnitude > 0.25f) continue;
            }
            else if (d.FlickMax > 0f && state == RunState.Running)
            {
                var angle = yaw + (Random.value < 0.5f ? -1f : 1f) * Random.Range(d.FlickMin, d.FlickMax);
                var raw = me + Quaternion.Euler(0f, angle, 0f) * Vector3.forward * Random.Range(d.MinDist, d.MaxDist);
                at = Clamp(raw, d.ZoneMin, d.ZoneMax);
                if (tries < 20 && new Vector2(at.x - raw.x, at.z - raw.z).sqrMagnitude > 0.25f) continue;
            }
            else if (d.Id == ScenarioId.KusmaSwitch)
            {
                var angle = Random.Range(-80f, 80f);
                // While running, the first 20 tries skip angles within 50 degrees of where the
                // player looks.
                if (state == RunState.Running && tries < 20 && Mathf.Abs(Mathf.DeltaAngle(angle, yaw)) < 50f) continue;
                at = Clamp(me + Quaternion.Euler(0f, angle, 0f) * Vector3.forward * Random.Range(d.MinDist, d.MaxDist), d.ZoneMin, d.ZoneMax);
            }
            else if (d.Id == ScenarioId.EvolvedTracking)
            {
                at = new Vector3(Random.Range(-8f, 8f), 0f, TierZ[0]);
            }
            else if (d.Count == 1)
            {
                var angle = yaw + Random.Range(-30f, 30f);
                // Single bots stay within 30 degrees of the view, in the middle half of the
                // distance range.
                var dist = Random.Range(Mathf.Lerp(d.MinDist, d.MaxDist, 0.25f), Mathf.Lerp(d.MinDist, d.MaxDist, 0.75f));
                at = Clamp(me + Quaternion.Euler(0f, angle, 0f) * Vector3.forward * dist, d.ZoneMin, d.ZoneMax);
                var off = at - me;
                if (tries < 20 && off.sqrMagnitude > 1f &&
                    Mathf.Abs(Mathf.DeltaAngle(Mathf.Atan2(off.x, off.z) * Mathf.Rad2Deg, yaw)) > 45f) continue;
            }
            else
            {
                at = new Vector3(Random.Range(d.ZoneMin.x, d.ZoneMax.x), 0f, Random.Range(d.ZoneMin.y, d.ZoneMax.y));
                var off = at - me;
                // Switching scenarios avoid spots within 30 degrees of the view while running, so
                // each new bot needs a turn.
                if (state == RunState.Running && d.Group == "switching" && tries < 20 && off.sqrMagnitude > 1f &&
                    Mathf.Abs(Mathf.DeltaAngle(Mathf.Atan2(off.x, off.z) * Mathf.Rad2Deg, yaw)) < 30f) continue;
            }

            var range = new Vector2(at.x - me.x, at.z - me.z).magnitude;
            // Evolved spots sit on a fixed row, so only their spacing is checked.
            var ok = d.Id == ScenarioId.EvolvedTracking || (range >= d.MinDist * 0.9f && range <= d.MaxDist * 1.1f);
            foreach (var b in bots)
            {
                if (b.Dead || b.T == null) continue;
                var other = arena.Local(b.T.position);
                if (new Vector2(other.x - at.x, other.z - at.z).magnitude < d.Spread)
                {
                    ok = false;
                    break;
                }
            }
            if (ok && d.Id == ScenarioId.YangtseDuo && tries < 30)
            {
                foreach (var b in bots)
                {
                    if (b.Dead || b.T == null) continue;
                    var other = arena.Local(b.T.position);
                    var apart = Vector2.Angle(new Vector2(at.x - me.x, at.z - me.z), new Vector2(other.x - me.x, other.z - me.z));
                    if (apart > 32f || apart < 10f)
                    {
                        ok = false;
                        break;
                    }
                }
            }
            // The last try is kept even if it failed every check, so a spot is always returned.
            spot = at;
            if (ok) break;
        }
        return spot;
    }

    /// <summary>The ring on the floor where the next centred bot appears.</summary>
    private void SpawnMarkTick(float t)
    {
        var show = cur != null && cur.Centered && arena != null && state == RunState.Running && AliveCount() == 0;
        if (!show)
        {
            if (spawnMark != null) spawnMark.enabled = false;
            return;
        }
        if (spawnMark == null)
        {
            var at = Clamp(new Vector3(0f, 0f, (cur.ZoneMin.y + cur.ZoneMax.y) * 0.5f), cur.ZoneMin, cur.ZoneMax);
            var go = new GameObject("ST_SpawnMark");
            go.transform.SetParent(arena.Root.transform, false);
            go.transform.position = arena.Ground(at.x, at.z) + Vector3.up * 0.03f;
            spawnMark = go.AddComponent<LineRenderer>();
            if (spawnMarkMat == null)
            {
                spawnMarkMat = new Material(Cymerio.Duels.Shields.LineMaterial());
                DontDestroyOnLoad(spawnMarkMat);
            }
            spawnMark.sharedMaterial = spawnMarkMat;
            spawnMark.useWorldSpace = false;
            spawnMark.loop = true;
            spawnMark.widthMultiplier = 0.07f;
            spawnMark.shadowCastingMode = ShadowCastingMode.Off;
            spawnMark.receiveShadows = false;
            spawnMark.positionCount = 40;
            for (int i = 0; i < 40; i++)
            {
                var a = i / 40f * Mathf.PI * 2f;
                spawnMark.SetPosition(i, new Vector3(Mathf.Cos(a) * 0.6f, 0f, Mathf.Sin(a) * 0.6f));
            }
        }
        // Fades in as the spawn nears: with Gap 1 and 0.25 s left, ready is 0.75 and alpha about
        // 0.79.
        var ready = cur.Gap > 0f ? Mathf.Clamp01(1f - (nextSpawnAt - t) / cur.Gap) : 1f;
        var color = new Color(0.72f, 0.3f, 1f, Mathf.Lerp(0.45f, 0.9f, ready));
        spawnMarkMat.color = color;
        // Shaders with a tint colour property get it too.
        if (spawnMarkMat.HasProperty("_TintColor")) spawnMarkMat.SetColor("_TintColor", color);
        // White vertex colours let the material colour show alone.
        spawnMark.startColor = Color.white;
        spawnMark.endColor = Color.white;
        spawnMark.enabled = true;
    }

    /// <summary>
    /// Picks a row with fewer than two live bots, or any row when all are full, then tries 12 x
    /// positions at least 5 m from bots on that row, keeping the last try.
    /// </summary>
    private Vector3 StepSpot(ScenarioDef d, out int tier)
    {
        var perTier = new int[TierZ.Length];
        foreach (var b in bots)
            if (!b.Dead && b.Tier >= 0 && b.Tier < perTier.Length) perTier[b.Tier]++;
        var open = new List<int>();
        for (int i = 0; i < perTier.Length; i++)
            if (perTier[i] < 2) open.Add(i);
        tier = open.Count > 0 ? open[Random.Range(0, open.Count)] : Random.Range(0, TierZ.Length);
        var x = 0f;
        for (int tries = 0; tries < 12; tries++)
        {
            x = Random.Range(d.ZoneMin.x + 1f, d.ZoneMax.x - 1f);
            var crowded = false;
            foreach (var b in bots)
            {
                if (!b.Dead && b.Tier == tier && b.T != null && Mathf.Abs(arena.Local(b.T.position).x - x) < 5f)
                {
                    crowded = true;
                    break;
                }
            }
            if (!crowded) break;
        }
        return new Vector3(x, 0f, TierZ[tier]);
    }

    /// <summary>
    /// False half the time even with a free wall, so about half of leap-wall spawns use PickSpot
    /// instead. A wall is taken while a bot still in cover stands within 5 m of it.
    /// </summary>
    private bool WallFree(out float wx)
    {
        wx = 0f;
        var free = new List<float>();
        foreach (var x in LeapWallX)
        {
            var taken = false;
            foreach (var b in bots)
            {
                if (!b.Dead && b.Leaper && !b.OutOfCover && b.T != null && Mathf.Abs(arena.Local(b.T.position).x - x) < 5f)
                    taken = true;
            }
            if (!taken) free.Add(x);
        }
        if (free.Count == 0 || Random.value < 0.5f) return false;
        wx = free[Random.Range(0, free.Count)];
        return true;
    }

    /// <summary>
    /// Alternates sides on each call: the left zone runs from ZoneMin.x to -3, the right from 3 to
    /// ZoneMax.x, both over the full depth.
    /// </summary>
    private void PeekZone(out Vector2 min, out Vector2 max)
    {
        peekLeft = !peekLeft;
        var left = peekLeft;
        min = left ? new Vector2(cur.ZoneMin.x, cur.ZoneMin.y) : new Vector2(3f, cur.ZoneMin.y);
        max = left ? new Vector2(-3f, cur.ZoneMax.y) : new Vector2(cur.ZoneMax.x, cur.ZoneMax.y);
    }

    /// <summary>
    /// Chooses a spot by scenario, sets health, spawns the body and then sets its behaviour fields;
    /// returns null when no body could be made.
    /// </summary>
    private Bot SpawnFor(ScenarioDef d)
    {
        var min = d.ZoneMin;
        var max = d.ZoneMax;
        if (d.Peek) PeekZone(out min, out max);
        var behindWall = false;
        var tier = 0;
        Vector3 spot;
        if (d.Peek) spot = new Vector3(Random.Range(min.x, max.x), 0f, Random.Range(min.y, max.y));
        else if (d.Id == ScenarioId.RevolverLeap) spot = new Vector3(Random.Range(-1.2f, 1.2f), 0f, Random.Range(14f, 15.5f));
        else if (d.Id == ScenarioId.RevolverAscended) spot = StepSpot(d, out tier);
        else if (d.Columns) spot = new Vector3(Random.Range(-0.25f, 0.25f), 0f, RunZ);
        else
        {
            float wallX;
            if (d.LeapWalls && WallFree(out wallX))
            {
                var z = Random.Range(14f, RunZ);
                // Projects the wall's x along the line from the start so the bot is hidden behind
                // it: with a start z of 0 and z 14, x 9 becomes 9 * 14 / 11 ≈ 11.5, plus up to 0.8
                // m of jitter.
                spot = new Vector3(wallX * (z - d.Start.z) / (11f - d.Start.z) + Random.Range(-0.8f, 0.8f), 0f, z);
                behindWall = true;
            }
            else spot = PickSpot(d);
        }
        var immortal = d.Kind == ScoreKind.Track;
        // Tracking and teleporting bots get 1000, one-shot bots 0.01, others the player's health
        // times HealthMult, so 10 * 2 = 20.
        var health = immortal || d.Teleport ? 1000f : d.OneShot ? 0.01f : realHealth * d.HealthMult;
        // Feet start 5 cm above the ground under the spot.
        var feet = arena.Ground(spot.x, spot.z) + Vector3.up * 0.05f;
        var b = SpawnBot(feet, health, immortal);
        if (b == null) return null;
        b.ZoneMin = min;
        b.ZoneMax = max;
        b.Sign = Random.value < 0.5f ? -1 : 1;
        b.Tier = b.TargetTier = tier;
        if (d.Id == ScenarioId.RevolverLeap) b.NextAct = Clock + Random.Range(0.15f, 0.6f);
        if (d.LeapWalls)
        {
            b.OutOfCover = !behindWall;
            b.Leaper = behindWall;
            b.NextAct = Clock + (behindWall ? Random.Range(0.2f, 0.7f) : Random.Range(0.1f, 0.4f));
        }
        // Pillar runners keep the default move factors.
        if (!d.Columns) MoveOf(d.Gun, out b.MoveFactor, out b.JumpFactor);
        if (d.Id == ScenarioId.YangtseFloat || d.Id == ScenarioId.YangtseAirSwitch) HeadOnly(b);
        if (d.DoubleJump) b.NextAct = Clock + Random.Range(0.4f, 1.1f);
        if (d.Columns)
        {
            b.Sign = Random.value < 0.5f ? -1 : 1;
            // The stop point is the outer pillar's x projected onto the run line: with a start z
            // of 0, -7.5 * 15 / 13 ≈ -8.65.
            b.LeapTravel = BehindColumn(ColumnX[b.Sign < 0 ? 0 : 2]);
            b.NextAct = Clock + Random.Range(0.05f, 0.2f);
        }
        if (d.Id == ScenarioId.BounceHouse)
        {
            // Bounce house keeps at most two leapers alive; the rest dodge.
            var leapers = 0;
            foreach (var other in bots)
                if (other != b && !other.Dead && other.Leaper) leapers++;
            b.Leaper = leapers < 2;
        }
        b.Gravity = d.Float ? 0f : 1f;
        var leaps = d.Id == ScenarioId.LeapTracking || d.Id == ScenarioId.FrogKilla || d.Id == ScenarioId.RevolverLeap ||
                    d.LeapWalls || (d.Id == ScenarioId.BounceHouse && b.Leaper);
        // Floating bots steer freely in the air, leapers get full air control and the rest use the
        // player's value.
        b.AirControl = d.Float ? 8f : leaps ? 1f : Bot.PlayerAir;
        b.BrakeUntil = 0f;
        b.EdgeAhead = Random.Range(1.5f, 3.2f);
        // Hover heights are measured from where the bot spawned.
        b.HoverFloor = b.T.position.y;
        if (d.Float)
        {
            b.LeapPhase = 0;
            b.NextAct = Clock + Random.Range(0.3f, 1f);
        }
        b.Frozen = state != RunState.Running;
        b.Born = Clock;
        // Spawns during a run are logged, and a bot in view records when and at what angle it was
        // seen for the acquisition log.
        if (state == RunState.Running)
        {
            var seen = InSight(feet);
            // Unseen spawns play a slide sound at the feet, except in pillar scenarios.
            if (!seen && !d.Columns) SpawnSound(feet);
            RunLog.Spawn(RunTime, seen);
            if (seen)
            {
                b.SeenAt = Clock;
                var p = Game.LocalPlayer;
                var cam = p != null ? p.playerCamera : null;
                b.SeenAngle = cam != null ? Vector3.Angle(cam.transform.forward, feet + Vector3.up * 1.2f - cam.transform.position) : -1f;
            }
        }
        return b;
    }

    private bool InSight(Vector3 feet) => InSightOf(arena, feet);

    /// <summary>A slide sound where an unseen bot appears.</summary>
    internal static void SpawnSound(Vector3 at)
    {
        if (slideClip == null)
        {
            var prefab = Game.CharacterPrefab();
            var fpc = prefab != null ? prefab.GetComponent<FirstPersonController>() : null;
            slideClip = fpc != null && SlideClipField != null ? SlideClipField.GetValue(fpc) as AudioClip : null;
            if (slideClip == null) return;
        }
        var go = new GameObject("ST_SpawnSound");
        go.transform.position = at + Vector3.up;
        var src = go.AddComponent<AudioSource>();
        src.clip = slideClip;
        src.spatialBlend = 1f;
        src.rolloffMode = AudioRolloffMode.Linear;
        src.minDistance = 4f;
        src.maxDistance = 90f;
        src.dopplerLevel = 0f;
        src.priority = 0;
        src.ignoreListenerPause = true;
        var sm = SoundManager.Instance;
        src.volume = (sm != null && sm._effectsSource != null ? sm._effectsSource.volume : 1f) * 0.9f;
        src.Play();
        go.AddComponent<FadeOut>().Begin(src, 0.35f, 0.15f);
    }

    /// <summary>
    /// Names are cached per controller; an empty or failed read is returned but not cached, so it
    /// is tried again later.
    /// </summary>
    private static HashSet<string> ParamsOf(Animator anim)
    {
        if (anim == null) return Bot.NoParams;
        var ctrl = anim.runtimeAnimatorController;
        HashSet<string> names;
        if (ctrl != null && paramNames.TryGetValue(ctrl, out names)) return names;
        names = new HashSet<string>();
        try
        {
            foreach (var p in anim.parameters) names.Add(p.name);
        }
        catch { }
        if (ctrl != null && names.Count > 0) paramNames[ctrl] = names;
        return names;
    }

    /// <summary>
    /// Faces the body toward the player, reuses a pooled body with the current look when one
    /// exists, and otherwise instantiates the player prefab, strips its camera, listener and post
    /// effects, makes it server-owned and spawns it on the network.
    /// </summary>
    private Bot SpawnBot(Vector3 pos, float health, bool immortal)
    {
        var prefab = Game.CharacterPrefab();
        if (prefab == null)
        {
            Game.Notify("could not find the player prefab");
            return null;
        }
        var p = Game.LocalPlayer;
        var look = p != null ? p.transform.position - pos : Vector3.forward;
        look.y = 0f;
        var rot = look.sqrMagnitude > 0.01f ? Quaternion.LookRotation(look) : Quaternion.identity;
        // The static controller instance is saved and restored around each instantiate and spawn,
        // undoing whatever the bot's own components assign to it during creation.
        var keepInstance = FirstPersonController.instance;
        var go = TakePooled(pos, rot, health);
        if (go != null) return WireBot(go, health, immortal, true);

        TrainerPatches.Spawning = true;
        try
        {
            go = UnityEngine.Object.Instantiate(prefab, pos, rot);
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("Bot spawn failed: " + e);
        }
        finally
        {
            TrainerPatches.Spawning = false;
            FirstPersonController.instance = keepInstance;
        }
        if (go == null) return null;
        try
        {
            if (go.GetComponent<BotTag>() == null) go.AddComponent<BotTag>();
            var h = go.GetComponent<PlayerHealth>();
            if (h == null)
            {
                Destroy(go);
                return null;
            }
            // Death blood and body parts are emptied so a killed bot leaves no gore.
            if (DeathBlood != null) DeathBlood.SetValue(h, Gear.NoFx);
            if (DeathGibs != null) DeathGibs.SetValue(h, NoGibs);
            go.GetComponentsInChildren(true, spawnParts);
            foreach (var part in spawnParts)
            {
                if (part is Camera cam) cam.enabled = false;
                else if (part is PostProcessVolume volume) volume.enabled = false;
                else if (part is PostProcessLayer layer) layer.enabled = false;
                else if (part is AudioListener listener) listener.enabled = false;
            }
            spawnParts.Clear();
            Game.MakeServerAuthoritative(go);
            var values = go.GetComponent<PlayerValues>();
            if (values != null) values.sync___set_value_playerClient(ClientInstance.Instance, true);
            // Health and full health are both set, so the game's damage works against this bot's
            // scale.
            h.sync___set_value_health(health, true);
            h.fullHealth = health;
            go.name = "AT_Bot";
            TrainerPatches.Spawning = true;
            try
            {
                InstanceFinder.ServerManager.Spawn(go);
            }
            finally
            {
                TrainerPatches.Spawning = false;
                FirstPersonController.instance = keepInstance;
            }
            return WireBot(go, health, immortal, false);
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("Bot setup failed: " + e);
            Gear.Despawn(go);
            return null;
        }
    }

    /// <summary>
    /// Wraps a body in a Bot: its controller turned off, animators set to always run, capsule size
    /// recorded, collisions with other bots ignored, and renderers hidden until the pose settles.
    /// Any failure despawns the body and returns null.
    /// </summary>
    private Bot WireBot(GameObject go, float health, bool immortal, bool reused)
    {
        try
        {
            var h = go.GetComponent<PlayerHealth>();
            var fpc = go.GetComponent<FirstPersonController>();
            var b = new Bot
            {
                Go = go,
                T = go.transform,
                Health = h,
                CC = go.GetComponent<CharacterController>(),
                Anim = Game.BodyAnimator(fpc),
                MaxHealth = health,
                Immortal = immortal,
                Setup = go.GetComponent<PlayerSetup>(),
            };
            if (fpc != null) fpc.enabled = false;
            if (b.Anim == null) b.Anim = go.GetComponentInChildren<Animator>();
            if (b.Anim != null)
            {
                b.Anim.enabled = true;
                // Reused bodies rebind their animators so no state from the previous life carries
                // over.
                if (reused) b.Anim.Rebind();
                b.Anim.applyRootMotion = false;
                b.Anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                b.Params = ParamsOf(b.Anim);
            }
            var pickup = go.GetComponent<PlayerPickup>();
            b.Pose = pickup != null && pickup.globalAnimator != null ? pickup.globalAnimator : b.Anim;
            if (b.Pose != null) b.PoseParams = ParamsOf(b.Pose);
            if (reused && b.Pose != null && b.Pose != b.Anim) b.Pose.Rebind();
            // A bot spawned during a halt starts frozen like the others.
            var speed = halted ? 0f : 1f;
            if (b.Anim != null) b.Anim.speed = speed;
            if (b.Pose != null) b.Pose.speed = speed;
            if (b.CC != null)
            {
                b.CC.enabled = true;
                // Reused bodies get the first fresh body's capsule back, since they may have
                // retired crouched or sliding.
                if (reused && standHeight > 0f)
                {
                    b.CC.height = standHeight;
                    b.CC.center = standCenter;
                }
                else if (!reused)
                {
                    standHeight = b.CC.height;
                    standCenter = b.CC.center;
                }
                b.StandHeight = b.CC.height;
                b.StandCenter = b.CC.center;
            }
            var info = go.GetComponentInChildren<VisualInfo>(true);
            if (info != null)
            {
                info.cam = null;
                if (info.container != null) info.container.SetActive(false);
            }
            foreach (var other in bots)
            {
                // Each new bot ignores collisions with every existing one, so bots never block
                // each other.
                if (other.CC != null && b.CC != null) Physics.IgnoreCollision(other.CC, b.CC, true);
            }
            if (!reused && defaultMat < 0 && b.Setup != null)
            {
                try { defaultMat = b.Setup.sync___get_value_mat(); }
                catch { }
            }
            // Only fresh bodies are dressed; pooled ones keep the look they were stored with.
            if (!reused) ApplyCosmetics(b);
            b.Suit = reused ? takenSuit : Cfg.BotSuit.Value;
            b.HatName = reused ? takenHat : Cfg.BotHat.Value;
            b.Hat = b.Setup != null ? b.Setup.hat : null;
            Bodies.Outline(b.Setup, Cfg.Outlines.Value, false);
            // hidden for a few frames so the body doesn't show in its spawn pose
            b.Unseen = new List<Renderer>();
            go.GetComponentsInChildren(true, spawnParts);
            foreach (var part in spawnParts)
            {
                if (part is FPArms arms) arms.enabled = false;
                else if (part is AudioSource src) src.mute = true;
                else if (part is Renderer r && !r.forceRenderingOff)
                {
                    r.forceRenderingOff = true;
                    b.Unseen.Add(r);
                }
            }
            spawnParts.Clear();
            // Reveal waits for both three frames and 60 ms; UpdateBots checks both.
            b.ShowFrame = Time.frameCount + 3;
            b.ShowAt = Time.time + 0.06f;
            bots.Add(b);
            return b;
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("Bot setup failed: " + e);
            Gear.Despawn(go);
            return null;
        }
    }

    public void RefreshOutlines()
    {
        foreach (var b in bots) Bodies.Outline(b.Setup, Cfg.Outlines.Value, false);
    }

    // ------------------------------------------------------------ looks

    public static List<string> SuitNames()
    {
        var names = new List<string> { "default", "random" };
        var cm = CosmeticsManager.Instance;
        if (cm != null && cm.mats != null)
        {
            foreach (var m in cm.mats)
                if (m != null && !names.Contains(m.name)) names.Add(m.name);
        }
        return names;
    }

    public static List<string> HatNames()
    {
        var names = new List<string> { "default", "random" };
        var cm = CosmeticsManager.Instance;
        if (cm != null && cm.hats != null)
        {
            foreach (var h in cm.hats)
                if (h != null && !names.Contains(h.name)) names.Add(h.name);
        }
        return names;
    }

    /// <summary>Turns an asset name into a readable lowercase label.</summary>
    public static string Pretty(string raw)
    {
        if (string.IsNullOrEmpty(raw)) return raw;
        var s = raw;
        foreach (var prefix in new[] { "M_", "SM_", "P_", "Hat_", "Hat" })
        {
            if (s.StartsWith(prefix) && s.Length > prefix.Length)
            {
                s = s.Substring(prefix.Length);
                break;
            }
        }
        s = s.Replace('_', ' ').Trim();
        var sb = new StringBuilder();
        for (int i = 0; i < s.Length; i++)
        {
            if (i > 0 && char.IsUpper(s[i]) && char.IsLower(s[i - 1])) sb.Append(' ');
            sb.Append(s[i]);
        }
        return sb.ToString().ToLowerInvariant();
    }

    /// <summary>
    /// Resolves the suit to an index and the hat to an object from config, with "random" picking
    /// one. When neither is set nothing changes; otherwise the dress-change method is called by
    /// reflection and the hat shown.
    /// </summary>
    private static void ApplyCosmetics(Bot b)
    {
        var cm = CosmeticsManager.Instance;
        var setup = b.Setup;
        if (cm == null || setup == null) return;
        try
        {
            var suit = -1;
            var suitName = Cfg.BotSuit.Value;
            if (suitName == "random" && cm.mats != null && cm.mats.Length != 0) suit = Random.Range(0, cm.mats.Length);
            else if (suitName != "default" && cm.mats != null)
            {
                for (int i = 0; i < cm.mats.Length; i++)
                {
                    if (cm.mats[i] != null && cm.mats[i].name == suitName)
                    {
                        suit = i;
                        break;
                    }
                }
            }
            GameObject hat = null;
            var hatName = Cfg.BotHat.Value;
            if (hatName == "random" && cm.hats != null && cm.hats.Length != 0) hat = cm.hats[Random.Range(0, cm.hats.Length)];
            else if (hatName != "default" && cm.hats != null)
            {
                foreach (var h in cm.hats)
                {
                    if (h != null && h.name == hatName)
                    {
                        hat = h;
                        break;
                    }
                }
            }
            if (suit < 0 && hat == null) return;
            if (suit >= 0) setup.sync___set_value_mat(suit, true);
            if (changeDress == null)
            {
                foreach (var m in typeof(PlayerSetup).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (m.Name.StartsWith("RpcLogic___ChangeDress", StringComparison.Ordinal))
                    {
                        changeDress = m;
                        break;
                    }
                }
            }
            if (changeDress != null) changeDress.Invoke(setup, new object[] { b.Go, hat, b.T.forward });
            if (setup.hat != null) setup.hat.SetActive(true);
        }
        catch (Exception e)
        {
            // Reflection wraps errors, so the inner message is logged when there is one.
            Plugin.Log.LogWarning("Bot outfit failed: " + (e.InnerException != null ? e.InnerException.Message : e.Message));
        }
    }

    /// <summary>
    /// Pooled bodies wear the old look, so the pool is emptied before every living bot is restyled.
    /// </summary>
    private void LookChanged(object sender, EventArgs e)
    {
        try
        {
            DrainPool();
            foreach (var b in bots)
                if (b != null && b.Go != null && !b.Dead) Restyle(b);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("Bot outfit change failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Removes hat objects, restores meshes and the base material from the prefab, resets the
    /// default suit, then applies the configured look.
    /// </summary>
    private void Restyle(Bot b)
    {
        var setup = b.Setup;
        if (setup == null) return;
        if (setup.hatToWearPosition != null)
        {
            foreach (var hp in setup.hatToWearPosition.GetComponentsInChildren<HatPosition>(true))
            {
                if (hp == null) continue;
                hp.gameObject.SetActive(false);
                Destroy(hp.gameObject);
            }
        }
        setup.hat = null;
        b.Hat = null;
        var prefab = Game.CharacterPrefab();
        var original = prefab != null ? prefab.GetComponent<PlayerSetup>() : null;
        if (original != null)
        {
            RestoreParts(setup.meshesToChange, original.meshesToChange);
            RestoreParts(setup.fpArmsSuits, original.fpArmsSuits);
            setup.normalMat = original.normalMat;
        }
        if (defaultMat >= 0)
        {
            try { setup.sync___set_value_mat(defaultMat, true); }
            catch { }
        }
        ApplyCosmetics(b);
        b.Hat = setup.hat;
        b.Suit = Cfg.BotSuit.Value;
        b.HatName = Cfg.BotHat.Value;
        Bodies.Outline(setup, Cfg.Outlines.Value, false);
    }

    /// <summary>
    /// Pairs parts by index, copies the prefab's materials and destroys the body's instanced
    /// copies, which carry the " (Instance)" suffix.
    /// </summary>
    private static void RestoreParts(GameObject[] parts, GameObject[] from)
    {
        if (parts == null || from == null) return;
        for (int i = 0; i < parts.Length && i < from.Length; i++)
        {
            var to = parts[i] != null ? parts[i].GetComponent<SkinnedMeshRenderer>() : null;
            var src = from[i] != null ? from[i].GetComponent<SkinnedMeshRenderer>() : null;
            if (to == null || src == null) continue;
            to.GetSharedMaterials(restyleMats);
            to.sharedMaterials = src.sharedMaterials;
            foreach (var m in restyleMats)
                if (m != null && m.name.EndsWith(" (Instance)", StringComparison.Ordinal)) UnityEngine.Object.Destroy(m);
            restyleMats.Clear();
        }
    }

    /// <summary>
    /// Poses the body before turning its renderers back on, and clears the list so it runs once.
    /// </summary>
    private static void Reveal(Bot b)
    {
        Settle(b);
        foreach (var r in b.Unseen)
            if (r != null) r.forceRenderingOff = false;
        b.Unseen = null;
    }

    /// <summary>Runs the animators forward so the body is in its pose before it shows.</summary>
    private static void Settle(Bot b)
    {
        try
        {
            if (b.Pose != null)
            {
                if (b.PoseParams.Count == 0) b.PoseParams = ParamsOf(b.Pose);
                SetPose(b, "TwoHanded", true);
                SetPose(b, "DoubleSingle", false);
                SetPose(b, "SingleHanded", false);
                SetPose(b, "LeftHanded", false);
            }
            for (int i = 0; i < 4; i++)
            {
                if (b.Anim != null && b.Anim.speed > 0f) b.Anim.Update(0.15f);
                if (b.Pose != null && b.Pose != b.Anim && b.Pose.speed > 0f) b.Pose.Update(0.15f);
            }
        }
        catch { }
    }

    // ------------------------------------------------------------ pool

    private void Despawn(Bot b)
    {
        if (b == null) return;
        if (b.Go != null)
        {
            b.Go.SetActive(false);
            b.Go.GetComponentsInChildren(true, despawnRenderers);
            foreach (var r in despawnRenderers)
            {
                r.GetSharedMaterials(despawnMats);
                foreach (var m in despawnMats)
                    if (m != null && m.name.EndsWith(" (Instance)", StringComparison.Ordinal)) Destroy(m);
            }
            despawnRenderers.Clear();
            despawnMats.Clear();
        }
        Gear.Despawn(b.Go);
    }

    /// <summary>
    /// Matches a stored look against the current config.
    /// </summary>
    private static bool SameLook(string suit, string hat) => suit == Cfg.BotSuit.Value && hat == Cfg.BotHat.Value;

    /// <summary>
    /// Random looks are never pooled, since a kept body could not match a fresh draw.
    /// </summary>
    private static bool Reusable() => Cfg.BotSuit.Value != "random" && Cfg.BotHat.Value != "random";

    /// <summary>Teleports a bot to a new spot with a short dash.</summary>
    private void Hop(Bot b, float t)
    {
        var spot = PickSpot(cur);
        b.DashFrom = b.T.position;
        b.DashTo = arena.Ground(spot.x, spot.z) + Vector3.up * 0.05f;
        b.DashStart = t;
        b.DashUntil = t + DashTime;
        if (b.DashOff == null) b.DashOff = b.Go.GetComponentsInChildren<Collider>(true);
        foreach (var c in b.DashOff)
            if (c != null) c.enabled = false;
        b.Vel = Vector3.zero;
        b.Impact = Vector3.zero;
        b.VY = 0f;
        b.Wish = Vector3.zero;
        b.WishSpeed = 0f;
        b.Health.sync___set_value_health(b.MaxHealth, true);
    }

    /// <summary>
    /// Moves the bot along the dash with health held full; at the end colliders come back and the
    /// bot starts a fresh segment with a new birth time.
    /// </summary>
    private void Dash(Bot b, float t, Vector3 pp)
    {
        var k = Mathf.Clamp01((t - b.DashStart) / DashTime);
        b.T.position = Vector3.Lerp(b.DashFrom, b.DashTo, k);
        var look = pp - b.T.position;
        look.y = 0f;
        if (look.sqrMagnitude > 0.01f) b.T.rotation = Quaternion.LookRotation(look);
        if (b.Health.sync___get_value_health() < b.MaxHealth) b.Health.sync___set_value_health(b.MaxHealth, true);
        if (k < 1f) return;
        b.DashUntil = 0f;
        foreach (var c in b.DashOff)
            if (c != null) c.enabled = true;
        b.SegEnd = t;
        b.Sign = Random.value < 0.5f ? -1 : 1;
        b.HomeDist = 0f;
        b.Born = t;
    }

    /// <summary>Puts a bot back in the pool, or despawns it when it can't be reused.</summary>
    private void Retire(Bot b)
    {
        if (b == null) return;
        Unsmooth(b);
        if (b.DashUntil > 0f && b.DashOff != null)
        {
            foreach (var c in b.DashOff)
                if (c != null) c.enabled = true;
        }
        b.DashUntil = 0f;
        if (b.Go == null || b.Health == null || b.HeadOnly || pool.Count >= PoolMax || !Reusable() || !SameLook(b.Suit, b.HatName))
        {
            Despawn(b);
            return;
        }
        try
        {
            if (b.Anim != null) b.Anim.speed = 1f;
            if (b.Pose != null) b.Pose.speed = 1f;
            if (b.Unseen != null) Reveal(b);
            StripEffects(b.Go, b.Setup);
            b.Go.SetActive(false);
            pool.Push(new Pooled { Go = b.Go, Hat = b.Hat, Suit = b.Suit, HatName = b.HatName });
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Bot body not kept: " + e.Message);
            Despawn(b);
        }
    }

    /// <summary>
    /// Despawns every pooled body.
    /// </summary>
    private void DrainPool()
    {
        while (pool.Count > 0)
        {
            var kept = pool.Pop();
            if (kept.Go != null) Despawn(new Bot { Go = kept.Go });
        }
    }

    /// <summary>
    /// Pops until a usable body appears, despawning stale ones, then clears its death state, sets
    /// health, restores its hat and activates it; null when none is left.
    /// </summary>
    private GameObject TakePooled(Vector3 pos, Quaternion rot, float health)
    {
        while (pool.Count > 0)
        {
            var kept = pool.Pop();
            if (kept.Go == null) continue;
            if (!SameLook(kept.Suit, kept.HatName) || !Reusable())
            {
                Despawn(new Bot { Go = kept.Go });
                continue;
            }
            try
            {
                var go = kept.Go;
                var h = go.GetComponent<PlayerHealth>();
                if (h == null)
                {
                    Despawn(new Bot { Go = go });
                    continue;
                }
                go.transform.SetPositionAndRotation(pos, rot);
                if (RagdollSpawned != null) RagdollSpawned.SetValue(h, false);
                h.sync___set_value_isKilled(false, true);
                h.sync___set_value_isShot(false, true);
                h.sync___set_value_killer(null, true);
                h.sync___set_value_health(health, true);
                h.fullHealth = health;
                if (h.graphics != null && !h.graphics.activeSelf) h.graphics.SetActive(true);
                var setup = go.GetComponent<PlayerSetup>();
                if (setup != null && kept.Hat != null)
                {
                    setup.hat = kept.Hat;
                    kept.Hat.SetActive(true);
                }
                go.SetActive(true);
                takenSuit = kept.Suit;
                takenHat = kept.HatName;
                return go;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Bot body not reused: " + e.Message);
                Despawn(new Bot { Go = kept.Go });
            }
        }
        return null;
    }

    // ------------------------------------------------------------ bots

    private void UpdateBots(FirstPersonController p, float t)
    {
        var dt = Mathf.Min(Time.deltaTime, 0.05f);
        var pp = p.transform.position;
        var eye = p.playerCamera != null ? p.playerCamera.transform.position : pp + Vector3.up * 1.6f;
        for (int i = bots.Count - 1; i >= 0; i--)
        {
            var b = bots[i];
            if (b.Go == null || b.Health == null)
            {
                Despawn(b);
                bots.RemoveAt(i);
                continue;
            }
            if (!b.Dead)
            {
                var health = b.Health.sync___get_value_health();
                if (!(b.DashUntil > 0f))
                {
                    // A teleporting bot counts as killed after losing one player's worth of its
                    // 1000 health: with realHealth 10, at 990 or lower.
                    if (cur != null && cur.Teleport && health > 0f && b.MaxHealth - health >= realHealth)
                    {
                        OnBotKilled(b, t);
                        Sounds.KillUnseen();
                        Hop(b, t);
                    }
                    else if (health <= 0f)
                    {
                        b.Dead = true;
                        b.DeadAt = t;
                        OnBotKilled(b, t);
                    }
                    else if (b.Immortal && health < b.MaxHealth * 0.9f)
                    {
                        b.Health.sync___set_value_health(b.MaxHealth, true);
                    }
                }
            }
            if (b.Dead)
            {
                // DeadAt is this frame's time, so a bot is retired in the same pass it died.
                if (t - b.DeadAt >= 0f)
                {
                    Retire(b);
                    bots.RemoveAt(i);
                }
            }
            else if (b.Expire > 0f && t > b.Expire && state == RunState.Running)
            {
                Retire(b);
                bots.RemoveAt(i);
                if (!cur.Columns) nextSpawnAt = t + (cur.Gap > 0f ? cur.Gap : Random.Range(0.2f, 0.4f));
            }
            else
            {
                // Hats switched off elsewhere are turned back on.
                if (b.Setup != null && b.Setup.hat != null && !b.Setup.hat.activeSelf) b.Setup.hat.SetActive(true);
                if (b.Unseen != null && Time.frameCount >= b.ShowFrame && Time.time >= b.ShowAt) Reveal(b);
                if (b.DashUntil > 0f) Dash(b, t, pp);
                else if (b.Frozen || state != RunState.Running)
                {
                    b.Wish = Vector3.zero;
                    b.WishSpeed = 0f;
                    b.Sliding = false;
                    b.Crouch = false;
                    b.FaceMove = false;
                }
                else Think(b, t, pp);
                Motor(b, dt, eye);
            }
        }
    }

    /// <summary>
    /// Only from the ground; the default speed is 8 times the jump factor, so FG bots jump at 9.2.
    /// </summary>
    private static void Jump(Bot b, float force = -1f)
    {
        if (!b.Grounded) return;
        b.VY = force < 0f ? 8f * b.JumpFactor : force;
        b.Grounded = false;
        b.AirSince = Clock;
        if (b.Anim != null && b.Params.Contains("Jump")) b.Anim.SetTrigger("Jump");
    }

    /// <summary>
    /// One behaviour per scenario; anything unlisted uses float, leap-wall, double-jump or plain
    /// dodge movement by its flags.
    /// </summary>
    private void Think(Bot b, float t, Vector3 pp)
    {
        switch (cur.Id)
        {
            case ScenarioId.EvolvedTracking:
                Evolved(b, t);
                return;
            case ScenarioId.FgFlick:
                FlickMove(b, t, pp);
                return;
            case ScenarioId.RevolverLeap:
                LeapPeek(b, t, pp, 2.4f);
                return;
            case ScenarioId.RevolverAscended:
                StepStrafe(b, t);
                return;
            case ScenarioId.YangtseDuo:
                DodgeMove(b, t, pp, cur.Move);
                StayPaired(b, pp);
                return;
            case ScenarioId.FgPillars:
                PillarRun(b, t);
                return;
            case ScenarioId.LeapTracking:
            case ScenarioId.FrogKilla:
                Leap(b, t, pp);
                return;
            case ScenarioId.BounceHouse:
                if (b.Leaper) Leap(b, t, pp);
                else DodgeMove(b, t, pp, cur.Move);
                return;
            default:
                if (cur.Float)
                {
                    Hover(b, t, pp);
                    return;
                }
                if (cur.LeapWalls)
                {
                    if (b.OutOfCover) Leap(b, t, pp);
                    else LeapPeek(b, t, pp, 3f);
                    return;
                }
                if (cur.DoubleJump)
                {
                    DoubleJumpMove(b, t, pp);
                    return;
                }
                DodgeMove(b, t, pp, cur.Move);
                return;
        }
    }

    /// <summary>Waits in cover, then leaps out sideways and stays out for a while.</summary>
    private void LeapPeek(Bot b, float t, Vector3 pp, float stay)
    {
        if (b.OutOfCover)
        {
            Leap(b, t, pp);
            return;
        }
        b.Wish = Vector3.zero;
        b.WishSpeed = 0f;
        b.Crouch = false;
        b.Sliding = false;
        b.FaceMove = false;
        if (t < b.NextAct || !b.Grounded) return;
        var to = pp - b.T.position;
        to.y = 0f;
        var dir = to.sqrMagnitude > 0.0001f ? to.normalized : Vector3.forward;
        var right = Vector3.Cross(Vector3.up, dir);
        var side = Random.value < 0.5f ? -1 : 1;
        var travel = Random.Range(11f, 16f);
        if (Room(b, right * side) < travel * 0.7f && Room(b, right * -side) > Room(b, right * side)) side = -side;
        var way = right * side;
        b.Sign = side;
        b.SegDir = way;
        b.LeapTravel = Mathf.Max(8f, Mathf.Min(travel, Room(b, way) - 1.5f));
        b.LeapVY = Random.Range(10.5f, 12.5f);
        b.Impact = way * 7f;
        b.SlideUntil = t + Random.Range(0.06f, 0.1f);
        b.LeapPhase = 1;
        b.OutOfCover = true;
        b.Expire = t + stay;
        Leap(b, t, pp);
    }

    /// <summary>
    /// Strafes along its row, reversing three times in four at each new segment and near the zone
    /// edges, while steering z toward its row.
    /// </summary>
    private void StepStrafe(Bot b, float t)
    {
        var st = cur.Move;
        var local = arena.Local(b.T.position);
        if (t >= b.SegEnd && b.Grounded)
        {
            if (Random.value < 0.75f) b.Sign = -b.Sign;
            var isLong = Random.value < st.Long;
            b.SegEnd = t + (isLong ? Random.Range(0.55f, 1f) : Random.Range(st.TapMin, st.TapMax));
            b.SegSpeed = 8.5f;
            b.EdgeAhead = Random.Range(1.5f, 3.2f);
        }
        if ((b.Sign > 0 && local.x > b.ZoneMax.x - b.EdgeAhead) || (b.Sign < 0 && local.x < b.ZoneMin.x + b.EdgeAhead)) b.Sign = -b.Sign;
        var tier = Mathf.Clamp(b.Tier, 0, TierZ.Length - 1);
        // Steers toward the row at 1.2 per metre of offset, capped at 1: 0.5 m off gives 0.6.
        var dz = Mathf.Clamp((TierZ[tier] - local.z) * 1.2f, -1f, 1f);
        b.Crouch = false;
        b.Sliding = false;
        b.FaceMove = false;
        b.Wish = new Vector3(b.SegSpeed > 0f ? b.Sign : 0f, 0f, dz);
        b.WishSpeed = Mathf.Max(b.SegSpeed, Mathf.Abs(dz) > 0.1f ? 3f : 0f);
    }

    /// <summary>
    /// Stands still for FlickStill after spawning, then strafes across the player's view, turning
    /// back near the zone edge at most every half second.
    /// </summary>
    private void FlickMove(Bot b, float t, Vector3 pp)
    {
        b.Sliding = false;
        b.Crouch = false;
        b.FaceMove = false;
        if (t - b.Born < FlickStill)
        {
            b.Wish = Vector3.zero;
            b.WishSpeed = 0f;
            b.Heading = Vector3.zero;
            return;
        }
        var to = pp - b.T.position;
        to.y = 0f;
        var dir = to.sqrMagnitude > 0.0001f ? to.normalized : Vector3.forward;
        var side = Vector3.Cross(Vector3.up, dir) * b.Sign;
        if (b.Grounded && t - b.LastFlip > 0.5f && Outside(b, b.T.position + side * 2f, 0.3f))
        {
            b.Sign = -b.Sign;
            b.LastFlip = t;
            side = -side;
        }
        b.Wish = side;
        b.Heading = side;
        b.WishSpeed = cur.Move != null ? cur.Move.Speed : 5f;
    }

    /// <summary>
    /// True when the world point lies outside the bot's zone shrunk by the margin.
    /// </summary>
    private bool Outside(Bot b, Vector3 world, float margin)
    {
        var l = arena.Local(world);
        return l.x < b.ZoneMin.x + margin || l.x > b.ZoneMax.x - margin || l.z < b.ZoneMin.y + margin || l.z > b.ZoneMax.y - margin;
    }

    /// <summary>
    /// Core dodging. A new segment starts when the current one ends and the bot can steer, or 2 s
    /// late; then jumps, slides and slide jumps are timed, range is kept, nearby bots are pushed
    /// apart, and zone edges reverse or redirect the move.
    /// </summary>
    private void DodgeMove(Bot b, float t, Vector3 pp, Dodge st)
    {
        var to = pp - b.T.position;
        to.y = 0f;
        var dist = to.magnitude;
        var dir = dist > 0.01f ? to / dist : Vector3.forward;
        var right = Vector3.Cross(Vector3.up, dir);
        var airSteer = b.AirControl == Bot.PlayerAir && !b.SlideAir;
        if (t >= b.SegEnd && (b.Grounded || airSteer || t > b.SegEnd + 2f))
        {
            if (b.HomeDist <= 0f) b.HomeDist = dist;
            // 0 at MinDist, 1 at MaxDist: with 5 and 15, a bot at 10 m gives 0.5.
            var far = Mathf.Clamp01((dist - cur.MinDist) / Mathf.Max(1f, cur.MaxDist - cur.MinDist));
            NewSegment(b, t, dir, right, st, far);
            // HoldRange pulls toward the first distance: 3 m farther adds 0.15 inward.
            if (st.HoldRange) b.Radial += Mathf.Clamp((dist - b.HomeDist) / 6f, -1f, 1f) * 0.3f;
        }
        if (b.JumpAt > 0f && t >= b.JumpAt)
        {
            var speed = new Vector2(b.Vel.x, b.Vel.z).magnitude;
            // Waits for full speed before jumping, retrying every 40 ms until 0.15 s before the
            // segment ends.
            if (b.Grounded && speed < 7.2f * b.MoveFactor) b.JumpAt = t < b.SegEnd - 0.15f ? t + 0.04f : 0f;
            else
            {
                b.JumpAt = 0f;
                // Jumps only when the point 0.8 s ahead at current speed stays in the zone.
                if (!Outside(b, b.T.position + b.Vel * 0.8f, 0.2f)) Jump(b);
            }
        }
        if (b.Mode == MoveMode.Slide && t < b.SlideUntil && b.SlideJumped && Outside(b, b.T.position + b.SegDir * 2.5f, 0.3f))
        {
            b.SlideUntil = t;
            b.SegEnd = Mathf.Min(b.SegEnd, t + 0.05f);
        }
        b.Sliding = b.Mode == MoveMode.Slide && t < b.SlideUntil && b.Grounded;
        // A slide with a planned jump leaves the ground once its jump time comes, with a burst
        // forward and a random curve in the air.
        if (b.Mode == MoveMode.Slide && !b.SlideJumped && t >= b.SlideJumpAt)
        {
            b.SlideJumped = true;
            Jump(b);
            b.Sliding = false;
            b.Impact += b.SegDir * 1.6f;
            b.SlideAir = true;
            b.FaceMoveUntil = t + Random.Range(0.04f, 0.1f);
            b.SlideCurve = Random.Range(55f, 110f) * (Random.value < 0.5f ? -1f : 1f);
        }
        b.Crouch = b.Sliding || t < b.CrouchUntil;
        b.FaceMove = (b.Mode == MoveMode.Slide && b.SlideJump && !b.SlideJumped) || t < b.FaceMoveUntil;
        var along = b.Mode == MoveMode.Circle ? right * b.Sign : b.SegDir;
        var radial = b.Radial;
        // Side slides ignore range; other slides never move toward the player; otherwise outside
        // the range the bot steers back at 0.9.
        if (st.SideSlides && b.Mode == MoveMode.Slide) radial = 0f;
        else if (b.Mode == MoveMode.Slide) radial = Mathf.Min(radial, 0f);
        else if (dist < cur.MinDist) radial = -0.9f;
        else if (dist > cur.MaxDist) radial = 0.9f;
        var move = along + dir * radial;
        // With Spread over 4, bots closer than three quarters of it push apart: Spread 8 and a 3 m
        // gap push with 1.6 * 0.5 + 0.4 = 1.2.
        if (cur.Spread > 4f)
        {
            foreach (var other in bots)
            {
                if (other == b || other.Dead || other.T == null) continue;
                var away = b.T.position - other.T.position;
                away.y = 0f;
                var gap = away.magnitude;
                if (gap < cur.Spread * 0.75f && gap > 0.01f)
                    move += away / gap * (1.6f * (1f - gap / (cur.Spread * 0.75f)) + 0.4f);
            }
        }
        var ahead = b.EdgeAhead + (st.Smooth || b.SmoothNow ? 1f : 0f);
        if (b.Mode == MoveMode.Slide)
        {
            // A slide about to leave the zone ends at once and a new segment follows.
            if (b.Grounded && t < b.SegEnd && Outside(b, b.T.position + b.SegDir * 1.5f, 0.3f))
            {
                b.SlideUntil = t;
                b.SlideJumped = true;
                b.Sliding = false;
                b.SegEnd = t;
            }
        }
        else if ((b.Grounded || airSteer) && Outside(b, b.T.position + move.normalized * ahead, 0.3f))
        {
            b.LastFlip = t;
            b.Sign = -b.Sign;
            b.SegDir = -b.SegDir;
            along = -along;
            move = along + dir * radial;
            if (Outside(b, b.T.position + move.normalized * ahead, 0.3f))
            {
                var home = arena.World(new Vector3((b.ZoneMin.x + b.ZoneMax.x) * 0.5f, 0f, (b.ZoneMin.y + b.ZoneMax.y) * 0.5f)) - b.T.position;
                home.y = 0f;
                move = home.normalized;
            }
        }
        // Smooth segments turn at a limited rate; others switch direction at once.
        if ((st.Smooth || b.SmoothNow) && b.Mode != MoveMode.Slide) move = Steer(b, move, dir, Mathf.Min(Time.deltaTime, 0.05f));
        else b.Heading = move;
        b.Wish = move;
        b.WishSpeed = b.Crouch && !b.Sliding ? 5f : b.SegSpeed;
    }

    /// <summary>Turns the heading toward the wanted way at a limited rate, swinging round
    /// through the player's side on a full reversal.</summary>
    private static Vector3 Steer(Bot b, Vector3 want, Vector3 toPlayer, float dt)
    {
        want.y = 0f;
        if (want.sqrMagnitude < 0.0001f) return want;
        want.Normalize();
        if (b.Heading.sqrMagnitude < 0.0001f)
        {
            b.Heading = want;
            return want;
        }
        var angle = Vector3.SignedAngle(b.Heading, want, Vector3.up);
        float turn;
        if (Mathf.Abs(angle) > 150f)
        {
            if (!b.Switching)
            {
                b.Switching = true;
                b.TurnRate = Random.Range(720f, 960f);
            }
            turn = (Vector3.SignedAngle(b.Heading, toPlayer * -b.TurnVia, Vector3.up) >= 0f ? 1f : -1f) *
                   Mathf.Min(b.TurnRate * dt, Mathf.Abs(angle));
        }
        else
        {
            turn = Mathf.Sign(angle) * Mathf.Min(b.TurnRate * dt, Mathf.Abs(angle));
            if (b.Switching && Mathf.Abs(angle) < 30f)
            {
                b.Switching = false;
                b.TurnVia = -b.TurnVia;
            }
        }
        b.Heading = Quaternion.AngleAxis(turn, Vector3.up) * b.Heading;
        return b.Heading;
    }

    /// <summary>
    /// One roll against cumulative chances chooses circle, then slide (only from a fast grounded
    /// strafe at least 0.15 s old), else strafe. ByRange scales times by distance: 0.3 gives 0.7
    /// near and 1.3 far.
    /// </summary>
    private void NewSegment(Bot b, float t, Vector3 dir, Vector3 right, Dodge st, float far)
    {
        var scale = Mathf.Lerp(1f - st.ByRange, 1f + st.ByRange, far);
        var roll = Random.value;
        var upTo = 0f;
        b.JumpAt = 0f;
        b.Radial = Random.Range(-0.25f, 0.25f);
        b.EdgeAhead = Random.Range(1.5f, 3.2f);
        if (roll < (upTo += st.Circle))
        {
            b.Mode = MoveMode.Circle;
            b.Sign = Random.value < 0.5f ? -1 : 1;
            b.SegEnd = t + Random.Range(0.6f, 1.5f);
            b.SegSpeed = st.Speed;
            if (st.Jump > 0f && Random.value < 0.3f) JumpSoon(b, t);
            return;
        }
        if (b.Grounded && b.Mode == MoveMode.Strafe && b.SegSpeed > 7.5f && t - b.SegStart >= 0.15f &&
            new Vector2(b.Vel.x, b.Vel.z).magnitude >= 7.2f * b.MoveFactor &&
            roll < (upTo += st.Slide) && SlideWay(b, dir, right, st))
        {
            b.Mode = MoveMode.Slide;
            b.Impact += b.SegDir * Random.Range(2.8f, 4.5f);
            // A long slide without a jump, or a short slide with a jump 60 to 120 ms in.
            if (!st.SideSlides && (st.Jump <= 0f || Random.value < st.LongSlide))
            {
                var length = Random.Range(1f, 2f);
                b.SlideUntil = t + length;
                b.SlideJumped = true;
                b.SegEnd = t + length + 0.05f;
            }
            else
            {
                b.SlideUntil = t + 0.2f;
                b.SlideJumpAt = t + Random.Range(0.06f, 0.12f);
                b.SlideJumped = false;
                b.SegEnd = t + 0.45f;
            }
            b.SlideJump = !b.SlideJumped;
            b.SegSpeed = st.Speed;
            return;
        }
        b.Mode = MoveMode.Strafe;
        b.SegStart = t;
        // Reverses 78 percent of the time when the last flip is old enough, and may switch to
        // smooth turning.
        if (Random.value < 0.78f && t - b.LastFlip >= st.MinFlip * scale)
        {
            b.Sign = -b.Sign;
            b.LastFlip = t;
            b.SmoothNow = Random.value < st.SmoothChance;
        }
        var lean = Random.value < 0.35f ? Random.Range(-0.45f, 0.45f) : 0f;
        // A third of segments lean up to 0.45 toward or away from the player.
        b.SegDir = (right * b.Sign + dir * lean).normalized;
        var isLong = Random.value < st.Long;
        b.SegEnd = t + (isLong ? Random.Range(0.55f, 1.1f) : Random.Range(st.TapMin, st.TapMax)) * scale;
        b.SegSpeed = Random.value < st.Walk ? 7f : st.Speed;
        if (Random.value < st.Jump) JumpSoon(b, t);
    }

    /// <summary>
    /// Tries the bot's own side, then the other; a way needs 6 m inside the zone. Some slides go
    /// backwards and sideways instead.
    /// </summary>
    private bool SlideWay(Bot b, Vector3 dir, Vector3 right, Dodge st)
    {
        var anyWay = Random.value < st.SlideAny;
        var lean = st.SideSlides ? 0f : Random.Range(-0.3f, 0f);
        var back = Random.Range(0.15f, 0.5f);
        for (int i = 0; i < 2; i++)
        {
            var side = i == 0 ? b.Sign : -b.Sign;
            var way = anyWay ? (-dir + right * side * back).normalized : (right * side + dir * lean).normalized;
            if (!Outside(b, b.T.position + way * 6f, 0.3f))
            {
                b.Sign = side;
                b.SegDir = way;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Walks along its row and moves between rows every 2.2 to 4.5 s: the bottom row goes up, the
    /// top down and the middle ones either way. Going up jumps at 12.5 and holds z for 0.3 s so the
    /// bot clears the step edge.
    /// </summary>
    private void Evolved(Bot b, float t)
    {
        var st = cur.Move;
        var local = arena.Local(b.T.position);
        if (b.Tier == b.TargetTier && t >= b.NextAct && b.Grounded)
        {
            if (b.Tier == 0) b.TargetTier = 1;
            else if (b.Tier == 3) b.TargetTier = 2;
            else b.TargetTier = b.Tier + (Random.value < 0.5f ? -1 : 1);
            if (b.TargetTier > b.Tier)
            {
                Jump(b, 12.5f);
                b.HoldZUntil = t + 0.3f;
                b.Climb = true;
            }
            b.NextAct = t + Random.Range(2.2f, 4.5f);
        }
        if (b.Grounded && t - b.AirSince > 0.05f) b.Climb = false;
        if (t >= b.SegEnd && b.Grounded)
        {
            if (Random.value < 0.8f) b.Sign = -b.Sign;
            var isLong = Random.value < st.Long;
            b.SegEnd = t + (isLong ? Random.Range(0.55f, 1f) : Random.Range(st.TapMin, st.TapMax));
            b.SegSpeed = 8.5f;
            b.EdgeAhead = Random.Range(1.5f, 3.2f);
            if (b.Tier == b.TargetTier && Random.value < st.Jump &&
                new Vector2(b.Vel.x, b.Vel.z).magnitude >= 7.2f * b.MoveFactor) Jump(b);
            b.CrouchUntil = 0f;
        }
        b.Crouch = t < b.CrouchUntil;
        if ((b.Sign > 0 && local.x > b.ZoneMax.x - b.EdgeAhead) || (b.Sign < 0 && local.x < b.ZoneMin.x + b.EdgeAhead)) b.Sign = -b.Sign;
        var offZ = TierZ[b.TargetTier] - local.z;
        var dz = t < b.HoldZUntil ? 0f : Mathf.Clamp(offZ * 1.2f, -1f, 1f);
        // Within 0.35 m of the target row the bot counts as on it.
        if (Mathf.Abs(offZ) < 0.35f) b.Tier = b.TargetTier;
        b.Wish = new Vector3(b.SegSpeed > 0f ? b.Sign : 0f, 0f, dz);
        b.WishSpeed = b.Crouch ? 5f : Mathf.Max(b.SegSpeed, Mathf.Abs(dz) > 0.1f ? 8.5f : 0f);
    }

    /// <summary>Strafes, then slides into a long sideways leap: 0 strafing, 1 sliding, 2 in the air.</summary>
    private void Leap(Bot b, float t, Vector3 pp)
    {
        var to = pp - b.T.position;
        to.y = 0f;
        var dist = to.magnitude;
        var dir = dist > 0.01f ? to / dist : Vector3.forward;
        var right = Vector3.Cross(Vector3.up, dir);
        b.FaceMove = b.LeapPhase != 0;
        if (b.LeapPhase == 0)
        {
            b.Crouch = false;
            b.Sliding = false;
            if (t >= b.SegEnd)
            {
                if (Random.value < 0.7f) b.Sign = -b.Sign;
                b.SegEnd = t + Random.Range(0.2f, 0.5f);
                b.SegSpeed = Random.value < 0.6f ? 8.5f : 7f;
            }
            b.Wish = right * b.Sign;
            b.WishSpeed = b.SegSpeed;
            if (t >= b.NextAct && b.Grounded)
            {
                var side = Random.value < 0.75f ? -b.Sign : b.Sign;
                var steep = Random.value < 0.25f;
                var radial = steep ? (Random.value < 0.5f ? 0.6f : -0.6f) : Random.Range(-0.2f, 0.2f);
                // Outside the range the leap aims back in by at least 0.4.
                if (dist > cur.MaxDist) radial = Mathf.Abs(radial) + 0.4f;
                else if (dist < cur.MinDist) radial = -Mathf.Abs(radial) - 0.4f;
                var scale = cur.Move != null ? cur.Move.LeapScale : 1f;
                var travel = (steep ? Random.Range(10.8f, 16.2f) : Random.Range(11.7f, 19.8f)) * scale;
                var way = (right * side + dir * radial).normalized;
                var otherWay = (right * -side + dir * radial).normalized;
                if (Room(b, way) < travel * 0.7f && Room(b, otherWay) > Room(b, way))
                {
                    way = otherWay;
                    side = -side;
                }
                b.Sign = side;
                b.SegDir = way;
                // The leap never drops below 8.1 m times the scale, even when room is short.
                b.LeapTravel = Mathf.Max(8.1f * scale, Mathf.Min(travel, Room(b, way) - 1.5f));
                b.LeapVY = Random.Range(10.5f, 13.5f);
                b.Impact = way * 7f;
                b.SlideUntil = t + Random.Range(0.08f, 0.16f);
                b.LeapPhase = 1;
            }
        }
        else if (b.LeapPhase == 1)
        {
            b.Sliding = true;
            b.Crouch = true;
            b.Wish = b.SegDir;
            b.WishSpeed = 8.5f;
            if (t >= b.SlideUntil)
            {
                b.Sliding = false;
                b.Crouch = false;
                var vy = b.LeapVY;
                // The launch speed gives the peak with 20 rising gravity; falling uses 30. At 12:
                // peak 3.6 m, air time 0.6 + 0.49 ≈ 1.09 s, so a 15 m leap needs 15 / 0.82 ≈ 18.3
                // of push, under the cap of 28.
                var peak = vy * vy / 40f;
                var airTime = vy / 20f + Mathf.Sqrt(2f * peak / 30f);
                b.Impact = b.SegDir * Mathf.Min(28f, b.LeapTravel / (airTime * 0.75f));
                b.Vel = Vector3.zero;
                Jump(b, vy);
                b.LeapPhase = 2;
            }
        }
        else
        {
            b.Wish = Vector3.zero;
            b.WishSpeed = 0f;
            if (b.Grounded && t - b.AirSince > 0.12f)
            {
                b.LeapPhase = 0;
                // After landing the bot pauses briefly, sometimes longer, before the next leap.
                b.NextAct = t + (Random.value < 0.6f ? Random.Range(0.08f, 0.2f) : Random.Range(0.35f, 0.8f));
            }
        }
    }

    /// <summary>Keeps the two bots of a pair within <see cref="DuoAngle"/> of each other as seen by the player.</summary>
    private void StayPaired(Bot b, Vector3 pp)
    {
        Bot mate = null;
        foreach (var other in bots)
        {
            if (other != b && !other.Dead && other.T != null)
            {
                mate = other;
                break;
            }
        }
        if (mate == null) return;
        var mine = b.T.position - pp;
        var theirs = mate.T.position - pp;
        mine.y = theirs.y = 0f;
        if (mine.sqrMagnitude < 0.01f || theirs.sqrMagnitude < 0.01f) return;
        var apart = Vector3.SignedAngle(theirs, mine, Vector3.up);
        if (Mathf.Abs(apart) <= DuoAngle) return;
        var right = Vector3.Cross(Vector3.up, mine.normalized);
        var side = apart > 0f ? -1 : 1;
        b.Sign = side;
        b.Wish = right * side;
        b.WishSpeed = 8.5f;
        b.Sliding = false;
    }

    /// <summary>
    /// Sideways toward the current side, bending in or out when off range, and reversing with under
    /// 3 m of room.
    /// </summary>
    private Vector3 HopDir(Bot b, Vector3 pp)
    {
        var to = pp - b.T.position;
        to.y = 0f;
        var dist = to.magnitude;
        var dir = dist > 0.01f ? to / dist : Vector3.forward;
        var right = Vector3.Cross(Vector3.up, dir);
        var radial = 0f;
        if (dist > cur.MaxDist) radial = 0.45f;
        else if (dist < cur.MinDist) radial = -0.45f;
        if (Room(b, right * b.Sign) < 3f) b.Sign = -b.Sign;
        return (right * b.Sign + dir * radial).normalized;
    }

    /// <summary>
    /// Waits until NextAct, then runs along x at 8.5 and expires on passing LeapTravel: with Sign
    /// -1 and LeapTravel -8.65, x -9 gives 0.35 and stops.
    /// </summary>
    private void PillarRun(Bot b, float t)
    {
        b.Crouch = false;
        b.Sliding = false;
        b.FaceMove = false;
        b.WishSpeed = 8.5f;
        var x = arena.Local(b.T.position).x;
        if (t < b.NextAct)
        {
            b.Wish = Vector3.zero;
            return;
        }
        b.Wish = new Vector3(b.Sign, 0f, 0f);
        if ((x - b.LeapTravel) * b.Sign >= 0f)
        {
            b.Wish = Vector3.zero;
            b.Expire = t;
        }
    }

    /// <summary>
    /// Holds a target height with a spring: 2 m below target pushes up at 6, capped at LeapVY; a
    /// new height and speed limit come every 0.4 to 1.2 s.
    /// </summary>
    private void Hover(Bot b, float t, Vector3 pp)
    {
        b.Crouch = false;
        b.Sliding = false;
        b.FaceMove = false;
        var st = cur.Move;
        if (t >= b.SegEnd)
        {
            if (Random.value < 0.65f) b.Sign = -b.Sign;
            b.SegEnd = t + Random.Range(st.TapMin, st.TapMax);
        }
        if (t >= b.NextAct)
        {
            b.LeapTravel = Random.Range(1.5f, 6.5f);
            b.LeapVY = Random.Range(2.5f, 5.5f);
            b.NextAct = t + Random.Range(0.4f, 1.2f);
        }
        b.Wish = HopDir(b, pp);
        b.WishSpeed = 8.5f;
        var height = b.T.position.y - b.HoverFloor;
        b.VY = Mathf.Clamp((b.LeapTravel - height) * 3f, -b.LeapVY, b.LeapVY);
        b.Grounded = false;
    }

    /// <summary>Plays a recorded double jump clip in a direction where it fits inside the zone.</summary>
    private void DoubleJumpMove(Bot b, float t, Vector3 pp)
    {
        if (b.Clip != null) return;
        DodgeMove(b, t, pp, cur.Move);
        if (!b.Grounded || t < b.NextAct || Clock - b.AirSince < 0.15f) return;
        var clip = DoubleJumps.Clips[Random.Range(0, DoubleJumps.Clips.Length)];
        var frames = clip.Length / 7;
        var mirror = Random.value < 0.5f;
        var ways = new List<Vector3>();
        var flat = new Vector3(b.Vel.x, 0f, b.Vel.z);
        if (flat.magnitude > 2f) ways.Add(flat.normalized);
        var across = arena.World(Vector3.right) - arena.World(Vector3.zero);
        across.y = 0f;
        across.Normalize();
        ways.Add(across);
        ways.Add(-across);
        for (int i = 0; i < 6; i++)
        {
            var a = Random.Range(0f, 360f) * Mathf.Deg2Rad;
            ways.Add(new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)));
        }
        foreach (var way in ways)
        {
            for (int m = 0; m < 2; m++)
            {
                var flip = m == 0 ? mirror : !mirror;
                var side = Vector3.Cross(Vector3.up, way) * (flip ? -1f : 1f);
                var fits = true;
                for (int f = 0; f < frames && fits; f += 4)
                {
                    var row = f * 7;
                    if (Outside(b, b.T.position + way * clip[row] + side * clip[row + 2], 1f)) fits = false;
                }
                if (!fits) continue;
                b.Clip = clip;
                b.ClipStart = Clock;
                b.ClipFrom = b.T.position;
                b.ClipH = way;
                b.ClipS = side;
                b.ClipJumped = false;
                b.Grounded = false;
                b.Sliding = false;
                b.FaceMove = false;
                if (b.Anim != null && b.Params.Contains("Jump")) b.Anim.SetTrigger("Jump");
                // A clip runs 0.02 s per frame, plus a rest of 0.5 to 1.4 s.
                b.NextAct = t + frames * 0.02f + Random.Range(0.5f, 1.4f);
                return;
            }
        }
        b.NextAct = t + 0.3f;
    }

    /// <summary>Moves along the playing clip. False once the clip has ended.</summary>
    private bool ClipStep(Bot b, float dt)
    {
        var clip = b.Clip;
        var frames = clip.Length / 7;
        var pos = (Clock - b.ClipStart) / 0.02f;
        var frame = Mathf.FloorToInt(pos);
        if (frame >= frames - 1)
        {
            var end = (frames - 1) * 7;
            b.Vel = b.ClipH * clip[end + 3] + b.ClipS * clip[end + 5];
            b.VY = -6f;
            b.Clip = null;
            b.Crouch = false;
            return false;
        }
        var w = pos - frame;
        var row = frame * 7;
        var next = row + 7;
        float Sample(int o) => clip[row + o] + (clip[next + o] - clip[row + o]) * w;
        var target = b.ClipFrom + b.ClipH * Sample(0) + Vector3.up * Sample(1) + b.ClipS * Sample(2);
        // The jump animation plays when vertical speed rises by over 5 between frames, after the
        // first 0.1 s.
        if (!b.ClipJumped && clip[next + 4] - clip[row + 4] > 5f && Clock - b.ClipStart > 0.1f)
        {
            b.ClipJumped = true;
            if (b.Anim != null && b.Params.Contains("Jump")) b.Anim.SetTrigger("Jump");
        }
        b.Vel = b.ClipH * Sample(3) + b.ClipS * Sample(5);
        b.VY = Sample(4);
        b.Crouch = clip[row + 6] > 0.5f;
        var move = target - b.T.position;
        // The sideways part of each step is clamped to the zone.
        var inZone = Clamp(arena.Local(b.T.position + move), b.ZoneMin, b.ZoneMax);
        var flat = arena.World(inZone) - b.T.position;
        move.x = flat.x;
        move.z = flat.z;
        b.CC.Move(move);
        b.Grounded = false;
        return true;
    }

    /// <summary>Free metres in a direction before the zone edge, up to 30.</summary>
    private float Room(Bot b, Vector3 dir)
    {
        for (float m = 1f; m <= 30f; m++)
            if (Outside(b, b.T.position + dir * m, 0.5f)) return m - 1f;
        return 30f;
    }

    /// <summary>
    /// Bots without an active controller are neither moved nor animated.
    /// </summary>
    private void Motor(Bot b, float dt, Vector3 eye)
    {
        if (b.CC == null || !b.CC.enabled) return;
        Simulate(b, dt);
        Animate(b, dt, eye);
    }

    /// <summary>
    /// Plays a double-jump clip when one is active; otherwise eases velocity toward the intent,
    /// slows near zone edges, applies gravity and the impact push, clamps to the zone and moves the
    /// controller.
    /// </summary>
    private void Simulate(Bot b, float dt)
    {
        if (b.Clip != null && ClipStep(b, dt)) return;
        var wish = b.Wish;
        wish.y = 0f;
        var target = wish.sqrMagnitude > 0.0001f ? wish.normalized * b.WishSpeed * b.MoveFactor : Vector3.zero;
        // Ground and climbing use accelerate, brake or decelerate rates; the air uses its rate
        // times air control.
        var accel = b.Grounded || b.Climb
            ? (target == Vector3.zero ? (Clock < b.BrakeUntil ? Bot.Brake : Bot.Decel) : Bot.Accel)
            : Bot.AirAccel * b.AirControl;
        b.Vel = Vector3.Lerp(b.Vel, target, 1f - Mathf.Exp(-accel * dt));
        b.Vel.y = 0f;

        // ease off near the zone edges
        var local = arena.Local(b.T.position);
        var step = arena.Local(b.T.position + b.Vel) - local;
        // Within 1 m of an edge, outward speed is cut by 1 - e^(-60 dt), about 62 percent a frame
        // at 60 fps.
        var damp = 1f - Mathf.Exp(-60f * dt);
        var near = false;
        if ((step.x > 0f && local.x > b.ZoneMax.x - 1f) || (step.x < 0f && local.x < b.ZoneMin.x + 1f))
        {
            step.x -= step.x * damp;
            near = true;
        }
        if ((step.z > 0f && local.z > b.ZoneMax.y - 1f) || (step.z < 0f && local.z < b.ZoneMin.y + 1f))
        {
            step.z -= step.z * damp;
            near = true;
        }
        if (near)
        {
            b.Vel = arena.World(local + step) - arena.World(local);
            b.Vel.y = 0f;
        }

        // Sliding and the 0.35 s after a slide landing allow 13.5, scaled by the move factor.
        var cap = (b.Sliding || Clock - b.SlideLandAt < 0.35f ? 13.5f : Bot.GroundSpeed) * b.MoveFactor;
        if (b.Grounded)
        {
            var flat = new Vector3(b.Vel.x, 0f, b.Vel.z);
            if (flat.magnitude > Bot.GroundSpeed * b.MoveFactor) b.Vel = flat.normalized * (Bot.GroundSpeed * b.MoveFactor);
        }
        if (!b.Grounded && b.SlideAir && b.SlideCurve != 0f)
        {
            var curve = Quaternion.AngleAxis(b.SlideCurve * dt, Vector3.up);
            b.Vel = curve * b.Vel;
            b.Impact = curve * b.Impact;
        }
        if (b.Grounded && b.VY < 0f) b.VY = -6f;
        // Rising leaps and climbs fall at 20, everything else at 30, scaled by the bot's gravity.
        b.VY -= (b.VY > 0f && (b.LeapPhase != 0 || b.Climb) ? 20f : 30f) * b.Gravity * dt;
        var vel = b.Vel + new Vector3(b.Impact.x, 0f, b.Impact.z);
        if (b.Grounded && vel.magnitude > cap) vel = vel.normalized * cap;
        var move = vel * dt;
        move.y = b.VY * dt;
        var from = b.T.position;
        var to = arena.Local(from + move);
        // Hitting a zone side zeroes that axis of velocity and push, so the bot doesn't keep
        // pressing.
        if (to.x < b.ZoneMin.x || to.x > b.ZoneMax.x)
        {
            b.Vel.x = 0f;
            b.Impact.x = 0f;
        }
        if (to.z < b.ZoneMin.y || to.z > b.ZoneMax.y)
        {
            b.Vel.z = 0f;
            b.Impact.z = 0f;
        }
        to = Clamp(to, b.ZoneMin, b.ZoneMax);
        var flatMove = arena.World(to) - from;
        move.x = flatMove.x;
        move.z = flatMove.z;
        var flags = b.CC.Move(move);
        var grounded = b.CC.isGrounded || (flags & CollisionFlags.Below) != 0;
        if ((flags & CollisionFlags.Above) != 0 && b.VY > 0f) b.VY = 0f;
        if (grounded && !b.Grounded)
        {
            b.AirSince = Clock;
            if (b.SlideAir)
            {
                b.SlideAir = false;
                b.SlideLandAt = Clock;
            }
        }
        b.Grounded = grounded;
        if (grounded) b.Impact.y = 0f;
        // Push fades slowly in the air, slower still after a slide jump, and fastest on the
        // ground.
        b.Impact = Vector3.Lerp(b.Impact, Vector3.zero, (!grounded ? (b.SlideAir ? 0.75f : 0.5f) : (b.Sliding ? 2f : 5f)) * dt);
        if (b.Impact.magnitude < 0.2f) b.Impact = Vector3.zero;
    }

    /// <summary>
    /// Turns the bot toward the player, or along its motion when FaceMove is set, sizes the capsule
    /// for stance and feeds speed, stance and look pitch to the animator.
    /// </summary>
    private void Animate(Bot b, float dt, Vector3 eye)
    {
        var face = eye - b.T.position;
        face.y = 0f;
        var inAir = !b.Grounded;
        if (b.FaceMove && (!inAir || b.SlideAir))
        {
            var moving = inAir ? b.Vel + b.Impact : b.SegDir;
            moving.y = 0f;
            if (moving.sqrMagnitude > 0.01f) face = moving;
        }
        if (face.sqrMagnitude > 0.01f)
        {
            var look = Quaternion.LookRotation(face);
            if (b.SlideAir && !b.FaceMove) b.T.rotation = Quaternion.Slerp(b.T.rotation, look, 1f - Mathf.Exp(-15f * dt));
            else b.T.rotation = Quaternion.RotateTowards(b.T.rotation, look, 900f * dt);
        }
        // Slides shrink the capsule to 45 percent, crouches to 55, at 8 per second, with the
        // centre lowered by half the loss.
        var height = b.Sliding ? b.StandHeight * 0.45f : b.Crouch ? b.StandHeight * 0.55f : b.StandHeight;
        if (b.StandHeight > 0f && !Mathf.Approximately(b.CC.height, height))
        {
            var h = Mathf.MoveTowards(b.CC.height, height, 8f * dt);
            b.CC.height = h;
            var center = b.StandCenter;
            center.y -= (b.StandHeight - h) * 0.5f;
            b.CC.center = center;
        }
        if (b.Anim == null) return;
        if (b.Params.Count == 0) b.Params = ParamsOf(b.Anim);
        if (b.Pose != null && b.PoseParams.Count == 0) b.PoseParams = ParamsOf(b.Pose);
        var speed = new Vector2(b.Vel.x + b.Impact.x, b.Vel.z + b.Impact.z).magnitude;
        speed /= Mathf.Max(0.5f, b.MoveFactor);
        // Speed 5.5 gives 0.5, 7 gives 0.75, 8.5 and up gives 1.
        var blend = speed < 0.1f ? 0f
            : speed <= 5.5f ? Mathf.Lerp(0f, 0.5f, speed / 5.5f)
            : Mathf.Lerp(0.5f, 1f, Mathf.Clamp01((speed - 5.5f) / 3f));
        // Rises at 5 a second but falls at 2.5, so stops ease out.
        b.AnimSpeed = Mathf.MoveTowards(b.AnimSpeed, blend, (blend > b.AnimSpeed ? 5f : 2.5f) * dt);
        var floating = cur != null && cur.Float;
        if (floating) b.AnimSpeed = 1f;
        if (b.HeadOnly) b.AnimSpeed = 0f;
        var toEye = eye - (b.T.position + Vector3.up * 1.6f);
        var pitch = toEye.sqrMagnitude > 0.01f ? Mathf.Asin(Mathf.Clamp(toEye.normalized.y, -1f, 1f)) * Mathf.Rad2Deg : 0f;
        // Look pitch maps ±90 degrees to ±1, lowered in the air and raised when running fast
        // upright.
        var vertical = b.HeadOnly ? 0f : pitch / 90f + (inAir ? -0.15f : speed > 7f && !b.Crouch ? 0.3f : 0f);
        SetBool(b, "Grounded", b.Grounded || floating);
        SetBool(b, "Crouch", b.Crouch && !b.Sliding);
        SetBool(b, "Slide", b.Sliding);
        SetBool(b, "LeanLeft", false);
        SetBool(b, "LeanRight", false);
        SetFloat(b, "MovementSpeed", b.AnimSpeed);
        SetFloat(b, "Vertical", vertical);
        if (b.Pose != null)
        {
            SetPose(b, "TwoHanded", true);
            SetPose(b, "DoubleSingle", false);
            SetPose(b, "SingleHanded", false);
            SetPose(b, "LeftHanded", false);
        }
    }

    /// <summary>
    /// Sets only existing parameters and only when the value differs.
    /// </summary>
    private static void SetPose(Bot b, string n, bool v)
    {
        if (b.PoseParams.Contains(n) && b.Pose.GetBool(n) != v) b.Pose.SetBool(n, v);
    }

    private static void SetBool(Bot b, string n, bool v)
    {
        if (b.Params.Contains(n)) b.Anim.SetBool(n, v);
    }

    private static void SetFloat(Bot b, string n, float v)
    {
        if (b.Params.Contains(n)) b.Anim.SetFloat(n, v);
    }

    // ------------------------------------------------------------ helpers

    private sealed class DistanceOrder : IComparer<RaycastHit>
    {
        /// <summary>
        /// Orders hits by distance for RayBot.
        /// </summary>
        public int Compare(RaycastHit a, RaycastHit b) => a.distance.CompareTo(b.distance);
    }

    /// <summary>Holds a one-shot sound, then fades it out and removes it.</summary>
    private sealed class FadeOut : MonoBehaviour
    {
        private AudioSource src;
        private float holdUntil, fadeLen, startVol;

        /// <summary>
        /// Holds the volume for hold seconds, then fades it to zero over at least 0.01 s.
        /// </summary>
        public void Begin(AudioSource source, float hold, float fade)
        {
            src = source;
            startVol = source.volume;
            holdUntil = Time.time + hold;
            fadeLen = Mathf.Max(0.01f, fade);
        }

        /// <summary>
        /// Removes itself once the source is gone, has stopped or finished fading.
        /// </summary>
        private void Update()
        {
            if (src == null)
            {
                Destroy(gameObject);
                return;
            }
            var k = (Time.time - holdUntil) / fadeLen;
            if (k <= 0f) return;
            if (k >= 1f || !src.isPlaying)
            {
                Destroy(gameObject);
                return;
            }
            src.volume = startVol * (1f - k);
        }
    }
}
