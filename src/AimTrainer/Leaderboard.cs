using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Steamworks;
using MonoBehaviour = UnityEngine.MonoBehaviour;
using UnityEngine;
using UnityEngine.Networking;

namespace Cymerio.AimTrainer {
    /// <summary>
    /// The leaderboard lives on the site, not in this mod. The mod never writes a scoreboard; it just
    /// sends the run there, and the site checks it and writes the result.
    /// The score is sent with a Steam ticket for the site, which Steam signs, so the id cannot be
    /// typed in by anybody else.
    /// </summary>
    internal static class Leaderboard {
        /// <summary>
        /// Status texts name the site by its host rather than by this constant, so a change of site
        /// has to be made in those strings too.
        /// </summary>
        public const string Site = "https://scores.example";
        /// <summary>
        /// One status line per scenario. Each step overwrites it, so only the latest word on a run
        /// is kept.
        /// </summary>
        static readonly Dictionary<ScenarioId, string> lines = new Dictionary<ScenarioId, string>();
        /// <summary>
        /// Scenarios whose record was already announced in Post, so the site's answer in Send does
        /// not announce it a second time.
        /// </summary>
        static readonly HashSet<ScenarioId> saidRecord = new HashSet<ScenarioId>();
        /// <summary>
        /// Bumped by every RequestTicket. An older GetTicket loop sees a different number and stops
        /// without writing anything.
        /// </summary>
        static int ticketFor;
        /// <summary>
        /// Realtime at which RunLog.Ticket was last set. PostWhenReady counts RunWait from here.
        /// </summary>
        static float ticketAt;
        public const float MinFov = 90;

        /// <summary>The line under the run, once something has been said about it. Null when nothing has.</summary>
        public static string LineFor(ScenarioId id) { return lines.TryGetValue(id, out var l) ? l : null; }
        public static string BoardUrl(ScenarioId id) { return Site + "/leaderboards/" + id.ToString(); }
        public static string PlayerUrl(ulong steam) { return Site + "/player/" + steam.ToString(CultureInfo.InvariantCulture); }
        /// <summary>Your page on the site, for the one who wants to see their own numbers.</summary>
        public static string ProfileUrl() {
            var me = Net.Me;
            // Zero means no Steam id is known, so the site's front page is given instead of a
            // player page.
            return me == 0 ? Site : Site + "/#/player/" + me.ToString(CultureInfo.InvariantCulture);
        }

        // A Steam ticket for the site is signed by Steam, so the site can ask Steam whether it is
        // real before it believes the id in it.
        static int posting;
        static Steamworks.Callback<GetTicketForWebApiResponse_t> webTicketReply;
        /// <summary>
        /// Hex tickets by handle. A failed Steam answer gets no entry here but still goes into
        /// webTicketsDone.
        /// </summary>
        static readonly Dictionary<HAuthTicket, string> webTickets = new Dictionary<HAuthTicket, string>();
        static readonly HashSet<HAuthTicket> webTicketsDone = new HashSet<HAuthTicket>();
        const float RunWait = 59.5f;      // how long after the site's ticket a run may be sent
        const float MinGap = 46.5f;       // the least time between two posts
        /// <summary>
        /// Far in the past, so the first post never waits for MinGap.
        /// </summary>
        static float lastPostAt = -999;

        /// <summary>
        /// Called the moment a scenario-mode round is going. Asks the site for this account's
        /// ticket for that round, while it is being played, so it is there when the round ends.
        /// </summary>
        public static void RequestTicket(MonoBehaviour host, ScenarioDef d) {
            if (d == null || !Cfg.ShareScores.Value || Net.Me == 0 || Ban.Banned) return;
            var runner = Plugin.I != null ? Plugin.I : host;   // outlives the shell, unlike the pane this was called on
            if (runner == null) return;
            // Makes any earlier GetTicket loop stop at its next check.
            var id = ++ticketFor;
            runner.StartCoroutine(GetTicket(id, Site + "/api/ticket?steam=" + Net.Me.ToString(CultureInfo.InvariantCulture)
                + "&scenario=" + d.Id.ToString()));
        }

