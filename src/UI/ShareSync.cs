using System;
using System.Collections;
using System.Globalization;
using System.Text;
using Steamworks;
using Cymerio.AimTrainer;
using Cymerio.Routes;
using UnityEngine;
using UnityEngine.Networking;

namespace Cymerio
{
    // Keeps the share settings in step with the score site. Once logged in, the site is asked
    // for the stored choice and the local settings take it over; each time a setting is flipped,
    // the new choice is sent. A Steam web ticket signs the request when one is at hand.
    sealed class ShareSync : MonoBehaviour
    {
        static ShareSync me;
        /// <summary>
        /// asked means the first fetch has started, busy means a request is running, and pending
        /// means a flip waits to be sent.
        /// </summary>
        static bool asked, busy, pending;

        void Awake() { me = this; }

        void Update()
        {
            // The fetch waits until Net.Me is known, and it happens once while the static asked
            // stays set.
            if (asked || Net.Me == 0) return;
            // asked is set before the ban check, so a banned player is not checked again every
            // frame.
            asked = true;
            if (Ban.Banned) return;
            StartCoroutine(Send(false));
        }

        public static void Changed()
        {
            // Without the component or a logged-in player, a flip is not sent.
            if (me == null || Net.Me == 0) return;
            // One request at a time; a flip made meanwhile is sent after it.
            if (busy) { pending = true; return; }
            me.StartCoroutine(Send(true));
        }

