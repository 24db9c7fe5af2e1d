/*
 * Times a solo practice route in which the player starts at one tournament spawn, takes a given
 * weapon and keeps it in hand for a second, all while hosting a lobby alone on an open pool map.
 * Update is the driver: it resets on a scene change, applies the pool's weapon swaps and fresh
 * spawner items once per map, and starts runs from a menu request, the restart key or a respawn. A
 * run goes from Countdown, where the player is pinned to the spawn, to Running, where position is
 * sampled into a path string and taken items are checked against the spawners noted at go. It ends
 * in Done, where the time is recorded, a personal best saves the path as a ghost, and the run is
 * posted. The static Pool, Map, Spawn and Weapon hold the route and are shared with other classes,
 * and a HUD shows time, bests, countdown, hold progress, keys and speed, rewriting text only when
 * a cached value changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx.Configuration;
using FishNet;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Cymerio.Routes {
    // Runs a route: teleport to one of the cup's spawns, take the weapon and hold it for a second. A route is the map, the spawn, and the pick-up.
    internal sealed class RouteTrainer : MonoBehaviour {
        /// <summary>
        /// Set in Awake; the static Go, Running and OpenMap reach the live instance through it and
        /// skip it while it is null.
        /// </summary>
        public static RouteTrainer I;
        /// <summary>
        /// Idle goes to Countdown in StartRun, Countdown to Running when the countdown ends,
        /// Running to Done in Finish; Stop, a scene change, death or leaving the route map put it
        /// back to Idle.
        /// </summary>
        private enum St { Idle, Countdown, Running, Done }
        private St st = St.Idle;
        // The cup pool the route is timed in, the map, which of its spawns, and the pick-up.
        public static string Pool    = "2v2";
        /// <summary>
        /// Weapon can carry a place suffix such as "_balcony" or the TwoOf suffix; Spawn indexes
        /// the array from Spawns(Pool), and -1 means no route is picked, which StartRun refuses.
        /// </summary>
        public static string Map;
        public static string Weapon;
        public static int    Spawn   = -1;

        // A map was just asked for and the run starts once it has loaded.
        public static bool PendingStart;
        /// <summary>
        /// Time of the last map request; Update drops PendingStart once 90 seconds have passed
        /// since then.
        /// </summary>
        private float pendingAt;

        /// <summary>
        /// One named place of a gun on one map; High picks the higher-lying spawner of that gun,
        /// otherwise the lower one.
        /// </summary>
        internal sealed class Spot {
            public string Map, Weapon, Name;
            public bool   High;
        }
        // Where one gun lies at two places on a map, which place the route counts.
        private static readonly Spot[] Spots = new Spot[] {
            new Spot { Map = "Adobe_00", Weapon = "AK-K", Name = "balcony", High = true },
            new Spot { Map = "Adobe_00", Weapon = "AK-K", Name = "ground",  High = false }
        };

        // Where the countdown ends.
        private float countEnd;

        // When the run started.
        private float goAt;
        /// <summary>
        /// Run-relative time at which Tick records the next path point.
        /// </summary>
        private float nextSample;
        /// <summary>
        /// Last whole second announced by the countdown; it starts one above CountdownSeconds so
        /// the first second ticks too.
        /// </summary>
        private int lastTick;
        /// <summary>
        /// Position of the chosen spawn, used to teleport the player and then pin them there
        /// through the countdown.
        /// </summary>
        private Vector3 spawnPos;
        /// <summary>
        /// "pool|map" key of the last Prepare; null after a scene change, which makes Update run
        /// Prepare again, and StartRun resends swaps only when the key changes.
        /// </summary>
        private string appliedFor;
        private bool donePb;
        /// <summary>
        /// The item whose pick-up completed the route and the run-relative time of that pick-up; a
        /// non-null pickGo means the one-second hold is under way.
        /// </summary>
        private GameObject pickGo;
        private float pickT;

        /// <summary>
        /// Clamped to 0..3 even if the config file holds something else, and 3 before BindConfig
        /// has run; a stored 5 gives 3.
        /// </summary>
        public static int CountdownSeconds { get { return Mathf.Clamp(CountdownCfg != null ? CountdownCfg.Value : 3, 0, 3); } }

        /// <summary>
        /// Spawner item names mapped to the words Pretty shows; names not listed fall through to
        /// RoutesPage.MapName.
        /// </summary>
        private static readonly Dictionary<string, string> GunNames = new Dictionary<string, string> {
            { "Gun", "pistol" }, { "AK-K", "ak" }, { "AR15", "ar" }, { "Mac10", "mac-10" },
            { "SmithCarbine", "smith carbine" }, { "SawedOff", "sawed-off" }, { "HandCanon", "hand canon" },
            { "BeamLoad", "beam load" }, { "Impetus", "golden impetus" },
            { "HandGrenade", "grenade" }, { "GlandGrenade", "gland grenade" }, { "StunGrenade", "stun grenade" },
            { "ProximityMine", "proximity mine" }, { "BigFattyBro", "big fatty bro" },
            { "DF_Torrent", "torrent" }, { "DualLauncher", "dual launcher" }, { "HK_G11", "g11" }, { "Yangtse", "yangtse" }
        };
        /// <summary>
        /// Reflection handle to the "ItemBehaviour" field of Spawner, read and written on each
        /// ItemSpawner to see or clear what it holds; when it is null, ResetItems, LateUpdate and
        /// NoteRouteItems do nothing.
        /// </summary>
        private static readonly System.Reflection.FieldInfo SpawnerItem = AccessTools.Field(typeof(Spawner), "ItemBehaviour");
        // What the local player holds; those are never reset.
        private static readonly HashSet<GameObject> inHands = new HashSet<GameObject>();
        // The scene's name is kept until the scene is replaced.
        private int sceneHandle = int.MinValue;
        /// <summary>
        /// Handle of the scene whose name sceneName holds.
        /// </summary>
        private static int nameHandle = int.MinValue;
        private static string sceneName;
        /// <summary>
        /// Fetches the scene name again only when the active scene's handle changes, so the
        /// per-frame OnRouteMap check reuses the cached string.
        /// </summary>
        public static string SceneName {
            get {
                Scene s = SceneManager.GetActiveScene();
                if (s.handle != nameHandle) { nameHandle = s.handle; sceneName = s.name; }
                return sceneName;
            }
        }

        // The cup's gun swaps only need sending once a lobby and a map.
        private bool prepareSwaps;
        /// <summary>
        /// Realtime at which Countdown runs the delayed Prepare; -1 means it has run, and
        /// LateUpdate waits for that.
        /// </summary>
        private float prepareAt = -1f;
        /// <summary>
        /// How many extra drops Countdown has tried for items still in hand before the countdown
        /// starts.
        /// </summary>
        private int dropTries;

        /// <summary>
        /// path is the ghost and posted path; holdPath buffers points taken during the hold and is
        /// added to path only when the hold is broken, so a finished path ends at the pick-up.
        /// </summary>
        private readonly StringBuilder path = new StringBuilder();
        private readonly StringBuilder holdPath = new StringBuilder();
        /// <summary>
        /// Finished time in ms, -1 until Finish; the HUD shows it while Done.
        /// </summary>
        private int doneMs = -1;
        /// <summary>
        /// Instance IDs of items already seen in a hand, so Held reacts only to items that are
        /// newly taken.
        /// </summary>
        private readonly HashSet<int> held = new HashSet<int>();
        private readonly List<GameObject> gotItems = new List<GameObject>(); // every one of the gun, until you're holding enough of them
        public const string TwoOf = "_x2"; // what rides on the gun's name when you need both
        /// <summary>
        /// 0.03 s between path points, about 33 points per second.
        /// </summary>
        private const float SampleEvery = 0.03f;

        // The route's items and the spawner each came from, taken once when the run starts.
        private static readonly Dictionary<GameObject, Vector3> routeItems = new Dictionary<GameObject, Vector3>();

        public const float HoldFor = 1f;
        /// <summary>
        /// Last ms written by Sample, shared by path and holdPath; a point whose ms is not above it
        /// is dropped, so path times only rise.
        /// </summary>
        private int lastMs = -1;
        /// <summary>
        /// Set when StartRun finds no local player or the player dies mid-run; Update then calls
        /// StartRun every live frame until a run gets under way.
        /// </summary>
        private bool againOnSpawn;

        // The hud.
        private Canvas hudCanvas;
        private GameObject hudPanel;
        private TextMeshProUGUI hudTime, hudBest, hudRecord, hudCount, hudLine;
        private string shownLine;
        /// <summary>
        /// Layout sizes in canvas units: stats panel height, stat cell width, key size and gap, and
        /// the speed row's height.
        /// </summary>
        private const float StatsH = 68f;
        private const float CellW = 140f;
        private GameObject hudHold;
        private RectTransform hudHoldFill;
        private const float KeyS = 50f;
        private const float KeyGap = 4f;
        private const float SpeedH = 34f;
        private Image[] keyBox;
        private GameObject keysRoot;
        private GameObject[] keyGroup;
        private TextMeshProUGUI[] keyText;
        private TextMeshProUGUI hudSpeed;
        private Color keyTxt, keyOff, keyOn;
        /// <summary>
        /// Last values written to the HUD; a differing value triggers a rewrite, and int.MinValue
        /// forces the first write after a build.
        /// </summary>
        private St shownSt;
        private string shownResult, shownPost, shownWeapon;
        private float statsAt;
        /// <summary>
        /// UI.HudVersion at the last build; a mismatch makes ShowHud and UpdateHud rebuild the HUD.
        /// </summary>
        private int hudVer = -1;
        private int shownCount = int.MinValue;
        private int shownHund = int.MinValue, shownBest = int.MinValue, shownRec = int.MinValue;
        private bool keysShown = true;
        private int shownKeys = -1;
        private int shownSpeed = int.MinValue;
        /// <summary>
        /// Twelve-character buffer that Hundredths fills so the speed text is set without a new
        /// string each frame.
        /// </summary>
        private readonly char[] speedChars = new char[12];
        private int shownSpawn = int.MinValue;
        /// <summary>
        /// Message for the last run, shown on the HUD line while Done or Idle.
        /// </summary>
        public static string Result;

        /// <summary>
        /// Binds the settings; UpdateHud and UpdateKeys read TimerHud, KeysHud and SpeedHud without
        /// a null check, so this must run before the HUD updates, while CountdownSeconds copes with
        /// CountdownCfg being null.
        /// </summary>
        internal static void BindConfig(ConfigFile c) {
            TimerHud   = c.Bind("Route trainer", "Timer hud", true, "Time, your best and the record at the top on a route.");
            KeysHud    = c.Bind("Route trainer", "Keys hud", true, "The keys you press at the bottom on a route.");
            SpeedHud   = c.Bind("Route trainer", "Speed hud", true, "Your speed at the bottom on a route.");
            ShareTimes = c.Bind("Route trainer", "Share times", true, "Post your route times to the route times on speedboard.example, under your Steam name. Separate from sharing aim trainer scores.");
            Ghosts.BindConfig(c);
            CountdownCfg = c.Bind("Route trainer", "Countdown", 3, new ConfigDescription("Seconds of countdown before a route starts, 1 to 3, or 0 to start right away.", new AcceptableValueRange<int>(0, 3)));
        }
        public static ConfigEntry<bool> TimerHud, KeysHud, SpeedHud, ShareTimes;
        public static ConfigEntry<int> CountdownCfg;
        private bool wasDead;

        private void Awake() { I = this; }

        // The pool map this scene is to be played in, or why not.
        public static Routes.RoutePool.MapEntry Here(out string why) {
            // Checks run in order and the first failure sets why; the pool entry is looked up
            // under the current Pool first, then under any pool by scene name.
            why = null;
            if (Game.InMainMenu || !Game.InExploration) { why = "open the map first"; return null; }
            if (!InstanceFinder.IsServer) { why = "only the lobby host can time routes"; return null; }
            if (Game.OthersPresent) { why = "only works when you're alone in the lobby"; return null; }
            if (AimTrainer.Trainer.Active || Duels.DuelSession.Active) { why = "leave the aim trainer or the duel first"; return null; }
            string scene = SceneManager.GetActiveScene().name;
            Routes.RoutePool.MapEntry e = Pool != null ? Routes.RoutePool.Find(Pool, scene) : null;
            if (e == null) e = Routes.RoutePool.ForScene(scene);
            if (e == null) { why = "this map isn't in the tournament map pool"; return null; }
            return e;
        }

        // The cup's tournament spawns: the 4 player list in 2v2, and failing that the plain one.
        public static SpawnPoint[] Spawns(string pool) {
            // Only "2v2" tries the four-player spawn list; any other pool, or an empty four-player
            // list, falls back to the plain list. A lookup that throws, such as for an undefined
            // tag, ends with an empty array.
            SpawnPoint[] sp = null;
            try {
                if (pool == "2v2") {
                    GameObject t = GameObject.FindGameObjectWithTag("Spawnpoints4Player");
                    if (t != null) sp = t.GetComponentsInChildren<SpawnPoint>(true);
                }
                if (sp == null || sp.Length == 0) {
                    GameObject t = GameObject.FindGameObjectWithTag("Spawnpoints");
                    if (t != null) sp = t.GetComponentsInChildren<SpawnPoint>(true);
                }
            } catch {}
            return sp ?? new SpawnPoint[0];
        }
        // What each spawner on the map hands out.
        public static List<string> SpawnerItems() {
            // One entry per spawner with its item's name, duplicates kept so Weapons can count
            // guns lying at more than one spawner.
            var o = new List<string>();
            foreach (ItemSpawner sp in UnityEngine.Object.FindObjectsOfType<ItemSpawner>()) {
                if (sp != null && sp.itemToSpawn != null) o.Add(sp.itemToSpawn.name);
            }
            return o;
        }
        // The distinct weapons after the cup's swap, with a place for a gun at two spots and a pair entry for a gun that lies at two or more spawners.
        public static List<string> Weapons(Routes.RoutePool.MapEntry e, IEnumerable<string> items) {
            // Example on Adobe_00 with no swaps and items AK-K, AK-K, Gun: names are AK-K and Gun,
            // AK-K counts 2, so the list is AK-K_balcony, AK-K_ground, Gun, then AK-K_x2. A swap
            // to an empty name drops that item from both passes.
            var names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string item in items) {
                string w = item, to;
                if (e != null && e.Swaps.TryGetValue(w, out to)) w = to;
                if (!string.IsNullOrEmpty(w)) names.Add(w);
            }
            var count = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (string item in items) {
                string w = item, to;
                if (e != null && e.Swaps.TryGetValue(w, out to)) w = to;
                if (string.IsNullOrEmpty(w)) continue;
                int n;
                count.TryGetValue(w, out n);
                count[w] = n + 1;
            }
            var o = new List<string>();
            foreach (string w in names) {
                bool placed = false;
                int n;
                // Places are only listed when the entry is known and the gun lies at two or more
                // spawners; with one spawner the plain name is listed.
                if (e != null && count.TryGetValue(w, out n) && n >= 2) {
                    foreach (Spot s in Spots) {
                        if (s.Map == e.Map && s.Weapon == w) { o.Add(w + "_" + s.Name); placed = true; }
                    }
                }
                if (!placed) o.Add(w);
            }
            foreach (string w in names) {
                int n;
                // Pair entries follow all single entries and need no map entry.
                if (count.TryGetValue(w, out n) && n >= 2) o.Add(w + TwoOf);
            }
            return o;
        }

        // By the gun and then the place.
        public static string SortKey(string weapon) {
            // Char 1 sorts below any printable character, so a bare gun sorts before its places:
            // "AK-K" gives "ak" plus char 1, "AK-K_ground" gives "ak" plus char 1 plus "ground
            // ak".
            return Pretty(Base(weapon)) + "\x1" + (weapon == Base(weapon) ? "" : Pretty(weapon));
        }
        /// <summary>
        /// With swapsChanged it turns weapon randomising off, turns gun swapping on only when the
        /// entry has swaps, and sends a copy of the swap table; either way it then respawns every
        /// spawner and resets props.
        /// </summary>
        private void Prepare(Routes.RoutePool.MapEntry e, bool swapsChanged) {
            try {
                SpawnerManager sm = SpawnerManager.Instance;
                if (sm != null && swapsChanged) {
                    sm.sync___set_value_randomiseWeapons(false, true);
                    sm.sync___set_value_swapGuns(e.Swaps.Count > 0, true);
                    sm.SyncRandomSettings(new Dictionary<string, string>(e.Swaps));
                }
            } catch (Exception ex) {
                Plugin.Log.LogWarning("Routes: couldn't set the cup's weapon swaps (" + ex.Message + ")");
            }
            ResetItems(all: true);
            Props.Reset();
        }

        // What the local player holds in either hand.
        private static void NoteHands() {
            // Refills the static set with the local player's right- and left-hand objects; it
            // stays empty when there is no player or pickup, or the reads throw.
            inHands.Clear();
            try {
                FirstPersonController me = Game.LocalPlayer;
                PlayerPickup pickup = me != null ? me.GetComponent<PlayerPickup>() : null;
                if (pickup == null) return;
                GameObject right = pickup.sync___get_value_objInHand(), left = pickup.sync___get_value_objInLeftHand();
                if (right != null) inHands.Add(right);
                if (left != null) inHands.Add(left);
            } catch { }
        }

        // Empty every spawner and spawn a fresh item in it, leaving what the player holds alone, then clear the loose clones.
        private static void ResetItems(bool all) {
            // Host only. With all false an item still within 0.5 m (squared distance 0.25) of its
            // spawner is kept; with all true every spawner is emptied and refilled, except that an
            // item in the player's hand is left in place.
            if (!InstanceFinder.IsServer || SpawnerItem == null) return;
            NoteHands();
            HashSet<ItemBehaviour> keep = new HashSet<ItemBehaviour>();
            foreach (ItemSpawner sp in UnityEngine.Object.FindObjectsOfType<ItemSpawner>()) {
                if (sp == null) continue;
                ItemBehaviour old = SpawnerItem.GetValue(sp) as ItemBehaviour;
                bool inHand = old != null && inHands.Contains(old.gameObject);
                if (!all && old != null && !inHand && (old.transform.position - sp.transform.position).sqrMagnitude < 0.25f) {
                    keep.Add(old); continue;
                }
                if (old != null && !inHand) {
                    Remove(old);
                }
                // The field is cleared before Spawn, so whatever it holds afterwards is the new
                // item, and a failed Spawn leaves null.
                SpawnerItem.SetValue(sp, null);
                ItemBehaviour spawned = null;
                try { sp.Spawn(); } catch (Exception e) { Plugin.Log.LogInfo("Routes: a spawner didn't spawn (" + e.Message + ")"); }
                spawned = SpawnerItem.GetValue(sp) as ItemBehaviour;
                if (spawned != null) keep.Add(spawned);
                if (spawned != null && spawned.GetComponent<MeleeWeapon>() != null) {
                    Plugin.I.StartCoroutine(LikeMapLoad(spawned));
                }
            }
            // Sweeps the scene: any item that was not kept, is not in hand and has "(Clone)" in
            // its name is removed; items without that marker are left.
            foreach (ItemBehaviour ib in UnityEngine.Object.FindObjectsOfType<ItemBehaviour>()) {
                if (ib == null || keep.Contains(ib) || inHands.Contains(ib.gameObject)) continue;
                if (ib.name.Contains("(Clone)")) Remove(ib);
            }
        }
        // A freshly spawned melee gets its animators rebound a few frames in, as on a map load.
        private static System.Collections.IEnumerator LikeMapLoad(ItemBehaviour ib) {
            // Waits three frames, then stops if the item is gone or has a rootObject, before
            // rebinding and evaluating each animator once.
            yield return null; yield return null; yield return null;
            if (ib == null || ib.rootObject != null) yield break;
            try {
                foreach (Animator a in ib.GetComponentsInChildren<Animator>(true)) {
                    a.Rebind();
                    a.Update(0f);
                }
            } catch (Exception e) { Plugin.Log.LogInfo("Routes: melee setup " + e.Message); }
        }
        // Despawned over the network when it's spawned there, destroyed otherwise.
        private static void Remove(ItemBehaviour ib) {
            // Networked items that are spawned go through the server manager so clients drop them
            // too; any exception is swallowed.
            try {
                var no = ib.GetComponent<FishNet.Object.NetworkObject>();
                if (no != null && no.IsSpawned) InstanceFinder.ServerManager.Despawn(no.gameObject);
                else UnityEngine.Object.Destroy(ib.gameObject);
            } catch {}
        }

        // Runs the route the page has selected.
        public static void Go(RoutePool.Route r) {
            // The route is stored before opening the map, so either a start right here or the
            // PendingStart path in Update uses it.
            Pool = r.Pool; Map = r.Map; Spawn = r.Spawn; Weapon = r.Weapon;
            if (OpenMap(r.Map, start: true) && I != null && OnRouteMap()) I.StartRun();
        }
        // Gets the map open. True when it's open already; otherwise the run starts on arrival when asked to.
        public static bool OpenMap(string map, bool start) {
            // From the main menu it enters exploration on the map; in exploration it switches maps
            // only as host with no duel or aim trainer running; otherwise it refuses with a
            // notice. After a map request it returns false and sets PendingStart.
            if (Shell.IsOpen) Shell.I.Close(false);
            if (!Game.InMainMenu && Game.InExploration && SceneManager.GetActiveScene().name == map) return true;
            string why;
            if (Game.InMainMenu) {
                if (!Game.CanEnterExplore(out why)) { Game.Notify(why); return false; }
                if (!Game.EnterExplore(map)) return false;
            } else if (Game.InExploration && InstanceFinder.IsServer && !Duels.DuelSession.Active && !AimTrainer.Trainer.Active) {
                if (!Game.SwitchExplore(map)) return false;
            } else {
                Game.Notify("go back to the main menu to start a route");
                return false;
            }
            PendingStart = start;
            if (I != null) I.pendingAt = Time.realtimeSinceStartup;
            return false;
        }

        /// <summary>
        /// Sets up a run and enters Countdown; on any refusal it leaves the state as it was.
        /// </summary>
        public void StartRun() {
            string why;
            Routes.RoutePool.MapEntry mp = Here(out why);
            if (mp == null) { Game.Notify(why); return; }
            // Keeps Pool and Map matching the map the player is actually on.
            if (Map != mp.Map) { Pool = mp.Pool; Map = mp.Map; }
            FirstPersonController me = Game.LocalPlayer;
            // No local player yet, so the start is retried by Update once one exists.
            if (me == null) {
                againOnSpawn = true;
                return;
            }
            SpawnPoint[] sp = Spawns(Pool);
            if (Spawn < 0 || Spawn >= sp.Length || string.IsNullOrEmpty(Weapon)) { Game.Notify("pick a route in the menu first"); return; }
            if (Shell.IsOpen) Shell.I.Close(false);
            // Hands are emptied before the teleport; items still held are dropped again in
            // Countdown before the go.
            Gear.DropHeld(me);
            // Prepare waits 0.15 s in Countdown so the drop can take effect first, and the swaps
            // are sent only when the pool or map changed since the last Prepare.
            prepareAt = Time.realtimeSinceStartup + 0.15f;
            prepareSwaps = appliedFor != mp.Pool + "|" + mp.Map;
            dropTries = 0;
            appliedFor = mp.Pool + "|" + mp.Map;
            spawnPos = sp[Spawn].transform.position;
            Gear.Teleport(me, spawnPos, sp[Spawn].transform.eulerAngles.y);
            Hold(me, spawnPos);
            // Clears everything from the last run; lastMs at -1 lets the first sample at 0 ms
            // through.
            held.Clear(); gotItems.Clear(); path.Length = 0; lastMs = -1; pickGo = null;
            Result = null; doneMs = -1;
            Ghosts.Ready(Pool, Map, Spawn, Weapon, me);
            againOnSpawn = false;
            st = St.Countdown; countEnd = -1f; lastTick = -1;
            ShowHud(true);
        }

        /// <summary>
        /// Ends the run without a time; the HUD stays up only while a route is set and the player
        /// is on its map.
        /// </summary>
        public void Stop() {
            st = St.Idle;
            Ghosts.Clear();
            ShowHud(Map != null && OnRouteMap());
        }

        public static bool Running { get { return I != null && (I.st == St.Countdown || I.st == St.Running); } }

        public static bool OnMapNow { get { return OnRouteMap(); } }

        // The player is on the map this route is timed on, right now.
        private static bool OnRouteMap() {
            if (Map == null) return false;
            if (Game.InMainMenu || !Game.InExploration) return false;
            if (SceneName != Map) return false;
            if (ModeLocks.InCymerio) return false;
            return true;
        }

        /// <summary>
        /// No player counts as dead; if reading the health throws, the player counts as alive.
        /// </summary>
        private static bool Dead(FirstPersonController p) {
            if (p == null) return true;
            try {
                PlayerHealth health = p.GetComponent<PlayerHealth>();
                return health != null && health.sync___get_value_isKilled();
            } catch { return false; }
        }

        private void Update() {
            Scene scene = SceneManager.GetActiveScene();
            // A new scene handle means a new map load, so the run, the applied swaps and any
            // pending respawn start are cleared.
            if (scene.handle != sceneHandle) {
                sceneHandle = scene.handle;
                st = St.Idle;
                appliedFor = null;
                againOnSpawn = false;
                ShowHud(false);
            }
            // A map request left unanswered for 90 seconds no longer starts a run.
            if (PendingStart && Time.realtimeSinceStartup - pendingAt > 90f) PendingStart = false;
            FirstPersonController me = Game.LocalPlayer;
            // Off the route map everything goes idle every frame, and the HUD lock and ghosts are
            // released.
            if (!OnRouteMap()) {
                if (hudCanvas != null && hudCanvas.gameObject.activeSelf) ShowHud(false);
                HudLock.Restore();
                if (st != St.Idle) { st = St.Idle; againOnSpawn = false; }
                Ghosts.Clear();
                return;
            }
            if (me != null) HudLock.Force(me);
            if (appliedFor != null && (hudCanvas == null || !hudCanvas.gameObject.activeSelf)) ShowHud(true);
            // First frame on a qualifying map: props are snapshotted, the map's spawn counts and
            // spawner items recorded, swaps and items prepared, and the key stored so this happens
            // once per scene.
            if (appliedFor == null && me != null && InstanceFinder.IsServer && !Game.OthersPresent) {
                string why;
                Routes.RoutePool.MapEntry e = Here(out why);
                if (e != null) {
                    Props.Snapshot();
                    RouteMaps.Record(SceneName, Spawns("2v2").Length, Spawns("1v1").Length, SpawnerItems());
                    Prepare(e, true);
                    appliedFor = e.Pool + "|" + e.Map;
                    ShowHud(true);
                }
            }
            // A requested start waits until Prepare has run, the player exists, Cover is down and
            // no run is active.
            if (PendingStart && appliedFor != null && me != null && !Cover.Up && st == St.Idle) {
                PendingStart = false;
                StartRun();
                return;
            }
            bool dead = Dead(me);
            // Only the moment of death counts, and only for a run in progress; the run is then
            // restarted when the player is alive again.
            if (dead && !wasDead && Spawn >= 0 && Weapon != null && st != St.Idle) {
                againOnSpawn = true;
                st = St.Idle;
            }
            wasDead = dead;
            if (dead) {
                Ghosts.Clear();
                UpdateHud();
                return;
            }
            if (againOnSpawn) { StartRun(); return; }
            // The restart key restarts at any state, but not while typing or with the shell open.
            if (!Game.Typing && !Shell.IsOpen && Shell.KeyDown(Cfg.RestartKey.Value.MainKey) && Spawn >= 0 && Weapon != null) {
                StartRun();
                return;
            }
            if (st == St.Countdown) Countdown(me);
            else if (st == St.Running) Run(me);
            // Ghost time runs from goAt while Running and Done, so ghosts keep moving after the
            // finish.
            AimTrainer.Trained.Tick(st == St.Countdown || st == St.Running);
            Ghosts.Frame(st == St.Running || st == St.Done, Time.realtimeSinceStartup - goAt);
            UpdateHud();
        }

        /// <summary>
        /// Called each Countdown frame; pins the player, runs the delayed Prepare, and retries
        /// drops up to five times, 0.15 s apart, while something is still in hand.
        /// </summary>
        private void Countdown(FirstPersonController p) {
            Hold(p, spawnPos);
            if (prepareAt > 0f) {
                if (Time.realtimeSinceStartup < prepareAt) return;
                prepareAt = -1f;
                string why;
                Routes.RoutePool.MapEntry e = Here(out why);
                if (e != null) Prepare(e, prepareSwaps);
                NoteHands();
                if (inHands.Count > 0 && dropTries++ < 5) {
                    Gear.DropHeld(p);
                    prepareAt = Time.realtimeSinceStartup + 0.15f;
                    return;
                }
            }
            // The countdown clock starts only once Cover is down, and countEnd is set on that
            // first frame.
            if (Cover.Up) return;
            if (countEnd < 0f) {
                countEnd = Time.realtimeSinceStartup + CountdownSeconds;
                lastTick = CountdownSeconds + 1;
            }
            float left = countEnd - Time.realtimeSinceStartup;
            // With 3 seconds, lastTick starts at 4 and ticks fire as the ceiling reaches 3, 2 and
            // 1; with 0 seconds left is 0 on the first frame, so no tick sounds and the run starts
            // at once.
            int sec = Mathf.CeilToInt(left);
            if (sec >= 1 && sec < lastTick) {
                lastTick = sec;
                try { AimTrainer.Sounds.Tick(); } catch {}
            }
            if (left > 0f) return;
            try { AimTrainer.Sounds.Go(); } catch {}
            st = St.Running;
            goAt = Time.realtimeSinceStartup;
            // Items are respawned at the go so every run starts with the same fresh items, and the
            // route items are noted after that, so routeItems refers to the new objects.
            ResetItems(all: true);
            nextSample = 0f;
            Sample(p, 0f);
            RouteCheck.Begin(p);
            NoteRouteItems();
            Routes.RoutePost.AskTicket();
            // A null weapon only marks whatever is already in hand as seen, so it cannot complete
            // the route.
            Held(p, null);
        }

        // During the countdown the spawners' items lie still, turned along their spawner.
        private void LateUpdate() {
            // Runs after the Countdown's prepare; items still unheld under their spawner are
            // disabled and turned to face the spawner's right, and the go's ResetItems replaces
            // them.
            if (st != St.Countdown || prepareAt >= 0f || SpawnerItem == null) return;
            try {
                foreach (ItemSpawner sp in UnityEngine.Object.FindObjectsOfType<ItemSpawner>()) {
                    ItemBehaviour ib = sp != null ? SpawnerItem.GetValue(sp) as ItemBehaviour : null;
                    if (ib == null || ib.isTaken || ib.rootObject != null || ib.transform.parent != sp.transform) continue;
                    if (ib.enabled) ib.enabled = false;
                    ib.transform.rotation = Quaternion.LookRotation(sp.transform.right);
                }
            } catch (Exception e) {
                Plugin.Log.LogInfo("Routes: still " + e.Message);
            }
        }

        // Keeps the player standing on the spawn.
        private static void Hold(FirstPersonController p, Vector3 at) {
            // The controller is turned off to set the position directly, 5 cm above the spawn; it
            // is then turned on for a 0.6 m downward Move to settle onto the ground, and left as
            // enabled as it was.
            CharacterController cc = p.characterController != null ? p.characterController : p.GetComponent<CharacterController>();
            bool wasOn = cc != null && cc.enabled;
            if (cc != null) cc.enabled = false;
            p.transform.position = at + Vector3.up * 0.05f;
            p.moveDirection = Vector3.zero;
            if (cc != null) {
                cc.enabled = true;
                try { cc.Move(Vector3.down * 0.6f); } catch {}
                cc.enabled = wasOn;
            }
        }

        /// <summary>
        /// For a single weapon only pickGo must be in a hand; for a pair, at least two of the
        /// gathered items must be.
        /// </summary>
        private bool HoldingAll(FirstPersonController p) {
            if (Need(Weapon) <= 1) return InHands(p, pickGo);
            int n = 0;
            foreach (GameObject g in gotItems) if (g != null && InHands(p, g)) n++;
            return n >= Need(Weapon);
        }
        // The guns no longer in hand are forgotten, so taking one again counts.
        private void ForgetDropped(FirstPersonController p) {
            // Removing the IDs from held lets Held count those items again if they are picked back
            // up.
            foreach (GameObject g in gotItems) {
                if (g == null || !InHands(p, g)) held.Remove(g != null ? g.GetInstanceID() : 0);
            }
            gotItems.RemoveAll(g => g == null || !InHands(p, g));
        }
        private static bool InHands(FirstPersonController p, GameObject go) {
            try {
                PlayerPickup pickup = p.GetComponent<PlayerPickup>();
                return pickup != null && (pickup.sync___get_value_objInHand() == go || pickup.sync___get_value_objInLeftHand() == go);
            } catch { return false; }
        }
        /// <summary>
        /// "AK-K_x2" and "AK-K_balcony" both give "AK-K"; any other name is returned as it is.
        /// </summary>
        public static string Base(string weapon) {
            if (weapon == null) return null;
            if (weapon.EndsWith(TwoOf, StringComparison.Ordinal)) return weapon.Substring(0, weapon.Length - TwoOf.Length);
            Spot spot = SpotOf(weapon);
            return spot != null ? spot.Weapon : weapon;
        }
        /// <summary>
        /// Two for a name ending in TwoOf, otherwise one, null included.
        /// </summary>
        public static int Need(string weapon) {
            return weapon != null && weapon.EndsWith(TwoOf, StringComparison.Ordinal) ? 2 : 1;
        }

        private void Sample(FirstPersonController p, float t) { Sample(path, p, t); }

        // Samples every SampleEvery seconds, filling gaps longer than 0.2 s.
        private void Tick(StringBuilder sb, FirstPersonController p, float t) {
            if (t < nextSample) return;
            while (t - nextSample > 0.2f) { Sample(sb, p, nextSample); nextSample += SampleEvery; }
            Sample(sb, p, t); nextSample = Mathf.Max(nextSample + SampleEvery, t + SampleEvery * 0.5f);
        }

        // One point of the path: ms, then x, y, z in centimetres, then the ghost's state.
        private void Sample(StringBuilder sb, FirstPersonController p, float t) {
            int ms = Mathf.RoundToInt(t * 1000f);
            if (ms <= lastMs) return;
            lastMs = ms;
            Vector3 pos = p.transform.position;
            CultureInfo ic = CultureInfo.InvariantCulture;
            sb.Append(ms.ToString(ic)).Append(',')
              .Append(Mathf.RoundToInt(pos.x * 100f).ToString(ic)).Append(',')
              .Append(Mathf.RoundToInt(pos.y * 100f).ToString(ic)).Append(',')
              .Append(Mathf.RoundToInt(pos.z * 100f).ToString(ic));
            Ghosts.AppendState(sb, p);
            sb.Append(';');
        }

        // The route's weapon as the spawners hold it at the start, each with its spawner's position. Where the route names a place, only the highest or lowest one counts.
        private static void NoteRouteItems() {
            routeItems.Clear();
            if (SpawnerItem == null || string.IsNullOrEmpty(Weapon)) return;
            try {
                var found = new List<KeyValuePair<GameObject, Vector3>>();
                foreach (ItemSpawner sp in UnityEngine.Object.FindObjectsOfType<ItemSpawner>()) {
                    if (sp == null) continue;
                    ItemBehaviour ib = SpawnerItem.GetValue(sp) as ItemBehaviour;
                    if (ib != null && BaseName(ib.name) == Base(Weapon)) {
                        found.Add(new KeyValuePair<GameObject, Vector3>(ib.gameObject, sp.transform.position));
                    }
                }
                Spot spot = SpotOf(Weapon);
                if (spot != null && found.Count > 0) {
                    found.Sort((a, b) => a.Value.y.CompareTo(b.Value.y));
                    found = new List<KeyValuePair<GameObject, Vector3>> { spot.High ? found[found.Count - 1] : found[0] };
                }
                foreach (KeyValuePair<GameObject, Vector3> kv in found) routeItems[kv.Key] = kv.Value;
            } catch (Exception e) {
                Plugin.Log.LogInfo("Routes: couldn't read the spawners (" + e.Message + ")");
            }
        }

        private bool Held(FirstPersonController p, string weapon) {
            GameObject got;
            return Held(p, weapon, out got);
        }
        // Whether a newly taken item in either hand is the route's weapon from one of its spawners.
        private bool Held(FirstPersonController p, string weapon, out GameObject got) {
            got = null;
            bool found = false;
            try {
                PlayerPickup pickup = p.GetComponent<PlayerPickup>();
                if (pickup == null) return false;
                foreach (GameObject g in new GameObject[] { pickup.sync___get_value_objInHand(), pickup.sync___get_value_objInLeftHand() }) {
                    if (g == null || !held.Add(g.GetInstanceID()) || weapon == null || BaseName(g.name) != weapon) continue;
                    Vector3 from;
                    if (routeItems.TryGetValue(g, out from)) {
                        RouteCheck.Picked(from);
                        found = true;
                        got = g;
                    } else {
                        RouteCheck.NotFromSpawner();
                    }
                }
            } catch {}
            return found;
        }
        /// <summary>
        /// "AK-K(Clone)" gives "AK-K"; text after the marker is cut off too.
        /// </summary>
        private static string BaseName(string n) {
            int i = n.IndexOf("(Clone)", StringComparison.Ordinal);
            return (i >= 0 ? n.Substring(0, i) : n).Trim();
        }

        /// <summary>
        /// Runs each Running frame; times over 120 s end the run untimed.
        /// </summary>
        private void Run(FirstPersonController p) {
            float t = Time.realtimeSinceStartup - goAt;
            if (t > 120f) { Result = "over two minutes, not timed"; Stop(); return; }
            RouteCheck.Frame(p);
            if (pickGo != null) {
                // The gun left your hand before the second was up.
                if (!HoldingAll(p)) {
                    // A broken hold forgets the items no longer in hand, the pick-up is undone,
                    // and the hold's path points are added to the path so the recording stays
                    // continuous.
                    ForgetDropped(p);
                    held.Remove(pickGo.GetInstanceID());
                    pickGo = null;
                    path.Append(holdPath);
                    holdPath.Length = 0;
                    Game.Notify(Need(Weapon) > 1 ? "hold both for a second" : "hold the weapon for a second");
                } else if (t - pickT >= HoldFor && !Dead(p)) {
                    RouteCheck.Held(t - pickT);
                    Finish(p, pickT); return;
                } else {
                    Tick(holdPath, p, t);
                    return;
                }
            }
            Tick(path, p, t);

            GameObject fromSpawner;
            // For a pair the first gun only joins gotItems; dropping it before the second is taken
            // removes it again, and the hold starts when two are gathered, timed from the second.
            if (Held(p, Base(Weapon), out fromSpawner)) {
                if (!gotItems.Contains(fromSpawner)) gotItems.Add(fromSpawner);
                ForgetDropped(p);
                if (gotItems.Count >= Need(Weapon)) {
                    pickGo = fromSpawner;
                    pickT = t;
                    holdPath.Length = 0;
                    Sample(p, t);
                }
            }
        }

        /// <summary>
        /// True when the gun on that map is split into named places.
        /// </summary>
        public static bool Split(string map, string weapon) {
            foreach (Spot s in Spots) if (s.Map == map && s.Weapon == weapon) return true;
            return false;
        }
        private static Spot SpotOf(string weapon) {
            if (weapon == null) return null;
            foreach (Spot s in Spots) if (weapon == s.Weapon + "_" + s.Name) return s;
            return null;
        }
        /// <summary>
        /// Examples: "AK-K_x2" gives "2x ak", "AK-K_ground" gives "ground ak", "Gun" gives
        /// "pistol".
        /// </summary>
        public static string Pretty(string weapon) {
            if (string.IsNullOrEmpty(weapon)) return weapon;
            if (Need(weapon) > 1) return "2x " + Pretty(Base(weapon));
            Spot place = SpotOf(weapon);
            if (place != null) return place.Name + " " + Pretty(Base(weapon));
            string n; return GunNames.TryGetValue(weapon, out n) ? n : RoutesPage.MapName(weapon);
        }

        private void Finish(FirstPersonController p, float t) {
            // Writes the final point at the pick-up time.
            Sample(p, t);
            st = St.Done;
            int ms = Mathf.RoundToInt(t * 1000f);
            // The old best is read before Add, so the message compares against it; only a positive
            // old best counts as an earlier time. Example: 5230 then 4980 gives "new best, 0.25s
            // faster".
            int before = RouteRecords.Best(Pool, Map, Spawn, Weapon);
            bool pb = RouteRecords.Add(Pool, Map, Spawn, Weapon, ms);
            if (pb) Ghosts.SaveMine(Pool, Map, Spawn, Weapon, ms, path.ToString());
            doneMs = ms;
            donePb = pb;
            Result = pb ? (before > 0 ? "new best, " + Secs(before - ms) + " faster" : "first time") : "best " + Secs(before);
            if (pb && before > 0) { try { AimTrainer.Sounds.Highscore(); } catch {} }
            Routes.RoutePost.Post(Pool, Map, Spawn, Weapon, ms, path.ToString(), RouteCheck.Finish(p));
        }

        /// <summary>
        /// 4980 ms gives "4.98s".
        /// </summary>
        public static string Secs(int ms) {
            return (ms / 1000f).ToString("0.00", CultureInfo.InvariantCulture) + "s";
        }

        private void ShowHud(bool on) {
            // Built on first show or after a HUD version change; hiding never destroys it.
            if (on && (hudCanvas == null || hudVer != UI.HudVersion)) BuildHud();
            if (hudCanvas != null) hudCanvas.gameObject.SetActive(on);
        }

        private void BuildHud() {
            // The old canvas is destroyed, and the caches are reset so the new labels get written.
            if (hudCanvas != null) UnityEngine.Object.Destroy(hudCanvas.gameObject);
            using (Theme.Hud()) {
                BuildHudIn();
            }
            hudVer = UI.HudVersion;
            shownCount = shownHund = shownBest = shownRec = int.MinValue;
            shownLine = null;
        }

        private void BuildHudIn() {
            UI.Prepare();
            hudCanvas = UI.MakeCanvas("ST_RouteHud", 400, null);
            // With the raycaster removed, the HUD never takes mouse input.
            UnityEngine.Object.Destroy(hudCanvas.GetComponent<GraphicRaycaster>());
            RectTransform root = (RectTransform)hudCanvas.transform;

            // Time, best and record along the top.
            Image panel = UI.Glass(root, 0.4f, null, false);
            RectTransform pr = panel.rectTransform;
            pr.anchorMin = pr.anchorMax = new Vector2(0.5f, 1f);
            pr.pivot = new Vector2(0.5f, 1f);
            pr.anchoredPosition = new Vector2(0f, -18f);
            // Three 140-wide cells at x 0, 140 and 280 fill the 420-wide panel.
            pr.sizeDelta = new Vector2(420f, StatsH);
            hudPanel = panel.gameObject;
            hudTime = Cell(panel.transform, 0f, "time");
            hudBest = Cell(panel.transform, CellW, "your best");
            hudRecord = Cell(panel.transform, 280f, "record");

            hudLine = UI.Label(root, "", 20f, UI.Mix(0.75f), TextAlignmentOptions.Center, null);
            UI.Secondary(hudLine);
            RectTransform lr = hudLine.rectTransform;
            lr.anchorMin = lr.anchorMax = new Vector2(0.5f, 1f);
            lr.pivot = new Vector2(0.5f, 1f);
            lr.sizeDelta = new Vector2(800f, 32f);
            lr.anchoredPosition = new Vector2(0f, -98f);

            // The countdown in the middle.
            hudCount = UI.Label(root, "", 150f, UI.Txt, TextAlignmentOptions.Center, null);
            hudCount.enableWordWrapping = false;
            hudCount.richText = true;
            RectTransform cr = hudCount.rectTransform;
            cr.anchorMin = cr.anchorMax = new Vector2(0.5f, 0.5f);
            cr.sizeDelta = new Vector2(400f, 220f);
            cr.anchoredPosition = new Vector2(0f, 140f);

            // The hold bar under the crosshair.
            Image bar = UI.Panel(root, UI.Tint(0.22f), UI.RoundSmall);
            RectTransform br = bar.rectTransform;
            br.pivot = br.anchorMin = br.anchorMax = new Vector2(0.5f, 0.5f);
            br.sizeDelta = new Vector2(90f, 6f);
            br.anchoredPosition = new Vector2(0f, -42f);
            hudHold = bar.gameObject;
            Image fill = UI.Panel(bar.transform, UI.Txt, UI.RoundSmall);
            hudHoldFill = fill.rectTransform;
            hudHoldFill.anchorMin = Vector2.zero;
            // The fill's right anchor starts at 0; UpdateHud moves it from 0 to 1 over the hold.
            hudHoldFill.anchorMax = new Vector2(0f, 1f);
            hudHoldFill.offsetMin = hudHoldFill.offsetMax = Vector2.zero;
            hudHold.SetActive(false);

            BuildKeys(root);
        }

        private void BuildKeys(RectTransform root) {
            RectTransform keys = UI.Node("keys", root);
            keys.anchorMin = keys.anchorMax = new Vector2(0.5f, 0f);
            keys.pivot = new Vector2(0.5f, 0f);
            // 3 keys of 50 plus 2 gaps of 4 give 158 in each direction; the speed row adds 34 of
            // height.
            float w = KeyS * 3f + KeyGap * 2f;
            float h = KeyS * 3f + KeyGap * 2f;
            keys.sizeDelta = new Vector2(w, h + SpeedH);
            keys.anchoredPosition = new Vector2(0f, 20f);
            keysRoot = keys.gameObject;
            keyTxt = UI.Txt;
            keyOff = UI.A(UI.Bg, 0.6f);
            // Weighted brightness of the text colour picks black or white for the text on a lit
            // key, so it contrasts with the key's fill.
            keyOn = 0.299f * keyTxt.r + 0.587f * keyTxt.g + 0.114f * keyTxt.b > 0.5f ? Color.black : Color.white;
            keyBox = new Image[8];
            keyText = new TextMeshProUGUI[8];
            float step = KeyS + KeyGap;
            // (158 - 4) / 2 = 77, so CROUCH and JUMP share the bottom row with one gap between
            // them.
            float half = (w - KeyGap) / 2f;
            Key(keys, 0, "Q", 0f, 0f, KeyS);
            Key(keys, 1, "W", step, 0f, KeyS);
            Key(keys, 2, "E", step * 2f, 0f, KeyS);
            Key(keys, 3, "A", 0f, step, KeyS);
            Key(keys, 4, "S", step, step, KeyS);
            Key(keys, 5, "D", step * 2f, step, KeyS);
            Key(keys, 6, "CROUCH", 0f, step * 2f, half);
            Key(keys, 7, "JUMP", half + KeyGap, step * 2f, half);
            hudSpeed = UI.Label(keys, "", 22f, UI.Txt, TextAlignmentOptions.Center, null);
            keyGroup = new GameObject[8];
            for (int i = 0; i < 8; i++) keyGroup[i] = keyBox[i].gameObject;
            UI.At(hudSpeed.rectTransform, 0f, h + 2f, w, 32f);
            shownKeys = -1;
            shownSpeed = int.MinValue;
        }

        /// <summary>
        /// Key index i matches bit i of the mask UpdateKeys builds; labels longer than one
        /// character get the smaller font.
        /// </summary>
        private void Key(RectTransform parent, int i, string label, float x, float y, float w) {
            Image box = UI.Panel(parent, keyOff, null);
            UI.At(box.rectTransform, x, y, w, KeyS);
            TextMeshProUGUI text = UI.Label(box.transform, label, label.Length > 1 ? 15f : 20f, keyTxt, TextAlignmentOptions.Center, null);
            text.raycastTarget = false;
            UI.Fill(text.rectTransform, 0f);
            text.margin = Vector4.zero;
            keyBox[i] = box;
            keyText[i] = text;
        }

        /// <summary>
        /// Q and E reflect the lean actions, WASD the move vector past 0.1 in each direction, and
        /// the last two crouch and jump; the keys are repainted only when the mask changes, the
        /// speed only when its hundredths change.
        /// </summary>
        private void UpdateKeys(FirstPersonController p) {
            if (keyBox == null) return;
            bool keys = KeysHud.Value;
            bool speed = SpeedHud.Value;
            if (keysRoot.activeSelf != (keys || speed)) keysRoot.SetActive(keys || speed);
            if (keys != keysShown) {
                keysShown = keys;
                foreach (GameObject g in keyGroup) g.SetActive(keys);
            }
            if (hudSpeed.gameObject.activeSelf != speed) hudSpeed.gameObject.SetActive(speed);
            int down = 0;
            try {
                if (p != null && p.move != null) {
                    Vector2 mv = p.move.ReadValue<Vector2>();
                    if (p.leanLeft != null && p.leanLeft.IsPressed()) down |= 1;
                    if (mv.y > 0.1f) down |= 2;
                    if (p.leanRight != null && p.leanRight.IsPressed()) down |= 4;
                    if (mv.x < -0.1f) down |= 8;
                    if (mv.y < -0.1f) down |= 16;
                    if (mv.x > 0.1f) down |= 32;
                    if (p.crouch != null && p.crouch.IsPressed()) down |= 64;
                    if (p.jump != null && p.jump.IsPressed()) down |= 128;
                }
            } catch {}
            if (hudSpeed != null) {
                int hund = p != null ? Mathf.RoundToInt(p.playerSpeed * 100f) : 0;
                if (hund != shownSpeed) {
                    shownSpeed = hund;
                    hudSpeed.SetCharArray(speedChars, 0, Hundredths(hund, speedChars));
                }
            }
            if (down == shownKeys) return;
            shownKeys = down;
            for (int i = 0; i < 8; i++) {
                bool on = (down & (1 << i)) != 0;
                keyBox[i].color = on ? keyTxt : keyOff;
                keyText[i].color = on ? keyOn : keyTxt;
            }
        }

        // Writes hundredths as "0.00" into buf without allocating, and returns the length.
        private static int Hundredths(int hund, char[] buf) {
            if (hund < 0) hund = 0;
            int whole = hund / 100;
            int frac = hund % 100;
            int n = 0;
            if (whole == 0) {
                buf[n++] = '0';
            } else {
                int start = n;
                for (; whole > 0 && n < buf.Length - 3; whole /= 10) buf[n++] = (char)('0' + whole % 10);
                Array.Reverse(buf, start, n - start);
            }
            buf[n++] = '.';
            buf[n++] = (char)('0' + frac / 10);
            buf[n++] = (char)('0' + frac % 10);
            return n;
        }

        private TextMeshProUGUI Cell(Transform parent, float x, string caption) {
            // Caption above, value below; every cell after the first gets a thin divider at its
            // left edge.
            UI.At(UI.Label(parent, caption, 13f, UI.Dim, TextAlignmentOptions.Center, null).rectTransform, x, 6f, CellW, 18f);
            TextMeshProUGUI value = UI.Label(parent, "", 30f, UI.Txt, TextAlignmentOptions.Center, null);
            UI.At(value.rectTransform, x, 22f, CellW, 40f);
            if (x > 0f) UI.At(UI.Panel(parent, UI.Tint(0.2f), null).rectTransform, x, 12f, 1f, 44f);
            return value;
        }

        /// <summary>
        /// Negative means no time and shows "-"; 498 shows "4.98".
        /// </summary>
        private static string Hund(int hund) {
            return hund >= 0 ? (hund / 100f).ToString("0.00", CultureInfo.InvariantCulture) : "-";
        }

        private void UpdateHud() {
            if (hudCanvas == null || !hudCanvas.gameObject.activeSelf) return;
            // Strings are compared by reference, so any new Result or post line counts as a change
            // even with the same text.
            bool changed = st != shownSt || !ReferenceEquals(Result, shownResult) || !ReferenceEquals(RoutePost.Line, shownPost)
                || Spawn != shownSpawn || !ReferenceEquals(Weapon, shownWeapon);
            if (changed) {
                shownSt = st;
                shownResult = Result;
                shownPost = RoutePost.Line;
                shownSpawn = Spawn;
                shownWeapon = Weapon;
            }
            if (hudVer != UI.HudVersion) {
                BuildHud();
                hudCanvas.gameObject.SetActive(true);
            }
            UpdateKeys(Game.LocalPlayer);
            float now = Time.realtimeSinceStartup;

            bool holding = st == St.Running && pickGo != null;
            if (hudHold != null) {
                if (hudHold.activeSelf != holding) hudHold.SetActive(holding);
                // The fill grows with the time held since the pick-up, full after HoldFor seconds.
                if (holding) hudHoldFill.anchorMax = new Vector2(Mathf.Clamp01((now - goAt - pickT) / HoldFor), 1f);
            }

            bool counting = st == St.Countdown && countEnd > 0f && countEnd > now;
            hudCount.gameObject.SetActive(counting);
            if (counting) {
                // With 2.345 s left it shows "2" with a smaller ".35".
                int hund = Mathf.CeilToInt((countEnd - now) * 100f);
                if (hund != shownCount) {
                    shownCount = hund;
                    hudCount.text = (hund / 100).ToString(CultureInfo.InvariantCulture) + "<size=45%>." + (hund % 100).ToString("00", CultureInfo.InvariantCulture) + "</size>";
                }
            }

            bool onRoute = Spawn >= 0 && Weapon != null;
            bool timer = onRoute && TimerHud.Value;
            if (hudPanel.activeSelf != timer) hudPanel.SetActive(timer);
            if (hudLine.gameObject.activeSelf != TimerHud.Value) hudLine.gameObject.SetActive(TimerHud.Value);
            if (onRoute) {
                // The time freezes at the pick-up while the hold runs, shows the finished ms in
                // hundredths while Done (4987 gives 498), and is zero otherwise.
                int hund = st == St.Running ? Mathf.FloorToInt((pickGo != null ? pickT : now - goAt) * 100f)
                    : st == St.Done && doneMs >= 0 ? doneMs / 10 : 0;
                if (hund != shownHund) {
                    shownHund = hund;
                    hudTime.text = Hund(hund);
                }
                // Best and record are looked up at most every 0.25 s unless something changed; the
                // record is the first board entry for this spawn and weapon.
                if (changed || Time.realtimeSinceStartup >= statsAt) {
                    statsAt = Time.realtimeSinceStartup + 0.25f;
                    int best = RouteRecords.Best(Pool, Map, Spawn, Weapon);
                    if (best != shownBest) {
                        shownBest = best;
                        hudBest.text = Hund(best < 0 ? -1 : best / 10);
                    }
                    int rec = -1;
                    foreach (RouteBoards.Record r in RouteBoards.GetMap(Pool, Map, false).Records) {
                        if (r.Spawn == Spawn && r.Weapon == Weapon) { rec = r.Ms; break; }
                    }
                    if (rec != shownRec) {
                        shownRec = rec;
                        hudRecord.text = Hund(rec < 0 ? -1 : rec / 10);
                    }
                }
            }

            // The line is rebuilt only on a change; while running spawn index 2 with "AK-K" it
            // reads "spawn 3 to ak".
            if (!changed && shownLine != null) return;
            string line = st == St.Done ? Result + (RoutePost.Line != null ? ", " + RoutePost.Line : "")
                : st == St.Idle && Result != null ? Result
                : onRoute && st != St.Idle ? "spawn " + (Spawn + 1).ToString() + " to " + Pretty(Weapon)
                : "";
            if (line != shownLine) {
                shownLine = line;
                hudLine.text = line;
            }
        }
    }
}