        static IEnumerator GetTicket(int id, string url) {
            // Tries stop 75 s after the start, even if the last answer came back empty.
            float giveUp = Time.realtimeSinceStartup + 75;
            for (int attempt = 0; id == ticketFor && Time.realtimeSinceStartup < giveUp; attempt++) {
                // Attempt 1 waits 2 s, attempt 2 waits 4 s, and every later attempt waits 5 s.
                if (attempt > 0) yield return new WaitForSecondsRealtime(Mathf.Min(2f * attempt, 5f));
                // Checked again after the wait, because a newer round may have started during it.
                if (id != ticketFor) yield break;
                string ticket = null;
                bool banned = false;
                yield return AskTicket(url, (t, b) => { ticket = t; banned = b; });
                if (ticket != null) {
                    // A ticket for a round that has since been replaced is dropped, so
                    // RunLog.Ticket only belongs to the latest round.
                    if (id == ticketFor) {
                        RunLog.Ticket = ticket;
                        ticketAt = Time.realtimeSinceStartup;
                    }
                    yield break;
                }
                // A banned answer ends the loop, since asking again would get the same answer.
                if (banned) yield break;
            }
            // Warns only for the current round. PostWhenReady asks again when RunLog.Ticket is
            // empty.
            if (id == ticketFor) Plugin.Log.LogWarning("Leaderboard: no ticket from scores.example while this run went, trying again when it ends");
        }

        static IEnumerator AskTicket(string url, Action<string, bool> done) {
            using (var req = UnityWebRequest.Get(url)) {
                req.timeout = 10;
                yield return req.SendWebRequest();
                var body = req.downloadHandler != null ? req.downloadHandler.text : null;
                // Only 32 to 64 lowercase hex characters count as a ticket. An error body or a
                // failed request gives null.
                var m = body != null ? System.Text.RegularExpressions.Regex.Match(body, "\"ticket\":\"([0-9a-f]{32,64})\"") : null;
                // done is always called, even when the request failed, with a null ticket and
                // banned false.
                done(m != null && m.Success ? m.Groups[1].Value : null,
                     body != null && body.Contains("\"banned\":true"));
            }
        }

        /// <summary>Called with the score and accuracy of a run that has ended.</summary>
        public static void Post(MonoBehaviour host, ScenarioDef d, float score, float acc, int kills, string log) {
            if (host == null || d == null || !Cfg.ShareScores.Value || Ban.Banned) return;
            // The half-degree slack lets rounding pass. A min fov of 89.6 posts; 89.4 does not.
            if (RunLog.MinFov < MinFov - .5f) {
                lines[d.Id] = "not posted: your fov was under 90, set it to 90 or more for the leaderboard";
                return;
            }
            var me = Net.Me;
            var token = PcToken();
            // Returns without changing the status line.
            if (me == 0 || token == null) return;
            var board = Boards.Known(d.Id);
            // Announced at once on an empty cached board or when the score beats its top row.
            // saidRecord stops Send from saying it again.
            if (board != null && (board.Rows.Count == 0 || score > board.Rows[0].Score)) { Announcer.Say(Announcer.Line.NewRecord, 10, "record", 5f); saidRecord.Add(d.Id); }
            else saidRecord.Remove(d.Id);
            var name = "";
            try { name = SteamFriends.GetPersonaName(); } catch { }
            // Built with the run's values now. The Steam ticket, site ticket, log and sig are
            // added later in PostWhenReady.
            var head = new StringBuilder("{");
            Field(head, "steam", me.ToString(CultureInfo.InvariantCulture), true);
            Field(head, "token", token, true);
            Field(head, "name", name, true);
            Field(head, "scenario", d.Id.ToString(), true);
            Field(head, "rules", d.Rules.ToString(CultureInfo.InvariantCulture), false);
            // The score and acc text must match the text put into the signed proof in
            // PostWhenReady, so both formats have to change together.
            Field(head, "score", score.ToString("0.###", CultureInfo.InvariantCulture), false);
            Field(head, "acc", Mathf.Clamp01(acc).ToString("0.#####", CultureInfo.InvariantCulture), false);
            Field(head, "kills", kills.ToString(CultureInfo.InvariantCulture), false);
            Field(head, "version", "2.0.7", true);
            var cm = TrueSensCm();
            // Sent only when True sens is found and enabled. Otherwise the field is absent.
            if (cm > 0) Field(head, "cm", cm.ToString("0.##", CultureInfo.InvariantCulture), false);
            // The ticket goes at the end of the run, with the log, so nothing is waited on while a run is going.
            (Plugin.I != null ? Plugin.I : host).StartCoroutine(PostWhenReady(d, me, token, head.ToString(), score, acc, kills, log, RunLog.Ticket, ticketAt));
        }

