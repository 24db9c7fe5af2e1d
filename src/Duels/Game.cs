/*
 * Collects the static helpers the rest of the mod uses to read game state. It finds players by
 * Steam ID through the session's client list, the Steam lobby, or a throttled scan of the scene,
 * and it tells whether the game is in the main menu, on an exploration map or in a focused text
 * field. It also drives opening an exploration map as host. EnterExplore starts an attempt and
 * sets shared static timers and flags, a hook on the scene motor's EnterScene RPC logic sets
 * EnterSceneSent, and TickEnter, polled over time, resends the request or leaves and reopens the
 * lobby when loading stalls. Reflection helpers and a fuzzy weapon-name search round it out.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using BepInEx;
using FishNet;
using FishNet.Component.Animating;
using FishNet.Component.Transforming;
using FishNet.Connection;
using FishNet.Managing.Scened;
using HarmonyLib;
using Steamworks;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using SceneManager = UnityEngine.SceneManagement.SceneManager;

namespace Cymerio
{
    // Things every part of the mod leans on.
    //
    //   Game.LocalPlayer       - your body
    //   Game.CharacterPrefab() - the game's own character prefab
    //   Game.KillCam           - the game's own kill cam, or nothing
    //   Game.MakeServerAuthoritative(go) - turns client authority off on
    //                            the body's network transforms and animators.
    internal static class Game
    {
        /// <summary>
        /// AccessTools.Field returns null when the field can't be found, so each use of these
        /// cached fields checks for null first.
        /// </summary>
        private static readonly FieldInfo CharacterPrefabField =
            AccessTools.Field(typeof(PlayerManager), "characterPrefab");

        private static readonly FieldInfo BodyAnimatorField =
            AccessTools.Field(typeof(FirstPersonController), "animator");

        /// <summary>
        /// The private authority flags on FishNet's transform and animator components, cleared by
        /// MakeServerAuthoritative.
        /// </summary>
        private static readonly FieldInfo NtAuthority =
            AccessTools.Field(typeof(NetworkTransform), "_clientAuthoritative");

        private static readonly FieldInfo NaAuthority =
            AccessTools.Field(typeof(NetworkAnimator), "_clientAuthoritative");

        /// <summary>
        /// Prefers the body spawned by the local client instance and falls back to
        /// Settings.localPlayer. Either one is returned only when IsOwner holds, so a body owned by
        /// another connection is never returned; otherwise the result is null.
        /// </summary>
        public static FirstPersonController LocalPlayer
        {
            get
            {
                ClientInstance me = ClientInstance.Instance;
                FirstPersonController body = me != null && me.PlayerSpawner != null
                    ? me.PlayerSpawner.player : null;
                if (body != null && body.IsOwner) return body;

                Settings settings = Settings.Instance;
                if (settings != null && settings.localPlayer != null &&
                    settings.localPlayer.IsOwner) return settings.localPlayer;
                return null;
            }
        }

        /// <summary>
        /// On the server the local ID from Net.Me is the host. On a client it is the owner of the
        /// current Steam lobby. With no lobby, or when a Steam call throws, the result is 0.
        /// </summary>
        public static ulong HostSteamId
        {
            get
            {
                if (InstanceFinder.IsServer) return Net.Me;
                try
                {
                    SteamLobby lobby = SteamLobby.Instance;
                    return lobby != null && lobby.CurrentLobbyID != 0
                        ? SteamMatchmaking.GetLobbyOwner(new CSteamID(lobby.CurrentLobbyID)).m_SteamID
                        : 0UL;
                }
                catch { return 0UL; }
            }
        }


        public static bool InExploration
        {
            get
            {
                SteamLobby lobby = SteamLobby.Instance;
                return lobby != null && lobby.isInExplorationMap;
            }
        }


        /// <summary>
        /// Yields lazily and skips null entries; a null dictionary yields nothing.
        /// </summary>
        public static IEnumerable<ClientInstance> Clients
        {
            get
            {
                if (ClientInstance.playerInstances == null) yield break;
                foreach (ClientInstance c in ClientInstance.playerInstances.Values)
                    if (c != null) yield return c;
            }
        }

        /// <summary>
        /// A linear search over the session's clients; the first client with a matching Steam ID
        /// wins.
        /// </summary>
        public static ClientInstance ClientOf(ulong steamId)
        {
            var clients = ClientInstance.playerInstances;
            if (clients == null) return null;
            foreach (ClientInstance c in clients.Values)
                if (c != null && c.PlayerSteamID == steamId) return c;
            return null;
        }

        /// <summary>
        /// An ID of 0 never counts as present, even if some client reports 0.
        /// </summary>
        public static bool InSession(ulong steamId)
        {
            return steamId != 0 && ClientOf(steamId) != null;
        }


        /// <summary>
        /// Wider than InSession: an ID that belongs to the current Steam lobby but has no client
        /// instance yet also counts. Any Steam failure falls through to false.
        /// </summary>
        public static bool InGame(ulong steamId)
        {
            if (InSession(steamId)) return true;
            if (steamId == 0) return false;
            try
            {
                SteamLobby lobby = SteamLobby.Instance;
                if (lobby == null || lobby.CurrentLobbyID == 0) return false;
                CSteamID id = new CSteamID(lobby.CurrentLobbyID);
                int n = SteamMatchmaking.GetNumLobbyMembers(id);
                for (int i = 0; i < n; i++)
                    if (SteamMatchmaking.GetLobbyMemberByIndex(id, i).m_SteamID == steamId)
                        return true;
            }
            catch { }
            return false;
        }


        /// <summary>
        /// Looks in three places. First the client's spawned body, then the cached body if it still
        /// exists and its health still maps back to the same ID. Last comes a full scene scan, run
        /// at most once per 0.3 s of unscaled time. A miss between scans returns null without
        /// scanning.
        /// </summary>
        public static FirstPersonController PlayerOf(ulong steamId)
        {
            ClientInstance c = ClientOf(steamId);
            if (c == null) return null;
            FirstPersonController body = c.PlayerSpawner != null
                ? c.PlayerSpawner.player : null;
            if (body != null) return body;

            if (bodies.TryGetValue(steamId, out FirstPersonController kept)
                && kept != null
                && SteamOf(kept.GetComponent<PlayerHealth>()) == steamId) return kept;

            if (Time.unscaledTime < nextBodyScan) return null;
            nextBodyScan = Time.unscaledTime + 0.3f;
            ScanBodies();
            return bodies.TryGetValue(steamId, out var found) && found != null ? found : null;
        }

        /// <summary>
        /// bodies maps a Steam ID to the last body the scan found for it. gone is a reused scratch
        /// list, so dead keys can be removed after enumeration rather than during it.
        /// </summary>
        private static float nextBodyScan;
        private static readonly Dictionary<ulong, FirstPersonController> bodies
            = new Dictionary<ulong, FirstPersonController>();
        private static readonly List<ulong> gone = new List<ulong>();

        /// <summary>
        /// Destroyed Unity objects compare equal to null, so the first pass drops entries whose
        /// body has been destroyed. The second pass records every non-bot body whose health
        /// resolves to a nonzero ID; when two bodies share an ID, the later one found overwrites
        /// the earlier.
        /// </summary>
        private static void ScanBodies()
        {
            gone.Clear();
            foreach (var kv in bodies) if (kv.Value == null) gone.Add(kv.Key);
            foreach (ulong key in gone) bodies.Remove(key);

            foreach (FirstPersonController body in
                     UnityEngine.Object.FindObjectsOfType<FirstPersonController>())
            {
                if (body == null || IsBot(body)) continue;
                ulong id = SteamOf(body.GetComponent<PlayerHealth>());
                if (id != 0) bodies[id] = body;
            }
        }

        /// <summary>
        /// Follows health, then the synced player values, then the client, then the Steam ID. A
        /// missing link or a thrown exception gives 0.
        /// </summary>
        public static ulong SteamOf(PlayerHealth ph)
        {
            try
            {
                PlayerValues values = ph != null ? ph.sync___get_value_playerValues() : null;
                ClientInstance client = values != null ? values.sync___get_value_playerClient() : null;
                return client != null ? client.PlayerSteamID : 0;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Order of preference: the RealNames entry, then a non-empty session name, then the Steam
        /// persona name. "player" is returned only when the Steam call throws.
        /// </summary>
        public static string NameOf(ulong steamId)
        {
            if (RealNames.TryGet(steamId, out string mine)) return mine;
            ClientInstance c = ClientOf(steamId);
            if (c != null && !string.IsNullOrEmpty(c.PlayerName)) return c.PlayerName;
            try { return SteamFriends.GetFriendPersonaName(new CSteamID(steamId)); }
            catch { return "player"; }
        }


        /// <summary>
        /// Counts every client instance, yourself included, so 2 or more means someone else is
        /// here.
        /// </summary>
        public static bool OthersPresent
        {
            get { return ClientInstance.playerInstances != null && ClientInstance.playerInstances.Count > 1; }
        }


        /// <summary>
        /// Checks run in order, so why holds the first reason that fails. From the main menu, the
        /// answer is just whether a map can be opened.
        /// </summary>
        public static bool CanTrain(out string why)
        {
            why = null;

            if (OthersPresent)
            {
                why = "only works when you're alone in the lobby";
                return false;
            }

            if (InMainMenu) return CanEnterExplore(out why);

            // Outside the menu you must host an exploration map, have no duel running and have a
            // spawned body.
            if (!InstanceFinder.IsServer || !InExploration)
            {
                why = "go back to the main menu or open a map in explore mode";
                return false;
            }
            if (Cymerio.Duels.DuelSession.Active)
            {
                why = "end the duel first";
                return false;
            }
            if (LocalPlayer == null)
            {
                why = "spawn in first";
                return false;
            }
            return true;
        }

        /// <summary>
        /// True when the selected UI object is a focused TextMeshPro or legacy input field, or when
        /// the pause manager says chat is open outside the main menu.
        /// </summary>
        public static bool Typing
        {
            get
            {
                EventSystem ev = EventSystem.current;
                GameObject sel = ev != null ? ev.currentSelectedGameObject : null;
                if (sel != null)
                {
                    TMPro.TMP_InputField tmp = sel.GetComponent<TMPro.TMP_InputField>();
                    if (tmp != null && tmp.isFocused) return true;
                    InputField legacy = sel.GetComponent<InputField>();
                    if (legacy != null && legacy.isFocused) return true;
                }
                PauseManager pm = PauseManager.Instance;
                return pm != null && pm.chatting && !InMainMenu;
            }
        }

        /// <summary>
        /// InMainMenu compares the scene name only when the active scene's handle changes;
        /// otherwise it returns the cached answer. The int.MinValue start forces the first check.
        /// </summary>
        private static bool inMainMenu;
        private static int menuCheckedFor = int.MinValue;
        public static bool InMainMenu
        {
            get
            {
                Scene s = SceneManager.GetActiveScene();
                if (s.handle != menuCheckedFor)
                {
                    menuCheckedFor = s.handle;
                    inMainMenu = s.name == "MainMenu";
                }
                return inMainMenu;
            }
        }

        /// <summary>
        /// Needs the lobby and maps singletons. Offline play or hosting is allowed; a connected
        /// client that isn't the server is refused.
        /// </summary>
        public static bool CanEnterExplore(out string why)
        {
            why = null;
            if (SteamLobby.Instance == null || MapsManager.Instance == null)
            {
                why = "the game isn't ready yet";
                return false;
            }

            if (!InstanceFinder.IsOffline && !InstanceFinder.IsServer)
            {
                why = "only the lobby host can start";
                return false;
            }
            return true;
        }

        /// <summary>
        /// enteringUntil ends a 20 s window in which further EnterExplore calls are refused.
        /// TickEnter and TickStuck also measure their cutoffs from it.
        /// </summary>
        private static float enteringUntil;
        public static string EnteringMap;

        /// <summary>
        /// Set once the scene motor's EnterScene RPC logic has run and cleared at each new attempt.
        /// While it is true, resends and stuck handling stop.
        /// </summary>
        public static bool EnterSceneSent;

        /// <summary>
        /// Starts opening a map from the menu or offline. Returns false, usually with a notice,
        /// when the game isn't ready, an attempt is already running or no map is available.
        /// </summary>
        public static bool EnterExplore(string map = null)
        {
            if (!CanEnterExplore(out string why)) { Notify(why); return false; }

            if (Time.unscaledTime < enteringUntil)
            {
                Plugin.Log.LogInfo("Already opening a map (" + EnterState() + ")");
                return false;
            }

            if (MapsManager.Instance.allMaps == null) { Notify("the game isn't ready yet"); return false; }
            // With no argument the default map is chosen. enterMap keeps the raw argument, so a
            // later reopen picks the default again and re-arms the visit window.
            string target = map ?? CymerioMap;
            if (target == null) { Notify("no map to open"); return false; }

            enteringUntil = Time.unscaledTime + 20f;
            enterMap = map;
            EnteringMap = target;
            EnterSceneSent = false;
            // A reopen from TickStuck runs with reopening set, so the original start time and the
            // reopened flag carry over. That limits leave-and-reopen to once per attempt.
            if (!reopening) { enterStartedAt = Time.unscaledTime; reopened = false; }

            Lobby.MakeRoom();

            // Only default-map opens start the 60 s window in which the next non-menu scene counts
            // as a visit.
            if (map == null) { HookVisit(); visitAskedAt = Time.unscaledTime; }
            SteamLobby.Instance.EnterExplorationMap(target);
            return true;
        }


        /// <summary>
        /// For a host already in a session. It loads the map for the local player's connection,
        /// replacing all scenes and making the new one active. Refused when others are present; a
        /// thrown exception is reported through Notify.
        /// </summary>
        public static bool SwitchExplore(string map)
        {
            if (SceneMotor.Instance == null || !InstanceFinder.IsServer)
            {
                Notify("go back to the main menu to open the map");
                return false;
            }
            if (OthersPresent)
            {
                Notify("only works when you're alone in the lobby");
                return false;
            }
            try
            {
                NetworkConnection conn = LobbyController.Instance != null &&
                                         LobbyController.Instance.LocalPlayerController != null
                    ? LobbyController.Instance.LocalPlayerController.Owner : null;
                if (conn == null) { Notify("go back to the main menu to open the map"); return false; }

                SceneLoadData data = new SceneLoadData(map);
                data.PreferredActiveScene = new SceneLookupData { Name = map };
                data.ReplaceScenes = ReplaceOption.All;
                InstanceFinder.SceneManager.LoadConnectionScenes(conn, data);
                Plugin.Log.LogInfo("Switching to " + map);
                return true;
            }
            catch (Exception e) { Notify("couldn't open the map (" + e.Message + ")"); return false; }
        }

        /// <summary>
        /// Reads the private prefab from the local player's spawner. Returns null if any link or
        /// the reflected field is missing.
        /// </summary>
        public static GameObject CharacterPrefab()
        {
            ClientInstance me = ClientInstance.Instance;
            if (me == null || me.PlayerSpawner == null || CharacterPrefabField == null) return null;
            return CharacterPrefabField.GetValue(me.PlayerSpawner) as GameObject;
        }

        public static Animator BodyAnimator(FirstPersonController c)
        {
            if (c == null || BodyAnimatorField == null) return null;
            return BodyAnimatorField.GetValue(c) as Animator;
        }

        private static string enterMap;
        public static bool CymerioVisit;

        private static float enterReadyAt = -1f;
        private static float enterStartedAt = -1f;

        /// <summary>
        /// reopenAt holds the time a reopen is due, or -1 when none is pending. reopened allows one
        /// leave per attempt, and reopening marks the nested EnterExplore call.
        /// </summary>
        private static float reopenAt = -1f;
        private static bool reopened;
        private static bool reopening;

        /// <summary>
        /// Seconds spent in the menu, without the scene RPC arriving, before the lobby is left and
        /// the map opened again.
        /// </summary>
        private const float StuckAfter = 12f;

        /// <summary>
        /// Leaving the menu ends tracking. Example: an attempt starts at t=100 and no RPC arrives.
        /// At t=112 the lobby is left and a reopen is set for t=114. Then enteringUntil is cleared
        /// so EnterExplore's guard passes, and the map is requested again. The start time stays 100
        /// and reopened stays true, so no second leave happens. A failed reopen stops tracking.
        /// </summary>
        private static void TickStuck()
        {
            if (!InMainMenu)
            {
                enterStartedAt = -1f;
                reopenAt = -1f;
                return;
            }
            if (enterStartedAt < 0) return;

            if (reopenAt > 0)
            {
                if (Time.unscaledTime < reopenAt) return;
                reopenAt = -1f;
                enteringUntil = 0;
                reopening = true;
                try { if (!EnterExplore(enterMap)) enterStartedAt = -1f; }
                finally { reopening = false; }
                return;
            }

            SteamLobby lobby = SteamLobby.Instance;
            if (EnterSceneSent) { enterStartedAt = -1f; return; }
            if (reopened || Time.unscaledTime - enterStartedAt < StuckAfter) return;
            if (lobby == null || !lobby.inSteamLobby) return;
            // If the Steam lobby only appears more than 40 s after the entering window closed (60
            // s after the start), the attempt is dropped instead of reopened.
            if (Time.unscaledTime > enteringUntil + 40f) { enterStartedAt = -1f; return; }

            reopened = true;
            Plugin.Log.LogInfo("The map didn't start loading (" + EnterState() + "), leaving the lobby and opening it again");
            try { lobby.LeaveLobby(); }
            catch (Exception e) { Plugin.Log.LogWarning("Leaving the lobby failed: " + e.Message); }
            reopenAt = Time.unscaledTime + 2f;
        }

        /// <summary>
        /// Builds a one-line diagnostic for the log; any exception turns it into an "unknown" line.
        /// </summary>
        public static string EnterState()
        {
            try
            {
                SteamLobby lobby = SteamLobby.Instance;
                return "lobby " + (lobby != null && lobby.inSteamLobby) +
                       ", server " + InstanceFinder.IsServer +
                       ", client " + InstanceFinder.IsClient +
                       ", scene motor " + (SceneMotor.Instance != null) +
                       ", map sent " + EnterSceneSent +
                       ", menu " + InMainMenu +
                       ", players " + (ClientInstance.playerInstances != null ? ClientInstance.playerInstances.Count : -1);
            }
            catch (Exception e) { return "unknown: " + e.Message; }
        }

        /// <summary>
        /// Every condition needed to ask the scene motor directly: hosting as server and client
        /// inside a Steam lobby, still in the menu, no RPC seen yet, a target map set, and a local
        /// lobby player controller.
        /// </summary>
        public static bool CanResendEnter
        {
            get
            {
                SteamLobby lobby = SteamLobby.Instance;
                LobbyController lc = LobbyController.Instance;
                return lobby != null && lobby.inSteamLobby &&
                       SceneMotor.Instance != null && InMainMenu && !EnterSceneSent &&
                       !string.IsNullOrEmpty(EnteringMap) &&
                       InstanceFinder.IsServer && InstanceFinder.IsClient &&
                       lc != null && lc.LocalPlayerController != null;
            }
        }

        private static int enterResends;
        private static float enterResendAt;

        /// <summary>
        /// Returns the first unlocked, non-alternate map in allMaps order, or null.
        /// </summary>
        public static string CymerioMap
        {
            get
            {
                MapsManager mm = MapsManager.Instance;
                if (mm == null || mm.allMaps == null) return null;
                foreach (Map m in mm.allMaps)
                    if (m != null && m.isUnlocked && !m.isAltMap) return m.mapName;
                return null;
            }
        }

        /// <summary>
        /// visitAskedAt starts far in the past so that scene changes before any request never count
        /// as a visit.
        /// </summary>
        private static bool visitHooked;
        private static float visitAskedAt = -100f;

        /// <summary>
        /// Subscribes once. On every active-scene change, CymerioVisit becomes true only for a
        /// non-menu scene reached within 60 s of the last request, so returning to the menu or a
        /// later load clears it.
        /// </summary>
        private static void HookVisit()
        {
            if (visitHooked) return;
            visitHooked = true;
            SceneManager.activeSceneChanged += (_, to) =>
            {
                CymerioVisit = to.name != "MainMenu" && Time.unscaledTime - visitAskedAt < 60f;
            };
        }

        /// <summary>
        /// Marks the current non-menu stay as a visit and re-arms the window. Returns false if it
        /// is already one or while in the menu.
        /// </summary>
        public static bool JoinVisit()
        {
            if (CymerioVisit || InMainMenu) return false;
            HookVisit();
            visitAskedAt = Time.unscaledTime;
            CymerioVisit = true;
            return true;
        }

        /// <summary>
        /// True when on an exploration map whose active scene has the default map's name.
        /// OnCymerioMap also requires the visit flag.
        /// </summary>
        public static bool OnCymerioMapScene
        {
            get
            {
                if (!InExploration || InMainMenu) return false;
                string map = CymerioMap;
                return map != null && SceneManager.GetActiveScene().name == map;
            }
        }

        public static bool OnCymerioMap { get { return CymerioVisit && OnCymerioMapScene; } }

        /// <summary>
        /// Strips anything between angle brackets, so "&lt;b&gt;Foo&lt;/b&gt;" becomes "Foo".
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex Tags
            = new System.Text.RegularExpressions.Regex(@"<[^<>]*>");

        public static string PlainName(ulong steamId)
        {
            string raw = NameOf(steamId) ?? "";
            string name = Tags.Replace(raw, "").Trim();
            // A name left empty after stripping falls back to "player".
            return name.Length > 0 ? name : "player";
        }

        private static void EnterSceneRan() { EnterSceneSent = true; }

        /// <summary>
        /// Hooks EnterSceneRan onto every SceneMotor method whose name starts with
        /// RpcLogic___EnterScene, so each one marks EnterSceneSent.
        /// </summary>
        public static void PatchEnterScene()
        {
            foreach (MethodInfo m in Patcher.Find((t, x) =>
                t == typeof(SceneMotor) && x.Name.StartsWith("RpcLogic___EnterScene", StringComparison.Ordinal)))
                Patcher.Patch(m, typeof(Game), null, nameof(EnterSceneRan), -1);
        }

        /// <summary>
        /// Runs TickStuck, then resends EnterScene while CanResendEnter holds and no more than 10 s
        /// have passed since the entering window ended. Example: conditions first hold at t=50, so
        /// resends go out at 51, 54, 57, 60 and 63, and there are never more than five. If the
        /// conditions lapse, the count and timer reset.
        /// </summary>
        public static void TickEnter()
        {
            TickStuck();
            if (Time.unscaledTime > enteringUntil + 10f || !CanResendEnter) { enterReadyAt = -1f; return; }

            if (enterReadyAt < 0f) { enterReadyAt = Time.unscaledTime; enterResendAt = Time.unscaledTime + 1f; enterResends = 0; }
            if (enterResends >= 5 || Time.unscaledTime < enterResendAt) return;

            enterResends++;
            enterResendAt = Time.unscaledTime + 3f;
            Plugin.Log.LogInfo("The map didn't start loading, asking again (" + enterResends + ")");
            try { SceneMotor.Instance.EnterScene(EnteringMap, null); }
            catch (Exception e) { Plugin.Log.LogWarning("Map load resend failed: " + e.Message); }
        }

        /// <summary>
        /// Only from the menu and only when not already in a Steam lobby. Returns false if creating
        /// the lobby throws.
        /// </summary>
        public static bool RetryLobby()
        {
            SteamLobby lobby = SteamLobby.Instance;
            if (lobby == null || lobby.inSteamLobby || !InMainMenu) return false;
            try
            {
                lobby.CreateLobbyDirect();
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Lobby retry failed: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Logs Steam's result code when creating a lobby fails; it changes nothing.
        /// </summary>
        private static void LobbyCreatedPrefix(LobbyCreated_t callback)
        {
            if (callback.m_eResult != EResult.k_EResultOK)
                Plugin.Log.LogWarning("Steam couldn't make the lobby: " + callback.m_eResult);
        }

        /// <summary>
        /// Caches lookups by runtime type and field name. Null results are cached too, so a missing
        /// field isn't searched for again.
        /// </summary>
        private static readonly Dictionary<Type, Dictionary<string, FieldInfo>> fields
            = new Dictionary<Type, Dictionary<string, FieldInfo>>();

        /// <summary>
        /// A float field is returned as is and an int field is widened. A null target, a missing
        /// field, another type or a failed read all give 0.
        /// </summary>
        public static float GetFloat(object target, string name)
        {
            if (target == null) return 0f;
            Type t = target.GetType();
            if (!fields.TryGetValue(t, out var cache))
                fields[t] = cache = new Dictionary<string, FieldInfo>();

            if (!cache.TryGetValue(name, out FieldInfo f))
                f = cache[name] = AccessTools.Field(t, name);
            if (f == null) return 0f;

            try
            {
                object v = f.GetValue(target);
                if (v is float fl) return fl;
                if (v is int i) return i;
            }
            catch { }
            return 0f;
        }


        /// <summary>
        /// When the value's type differs from the field's, it is converted with the invariant
        /// culture for int, float and bool fields; for example the string "1.5" becomes 1.5f. Other
        /// mismatched types are skipped, and failures are swallowed.
        /// </summary>
        public static void SetField(object target, string name, object value)
        {
            if (target == null) return;
            Type t = target.GetType();
            if (!fields.TryGetValue(t, out var cache))
                fields[t] = cache = new Dictionary<string, FieldInfo>();
            if (!cache.TryGetValue(name, out FieldInfo f))
            {
                f = AccessTools.Field(t, name);
                cache[name] = f;
            }
            if (f == null) return;

            try
            {
                object v = value;
                if (f.FieldType != value.GetType())
                {
                    if (f.FieldType == typeof(int))
                        v = Convert.ToInt32(value, CultureInfo.InvariantCulture);
                    else if (f.FieldType == typeof(float))
                        v = Convert.ToSingle(value, CultureInfo.InvariantCulture);
                    else if (f.FieldType == typeof(bool))
                        v = Convert.ToBoolean(value, CultureInfo.InvariantCulture);
                    else return;
                }
                f.SetValue(target, v);
            }
            catch { }
        }

        /// <summary>
        /// Lowercases the text and keeps only letters and digits, so "AK-47" becomes "ak47".
        /// </summary>
        private static string Norm(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder();
            string lower = s.ToLowerInvariant();
            for (int i = 0; i < lower.Length; i++) if (char.IsLetterOrDigit(lower[i])) sb.Append(lower[i]);
            return sb.ToString();
        }

        /// <summary>
        /// Levenshtein edit distance with unit costs, filled in over a full table; for example
        /// "pistl" against "pistol" is 1.
        /// </summary>
        private static int Distance(string a, string b)
        {
            var d = new int[a.Length + 1, b.Length + 1];
            for (int i = 0; i <= a.Length; i++) d[i, 0] = i;
            for (int j = 0; j <= b.Length; j++) d[0, j] = j;
            for (int i = 1; i <= a.Length; i++)
                for (int j = 1; j <= b.Length; j++)
                    d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1),
                                       d[i - 1, j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
            return d[a.Length, b.Length];
        }

        /// <summary>
        /// Scores each weapon: 4 for an exact match, 3 for a prefix, 2 for a substring and 1 for a
        /// match within 2 edits. The display name is tried before the key at each level. Only a
        /// strictly higher score replaces the best, so ties keep the first entry seen.
        /// </summary>
        public static GameObject FindWeapon(string wanted)
        {
            try { SpawnerManager.PopulateAllWeapons(); } catch { }
            string target = Norm(wanted);
            if (target.Length == 0) return null;

            GameObject best = null;
            int bestScore = 0;
            foreach (KeyValuePair<string, GameObject> kv in SpawnerManager.NameToWeaponDict)
            {
                if (kv.Value == null) continue;
                ItemBehaviour ib = kv.Value.GetComponent<ItemBehaviour>();
                string name = Norm(kv.Key);
                string display = Norm(ib != null ? ib.weaponName : null);

                int score = 0;
                if (name == target || display == target) score = 4;
                else if (display.Length > 0 && display.StartsWith(target)) score = 3;
                else if (name.StartsWith(target)) score = 3;
                else if (display.Length > 0 && display.Contains(target)) score = 2;
                else if (name.Contains(target)) score = 2;
                else if (display.Length > 2 && Distance(display, target) <= 2) score = 1;
                else if (Distance(name, target) <= 2) score = 1;

                if (score > bestScore) { bestScore = score; best = kv.Value; }
            }

            // A query for "revolver" that found nothing at substring level or better takes the
            // first one-handed weapon with revolverShake.
            if (bestScore < 2 && target == "revolver")
                foreach (KeyValuePair<string, GameObject> kv in SpawnerManager.NameToWeaponDict)
                {
                    Weapon w = kv.Value != null ? kv.Value.GetComponent<Weapon>() : null;
                    if (w != null && w.revolverShake && !w.requireBothHands) { best = kv.Value; break; }
                }

            // Short queries that only matched fuzzily are dropped. For example, "mp" is within 2
            // edits of "ab" and scores 1, but with only 2 characters the result is discarded.
            if (bestScore < 2 && target.Length < 5 && target != "revolver") best = null;
            return best;
        }

        private static KillCam killCam;
        private static float nextKillCamFind;
        /// <summary>
        /// Cached once found. While missing, it looks for the "Main Camera" object at most once per
        /// second; a destroyed camera compares null, which triggers a new search.
        /// </summary>
        public static KillCam KillCam
        {
            get
            {
                if (killCam == null && Time.unscaledTime >= nextKillCamFind)
                {
                    nextKillCamFind = Time.unscaledTime + 1f;
                    GameObject cam = GameObject.Find("Main Camera");
                    if (cam != null) killCam = cam.GetComponent<KillCam>();
                }
                return killCam;
            }
        }

        /// <summary>
        /// Clears the flag on every matching component in go and all its children, inactive ones
        /// included.
        /// </summary>
        public static void MakeServerAuthoritative(GameObject go)
        {
            if (NtAuthority != null)
                foreach (NetworkTransform nt in go.GetComponentsInChildren<NetworkTransform>(true))
                    NtAuthority.SetValue(nt, false);

            if (NaAuthority != null)
                foreach (NetworkAnimator na in go.GetComponentsInChildren<NetworkAnimator>(true))
                    NaAuthority.SetValue(na, false);
        }

        /// <summary>
        /// Checks the root of the component's hierarchy for a BotTag.
        /// </summary>
        public static bool IsBot(Component c)
        {
            return c != null && c.transform.root.GetComponent<BotTag>() != null;
        }

        /// <summary>
        /// Writes the prefixed message to the game's offline log when a pause manager exists, and
        /// always writes it to the plugin log.
        /// </summary>
        public static void Notify(string msg)
        {
            try
            {
                if (PauseManager.Instance != null)
                    PauseManager.Instance.WriteOfflineLog("CYMERIO: " + msg);
            }
            catch { }
            Plugin.Log.LogInfo(msg);
        }
    }
}
