/*
 * Lets a lobby hold up to eight players by patching the game's lobby, roster, HUD and end-of-round
 * code with Harmony. Apply always installs two patches: one resets the lobby size dropdown to two
 * players when SteamLobby starts, and one sizes the transport's client limit when a server starts.
 * If a plugin with the OtherMod id is loaded, it stops there; otherwise it widens the size
 * dropdown, clamps the player count synced to clients, guards per-seat previews, places roster
 * items past the built-in slots, widens team dropdowns, draws points for extra teams, and rewrites
 * the end-of-round code. Most patches catch their own exceptions and either log them or fall back
 * to the game's code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Bootstrap;
using FishNet;
using FishNet.Connection;
using FishNet.Object;
using FishySteamworks;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Cymerio
{
    internal static class Lobby
    {
        /// <summary>
        /// Upper bound used by the dropdown, the count clamp and the end-of-round arrays alike.
        /// </summary>
        public const int MaxPlayers = 8;
        private const int DefaultPlayers = 2;
        /// <summary>
        /// Plugin id checked through BepInEx's Chainloader to decide whether the lobby size patches
        /// run.
        /// </summary>
        private const string OtherMod = "com.othermodder.morestrafts";

        private static readonly System.Type T = typeof(Lobby);

        public static void Apply()
        {
            // Installed before the plugin check, so the reset to two players and the transport
            // limit apply either way.
            Patcher.Post(typeof(SteamLobby), "Start", T, nameof(RoomPostfix));
            Patcher.Post(typeof(FishySteamworks.FishySteamworks), "StartConnection", T, nameof(ServerStartPostfix));

            // someone else already handles the lobby size, do not fight them
            if (Chainloader.PluginInfos.ContainsKey(OtherMod))
            {
                Plugin.Log.LogInfo("More Strafts Players is installed, it handles the lobby size.");
                return;
            }

            LobbyGrid.Apply();

            Patcher.Post(typeof(SteamLobby), "Start", T, nameof(LobbyStartPostfix));
            Patcher.Pre(typeof(SteamLobby), "OnLobbyCreated", T, nameof(LobbyCreatedPrefix), null);

            // Patched by name prefix, since these methods are matched by the start of their names
            // rather than an exact name.
            foreach (var m in Patcher.Find((t, m) => t == typeof(ClientInstance) && m.Name.StartsWith("RpcLogic___UpdateOnClients", StringComparison.Ordinal)))
                Patcher.Patch(m, T, nameof(UpdateOnClientsPrefix));

            foreach (var m in Patcher.Find((t, m) => t == typeof(ClientInstance) && (m.Name.StartsWith("RpcLogic___RunIntoLobby", StringComparison.Ordinal) ||
                                                                                     m.Name.StartsWith("RpcLogic___MenuAnimationObservers", StringComparison.Ordinal) ||
                                                                                     m.Name.StartsWith("RpcLogic___DressAboubiObservers", StringComparison.Ordinal))))
                Patcher.Patch(m, T, nameof(PreviewPrefix));

            Patcher.Pre(typeof(PlayerListItem), "Update", T, nameof(ListItemPrefix), null);
            Patcher.Post(typeof(PlayerListItem), "Start", T, nameof(ListItemStartPostfix));

            var pts = AccessTools.Method(typeof(MatchPoitnsHUD), "UpdateVisuals", new[] { typeof(int), typeof(Dictionary<int, int>) });
            // The two-argument overload is looked up exactly, and the patch is skipped if it
            // cannot be found.
            if (pts != null) Patcher.Patch(pts, T, nameof(PointsPrefix));

            var next = AccessTools.Method(typeof(RoundManager), "NextRoundCall");
            if (next != null)
            {
                // A failed transpile is logged and the remaining patches stay in place.
                try { Plugin.Harmony.Patch(next, transpiler: new HarmonyMethod(AccessTools.Method(T, nameof(RoundArraysTranspiler)))); }
                catch (Exception e) { Plugin.Log.LogWarning("End of round screen patch failed: " + e.Message); }
            }
        }

        /// <summary>
        /// Replaces the options with "2 Players" through "8 Players", seven entries, and keeps the
        /// selected index clamped to 0..6; a dropdown that already has seven or more options is
        /// left alone, so repeat calls change nothing.
        /// </summary>
        private static void Expand(TMP_Dropdown d)
        {
            if (d == null || d.options.Count >= MaxPlayers - 1)
                return;

            int at = d.value;
            d.options.Clear();
            for (int i = DefaultPlayers; i <= MaxPlayers; i++)
                d.options.Add(new TMP_Dropdown.OptionData(i + " Players"));

            d.value = Mathf.Clamp(at, 0, d.options.Count - 1);
            d.RefreshShownValue();
        }

        // created in Awake, before this code exists
        private static void LobbyStartPostfix(SteamLobby __instance)
        {
            try { Expand(__instance.MaxPlayersDropdown); }
            catch (Exception e) { Plugin.Log.LogWarning("Lobby size dropdown: " + e.Message); }
        }

        /// <summary>
        /// Runs again before the lobby is created, so the dropdown is widened even if Start ran
        /// before these patches were in place.
        /// </summary>
        private static void LobbyCreatedPrefix(SteamLobby __instance)
        {
            try { Expand(__instance.MaxPlayersDropdown); }
            catch (Exception e) { Plugin.Log.LogWarning("Lobby size dropdown: " + e.Message); }
        }

        /// <summary>
        /// Field reference to the item's "lobbyController" field, read without reflection on each
        /// call.
        /// </summary>
        private static readonly AccessTools.FieldRef<PlayerListItem, LobbyController> ItemLobby =
            AccessTools.FieldRefAccess<PlayerListItem, LobbyController>("lobbyController");

        private static readonly AccessTools.FieldRef<PlayerListItem, TMP_Dropdown> ItemTeams =
            AccessTools.FieldRefAccess<PlayerListItem, TMP_Dropdown>("teamIdDropdown");

        /// <summary>
        /// Clamps the first argument of the UpdateOnClients logic to 2..8 before it runs: 12
        /// becomes 8 and 1 becomes 2.
        /// </summary>
        private static void UpdateOnClientsPrefix(ref int __0)
        {
            __0 = Mathf.Clamp(__0, DefaultPlayers, MaxPlayers);
        }

        // the lobby previews are per seat, the call can come before the array has that seat
        private static bool PreviewPrefix(MethodBase __originalMethod, object[] __args)
        {
            // Scans the parameters from the last one for an int named "id"; without one the
            // original runs unchanged.
            int seat = -1;
            var ps = __originalMethod.GetParameters();
            for (int i = ps.Length - 1; i >= 0; i--)
                if (ps[i].ParameterType == typeof(int) && ps[i].Name == "id") { seat = (int)__args[i]; break; }
            if (seat < 0) return true;

            var lc = LobbyController.Instance;
            // A seat past the end of the previews array first asks LobbyGrid to grow it.
            if (lc != null && lc.previews != null && seat >= lc.previews.Length) LobbyGrid.Ensure(lc);
            // The original runs only when the seat now exists and has a preview; returning false
            // skips it and avoids an out-of-range index.
            return lc != null && lc.previews != null && seat < lc.previews.Length && lc.previews[seat] != null;
        }

        /// <summary>
        /// Signature of the per-slot UpdateVisuals overload, used to tell it apart from the
        /// two-argument one.
        /// </summary>
        private static readonly System.Type[] slotArgs = { typeof(int), typeof(int), typeof(bool), typeof(Material[]) };
        /// <summary>
        /// Resolved on first use in PointsPrefix and cached afterwards.
        /// </summary>
        private static MethodInfo pointsOne;
        private static readonly FieldInfo PrimaryMesh = AccessTools.Field(typeof(MatchPoitnsHUD), "primaryPointMesh");

        private static readonly AccessTools.FieldRef<MatchPoitnsHUD, MeshRenderer[]> SecondaryPoints =
            AccessTools.FieldRefAccess<MatchPoitnsHUD, MeshRenderer[]>("secondaryPointObjects");

        private static readonly AccessTools.FieldRef<MatchPoitnsHUD, Material[]> ActiveMaterials =
            AccessTools.FieldRefAccess<MatchPoitnsHUD, Material[]>("activeMaterials");

        // the grid places the item when it can; otherwise seats past the roster's own slots
        //  go below its last slot, everything else keeps the original layout
        private static bool ListItemPrefix(PlayerListItem __instance)
        {
            try
            {
                // Returning false skips the game's Update for this item; an exception from
                // LobbyGrid falls through to the checks below.
                if (LobbyGrid.Place(__instance))
                    return false;
            }
            catch { }

            // The first seats keep the game's own layout.
            if (__instance.PlayerIdNumber < 4)
                return true;

            try
            {
                var lc = ItemLobby(__instance);
                if (lc == null)
                    return true;

                bool tabs = LobbyGrid.IsTabRow(__instance.transform.parent);
                var slots = tabs ? lc.tabclientPosition : lc.clientPosition;
                // Only ids past the last built-in slot are moved; with four slots, id 4 keeps the
                // original and id 5 is moved.
                if (slots == null || slots.Length == 0 || __instance.PlayerIdNumber - 1 < slots.Length)
                    return true;

                var last = slots[slots.Length - 1].position;
                // With four slots and spacing 0.3, id 6 gives over = 2 and sits 0.6 below the last
                // slot.
                int over = __instance.PlayerIdNumber - slots.Length;
                // Spacing comes from the last two slots; one slot, or slots closer than 0.01, fall
                // back to 0.5.
                float drop = slots.Length > 1 ? Mathf.Abs(slots[slots.Length - 1].position.y - slots[slots.Length - 2].position.y) : 0.5f;
                if (drop < 0.01f) drop = 0.5f;

                __instance.transform.position = new Vector3(last.x, last.y - over * drop, last.z);

                var gm = GameManager.Instance;
                var td = ItemTeams(__instance);
                if (gm != null && td != null)
                    td.gameObject.SetActive(gm.sync___get_value_playingTeams());

                return false;
            }
            catch
            {
                return true;
            }
        }

        private static void ListItemStartPostfix(PlayerListItem __instance)
        {
            try
            {
                var sl = SteamLobby.Instance;
                // Only lobbies larger than four widen the team list, and only when it is shorter
                // than the lobby size.
                if (sl == null || sl.maxPlayers <= 4) return;
                var dd = ItemTeams(__instance);
                if (dd == null || dd.options.Count >= sl.maxPlayers) return;

                var names = new List<string>();
                for (int i = 1; i <= sl.maxPlayers; i++) names.Add("Team " + i);
                dd.ClearOptions();
                dd.AddOptions(names);
                if (ScoreManager.Instance != null)
                    dd.SetValueWithoutNotify(SafeTeamId(ScoreManager.Instance, __instance.PlayerIdNumber));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Team dropdown: " + e.Message); }
        }

        // the match hud only has slots for a few teams; once more teams are playing,
        //  only the slots in use are shown and each team's points are drawn here
        private static bool PointsPrefix(MatchPoitnsHUD __instance, int winnerTeamId, Dictionary<int, int> roundScores)
        {
            try
            {
                var sm = ScoreManager.Instance;
                // Leaves the original in charge with no score manager or at most one player.
                if (sm == null || ClientInstance.playerInstances.Count <= 1) return true;

                var secondary = SecondaryPoints(__instance);
                var materials = ActiveMaterials(__instance);
                // Counts only teams that have at least one player who is still present.
                int teams = sm.TeamIdToPlayerIds.Keys.Count(k => sm.TeamIdToPlayerIds[k].Any(p => ClientInstance.playerInstances.ContainsKey(p)));
                // Two built-in slots plus the secondary ones, capped by how many materials exist:
                // two secondary objects and five materials give 4.
                int slots = 2 + (secondary != null ? secondary.Length : 0);
                if (materials != null) slots = Mathf.Min(slots, materials.Length);
                // The original is kept while both the active teams and all known teams fit in the
                // slots.
                if (teams <= slots && sm.TeamIdToPlayerIds.Count <= slots) return true;

                if (secondary != null)
                    for (int i = 0; i < secondary.Length; i++)
                        secondary[i].gameObject.SetActive(i < teams - 2);

                if (pointsOne == null)
                    pointsOne = AccessTools.Method(typeof(MatchPoitnsHUD), "UpdateVisuals", slotArgs);
                var main = PrimaryMesh?.GetValue(__instance) as MeshRenderer;
                if (main == null || pointsOne == null) return false;

                var mats = main.materials;
                var ids = sm.TeamIdToPlayerIds.Keys.Where(k => sm.TeamIdToPlayerIds[k].Any(p => ClientInstance.playerInstances.ContainsKey(p))).ToArray();
                // Draws at most slots teams, in key order, with 0 points for a team missing from
                // roundScores.
                for (int i = 0; i < ids.Length && i < slots; i++)
                {
                    roundScores.TryGetValue(ids[i], out int pts);
                    pointsOne.Invoke(__instance, new object[] { i, pts, ids[i] == winnerTeamId, mats });
                }
                // Renderer.materials hands out a copy, so the edited array is assigned back for
                // the changes to show.
                main.materials = mats;
                return false;
            }
            catch { return true; }
        }

        // a player that just joined is not in PlayerIdToTeamId yet, so the normal
        // lookup throws key not found
        public static int SafeTeamId(ScoreManager sm, int playerId)
        {
            // Falls back to the player id as the team id when the player has no entry.
            return sm != null && sm.PlayerIdToTeamId.TryGetValue(playerId, out int team) ? team : playerId;
        }

        private static readonly MethodInfo GetTeamIdM = AccessTools.Method(typeof(ScoreManager), nameof(ScoreManager.GetTeamId));
        private static readonly MethodInfo SafeTeamIdM = AccessTools.Method(typeof(Lobby), nameof(SafeTeamId));

        // the end of round screen looks up the team of every player and sizes its arrays for four
        private static IEnumerable<CodeInstruction> RoundArraysTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);

            // A call to the instance method GetTeamId(int) already has the manager and the id on
            // the stack, which matches the static SafeTeamId(ScoreManager, int), so the call can
            // be swapped in place.
            for (int i = 0; i < code.Count; i++)
                if (GetTeamIdM != null && SafeTeamIdM != null && code[i].Calls(GetTeamIdM))
                    code[i] = new CodeInstruction(OpCodes.Call, SafeTeamIdM).MoveLabelsFrom(code[i]);

            // string and int arrays made with four slots get one slot per possible player
            for (int i = 0; i + 1 < code.Count; i++)
                if (code[i].opcode == OpCodes.Ldc_I4_4 && code[i + 1].opcode == OpCodes.Newarr &&
                    code[i + 1].operand is System.Type t && (t == typeof(string) || t == typeof(int)))
                    code[i] = new CodeInstruction(OpCodes.Ldc_I4_S, (sbyte)MaxPlayers).MoveLabelsFrom(code[i]);

            return code;
        }

        // the transport's client limit follows the lobby size, the host does not count
        private static void ServerStartPostfix(FishySteamworks.FishySteamworks __instance, bool server, bool __result)
        {
            // Acts only when the server side started successfully.
            if (!server || !__result) return;

            try
            {
                var sl = SteamLobby.Instance;
                if (sl == null) return;
                // The host takes one seat, so eight players allow seven clients; the limit never
                // drops below 1.
                __instance.SetMaximumClients(Mathf.Max(1, sl.maxPlayers - 1));
                Plugin.Log.LogInfo("Server open for " + sl.maxPlayers + " players");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Server player limit: " + e.Message); }
        }

        private static void RoomPostfix(SteamLobby __instance)
        {
            try { ToDefault(__instance); }
            catch (Exception e) { Plugin.Log.LogWarning("Lobby size: " + e.Message); }
        }

        /// <summary>
        /// Applies the same client limit through FishNet's TransportManager, and only on the
        /// server.
        /// </summary>
        public static void MakeRoom()
        {
            try
            {
                var sl = SteamLobby.Instance;
                if (sl == null || !InstanceFinder.IsServer) return;

                var transport = InstanceFinder.TransportManager != null ? InstanceFinder.TransportManager.Transport : null;
                if (transport != null)
                    transport.SetMaximumClients(Mathf.Max(1, sl.maxPlayers - 1));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Lobby size: " + e.Message);
            }
        }

        /// <summary>
        /// Widens the dropdown, selects "2 Players" without notify and passes it to SetMaxPlayers
        /// so the lobby's size follows; returns false when there is no dropdown or no such option.
        /// </summary>
        private static bool ToDefault(SteamLobby sl)
        {
            var d = sl.MaxPlayersDropdown;
            if (d == null) return false;

            Expand(d);

            int at = d.options.FindIndex(o => o.text == DefaultPlayers + " Players");
            if (at < 0)
                return false;

            d.SetValueWithoutNotify(at);
            d.RefreshShownValue();
            sl.SetMaxPlayers(d);
            return true;
        }
    }
}