        // A round that ended too soon after its ticket or the last post waits its turn here.
        static IEnumerator PostWhenReady(ScenarioDef d, ulong me, string token, string head, float score, float acc, int kills, string log, string ticket, float gotAt) {
            // An empty RunLog.Ticket means none came during the round, so one is asked for again
            // here for up to 600 s.
            if (string.IsNullOrEmpty(ticket)) {
                lines[d.Id] = "waiting for scores.example to post this run";
                var url = Site + "/api/ticket?steam=" + me.ToString(CultureInfo.InvariantCulture)
                    + "&scenario=" + d.Id.ToString();
                float giveUp = Time.realtimeSinceStartup + 600;
                for (int attempt = 0; ticket == null && Time.realtimeSinceStartup < giveUp; attempt++) {
                    // Waits 5, 10, 15 s and so on, capped at 30 s.
                    if (attempt > 0) yield return new WaitForSecondsRealtime(Mathf.Min(5f * attempt, 30f));
                    bool banned = false;
                    yield return AskTicket(url, (t, b) => { ticket = t; banned = b; });
                    if (banned) yield break;   // the site said no, which is an answer; asking again is not
                }
                if (ticket == null) {
                    lines[d.Id] = "not posted: scores.example couldn't be reached";
                    if (Shell.IsOpen) Shell.I.Rebuild();
                    yield break;
                }
                // RunWait counts from now, so a ticket fetched late here means a full 59.5 s wait.
                gotAt = Time.realtimeSinceStartup;
            }
            // A ticket got 20 s ago gives 39.5, shown as "in 40s".
            var dueIn = RunWait - (Time.realtimeSinceStartup - gotAt);
            if (dueIn > 0) {
                lines[d.Id] = "posting to scores.example in " + Mathf.CeilToInt(dueIn) + "s";
                if (Shell.IsOpen) Shell.I.Rebuild();
                yield return new WaitForSecondsRealtime(dueIn);
            }
            // lastPostAt is set on every request attempt, so the gap counts from the newest
            // attempt, not from the last success.
            var spaced = MinGap - (Time.realtimeSinceStartup - lastPostAt);
            if (spaced > 0) {
                lines[d.Id] = "posting to scores.example in " + Mathf.CeilToInt(spaced) + "s";
                if (Shell.IsOpen) Shell.I.Rebuild();
                yield return new WaitForSecondsRealtime(spaced);
            }
            string steamTicket = null;
            var steamHandle = HAuthTicket.Invalid;
            // SteamTicket always calls back. The ticket is null if Steam gave nothing within 5 s.
            yield return SteamTicket((t, h) => { steamTicket = t; steamHandle = h; });
            var body = new StringBuilder(head);
            if (steamTicket != null) {
                // Only when Steam has actually come through; no field is sent otherwise.
                Field(body, "steamticket", steamTicket, true);
                // Stays 0 if SteamUtils throws.
                uint appid = 0;
                try { appid = SteamUtils.GetAppID().m_AppId; } catch { }
                Field(body, "appid", appid.ToString(CultureInfo.InvariantCulture), false);
            }
            var scoreText = score.ToString("0.###", CultureInfo.InvariantCulture);
            var accText = Mathf.Clamp01(acc).ToString("0.#####", CultureInfo.InvariantCulture);
            var logText = log ?? "";
            var sha = RunLog.Sha(logText);
            Field(body, "ticket", ticket, true);
            var trained = Trained.Unsent;  // read once, the same number kept is the number sent
            Field(body, "trained", trained.ToString(CultureInfo.InvariantCulture), false);
            // Exactly one of logz or log is sent.
            var zipped = Gzip(logText);
            if (zipped != null) Field(body, "logz", zipped, true);
            else Field(body, "log", logText, true);  // compression unavailable
            // Fields are joined with '|'. sha is taken from the uncompressed log text. Order and
            // text must stay in step with the fields sent.
            var proof = string.Join("|", new[] {
                me.ToString(CultureInfo.InvariantCulture), d.Id.ToString(), d.Rules.ToString(CultureInfo.InvariantCulture),
                scoreText, accText, kills.ToString(CultureInfo.InvariantCulture),
                ticket, sha
            });
            Field(body, "sig", RunLog.Sign(token, proof), true);
            // Field always ends with a comma, and head already holds fields, so the body never
            // reduces to "{".
            body.Length -= 1; body.Append('}');   // drop the trailing comma
            lines[d.Id] = "posting to scores.example";
            if (Shell.IsOpen) Shell.I.Rebuild();
            posting++;
            yield return Send(d.Id, body.ToString(), token, trained);
            posting--;
            // The Steam ticket is cancelled once Send returns, whatever the answer.
            if (steamHandle != HAuthTicket.Invalid) {
                openTickets.Remove(steamHandle);
                try { SteamUser.CancelAuthTicket(steamHandle); } catch { }
            }
        }

