/*
 * Keeps one leaderboard per scenario, read from the site as pipe-separated text. Get hands back
 * the cached Board at once and, when no fetch is running and the last one began over sixty seconds
 * ago, starts a coroutine on Plugin.I that refills that same Board in place. Known returns a board
 * only once it has been asked for and did not fail, and Stale makes the next Get fetch again.
 * Every finished fetch bumps Version and rebuilds the open Shell so pages redraw.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Networking;

namespace Cymerio.AimTrainer {
    /// <summary>
    /// The site's board per scenario, fetched when a page asks and kept a minute,
    /// the way the route boards are.
    /// </summary>
    internal static class Boards {
        public static int Version;
        static readonly Dictionary<ScenarioId, Board> boards = new Dictionary<ScenarioId, Board>();

        internal sealed class Row {
            public ulong Steam;
            public int Rank, Kills, Plays;
            public string Name;
            public float Acc, Score, Cm;
            public long At;   // unix seconds the score was set
        }

        internal sealed class Board {
            /// <summary>
            /// -10000 lies more than a minute before any realtime value, so the first Get always
            /// fetches; Known also reads it as never asked for.
            /// </summary>
            public float At = -10000f;
            public bool Loading, Failed;
            public int Total;   // everyone on the board, more than the rows sent
            public readonly List<Row> Rows = new List<Row>();
        }

        public static Board Get(ScenarioId id) {
            if (!boards.TryGetValue(id, out var b)) boards[id] = b = new Board();
            // At is stamped when the request starts, so a failed fetch is also retried only once
            // sixty seconds have passed.
            if (b.Loading || Time.realtimeSinceStartup - b.At <= 60f || Plugin.I == null) return b;
            b.Loading = true;
            b.At = Time.realtimeSinceStartup;
            Plugin.I.StartCoroutine(Fetch(Leaderboard.Site + "/api/board?fmt=txt&scenario=" + id.ToString(), text => {
                b.Loading = false;
                // On failure the old rows stay, but Known returns null for this board.
                b.Failed = text == null;
                if (text == null) return;
                b.Rows.Clear();
                b.Total = 0;
                // "total|n", then steam|rank|acc|score|kills|at|cm|plays|name, the name last as it may hold anything
                foreach (var line in text.Split('\n')) {
                    // The split stops at nine fields, so a '|' inside the name stays in p[8]:
                    // "7|1|…|a|b" gives the name "a|b".
                    var p = line.TrimEnd('\r').Split(new[] { '|' }, 9);
                    if (p.Length == 2 && p[0] == "total") int.TryParse(p[1], out b.Total);
                    // The two-field total line ends here too; a row whose steam field is not a
                    // number is dropped, while a bad number in another field leaves that field 0.
                    if (p.Length < 9 || !ulong.TryParse(p[0], out var steam)) continue;
                    var r = new Row { Steam = steam, Name = p[8] };
                    int.TryParse(p[1], out r.Rank);
                    // Invariant culture, so a point decimal parses under any system locale.
                    float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out r.Acc);
                    float.TryParse(p[3], NumberStyles.Float, CultureInfo.InvariantCulture, out r.Score);
                    int.TryParse(p[4], out r.Kills);
                    long.TryParse(p[5], out r.At);
                    float.TryParse(p[6], NumberStyles.Float, CultureInfo.InvariantCulture, out r.Cm);
                    int.TryParse(p[7], out r.Plays);
                    b.Rows.Add(r);
                }
            }));
            return b;
        }

        /// <summary>The board as last fetched, or null when it has not come.</summary>
        public static Board Known(ScenarioId id) {
            return boards.TryGetValue(id, out var b) && !b.Failed && b.At > -10000f && (!b.Loading || b.Rows.Count > 0) ? b : null;
        }

        /// <summary>The board is asked for again the next time it is shown.</summary>
        public static void Stale(ScenarioId id) {
            if (boards.TryGetValue(id, out var b)) b.At = -10000f;
            Version++;
        }

        public static string Ago(long at) {
            if (at <= 0) return "-";
            // Whole units, rounded down: 7300 seconds gives 7300 / 3600 = 2, "2 h ago".
            var s = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - at;
            if (s < 60) return "just now";
            if (s < 3600) return (s / 60) + " min ago";
            if (s < 86400) return (s / 3600) + " h ago";
            return (s / 86400) + " d ago";
        }

        static IEnumerator Fetch(string url, Action<string> done) {
            using (var req = UnityWebRequest.Get(url)) {
                req.timeout = 15;
                yield return req.SendWebRequest();
                // A timeout or any other error reaches the callback as null.
                done(req.result == UnityWebRequest.Result.Success ? req.downloadHandler.text : null);
                Version++;
                if (Shell.IsOpen) Shell.I.Rebuild();
            }
        }
    }
}