        static IEnumerator Send(bool set)
        {
            busy = true;
            // Up to five tries. The second to fifth wait 5, 10, 15 and 20 seconds, so at most 50
            // seconds of waiting.
            for (int tries = 0; tries < 5; tries++)
            {
                if (tries > 0) yield return new WaitForSecondsRealtime(5f * tries);
                string token = Leaderboard.PcToken();
                string ticket = null;
                var handle = Steamworks.HAuthTicket.Invalid;
                // Each try gets a fresh ticket. ticket stays null when none is at hand, and the
                // request goes without it.
                yield return Leaderboard.WebTicket((t, h) => { ticket = t; handle = h; });

                var body = new StringBuilder("{");
                Leaderboard.JsonField(body, "steam", Cymerio.Net.Me.ToString(CultureInfo.InvariantCulture), true);
                Leaderboard.JsonField(body, "token", token, true);
                // The setting is only sent when it changed; the first request only asks.
                if (set)
                {
                    // The site stores whether to hide, so these are the inverse of the share
                    // settings: sharing sends false.
                    Leaderboard.JsonField(body, "aim", Cfg.ShareScores.Value ? "false" : "true", false);
                    Leaderboard.JsonField(body, "routes", RouteTrainer.ShareTimes.Value ? "false" : "true", false);
                }
                if (ticket != null)
                {
                    Leaderboard.JsonField(body, "steamticket", ticket, true);
                    uint app = 0;
                    // If the app id cannot be read, 0 is sent.
                    try { app = SteamUtils.GetAppID().m_AppId; } catch { }
                    Leaderboard.JsonField(body, "appid", app.ToString(CultureInfo.InvariantCulture), false);
                }
                body.Length--;
                body.Append('}');

                string reply = null;
                long code = 0;
                using (var req = new UnityWebRequest("https://scoreboard.example/api/hide", "POST"))
                {
                    req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body.ToString()));
                    req.downloadHandler = new DownloadHandlerBuffer();
                    req.SetRequestHeader("Content-Type", "application/json");
                    req.timeout = 10;
                    yield return req.SendWebRequest();
                    code = req.responseCode;
                    reply = req.downloadHandler == null ? null : req.downloadHandler.text;
                }
                // The ticket is released after every try, whether the request worked or not.
                if (handle != Steamworks.HAuthTicket.Invalid) Leaderboard.DoneWithTicket(handle);
                // The reply is matched as text, so the keys must come back exactly as "ok":true,
                // with no spaces.
                if (reply != null && reply.Contains("\"ok\":true"))
                {
                    // A sent change, a change waiting to go out or nothing stored leaves the local settings as they are.
                    if (set || pending || reply.Contains("\"none\":true")) break;
                    // A stored choice to hide turns the local setting off.
                    Cfg.ShareScores.Value = !reply.Contains("\"aim\":true");
                    RouteTrainer.ShareTimes.Value = !reply.Contains("\"routes\":true");
                    // An open menu is rebuilt so the toggles show the values just taken over.
                    if (Shell.IsOpen) Shell.I.Rebuild();
                    break;
                }
                // A refusal is an answer, so it is not retried.
                if (code >= 400 && code < 500)
                {
                    Plugin.Log.LogInfo("Share: scoreboard.example said no (" + reply + ")");
                    break;
                }
            }
            busy = false;
            // A flip made while this ran goes out now, with the settings as they are at that
            // moment.
            if (pending) { pending = false; me.StartCoroutine(Send(true)); }
        }
    }

    // Clients tell each other their own Steam names. Where a player has a Steam nickname, the
    // name told is shown in place of the persona name the game put on that player.
    static class RealNames
    {
        /// <summary>
        /// told holds the names other clients sent, by Steam id. nicknamed holds the cached answer
        /// and the time it expires.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<ulong, string> told = new System.Collections.Generic.Dictionary<ulong, string>();
        static readonly System.Collections.Generic.Dictionary<ulong, System.Collections.Generic.KeyValuePair<bool, float>> nicknamed
            = new System.Collections.Generic.Dictionary<ulong, System.Collections.Generic.KeyValuePair<bool, float>>();

        public static string OwnNameField()
        {
            // Base64 carries the name as plain ASCII. A Steam failure gives an empty field, which
            // Told ignores.
            try { return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(Steamworks.SteamFriends.GetPersonaName() ?? "")); }
            catch { return ""; }
        }

        public static void Told(ulong id, string field)
        {
            if (id == 0 || string.IsNullOrEmpty(field)) return;
            string name;
            // A field that is not valid Base64 is dropped.
            try { name = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(field)); }
            catch { return; }
            name = Clean(name);
            if (name.Length == 0) return;
            told[id] = name;
            // A player already in the game gets the told name at once.
            FixGameName(id);
        }

        public static bool TryGet(ulong id, out string name)
        {
            // The own name comes straight from Steam, cleaned the same way as told names.
            if (id != 0 && id == Net.Me)
            {
                try { name = Clean(Steamworks.SteamFriends.GetPersonaName() ?? ""); if (name.Length > 0) return true; }
                catch { }
            }
            name = null;
            // Another player's told name is only used when Steam has a nickname for them.
            if (Nicknamed(id)) return told.TryGetValue(id, out name);
            return false;
        }

        // Whether Steam has a nickname for the player; the answer is kept for five seconds.
        static bool Nicknamed(ulong id)
        {
            // hit.Value is the unscaled time at which the answer expires.
            if (nicknamed.TryGetValue(id, out var hit) && UnityEngine.Time.unscaledTime < hit.Value) return hit.Key;
            bool has;
            try { has = !string.IsNullOrEmpty(Steamworks.SteamFriends.GetPlayerNickname(new Steamworks.CSteamID(id))); }
            catch { has = false; }
            nicknamed[id] = new System.Collections.Generic.KeyValuePair<bool, float>(has, UnityEngine.Time.unscaledTime + 5f);
            return has;
        }

        static string Clean(string name)
        {
            // Angle brackets are removed and names are capped at 32 characters.
            name = (name ?? "").Replace("<", "").Replace(">", "").Trim();
            return name.Length > 32 ? name.Substring(0, 32) : name;
        }

        // The game's player names are fixed after it adds a player and after it sets a
        // player's name gradient.
        public static void Patch()
        {
            // Methods are matched by name prefix, so whatever follows the prefix is accepted.
            foreach (var m in Patcher.Find((t, m) => t == typeof(ClientInstance)
                && (m.Name.StartsWith("RpcLogic___AddNewPlayer_", StringComparison.Ordinal)
                    || m.Name.StartsWith("RpcLogic___UpdateNameGradientClient_", StringComparison.Ordinal))))
                Patcher.Patch(m, typeof(RealNames), null, "NamedPostfix");
        }
        static void NamedPostfix(ClientInstance __instance) { if (__instance != null) FixGameName(__instance.PlayerSteamID); }

        public static void FixGameName(ulong id)
        {
            // Only a player with a Steam nickname and a told name is renamed.
            if (!told.TryGetValue(id, out string name) || !Nicknamed(id)) return;
            try
            {
                if (ClientInstance.playerInstances == null) return;
                string persona = Steamworks.SteamFriends.GetFriendPersonaName(new Steamworks.CSteamID(id)) ?? "";
                // An empty persona would make Replace throw, and an equal one leaves nothing to
                // change.
                if (persona.Length == 0 || persona == name) return;
                foreach (var client in ClientInstance.playerInstances.Values)
                {
                    if (client == null || client.PlayerSteamID != id) continue;
                    // Only the persona part is replaced, so the rest of the game's name stays.
                    if (string.IsNullOrEmpty(client.PlayerName) || !client.PlayerName.Contains(persona)) continue;
                    client.PlayerName = client.PlayerName.Replace(persona, name);
                    // The object's name is kept equal to the player name.
                    client.gameObject.name = client.PlayerName;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Name: " + e.Message); }
        }
    }
}