        /// <summary>
        /// Asks Steam for a web ticket for the site. The callback is registered once, for every
        /// ticket; only the one handed back here is read.
        /// </summary>
        static IEnumerator SteamTicket(Action<string, HAuthTicket> done) {
            var h = HAuthTicket.Invalid;
            try {
                // Created only once, however many tickets are asked for.
                if (webTicketReply == null)
                    webTicketReply = Steamworks.Callback<GetTicketForWebApiResponse_t>.Create(OnWebTicket);
                h = SteamUser.GetAuthTicketForWebApi("scores.example");
                // Only keep a ticket that was actually asked for.
                if (h != HAuthTicket.Invalid) openTickets.Add(h);
            } catch (Exception e) { Plugin.Log.LogInfo("Leaderboard: no Steam ticket (" + e.Message + ")"); }
            // done gets Invalid, which callers treat as nothing to cancel.
            if (h == HAuthTicket.Invalid) { done(null, h); yield break; }
            // Checked once per frame for up to 5 s.
            float until = Time.realtimeSinceStartup + 5;
            while (!webTicketsDone.Contains(h) && Time.realtimeSinceStartup < until) yield return null;
            webTickets.TryGetValue(h, out var ticket);
            // Both entries are removed, so a handle read here leaves nothing behind.
            webTickets.Remove(h); webTicketsDone.Remove(h);
            done(ticket, h);
        }

        static void OnWebTicket(GetTicketForWebApiResponse_t r) {
            // The done list is cleared once it has this many in it, so answers nobody waited for do not pile up.
            const int batch = 16;
            // The count is checked before adding. Both sets are emptied when an answer arrives
            // with 17 already held.
            if (webTicketsDone.Count > batch) {
                webTicketsDone.Clear();
                webTickets.Clear();
            }
            try {
                if (r.m_eResult == EResult.k_EResultOK && r.m_cubTicket > 0 && r.m_rgubTicket != null) {
                    var hex = new StringBuilder(r.m_cubTicket * 2);
                    // Two lowercase hex characters per byte, bounded by both the reported size and
                    // the array length. 3 bytes give 6 characters.
                    for (int i = 0; i < r.m_cubTicket && i < r.m_rgubTicket.Length; i++) hex.Append(r.m_rgubTicket[i].ToString("x2"));
                    webTickets[r.m_hAuthTicket] = hex.ToString();
                }
            } catch { }
            // Marked done even on a failed result or a throw, so the waiting loop stops early and
            // hands back null.
            webTicketsDone.Add(r.m_hAuthTicket);
        }

