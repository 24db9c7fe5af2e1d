using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Newtonsoft.Json;
using Steamworks;
using Cymerio.AimTrainer;
using UnityEngine;
using UnityEngine.Networking;

namespace Cymerio.Routes
{
    /// <summary>
    /// One route run, signed with the same token a held weapon submits,
    /// zipped path and all. The server replays it; what it finds is on the
    /// board, not what is claimed.
    /// </summary>
    static class RoutePost
    {
        public static string Line;

        /// <summary>
        /// Starts far back, so the first post needs no gap.
        /// </summary>
        static float lastAt = -100f;
        static bool sending;

        static float sendingAt;
        // Minted ahead of the run, so the server knows this client is really there.
        static string ticket;
        static bool saidRecord;
        public static void AskTicket() {
            // Cleared first, so a ticket from an earlier run is never reused. If the fetch fails
            // it stays null and the post leaves the field out.
            ticket = null;
            if (Plugin.I == null || (RouteTrainer.ShareTimes != null && !RouteTrainer.ShareTimes.Value)) {
                return;
            }

            Plugin.I.StartCoroutine(GetTicket());
        }
        static IEnumerator GetTicket() {
            using (UnityWebRequest req = UnityWebRequest.Get("https://trainer-board.example/api/routes/ticket")) {
                req.timeout = 10;
                yield return req.SendWebRequest();
                if (req.result == UnityWebRequest.Result.Success) ticket = req.downloadHandler.text.Trim();
            }
        }

        /// <summary>
        /// A run is posted whether or not the board is opened, and a card never
        /// stops. What it took is saved whether or not it went, and what was sent
        /// stops being asked for again; if it cannot be sent now it goes by the
        /// next look in. Whether the record came from this run is settled here,
        /// and where it stands is set from the answer when it comes.
        /// </summary>
        public static void Post(string pool, string map, int spawn, string weapon, int ms,
                                string pathText, string log) {
            if (Plugin.I == null || Net.Me == 0) return;
            if (RouteTrainer.ShareTimes != null && !RouteTrainer.ShareTimes.Value) {
                Line = "not posted: sharing route times is off";
                return;
            }

            string runTicket = ticket;
            // Taken and cleared at once, so each ticket goes with a single run.
            ticket = null;
            // Judged against the board as it stood at the door, and decided here
            // whatever the connection does: a table polling every few seconds asks
            // for this many times, and a record that is posted again when the
            // answer comes late would be spoken that many times.
            int top = RouteBoards.KnownTop(pool, map, spawn, weapon);
            // A known top below 0 means the board hasn't been read, and no record is called. A top
            // of 0 counts any time as a record.
            saidRecord = top >= 0 && (top == 0 || ms < top);
            if (saidRecord) {
                try { Announcer.Say(Announcer.Line.NewRecord, 10, "record", 5f); } catch { }
            }

            Plugin.I.StartCoroutine(Send(pool, map, spawn, weapon, ms, pathText, log, runTicket));
        }

