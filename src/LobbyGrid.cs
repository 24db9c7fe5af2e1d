/*
 * Extends a four-seat lobby to up to eight players by hooking game methods through Harmony and
 * rearranging the player cards, the 3D previews, the tab screen and the end-of-match cells. Apply
 * registers the hooks. After each player-list update, Refresh sorts the current player ids into
 * seats, grows the preview pool, moves the previews and hides the stand rings while the grid is
 * compact. Place is the public entry for a single card and reads the seat map and flags that
 * Refresh leaves in static fields, so Refresh has to run first. Reset, hooked to lobby start and
 * to leaving the lobby, undoes the preview changes and clears that shared state.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using FishNet;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Cymerio
{
    internal static class LobbyGrid
    {
        /// <summary>
        /// The type passed to Patcher as the holder of every hook method named below.
        /// </summary>
        private static readonly Type T = typeof(LobbyGrid);
        /// <summary>
        /// By-reference accessors to private fields of game types, looked up by field name through
        /// AccessTools, so this class can read and overwrite them without public members.
        /// </summary>
        private static readonly AccessTools.FieldRef<LobbyController, Transform> HostSlot = AccessTools.FieldRefAccess<LobbyController, Transform>("hostPosition");
        private static readonly AccessTools.FieldRef<LobbyController, Transform> TabHostSlot = AccessTools.FieldRefAccess<LobbyController, Transform>("tabhostPosition");
        private static readonly AccessTools.FieldRef<LobbyController, Dictionary<int, PlayerListItems>> ItemsById = AccessTools.FieldRefAccess<LobbyController, Dictionary<int, PlayerListItems>>("PlayerIdToListItem");
        private static readonly AccessTools.FieldRef<AboubiPreviewLobby, Vector3> PreviewHome = AccessTools.FieldRefAccess<AboubiPreviewLobby, Vector3>("initialPosition");
        private static readonly AccessTools.FieldRef<AboubiPreviewLobby, Transform> HatSpot = AccessTools.FieldRefAccess<AboubiPreviewLobby, Transform>("hatToWearPosition");
        private static readonly AccessTools.FieldRef<SteamLobby, MenuHUDTween[]> Stands = AccessTools.FieldRefAccess<SteamLobby, MenuHUDTween[]>("lobby3D");
        private static readonly AccessTools.FieldRef<PlayerListItem, GameObject> Kick = AccessTools.FieldRefAccess<PlayerListItem, GameObject>("kickbutton");
        private static readonly AccessTools.FieldRef<PlayerListItem, GameObject> Ban = AccessTools.FieldRefAccess<PlayerListItem, GameObject>("banbutton");
        private static readonly AccessTools.FieldRef<PlayerListItem, GameObject> Cosmetics = AccessTools.FieldRefAccess<PlayerListItem, GameObject>("cosmeticbutton");
        private static readonly AccessTools.FieldRef<PlayerListItem, GameObject> Mute = AccessTools.FieldRefAccess<PlayerListItem, GameObject>("mutebutton");
        private static readonly AccessTools.FieldRef<PlayerListItem, GameObject> TextMute = AccessTools.FieldRefAccess<PlayerListItem, GameObject>("textmutebutton");
        private static readonly AccessTools.FieldRef<PlayerListItem, GameObject> AddFriend = AccessTools.FieldRefAccess<PlayerListItem, GameObject>("addButton");
        private static readonly AccessTools.FieldRef<PlayerListItem, TMP_Dropdown> Teams = AccessTools.FieldRefAccess<PlayerListItem, TMP_Dropdown>("teamIdDropdown");
        private static readonly AccessTools.FieldRef<PlayerListItem, PauseManager> ItemPause = AccessTools.FieldRefAccess<PlayerListItem, PauseManager>("pauseManager");
        private static readonly AccessTools.FieldRef<PlayerListItem, ulong> ItemLocalId = AccessTools.FieldRefAccess<PlayerListItem, ulong>("localSteamId");

        /// <summary>
        /// The four built-in team score labels of the tab screen, hidden together while compact
        /// rows show scores themselves.
        /// </summary>
        private static readonly AccessTools.FieldRef<TabScreen, TextMeshProUGUI>[] TabScores = {
            AccessTools.FieldRefAccess<TabScreen, TextMeshProUGUI>("scoreOne"),
            AccessTools.FieldRefAccess<TabScreen, TextMeshProUGUI>("scoreTwo"),
            AccessTools.FieldRefAccess<TabScreen, TextMeshProUGUI>("scoreThree"),
            AccessTools.FieldRefAccess<TabScreen, TextMeshProUGUI>("scoreFour"),
        };
        private static readonly AccessTools.FieldRef<VictoryMenuUI, GameObject> CellParent = AccessTools.FieldRefAccess<VictoryMenuUI, GameObject>("cellParent");
        private static readonly AccessTools.FieldRef<VictoryMenuUI, GameObject> CellTemplate = AccessTools.FieldRefAccess<VictoryMenuUI, GameObject>("positionCell");

        /// <summary>
        /// Size the preview pool is grown to and the largest lobby the grid lays out.
        /// </summary>
        private const int Max = 8;

        /// <summary>
        /// True when the grid layout replaces the stock one: more than four players, or any player
        /// id of 4 or above.
        /// </summary>
        private static bool on;
        /// <summary>
        /// True only with more than four players. Cards are shrunk and the tab scores move onto the
        /// rows.
        /// </summary>
        private static bool compact;
        /// <summary>
        /// Copy of the preview array from before Grow replaced it, kept so Reset can put it back.
        /// It is non-null only after a successful Grow.
        /// </summary>
        private static AboubiPreviewLobby[] originals;
        /// <summary>
        /// Resting positions of the original previews. They give the seat spots for four or fewer
        /// players and the x range and height for the grid.
        /// </summary>
        private static Vector3[] homes;
        private static bool standsHidden;
        private static bool tabScoresHidden;

        /// <summary>
        /// Current player ids in ascending order; a player's index here is their seat.
        /// </summary>
        private static readonly List<int> ids = new List<int>();
        /// <summary>
        /// Maps a player id to its seat index. Ids outside 0 to 31 get no entry.
        /// </summary>
        private static readonly int[] slotOf = new int[32];
        /// <summary>
        /// The Key of the last layout done. -1 forces the next Refresh to lay out again.
        /// </summary>
        private static int shownKey = -1;
        /// <summary>
        /// Instance ids of cards already rearranged by Compact, so the rearrangement happens once
        /// per card.
        /// </summary>
        private static readonly HashSet<int> compacted = new HashSet<int>();
        private const string ScoreName = "cymerio score";
        private static Transform tabParent;
        private static Transform lobbyParent;

        public static void Apply()
        {
            // Hooks are registered by method name, so the layout runs around the game's
            // player-list update, lobby start, lobby leave, tab screen update and victory screen
            // start.
            Patcher.Post(typeof(LobbyController), "UpdatePlayerList", T, nameof(Refresh));
            Patcher.Post(typeof(LobbyController), "Start", T, nameof(Reset));
            Patcher.Pre(typeof(SteamLobby), "LeaveLobby", T, nameof(Reset));
            Patcher.Post(typeof(TabScreen), "Update", T, nameof(TabPostfix));
            Patcher.Post(typeof(VictoryMenuUI), "Start", T, nameof(VictoryPostfix));
            // SpawnPlayer is looked up by its exact parameter list. If that overload is absent,
            // the spawn offset is skipped rather than failing.
            var spawn = AccessTools.Method(typeof(PlayerManager), "SpawnPlayer", new[] { typeof(int), typeof(int), typeof(Vector3), typeof(Quaternion) });
            if (spawn != null) Patcher.Patch(spawn, T, nameof(SpawnPrefix));
        }

        /// <summary>Changes whenever the set of player ids or the screen height changes.</summary>
        private static int Key()
        {
            // Builds a bitmask with one bit per player id from 0 to 30, then mixes in the screen
            // height shifted past the low byte. Example: ids 0 and 1 give 3; a height of 1080
            // gives 276480, so the key is 276483.
            int m = 0;
            foreach (int id in ClientInstance.playerInstances.Keys)
                if (id >= 0 && id < 31) m |= 1 << id;
            return m ^ (Screen.height << 8);
        }

        /// <summary>
        /// Runs after the lobby updates its player list and lays out the rows and
        /// previews again when the players or the screen size have changed.
        /// </summary>
        private static void Refresh(LobbyController __instance)
        {
            try
            {
                LobbyController lc = __instance;
                int key = Key();
                if (key == shownKey)
                    return;
                shownKey = key;
                // The seat map is rebuilt from scratch on every change. Sorting makes seats follow
                // id order, not dictionary order.
                ids.Clear();
                foreach (int id in ClientInstance.playerInstances.Keys)
                    ids.Add(id);
                ids.Sort();
                for (int n = 0; n < ids.Count; n++)
                    if (ids[n] >= 0 && ids[n] < slotOf.Length)
                        slotOf[ids[n]] = n;

                // Ids of 4 or more have no stock seat, so even a lobby of four or fewer needs the
                // grid when such an id is present.
                bool big = false;
                foreach (int id in ids)
                    if (id >= 4)
                        big = true;

                bool was = compact;
                on = ids.Count > 4 || big;
                compact = ids.Count > 4;
                // Cards shrunk for the grid are rebuilt once the lobby is small again.
                if (was && !compact)
                    Remake(lc);
                if (!on)
                {
                    Restore(lc);
                    return;
                }
                // Grow has to come before Place3D, because Place3D needs the homes that Grow
                // records.
                Grow(lc);
                Place3D(lc);
                // Stand rings stay visible for a single unshrunk layout and are hidden once cards
                // are compact.
                ShowStands(!compact);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Lobby layout: {e.Message}");
            }
        }

        // One row for up to five; beyond that two rows, the top one taking the odd seat.
        private static void Rows(int n, out int top, out int bottom)
        {
            // Example: 5 gives one row of 5; 6 gives 3 and 3; 7 gives 4 on top and 3 below.
            if (n <= 5) { top = n; bottom = 0; return; }
            top = (n + 1) / 2;
            bottom = n / 2;
        }

        /// <summary>
        /// Turns a seat index into its row, its column within that row, and that row's length,
        /// using the split from Rows.
        /// </summary>
        private static void Cell(int i, int n, out int row, out int col, out int inRow)
        {
            Rows(n, out int top, out int bottom);
            if (i < top) { row = 0; col = i; inRow = top; }
            else { row = 1; col = i - top; inRow = bottom; }
        }

        private static float X(float min, float max, int col, int inRow, int n)
        {
            // Spacing is a third of the range for up to four players and a quarter beyond that.
            // The row is centred on the middle of the range. Example: min 0, max 8, n 7: d is 2
            // and the middle is 4. A row of four sits at 1, 3, 5, 7; a row of three sits at 2, 4,
            // 6.
            float d = (max - min) / (n <= 4 ? 3 : 4);
            return (min + max) / 2 - (inRow - 1) * d / 2 + col * d;
        }

        private static void Place3D(LobbyController lc)
        {
            // homes stays null when the pool was already eight or more when Grow ran, and then
            // previews are left where they are.
            if (lc.previews == null || homes == null)
                return;
            int n = ids.Count;
            float minX = float.MaxValue, maxX = float.MinValue;
            foreach (Vector3 p in homes) { minX = Mathf.Min(minX, p.x); maxX = Mathf.Max(maxX, p.x); }
            float y = homes[0].y;
            float z = homes[0].z;
            Rows(n, out int top, out int bottom);
            // Previews keep full size up to four players, are halved in a single row of five, and
            // drop to 0.35 on two rows.
            float scale = n <= 4 ? 1f : bottom == 0 ? 0.5f : 0.35f;
            for (int i = 0; i < n; i++)
            {
                int pl = ids[i];
                // Previews are indexed by player id, not by seat. An id past the pool or a missing
                // preview is skipped.
                if (pl < 0 || pl >= lc.previews.Length || lc.previews[pl] == null)
                    continue;
                var pv = lc.previews[pl];
                Cell(i, n, out int row, out int col, out int inRow);
                Vector3 at = n <= 4
                    ? homes[Mathf.Min(i, homes.Length - 1)]
                    : new Vector3(X(minX, maxX, col, inRow, n), bottom == 0 ? y : y + 1f - row * 1.5f, z);
                // Running tweens are killed first so they cannot move the preview off the new
                // spot. initialPosition is then overwritten to match it.
                pv.transform.DOKill();
                pv.transform.position = at;
                pv.transform.localScale = Vector3.one * scale;
                PreviewHome(pv) = at;
            }
        }

        /// <summary>Whether a row sits on the tab screen rather than in the lobby; both parents are remembered.</summary>
        public static bool IsTabRow(Transform parent)
        {
            if (parent == null)
                return false;
            // A parent is classified once by its object name, then answered from the cache. Any
            // parent not named as the tab screen replaces the remembered lobby parent.
            if (parent == tabParent)
                return true;
            if (parent == lobbyParent)
                return false;
            bool tab = parent.gameObject.name == "-- TAB SCREEN --";
            if (tab)
                tabParent = parent;
            else
                lobbyParent = parent;
            return tab;
        }

        public static bool Place(PlayerListItem item)
        {
            // Returning false leaves the card wherever the game put it. This happens when the grid
            // is off, the player has no seat, or the controller lacks at least three client spots.
            if (!on)
                return false;
            LobbyController lc = LobbyController.Instance;
            if (lc == null || item == null)
                return false;
            int pl = item.PlayerIdNumber;
            if (pl < 0 || pl >= slotOf.Length || !ids.Contains(pl))
                return false;
            bool tab = IsTabRow(item.transform.parent);
            Transform host = tab ? TabHostSlot(lc) : HostSlot(lc);
            Transform[] clients = tab ? lc.tabclientPosition : lc.clientPosition;
            if (host == null || clients == null || clients.Length < 3)
                return false; // the stock arrangement still stands
            int n = ids.Count;
            int i = slotOf[pl];
            // Up to four players: seat 0 takes the host spot and seat i takes client spot i-1,
            // clamped to the last one.
            if (n <= 4)
                item.transform.position = i == 0 ? host.position : clients[Mathf.Min(i - 1, clients.Length - 1)].position;
            else
            {
                // The grid spans the x range of the host spot and all client spots together.
                float minX = host.position.x, maxX = host.position.x;
                foreach (Transform c in clients) { minX = Mathf.Min(minX, c.position.x); maxX = Mathf.Max(maxX, c.position.x); }
                Rows(n, out int top, out int bottom);
                Cell(i, n, out int row, out int col, out int inRow);
                // Offsets are in pixels for a 1080-high screen and scaled by the real height. A
                // single row sits 60 below the host. Two rows sit 60 above and 190 below it.
                float ui = Screen.height / 1080f;
                float y = bottom == 0 ? host.position.y - 60 * ui : host.position.y + 60 * ui - row * 250 * ui;
                item.transform.position = new Vector3(X(minX, maxX, col, inRow, n), y, host.position.z);
                Compact(item, bottom == 0 ? 0.7f : 0.55f);
            }
            PauseManager pause = ItemPause(item);
            GameObject cosmetics = Cosmetics(item);
            if (cosmetics != null && pause != null)
                cosmetics.transform.localScale = pause.inMainMenu && !compact ? Vector3.one : Vector3.zero;
            GameManager gm = GameManager.Instance;
            TMP_Dropdown teams = Teams(item);
            if (gm != null && teams != null)
            {
                teams.gameObject.SetActive(gm.sync___get_value_playingTeams());
                // Only the server, or the row belonging to the local player, can change teams, and
                // only on lobby rows, never on tab rows.
                if (InstanceFinder.IsServer || ItemLocalId(item) == item.PlayerSteamID)
                    teams.interactable = !tab;
            }
            if (tab && compact)
                TabScore(item, pause != null && !pause.inMainMenu);
            return true;
        }

        private static void Center(Transform t, float x, float y, float w = -1, float h = -1)
        {
            // Non-UI transforms are ignored. Anchors and pivot move to the middle, so x and y
            // become offsets from the parent's centre. Size changes only when a positive width is
            // given.
            if (!(t is RectTransform r))
                return;
            r.anchorMin = r.anchorMax = r.pivot = new Vector2(0.5f, 0.5f);
            r.anchoredPosition = new Vector2(x, y);
            if (w > 0)
                r.sizeDelta = new Vector2(w, h);
        }

        /// <summary>Shrinks a card and, once per card, rearranges its contents to fit the grid.</summary>
        private static void Compact(PlayerListItem item, float scale)
        {
            // The scale is written on every call but only when it differs. The layout below runs
            // once per card, because HashSet.Add returns false for a known id.
            if (item.transform.localScale.x != scale)
                item.transform.localScale = Vector3.one * scale;
            if (!compacted.Add(item.GetInstanceID()))
                return;
            // The icon is hidden. The other parts are packed around the card centre: name and
            // ready text on top, the team dropdown in the middle, kick and ban below it, the mute,
            // text mute and add-friend buttons at the bottom.
            if (item.PlayerIcon != null)
                item.PlayerIcon.gameObject.SetActive(false);
            if (item.PlayerNameText != null)
            {
                Center(item.PlayerNameText.transform, -110, 60, 200, 30);
                item.PlayerNameText.fontSize = 22;
                item.PlayerNameText.alignment = TextAlignmentOptions.Center;
                item.PlayerNameText.enableWordWrapping = false;
                item.PlayerNameText.overflowMode = TextOverflowModes.Ellipsis;
            }
            if (item.PlayerReadyText != null)
            {
                Center(item.PlayerReadyText.transform, 0, 34, 200, 25);
                item.PlayerReadyText.fontSize = 16;
                item.PlayerReadyText.alignment = TextAlignmentOptions.Center;
            }
            TMP_Dropdown team = Teams(item);
            if (team != null)
                Center(team.transform, 0, -10);
            GameObject kick = Kick(item);
            if (kick != null)
                Center(kick.transform, -30, -40);
            GameObject ban = Ban(item);
            if (ban != null)
                Center(ban.transform, 30, -40);
            GameObject mute = Mute(item);
            if (mute != null)
                Center(mute.transform, -40, -80);
            GameObject textMute = TextMute(item);
            if (textMute != null)
                Center(textMute.transform, 0, -80);
            GameObject friend = AddFriend(item);
            if (friend != null)
                Center(friend.transform, 40, -80);
        }

        /// <summary>During a match a tab row shows its team's score in place of the ready text.</summary>
        private static void TabScore(PlayerListItem item, bool inMatch)
        {
            // The score label is a child found by name, so it is created once per row and reused
            // afterwards.
            Transform existing = item.transform.Find(ScoreName);
            if (!inMatch)
            {
                // Outside a match only the score label is hidden here.
                if (existing != null)
                    existing.gameObject.SetActive(false);
                return;
            }
            ScoreManager sm = ScoreManager.Instance;
            if (sm == null || item.PlayerReadyText == null)
                return;
            if (existing == null)
            {
                // Cloning the ready text keeps its font and styling. Only size, colour and box are
                // changed.
                GameObject copy = UnityEngine.Object.Instantiate(item.PlayerReadyText.gameObject, item.transform);
                copy.name = ScoreName;
                existing = copy.transform;
                var text = copy.GetComponent<TextMeshProUGUI>();
                text.fontSize = 30;
                text.color = Color.white;
                Center(existing, 0, 34, 150, 40);
            }
            item.PlayerReadyText.gameObject.SetActive(false);
            existing.gameObject.SetActive(true);
            var score = existing.GetComponent<TextMeshProUGUI>();
            // The row's team is resolved from its player id through Lobby.SafeTeamId before
            // reading the points. The text is assigned only when the number differs.
            string points = sm.GetPoints(Lobby.SafeTeamId(sm, item.PlayerIdNumber)).ToString();
            if (score.text != points)
                score.text = points;
        }

        private static void TabPostfix(TabScreen __instance)
        {
            try
            {
                // The built-in labels are hidden only while compact and in a match. The flag makes
                // the loop run only when that state flips.
                bool want = compact && PauseManager.Instance != null && !PauseManager.Instance.inMainMenu;
                if (want == tabScoresHidden)
                    return;
                tabScoresHidden = want;
                foreach (var field in TabScores)
                {
                    TextMeshProUGUI score = field(__instance);
                    if (score != null)
                        score.gameObject.SetActive(!want);
                }
            }
            catch
            {
            }
        }

        /// <summary>Makes sure the preview pool has room for every player.</summary>
        public static void Ensure(LobbyController lc)
        {
            // Same as Grow, but failures are logged instead of thrown.
            try
            {
                Grow(lc);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Lobby previews: {e.Message}");
            }
        }

        /// <summary>Extends the preview pool to eight, copying the first existing preview for the missing ones.</summary>
        private static void Grow(LobbyController lc)
        {
            AboubiPreviewLobby[] orig = lc.previews;
            // A pool that is empty or already at eight is left alone. After one growth the pool
            // has eight entries, so originals and homes are captured only once until Reset clears
            // them.
            if (orig == null || orig.Length == 0 || orig.Length >= Max)
                return;
            AboubiPreviewLobby model = null;
            foreach (var p in orig)
                if (p != null) { model = p; break; }
            if (model == null)
                return;
            originals = (AboubiPreviewLobby[])orig.Clone();
            homes = new Vector3[orig.Length];
            for (int i = 0; i < orig.Length; i++)
            {
                // A missing preview takes the model's position. A zero initialPosition is treated
                // as unset and the current position is used instead.
                if (orig[i] == null)
                    homes[i] = model.transform.position;
                else
                {
                    Vector3 h = PreviewHome(orig[i]);
                    homes[i] = h != Vector3.zero ? h : orig[i].transform.position;
                }
            }
            var grown = new AboubiPreviewLobby[Max];
            for (int i = 0; i < Max; i++)
            {
                if (i < orig.Length && orig[i] != null)
                {
                    grown[i] = orig[i];
                    continue;
                }
                // Each copy is cloned from the first live preview under the same parent. It is
                // detached from parentObj, stripped of hats and has its preview object hidden, so
                // nothing shows until it is used. It then waits at the first home.
                GameObject copy = UnityEngine.Object.Instantiate(model.gameObject, model.transform.parent);
                copy.name = "CYMERIO preview " + i;
                var pv = copy.GetComponent<AboubiPreviewLobby>();
                pv.parentObj = null;
                Transform hat = HatSpot(pv);
                if (hat != null)
                    for (int c = hat.childCount - 1; c >= 0; c--)
                        UnityEngine.Object.Destroy(hat.GetChild(c).gameObject);
                if (pv.previewObject != null)
                    pv.previewObject.SetActive(false);
                copy.transform.position = homes[0];
                PreviewHome(pv) = homes[0];
                grown[i] = pv;
            }
            lc.previews = grown;
        }

        private static void Restore(LobbyController lc)
        {
            if (lc == null)
                return;
            if (lc.previews != null && homes != null)
            {
                // Every preview returns to full size. Only indices that have a recorded home are
                // moved back; the extra copies keep their position.
                for (int i = 0; i < lc.previews.Length; i++)
                {
                    var pv = lc.previews[i];
                    if (pv == null)
                        continue;
                    pv.transform.DOKill();
                    pv.transform.localScale = Vector3.one;
                    Vector3 h = homes[Mathf.Min(i, homes.Length - 1)];
                    if (i < homes.Length)
                    {
                        pv.transform.position = h;
                        PreviewHome(pv) = h;
                    }
                }
            }
            ShowStands(true);
        }

        /// <summary>
        /// Destroys the lobby and tab rows so the game builds them afresh.
        /// </summary>
        private static void Remake(LobbyController lc)
        {
            try
            {
                // Each entry holds both a lobby card and a tab card, and both are destroyed. The
                // map and the compacted set are emptied afterwards, so no stale entries remain.
                Dictionary<int, PlayerListItems> items = ItemsById(lc);
                if (items == null)
                    return;
                foreach (PlayerListItems li in items.Values)
                {
                    if (li == null)
                        continue;
                    if (li.PlayerListItem != null)
                        UnityEngine.Object.Destroy(li.PlayerListItem.gameObject);
                    if (li.PlayerListItemTab != null)
                        UnityEngine.Object.Destroy(li.PlayerListItemTab.gameObject);
                }
                items.Clear();
                compacted.Clear();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Lobby rows: {e.Message}");
            }
        }

        /// <summary>Splits more than four end-of-match cells into two columns.</summary>
        private static void VictoryPostfix(VictoryMenuUI __instance)
        {
            try
            {
                // Cells are the active children of the cell parent, with the template excluded.
                GameObject parent = CellParent(__instance);
                GameObject template = CellTemplate(__instance);
                if (parent == null)
                    return;
                var cells = new List<Transform>();
                for (int i = 0; i < parent.transform.childCount; i++)
                {
                    Transform c = parent.transform.GetChild(i);
                    if (template != null && c.gameObject == template)
                        continue;
                    if (c.gameObject.activeSelf)
                        cells.Add(c);
                }
                if (cells.Count <= 4)
                    return;
                // Example with six cells: top is 3. Cells 0 to 2 go to x -3 and cells 3 to 5 to x
                // 3, each column at y 0, -3 and -6. Five cells give three on the left and two on
                // the right.
                int top = (cells.Count + 1) / 2;
                for (int i = 0; i < cells.Count; i++)
                    cells[i].localPosition = new Vector3(i >= top ? 3 : -3, (i < top ? i : i - top) * -3, 0);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"End of match screen: {e.Message}");
            }
        }

        /// <summary>Moves the spawn point of players beyond the fourth onto a small circle around it.</summary>
        private static void SpawnPrefix(PlayerManager __instance, ref Vector3 __2)
        {
            try
            {
                ClientInstance c = __instance.GetComponent<ClientInstance>();
                if (c == null || c.PlayerId < 4)
                    return;
                // The angle is the id times 90 degrees. Ids 4, 5, 6 and 7 land 0.8 away along +x,
                // +z, -x and -z.
                float a = c.PlayerId * 90f * Mathf.Deg2Rad;
                __2 += new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * 0.8f;
            }
            catch
            {
            }
        }

        private static void ShowStands(bool show)
        {
            // Nothing happens when the rings are already in the wanted state. The flag changes
            // only after a pass completes, so a missing SteamLobby means a later call tries again.
            if (standsHidden == !show)
                return;
            try
            {
                SteamLobby sl = SteamLobby.Instance;
                MenuHUDTween[] stands = sl != null ? Stands(sl) : null;
                if (stands == null)
                    return;
                foreach (MenuHUDTween stand in stands)
                {
                    if (stand == null)
                        continue;
                    for (int c = 0; c < stand.transform.childCount; c++)
                    {
                        Transform slot = stand.transform.GetChild(c);
                        // Only children named PlayerSlot on each stand have their renderer
                        // switched.
                        if (slot.name != "PlayerSlot")
                            continue;
                        MeshRenderer ring = slot.GetComponent<MeshRenderer>();
                        if (ring != null)
                            ring.enabled = show;
                    }
                }
                standsHidden = !show;
            }
            catch
            {
            }
        }

        private static void Reset()
        {
            try
            {
                LobbyController lc = LobbyController.Instance;
                if (lc != null && originals != null)
                {
                    // Restore runs first, while the grown array is still in place. Then copies
                    // beyond the original length are destroyed and the saved array is put back.
                    Restore(lc);
                    // Only the copies beyond the original pool are destroyed.
                    if (lc.previews != null)
                        for (int i = originals.Length; i < lc.previews.Length; i++)
                            if (lc.previews[i] != null)
                                UnityEngine.Object.Destroy(lc.previews[i].gameObject);
                    lc.previews = originals;
                }
                ShowStands(true);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Lobby reset: {e.Message}");
            }
            // The state is cleared outside the try, so it is cleared even when undoing the
            // previews fails. Key never returns a negative number for a non-negative height, so -1
            // makes the next Refresh lay out again.
            originals = null;
            homes = null;
            on = compact = false;
            shownKey = -1;
            ids.Clear();
            compacted.Clear();
            tabScoresHidden = false;
        }
    }
}