        /// <summary>This pc's id, for the code that posts and votes with it.</summary>
        internal static string PcToken() { return Token(); }

        /// <summary>The log, gzip'd and base64'd. On failure null, and the
        /// log is sent the long way, so nothing is lost to this.</summary>
        internal static string Zip(string text) { return Gzip(text); }

        /// <summary>Adds one escaped string field to a small json body, like the posts do.</summary>
        internal static void JsonField(StringBuilder sb, string key, string value, bool quote) { Field(sb, key, value, quote); }
        internal static IEnumerator WebTicket(System.Action<string, HAuthTicket> done) { return SteamTicket(done); }
        internal static void DoneWithTicket(HAuthTicket h) {
            if (h == HAuthTicket.Invalid) return;
            openTickets.Remove(h);
            try { SteamUser.CancelAuthTicket(h); } catch { }
        }
        static readonly HashSet<HAuthTicket> openTickets = new HashSet<HAuthTicket>();

        /// <summary>Null if gzip could not be used, which leaves the escaped log to be sent instead.</summary>
        static string Gzip(string text) {
            try {
                using (var ms = new MemoryStream()) {
                    // leaveOpen lets disposing gz write the gzip trailer while ms stays readable
                    // for ToArray.
                    using (var gz = new GZipStream(ms, CompressionMode.Compress, leaveOpen: true)) {
                        var bytes = System.Text.Encoding.UTF8.GetBytes(text);
                        gz.Write(bytes, 0, bytes.Length);
                    }
                    return Convert.ToBase64String(ms.ToArray());
                }
            } catch (Exception e) { Plugin.Log.LogWarning("Leaderboard: log not compressed (" + e.Message + ")"); return null; }
        }

        /// <summary>
        /// What True sens is set to, for the leaderboard. Asked rather than remembered.
        /// </summary>
        static float TrueSensCm() {
            try {
                // 0 means not loaded, disabled or unreadable, and Post then leaves cm out.
                if (!Chainloader.PluginInfos.TryGetValue(TrueSensGuid, out var info) || info.Instance == null) return 0;
                ConfigFile f = info.Instance.Config;
                // Section and key names must match the other mod's config exactly.
                return f.TryGetEntry(new ConfigDefinition("Sensitivity", "Enabled"), out ConfigEntry<bool> on) && on.Value
                    && f.TryGetEntry(new ConfigDefinition("Sensitivity", "cm/360"), out ConfigEntry<float> cm)
                        ? cm.Value : 0;
            } catch { return 0; }
        }

        static void Field(StringBuilder sb, string key, string value, bool quote) {
            sb.Append('"').Append(key).Append("\":");
            // Unquoted values go in raw, so callers pass only invariant-culture numbers.
            if (!quote) { sb.Append(value).Append(','); return; }
            sb.Append('"');
            // A null value is written as an empty string.
            foreach (var c in value ?? "") {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < 32) sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            sb.Append("\",");
        }

