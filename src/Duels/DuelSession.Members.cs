/*
 * Holds the fields and nested types that the other parts of DuelSession read and write, plus three
 * small gun game helpers. Per-player state is keyed by the ulong player id that Net.Me and the
 * host's messages also use. Handles to private members of the game's and FishNet's types are
 * looked up by name once, when the class is first used, and are shared by every session. Timers
 * and counters start at -1 or -10 so that they sit below any real time or count. OnLevel applies a
 * host's level message to the Board row and then to the HUD.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using Cymerio.AimTrainer;
using FishNet.Component.Transforming;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace Cymerio.Duels
{
    // The state the other parts of DuelSession share: the match's rows, its rosters, its buffers, and the
    // game members found by name.
    internal sealed partial class DuelSession : MonoBehaviour
    {
        // One player's row on the board.
        internal sealed class Line
        {
            /// <summary>
            /// Level is a zero-based index on the gun game ladder, which OnLevel clamps to
            /// 0..GunGame.Last; Assists is overwritten with whatever count the host sends.
            /// </summary>
            public int Kills, Deaths, Shots, Hits, Lives, Level, Assists;
            public float Pct;               // smash damage
            public int State;               // 0 fighting, 1 knocked out and coming back, 2 out of lives
            /// <summary>
            /// Four entries each, the same length as Kit, so each gun of the smash kit has its own
            /// count.
            /// </summary>
            public readonly int[] GunShots = new int[4], GunHits = new int[4], GunKos = new int[4];
            public readonly float[] GunDealt = new float[4];
        }

        // A lightning beam as drawn here: three lines on the same points and two hum sources.
        sealed class BeamView
        {
            /// <summary>
            /// The three LineRenderers draw the same points, which lets a wide haze, a glow and a
            /// thin core be layered on one path.
            /// </summary>
            public GameObject Go;
            public LineRenderer Haze, Glow, Line;
            public AudioSource Hum, Hum2;
            public bool On, HasYaw;
            public Vector3 Shown, End;       // arena space
            public float Yaw, Seen, Level, NextJitter;
            /// <summary>
            /// One offset per beam point, the same count as beamPts and widthKeys.
            /// </summary>
            public readonly Vector2[] Wobble = new Vector2[BeamPoints];
        }

        // A bounce shot in flight.
        sealed class BoostShot
        {
            public Vector3 Pos, Dir;
            public float Age;
        }

        // Our own smash rocket, flown here so its blast lands where we saw it.
        sealed class Rocket
        {
            public Vector3 Pos, Dir;
            public bool Drag, Falls;
            public float Speed, Friction, Grav, GravRate, Age;
        }

        // How a gun of the smash kit knocks: percent added a hit, and the push at 0% and per percent.
        struct Knockback
        {
            public float Gain, Base, Growth;
        }

        // What a sender may still spend, and when it was last topped up.
        sealed class Budget
        {
            public float Left, At;
        }

        // What was switched off to hide a body out of the fight.
        sealed class Hidden
        {
            public readonly List<Collider> Colliders = new List<Collider>();
            public readonly List<Renderer> Renderers = new List<Renderer>();
        }

        // A remote player's poses as they arrive, and how their body is eased onto them.
        sealed class RemotePose
        {
            /// <summary>
            /// Poses in the order they were received.
            /// </summary>
            public readonly List<PoseSnap> Snaps = new List<PoseSnap>();
            /// <summary>
            /// Starts at the lowest int, so any sequence number compares above it.
            /// </summary>
            public int LastSeq = int.MinValue;
            /// <summary>
            /// Offset starts at double.MaxValue, so any measured offset is smaller than it. ShownAt
            /// starts at -1, below any time.
            /// </summary>
            public double Offset = double.MaxValue, LastRecv, ShownAt = -1d;
            /// <summary>
            /// The default must name DuelSession.EaseTime in full, because an unqualified EaseTime
            /// here would mean this field itself, and a field initializer cannot read an instance
            /// field.
            /// </summary>
            public float Rtt, EaseYaw, ShownYaw, EaseTime = DuelSession.EaseTime;
            public Vector3 Ease, Shown;
        }

        /// <summary>
        /// One received pose: its time, position and velocity, and its yaw with the yaw's rate of
        /// change.
        /// </summary>
        struct PoseSnap
        {
            public double T;
            public Vector3 Pos, Vel;
            public float Yaw, YawRate;
        }

        // A NetworkTransform's own teleport settings, kept to put back.
        struct NtWas
        {
            /// <summary>
            /// Mirrors the three NetworkTransform fields that NtTeleport, NtThreshold and
            /// NtExtrapolation reach, so that their values can be written back as they were.
            /// </summary>
            public bool Teleport;
            public float Threshold;
            public ushort Extrapolation;
        }

        const string Protocol = "8";

        // The smash kit, in slot order.
        static readonly GunKind[] Kit = { GunKind.Kusma, GunKind.Smith, GunKind.Shotgun, GunKind.Rocket };

        // Spawn variants: the spot itself, then a step to each side.
        static readonly Vector3[] SmallOffsets =
        {
            Vector3.zero, new Vector3(1.2f, 0f, 0.6f), new Vector3(-1.2f, 0f, -0.6f), new Vector3(0.6f, 0f, -1.2f), new Vector3(-0.6f, 0f, 1.2f),
        };

        // The percent's colour: white, yellow, orange, red.
        static readonly float[] PctAt = { 0f, 50f, 100f, 150f };
        /// <summary>
        /// Pairs with PctAt index by index. For example, 75% lies between the yellow stop at 50 and
        /// the orange stop at 100.
        /// </summary>
        static readonly Color[] PctStops = { Color.white, new Color(1f, 0.9f, 0.3f), new Color(1f, 0.55f, 0.15f), new Color(0.95f, 0.15f, 0.1f) };

        // Turns tried for a gun game spawn, its own facing first.
        static readonly float[] viewTurns = { 0f, 45f, -45f, 90f, -90f, 135f, -135f, 180f };

        /// <summary>
        /// AccessTools.Field finds a member by its name whatever its access level, and yields null
        /// when no such field exists.
        /// </summary>
        static readonly FieldInfo FpArmsField = AccessTools.Field(typeof(PlayerSetup), "fpArms");
        static readonly FieldInfo SetupCameras = AccessTools.Field(typeof(PlayerSetup), "cameras");
        static readonly FieldInfo CamTimer = AccessTools.Field(typeof(KillCam), "timer");
        static readonly FieldInfo CamFree = AccessTools.Field(typeof(KillCam), "freeCam");
        /// <summary>
        /// Collects every instance field declared on KillCam, public or not, whose type is
        /// TextMeshProUGUI or derives from it. Private fields of KillCam's base classes are not
        /// included in what GetFields returns.
        /// </summary>
        static readonly FieldInfo[] CamTexts = Array.FindAll(typeof(KillCam).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
            f => typeof(TextMeshProUGUI).IsAssignableFrom(f.FieldType));
        static readonly FieldInfo LeanLeft = AccessTools.Field(typeof(FirstPersonController), "isLeaningLeft");
        static readonly FieldInfo LeanRight = AccessTools.Field(typeof(FirstPersonController), "isLeaningRight");
        /// <summary>
        /// Private state of the game's predicted projectile: its age, owner, gun, hit mask, radius,
        /// graph, blast audio and flight model. The flight model fields match what a Rocket
        /// carries.
        /// </summary>
        static readonly FieldInfo ProjPassed = AccessTools.Field(typeof(PredictedProjectile), "passedTime");
        static readonly FieldInfo ProjRoot = AccessTools.Field(typeof(PredictedProjectile), "rootObject");
        static readonly FieldInfo ProjGun = AccessTools.Field(typeof(PredictedProjectile), "gun");
        static readonly FieldInfo ProjMask = AccessTools.Field(typeof(PredictedProjectile), "hitMask");
        static readonly FieldInfo ProjRadius = AccessTools.Field(typeof(PredictedProjectile), "radius");
        static readonly FieldInfo ProjGraph = AccessTools.Field(typeof(PredictedProjectile), "graph");
        static readonly FieldInfo ProjAudio = AccessTools.Field(typeof(PredictedProjectile), "explosionAudio");
        static readonly FieldInfo ProjPhysics = AccessTools.Field(typeof(PredictedProjectile), "usePhysics");
        static readonly FieldInfo ProjSpeed = AccessTools.Field(typeof(PredictedProjectile), "speed");
        static readonly FieldInfo ProjFriction = AccessTools.Field(typeof(PredictedProjectile), "friction");
        static readonly FieldInfo ProjUseGravity = AccessTools.Field(typeof(PredictedProjectile), "useGravity");
        static readonly FieldInfo ProjGravStart = AccessTools.Field(typeof(PredictedProjectile), "startGravity");
        static readonly FieldInfo ProjGravity = AccessTools.Field(typeof(PredictedProjectile), "gravity");
        /// <summary>
        /// The launcher's projectile prefab and its launch force.
        /// </summary>
        static readonly FieldInfo LauncherProjectile = AccessTools.Field(typeof(DualLauncher), "projectile");
        static readonly FieldInfo LauncherForce = AccessTools.Field(typeof(DualLauncher), "launchForce");
        /// <summary>
        /// FishNet NetworkTransform internals: the queue of goals, whether that queue is ready, the
        /// last data received from the server and from a client, and the current goal.
        /// </summary>
        static readonly FieldInfo NtGoalQueue = AccessTools.Field(typeof(NetworkTransform), "_goalDatas");
        static readonly FieldInfo NtQueueReady = AccessTools.Field(typeof(NetworkTransform), "_queueReady");
        static readonly FieldInfo NtLastFromServer = AccessTools.Field(typeof(NetworkTransform), "_lastReceivedServerTransformData");
        static readonly FieldInfo NtLastFromClient = AccessTools.Field(typeof(NetworkTransform), "_lastReceivedClientTransformData");
        static readonly FieldInfo NtCurrentGoal = AccessTools.Field(typeof(NetworkTransform), "_currentGoalData");
        /// <summary>
        /// The teleport settings that NtWas saves and that snapped keeps for each transform.
        /// </summary>
        static readonly FieldInfo NtTeleport = AccessTools.Field(typeof(NetworkTransform), "_enableTeleport");
        static readonly FieldInfo NtThreshold = AccessTools.Field(typeof(NetworkTransform), "_teleportThreshold");
        static readonly FieldInfo NtExtrapolation = AccessTools.Field(typeof(NetworkTransform), "_extrapolation");

        /// <summary>
        /// Defaults to the same mode that ModeDef.Get returns for an unknown id.
        /// </summary>
        public ModeDef Mode = VampMap.Def;
        /// <summary>
        /// One row per player id. OnLevel only updates ids that are already here.
        /// </summary>
        public readonly Dictionary<ulong, Line> Board = new Dictionary<ulong, Line>();
        readonly List<ulong> roster = new List<ulong>();
        readonly List<ulong> specs = new List<ulong>();
        readonly List<ulong> lastRoster = new List<ulong>();
        // Who the host asked to play in a spectator mode.
        public readonly List<ulong> Picks = new List<ulong>();
        readonly Dictionary<ulong, int> teams = new Dictionary<ulong, int>();
        readonly Dictionary<ulong, int> teamPicks = new Dictionary<ulong, int>();

        readonly Gear gear = new Gear();
        readonly Shields shields = new Shields();

        // timers and counters
        float overAt = -1f;
        float countdownEnd = -1f;
        int countdownTick = -1;
        float boardDirtyAt = -1f;
        float graceUntil = -1f;
        float normalHealth = FullHealth;
        int fixedStage = -1;
        int pendingGun = -1;
        float pendingSeen = -1f;
        float pendingStartAt = -1f;
        float placedUntil = -1f;
        /// <summary>
        /// The times set to -1 and -10 lie before any Time.time value, since Time.time starts at 0.
        /// </summary>
        float lastHello = -10f;
        float lastKbAt = -10f;
        float endedAt = -10f;
        float knifedAt = -10f;
        float knifeSeenAt = -1f;
        float kitSeenAt = -1f;
        int groundSent = -1;
        int easedFrame = -1;
        int pelletFrame = -1;
        int ownImpactFrame = -10;
        int pctShown = -1;
        int lnShots = LauncherShots;
        /// <summary>
        /// -1 differs from every real count, which starts at 0.
        /// </summary>
        int sentShots = -1, sentHits = -1;
        readonly int[] gunShots = new int[4], gunHits = new int[4];
        /// <summary>
        /// Eight counters, unlike the four-entry per-gun arrays.
        /// </summary>
        readonly int[] variants = new int[8];

        // who is who
        readonly HashSet<ulong> modded = new HashSet<ulong>();
        readonly HashSet<ulong> otherVersion = new HashSet<ulong>();
        readonly Dictionary<ulong, int> asked = new Dictionary<ulong, int>();
        readonly HashSet<ulong> homed = new HashSet<ulong>();
        readonly HashSet<ulong> giving = new HashSet<ulong>();
        readonly Dictionary<ulong, Budget> budgets = new Dictionary<ulong, Budget>();
        readonly Dictionary<ulong, KeyValuePair<ulong, float>> lastHit = new Dictionary<ulong, KeyValuePair<ulong, float>>();
        readonly Dictionary<ulong, float> fragAt = new Dictionary<ulong, float>();
        readonly Dictionary<ulong, float> immuneUntil = new Dictionary<ulong, float>();
        readonly Dictionary<ulong, float> downUntil = new Dictionary<ulong, float>();
        readonly List<int> eventBag = new List<int>();

        // the guns
        readonly Dictionary<ulong, GameObject> guns = new Dictionary<ulong, GameObject>();
        readonly List<Weapon> gunWeapons = new List<Weapon>();
        readonly Dictionary<ulong, GameObject[]> hostKits = new Dictionary<ulong, GameObject[]>();
        readonly Dictionary<GameObject, GunKind> hostKinds = new Dictionary<GameObject, GunKind>();
        readonly HashSet<Weapon> tended = new HashSet<Weapon>();
        readonly List<Weapon> unscoped = new List<Weapon>();
        readonly Dictionary<PlayerPickup, Weapon> held = new Dictionary<PlayerPickup, Weapon>();
        /// <summary>
        /// Static caches keyed by runtime type, so they are shared by all sessions and outlive any
        /// one session.
        /// </summary>
        static readonly Dictionary<Type, MethodInfo> giveDamage = new Dictionary<Type, MethodInfo>();
        static readonly Dictionary<Type, MethodInfo> reloadOf = new Dictionary<Type, MethodInfo>();

        // smash
        readonly Dictionary<ulong, int[]> kits = new Dictionary<ulong, int[]>();
        readonly Dictionary<ulong, int> wielding = new Dictionary<ulong, int>();
        /// <summary>
        /// One gun object for each slot of Kit.
        /// </summary>
        readonly GameObject[] myKit = new GameObject[Kit.Length];
        readonly Dictionary<int, Renderer[]> kitRenderers = new Dictionary<int, Renderer[]>();
        readonly Dictionary<int, Collider[]> kitColliders = new Dictionary<int, Collider[]>();
        /// <summary>
        /// HideDropped adds a gun id here only when ShowKitGun reports that it hid something.
        /// </summary>
        readonly HashSet<int> kitHidden = new HashSet<int>();
        readonly Dictionary<int, List<Collider>> kitOff = new Dictionary<int, List<Collider>>();
        readonly Dictionary<ulong, int> lastGun = new Dictionary<ulong, int>();
        readonly Dictionary<ulong, int> pendingHits = new Dictionary<ulong, int>();
        readonly Dictionary<ulong, GunKind> pendingKinds = new Dictionary<ulong, GunKind>();
        readonly HashSet<ulong> pendingHeads = new HashSet<ulong>();
        readonly HashSet<ulong> onGround = new HashSet<ulong>();
        readonly List<Rocket> rockets = new List<Rocket>();
        /// <summary>
        /// Each projectile's hidden renderers and lights, kept as a pair of lists.
        /// </summary>
        readonly Dictionary<PredictedProjectile, KeyValuePair<List<Renderer>, List<Light>>> veiled
            = new Dictionary<PredictedProjectile, KeyValuePair<List<Renderer>, List<Light>>>();
        readonly List<BoostShot> boostShots = new List<BoostShot>();

        // gun game
        readonly Dictionary<ulong, int> ggKnifeIds = new Dictionary<ulong, int>();
        readonly Dictionary<ulong, int> ggGunIds = new Dictionary<ulong, int>();
        readonly HashSet<ulong> ggKnifeOut = new HashSet<ulong>();
        readonly Dictionary<ulong, GameObject> ggNext = new Dictionary<ulong, GameObject>();
        readonly Dictionary<ulong, int> ggNextLevel = new Dictionary<ulong, int>();
        readonly Dictionary<ulong, float> ggNextMade = new Dictionary<ulong, float>();
        /// <summary>
        /// A nested table: for one player id, a pair of floats for each other player id.
        /// </summary>
        readonly Dictionary<ulong, Dictionary<ulong, KeyValuePair<float, float>>> ggDealt
            = new Dictionary<ulong, Dictionary<ulong, KeyValuePair<float, float>>>();

        // beams
        readonly Dictionary<ulong, BeamView> beams = new Dictionary<ulong, BeamView>();
        /// <summary>
        /// Each weapon's barrel transform, paired with a vector.
        /// </summary>
        readonly Dictionary<Weapon, KeyValuePair<Transform, Vector3>> barrels = new Dictionary<Weapon, KeyValuePair<Transform, Vector3>>();
        readonly Dictionary<ulong, Transform> hands = new Dictionary<ulong, Transform>();
        readonly Dictionary<ulong, float> beamDealt = new Dictionary<ulong, float>();

        // bodies
        readonly Dictionary<PlayerHealth, Hidden> ghosts = new Dictionary<PlayerHealth, Hidden>();
        readonly Dictionary<PlayerHealth, List<Collider>> mates = new Dictionary<PlayerHealth, List<Collider>>();
        readonly Dictionary<ulong, bool> armsDefault = new Dictionary<ulong, bool>();
        readonly Dictionary<Animator, HashSet<string>> animParams = new Dictionary<Animator, HashSet<string>>();
        readonly HashSet<PlayerSetup> outlined = new HashSet<PlayerSetup>();
        readonly Dictionary<TMP_Text, Color> tagColors = new Dictionary<TMP_Text, Color>();
        readonly Dictionary<TMP_Text, string> tagTexts = new Dictionary<TMP_Text, string>();
        readonly Dictionary<ulong, RemotePose> remotePoses = new Dictionary<ulong, RemotePose>();
        /// <summary>
        /// Together with snappedBodies, this records which transforms and bodies have had their own
        /// teleport settings replaced.
        /// </summary>
        readonly Dictionary<NetworkTransform, NtWas> snapped = new Dictionary<NetworkTransform, NtWas>();
        readonly HashSet<GameObject> snappedBodies = new HashSet<GameObject>();

        // buffers
        readonly List<ulong> sendTo = new List<ulong>();
        /// <summary>
        /// Arrays are reused between calls and have a fixed size of 16, so a query that fills one
        /// keeps at most 16 results.
        /// </summary>
        readonly List<Collider> colBuf = new List<Collider>();
        /// <summary>
        /// The static buffers, rendBuf, sweepHits, beamPts, widthKeys and widthCurve, are shared by
        /// every instance, not owned by one session.
        /// </summary>
        static readonly List<Renderer> rendBuf = new List<Renderer>();
        readonly Collider[] clearHits = new Collider[16];
        readonly Collider[] nearBuf = new Collider[16];
        readonly RaycastHit[] sweep = new RaycastHit[16];
        static readonly RaycastHit[] sweepHits = new RaycastHit[16];
        readonly RaycastHit[] beamHits = new RaycastHit[16];
        readonly RaycastHit[] beamBodies = new RaycastHit[16];
        readonly RaycastHit[] viewHits = new RaycastHit[16];
        static readonly Vector3[] beamPts = new Vector3[BeamPoints];
        static readonly Keyframe[] widthKeys = new Keyframe[BeamPoints];
        static readonly AnimationCurve widthCurve = new AnimationCurve();

        // A level change from the host: the row, and a line for whoever it concerns.
        void OnLevel(ulong from, string[] f)
        {
            // Accepted only from the host and only with at least three fields: player id, level
            // and assists. A reason and the id of who caused it may follow.
            if (!FromHost(from) || f.Length < 3) return;
            ulong id = ULong(f[0]);
            // For example, a level of -2 becomes 0, and a level past the end of the ladder becomes
            // GunGame.Last.
            int level = Mathf.Clamp(Int(f[1]), 0, GunGame.Last);
            // A missing reason reads as empty, which falls through to the plain "up to" line.
            string why = f.Length > 3 ? f[3] : "";
            // With no fifth field the cause is 0, which matches Net.Me only if our own id is 0.
            ulong by = f.Length > 4 ? ULong(f[4]) : 0;
            Line l;
            // A player with no row gets no update, but the HUD lines below still run.
            if (Board.TryGetValue(id, out l)) { l.Level = level; l.Assists = Int(f[2]); }
            // Without a HUD, this leaves before BoardChanged, so the board is not told about the
            // change.
            if (hud == null) return;
            if (id == Net.Me)
            {
                if (why == "knifed")
                {
                    // Stamps the time of our own knife demotion.
                    knifedAt = Time.time;
                    hud.Say("stylused by " + ShownName(by) + ", back to the " + GunGame.NameAt(level));
                }
                else if (why == "assist") hud.Say("assist, one more for the next gun");
                else hud.Say((why == "assists" ? "two assists, " : "") + "up to the " + GunGame.NameAt(level));
            }
            else if (why == "knifed" && by == Net.Me) hud.Say("you sent " + ShownName(id) + " back a gun");
            // Reached by every accepted message while a HUD exists, whoever it concerns.
            hud.BoardChanged();
        }

        // The gun a player just left behind for their next one: hidden until it is gone.
        void HideDropped(int id)
        {
            // ShowKitGun's result decides whether the id is remembered as hidden.
            if (ShowKitGun(id, false)) kitHidden.Add(id);
        }

        // Our gun on the ladder, or the leader's when watching.
        string GgTopLine()
        {
            // A spectator follows the gun game leader, and a player follows themself.
            ulong who = Spectating ? GgLeader() : Net.Me;
            int level = LineOf(who).Level;
            // Level is zero-based, so level 0 shows as "gun 1/" plus the count. InvariantCulture
            // keeps the digits the same under any locale.
            string gun = "gun " + (level + 1).ToString(CultureInfo.InvariantCulture) + "/" + GunGame.Count.ToString(CultureInfo.InvariantCulture)
                + "   " + GunGame.NameAt(level);
            // A spectator with no leader, whose id is 0, gets an empty line. A player also gets
            // LauncherLine appended.
            return Spectating ? (who != 0 ? ShownName(who) + "   " + gun : "") : gun + LauncherLine();
        }
    }
}