        static IEnumerator Send(string pool, string map, int spawn, string weapon,
                                int ms, string pathText, string log, string runTicket) {
            // Copied before the first yield; a later Post overwrites saidRecord while this one
            // waits.
            bool said = saidRecord;
            Line = "posting to trainer-board.example";

            // Not a second request asking for the same name again. A single slot for
            // six rows asks six times, and a run that has not finalized gets asked
            // for every time a screen opens.
            while (sending && UnityEngine.Time.realtimeSinceStartup - sendingAt < 40f) yield return null;
            sending = true;
            sendingAt = UnityEngine.Time.realtimeSinceStartup;
            // Keeps at least 2.2 s between request starts. Example: a request 1.0 s ago means a
            // 1.2 s wait.
            float gap = 2.2f - (UnityEngine.Time.realtimeSinceStartup - lastAt);
            if (gap > 0f) yield return new WaitForSecondsRealtime(gap);

            string token = Leaderboard.PcToken();
            string me = Net.Me.ToString(CultureInfo.InvariantCulture);
            string name = "";
            try { name = SteamFriends.GetPersonaName(); } catch { }
            string steamTicket = null;
            HAuthTicket handle = HAuthTicket.Invalid;
            yield return Leaderboard.WebTicket((t, h) => { steamTicket = t; handle = h; });

            StringBuilder b = new StringBuilder("{");
            Leaderboard.JsonField(b, "steam", me, true);
            Leaderboard.JsonField(b, "token", token, true);
            Leaderboard.JsonField(b, "name", name, true);
            Leaderboard.JsonField(b, "version", "2.0.7", true);
            Leaderboard.JsonField(b, "pool", pool, true);
            Leaderboard.JsonField(b, "map", map, true);
            Leaderboard.JsonField(b, "spawn", spawn.ToString(CultureInfo.InvariantCulture), false);
            Leaderboard.JsonField(b, "weapon", weapon, true);
            Leaderboard.JsonField(b, "ms", ms.ToString(CultureInfo.InvariantCulture), false);
            Leaderboard.JsonField(b, "pathz", Leaderboard.Zip(pathText) ?? "", true);
            Leaderboard.JsonField(b, "log", log ?? "", true);
            // What the Practice bot did while held, in the same subset: drives a
            // "trained" mark on the table. Not folded into the time and not in
            // the signature, so nothing built against it is invalidated.
            int trained = Trained.Unsent;
            Leaderboard.JsonField(b, "trained", trained.ToString(CultureInfo.InvariantCulture), false);
            if (!string.IsNullOrEmpty(runTicket)) Leaderboard.JsonField(b, "ticket", runTicket, true);
            if (steamTicket != null) {
                Leaderboard.JsonField(b, "steamticket", steamTicket, true);
                uint appId = 0;
                try { appId = SteamUtils.GetAppID().m_AppId; } catch { }
                Leaderboard.JsonField(b, "appid", appId.ToString(CultureInfo.InvariantCulture), false);
            }

            // The signed text covers these fields in this order, with hashes in place of the path
            // and log. The name, trained count and tickets are outside it.
            string sig = string.Join("|", new[] {
                me, pool, map, spawn.ToString(CultureInfo.InvariantCulture), weapon,
                ms.ToString(CultureInfo.InvariantCulture),
                RunLog.Sha(pathText), RunLog.Sha(log ?? ""),
            });
            Leaderboard.JsonField(b, "sig", RunLog.Sign(token, sig), true);
            // The closing brace replaces the last character the final field wrote.
            b.Length--;
            b.Append('}');

            string json = null;
            // Encoded once, and the same bytes go on the repeat.
            byte[] body = Encoding.UTF8.GetBytes(b.ToString());
            // One repeat, and only when the server asks for one. A run that is
            // thrown away with nothing saved is worse than an answer a few seconds
            // late, and most people never open the window to ask again.
            for (int tries = 0; tries < 2; tries++) {
                if (tries > 0) yield return new WaitForSecondsRealtime(2.5f);
                using (UnityWebRequest req = new UnityWebRequest("https://trainer-board.example/api/routes/run", "POST")) {
                    req.uploadHandler = new UploadHandlerRaw(body);
                    req.downloadHandler = new DownloadHandlerBuffer();
                    req.SetRequestHeader("Content-Type", "application/json");
                    req.timeout = 15;
                    lastAt = UnityEngine.Time.realtimeSinceStartup;
                    yield return req.SendWebRequest();
                    json = req.downloadHandler?.text;
                }
                // Only an answer containing "slow down" earns the second try. No answer at all
                // ends the loop.
                if (json == null || !json.Contains("slow down")) break;
            }
            sending = false;
            if (handle != HAuthTicket.Invalid) Leaderboard.DoneWithTicket(handle);

            // Num gives 0 when the key is missing, so a rank or total of 0 means the run was not
            // placed.
            int rank = Num(json, "rank"), total = Num(json, "total");
            bool improved = json != null && json.Contains("\"improved\":true");
            // Held for a look before it goes on, or on the board: either way the
            // file is a run and a second one is not to be written for it.
            if (json != null && (json.Contains("\"held\":true") || (rank > 0 && total > 0))) Trained.Sent(trained);
            if (json != null && json.Contains("\"held\":true"))
                Line = "trainer-board.example: held for a look before it goes on the leaderboard";
            else if (rank > 0 && total > 0) {
                Line = (improved ? "new best on trainer-board.example: #" : "trainer-board.example: still #")
                       + rank + " of " + total;
                // Said once for the run, however many answers sit in the air.
                if (improved && rank == 1 && !said) {
                    try { Announcer.Say(Announcer.Line.NewRecord, 10, "record", 5f); } catch { }
                }
            } else {
                string why = Err(json);
                Line = why != null ? "trainer-board.example: " + why : "trainer-board.example can't be reached";
                Plugin.Log.LogInfo("Routes: post failed ("
                                   + (json != null ? json : "no answer") + ")");
            }
            // The table is fetched again, whatever answer came back: a run that
            // was only held is the reason most of these are opened, and what it
            // shows is not on the board until it is looked at.
            RouteBoards.Get(pool, map, spawn, weapon, true);
            RouteBoards.GetMap(pool, map, true);
            if (Shell.IsOpen) Shell.I.Rebuild();
        }

        static int Num(string json, string key) {
            if (string.IsNullOrEmpty(json)) return 0;
            System.Text.RegularExpressions.Match m =
                System.Text.RegularExpressions.Regex.Match(json, "\"" + key + "\":(\\d+)");
            int n;
            return m.Success && int.TryParse(m.Groups[1].Value, out n) ? n : 0;
        }
        /// <summary>The server's own words, quoted back so a support message names what went wrong.</summary>
        static string Err(string json) {
            if (string.IsNullOrEmpty(json)) return null;
            System.Text.RegularExpressions.Match m =
                System.Text.RegularExpressions.Regex.Match(json, "\"error\":\"([^\"]*)\"");
            return m.Success ? m.Groups[1].Value : null;
        }
    }
}