        static IEnumerator Send(ScenarioId id, string body, string sentWith, int trained) {
            UnityWebRequest req = null;
            string json = null;
            // Pass 0 always runs. Pass 1 only runs when the answer says the post came too soon.
            for (int pass = 0; pass < 2; pass++) {
                // A post that came too soon is tried once more after the wait the site names,
                // which is shown while it waits its turn.
                if (pass > 0) {
                    if (json == null || !json.Contains("came too soon")) break;
                    // Defaults to 46 when no wait is given. Clamped to 1..60 with a second added,
                    // so 90 is shown as 60s and waits 61.
                    if (!Num(json, "wait", out var wait)) wait = 46;
                    lines[id] = "posting to scores.example in " + Mathf.Clamp(wait, 1, 60) + "s";
                    if (Shell.IsOpen) Shell.I.Rebuild();
                    yield return new WaitForSecondsRealtime(Mathf.Clamp(wait, 1, 60) + 1);
                    json = null;
                }
                // Up to 4 requests per pass, retried only on an empty body, after waits of 10, 20
                // and 30 s.
                for (int attempt = 0; attempt < 4; attempt++) {
                    if (attempt > 0) {
                        lines[id] = "scores.example didn't answer, trying again";
                        if (Shell.IsOpen) Shell.I.Rebuild();
                        yield return new WaitForSecondsRealtime(10f * attempt);
                    }
                    // The previous request is disposed before a new one. The last one is disposed
                    // after its answer is read.
                    req?.Dispose();
                    req = new UnityWebRequest(Site + "/api/submit", UnityWebRequest.kHttpVerbPOST);
                    req.uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(body));
                    req.downloadHandler = new DownloadHandlerBuffer();
                    req.SetRequestHeader("Content-Type", "application/json");
                    req.timeout = 15;
                    lastPostAt = Time.realtimeSinceStartup;
                    yield return req.SendWebRequest();
                    json = req.downloadHandler != null ? req.downloadHandler.text : null;
                    // Any non-empty body ends the retries, even an error.
                    if (!string.IsNullOrEmpty(json)) break;
                }
            }
            string line;
            if (json != null && json.Contains("\"held\":true")) {
                // The site has it, and is keeping it out of the board until somebody has looked at it.
                Trained.Sent(trained);
                line = "scores.example: held for a look before it goes on the leaderboard";
            } else if (Num(json, "rank", out var rank) && Num(json, "total", out var total)) {
                Trained.Sent(trained);  // used after the site answers, so a failed post keeps it and counts again
                var improved = json.Contains("\"improved\":true");
                line = (improved ? "new best on scores.example: #" : "scores.example: still #") + rank + " of " + total;
                var wasFirst = HeldFirst(id);
                if (improved && rank == 1 && !saidRecord.Contains(id)) Announcer.Say(Announcer.Line.NewRecord, 10, "record", 5f);
                saidRecord.Remove(id);
                // The config is written only when first place changes.
                if ((rank == 1) != wasFirst) SetFirst(id, rank == 1);
                if (improved) Boards.Stale(id);  // the standing on screen is from before this score
            } else {
                var err = json != null ? System.Text.RegularExpressions.Regex.Match(json, "\"error\":\"([^\"]*)\"") : System.Text.RegularExpressions.Match.Empty;
                line = err.Success ? "not posted: " + err.Groups[1].Value : "scores.example can't be reached";
                // req is set here, because pass 0 always makes at least one request.
                if (!err.Success) Plugin.Log.LogInfo("Leaderboard: " + (req.error ?? "no answer"));
            }
            req.Dispose();
            lines[id] = line;
            if (Shell.IsOpen) Shell.I.Rebuild();
        }

        /// <summary>Which scenarios this account is first on, kept in the config.</summary>
        static bool HeldFirst(ScenarioId id) {
            // Whole parts must match. An empty setting gives one empty part, which matches
            // nothing.
            foreach (var part in (Cfg.FirstOn.Value ?? "").Split(',')) if (part == id.ToString()) return true;
            return false;
        }
        static void SetFirst(ScenarioId id, bool first) {
            var kept = new List<string>();
            // Empty parts are dropped, so no stray commas build up.
            foreach (var part in (Cfg.FirstOn.Value ?? "").Split(',')) if (part.Length > 0 && part != id.ToString()) kept.Add(part);
            if (first) kept.Add(id.ToString());
            Cfg.FirstOn.Value = string.Join(",", kept);
        }
        /// <summary>
        /// Only unsigned digit runs are read. v stays 0 on failure.
        /// </summary>
        static bool Num(string json, string key, out int v) {
            v = 0;
            if (string.IsNullOrEmpty(json)) return false;
            // key goes into the pattern raw, so it must be a plain word.
            var m = System.Text.RegularExpressions.Regex.Match(json, "\"" + key + "\":(\\d+)");
            return m.Success && int.TryParse(m.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out v);
        }

        /// <summary>The token to post and vote with.</summary>
        public static string InstallId() { return Token(); }
        /// <summary>Tokens this install has been known by before, oldest first.</summary>
        public static string[] OldIds() {
            try { return PlayerPrefs.GetString(OldIdsKey, "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries); }
            catch { return new string[0]; }
        }

        // The names the id is kept under. Tokens already written under the old names are still
        // honoured and then moved, so nothing already there is lost.
        const string TrueSensGuid = "brarafen.straftat.truesens";  // the two mods must keep finding each other's config
        static string OldPath { get { return Path.Combine(Paths.ConfigPath, "brarafen.straftat.cymerio.leaderboard.id"); } }
        const string Key = "brarafen.id";
        const string OldKey = "cymerio.leaderboard.id";
        // Every id this install has been known by before the current one, appended
        // each time the current one is replaced.
        const string OldIdsKey = "brarafen.id.before";

        /// <summary>
        /// 32 to 64 lowercase hex. Pref lowercases before checking.
        /// </summary>
        static bool Valid(string t) { return t != null && System.Text.RegularExpressions.Regex.IsMatch(t, "^[0-9a-f]{32,64}$"); }

        static string Pref(string key) {
            try { var v = PlayerPrefs.GetString(key, "").Trim().ToLowerInvariant(); return Valid(v) ? v : null; }
            catch { return null; }
        }

        static string Token() {
            // Cached for the rest of the process once found.
            if (token != null) return token;
            string file = null;
            try { if (File.Exists(OldPath)) file = File.ReadAllText(OldPath).Trim().ToLowerInvariant(); } catch { }
            var existing = Valid(file) ? file : (Pref(Key) ?? Pref(OldKey));   // the old file, else the current name, else the old one
            if (existing == null || existing != Pref(Key)) {
                // Two N-format GUIDs give 32 hex characters each, 64 in all, which passes Valid.
                if (existing == null) existing = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");   // 64 hex
                // Remember the ids this install has been known by, then save the current one.
                var previous = Pref(Key);
                // If saving fails, the return in the catch skips the deletes below, so the old
                // file and key still hold the id.
                try {
                    if (previous != null) {
                        var s = PlayerPrefs.GetString(OldIdsKey, "");
                        // Checked against the whole list, so an id already in it is not added
                        // twice.
                        if (!s.Contains(previous)) PlayerPrefs.SetString(OldIdsKey, s.Length == 0 ? previous : s + "," + previous);
                    }
                    PlayerPrefs.SetString(Key, existing); PlayerPrefs.Save();
                } catch (Exception e) { Plugin.Log.LogWarning("Could not save this pc's id: " + e.Message); return token = existing; }
            }
            // Moved rather than only copied, so there is one id and nothing reads the old name and gets a different one.
            try { if (File.Exists(OldPath)) File.Delete(OldPath); } catch { }
            try { if (File.Exists(OldPath + ".old")) File.Delete(OldPath + ".old"); } catch { }
            try { if (PlayerPrefs.HasKey(OldKey)) { PlayerPrefs.DeleteKey(OldKey); PlayerPrefs.Save(); } } catch { }
            return token = existing;
        }
        /// <summary>Posts in flight and Steam tickets still open, for the options to say anything at all is busy.</summary>
        public static string Busy { get { return posting.ToString() + " runs, " + openTickets.Count.ToString() + " Steam tickets open"; } }

        /// <summary>Cancels every Steam ticket still open.</summary>
        public static void HandBackTickets() {
            // Each ticket is cancelled, then the set is emptied.
            foreach (var h in openTickets) { try { SteamUser.CancelAuthTicket(h); } catch { } }
            openTickets.Clear();
        }

        static string token;
    }
}
