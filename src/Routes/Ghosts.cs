/*
 * Replays a recorded run as a capsule moving beside the player. Ready clears the last ghost, then
 * either starts a download of the run picked for that route or reads your own saved file. Read
 * turns the text into three parallel point lists and makes the hidden capsule. Frame, called while
 * the run goes on, shows it and places it along the points. Picks are kept per route key, and a
 * counter shared by Clear, Ready and Fetch drops replies that arrive after the route has changed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Networking;

namespace Cymerio.Routes
{
    /// <summary>
    /// A ghost runs the route beside you: your own best, kept in the ghosts folder, or a run picked
    /// on the leaderboard, fetched from the route site. A path is "ms,x,y,z,crouch;" in centimetres.
    /// </summary>
    internal static class Ghosts
    {
        /// <summary>
        /// Stays null until BindConfig runs; Ready then treats the ghost as switched on.
        /// </summary>
        private static ConfigEntry<bool> show;
        /// <summary>
        /// Route key to the Steam id of the picked run; a route with no entry falls back to your
        /// own saved best.
        /// </summary>
        private static readonly Dictionary<string, ulong> picks = new Dictionary<string, ulong>();
        /// <summary>
        /// These three lists line up by index, one entry per parsed point; times are in seconds.
        /// </summary>
        private static readonly List<float> times = new List<float>();
        private static readonly List<Vector3> spots = new List<Vector3>();
        private static readonly List<bool> crouched = new List<bool>();
        private static GameObject ghost;
        /// <summary>
        /// Each Clear and each download bumps this; a download keeps its own number and reads its
        /// reply only if the number is still current.
        /// </summary>
        private static int loading;

        internal static void BindConfig(ConfigFile c)
        {
            show = c.Bind("Route trainer", "Ghost", true, "A ghost runs your best time on the route, or the run you picked on its leaderboard.");
        }

        private static string Dir() { return Path.Combine(Paths.ConfigPath, "brarafen.straftat.cymerio.ghosts"); }
        private static string FileOf(string pool, string map, int spawn, string weapon)
        {
            // Each '|' in the route key becomes '_' in the file name.
            return Path.Combine(Dir(), RouteBoards.Key(pool, map, spawn, weapon).Replace('|', '_') + ".txt");
        }

        public static ulong Other(string pool, string map, int spawn, string weapon)
        {
            ulong who;
            // 0 stands for no pick.
            return picks.TryGetValue(RouteBoards.Key(pool, map, spawn, weapon), out who) ? who : 0UL;
        }

        // Picking the run that is already the ghost, or your own, goes back to your best.
        public static void Pick(string pool, string map, int spawn, string weapon, ulong who)
        {
            var key = RouteBoards.Key(pool, map, spawn, weapon);
            if (who == Net.Me || Other(pool, map, spawn, weapon) == who) picks.Remove(key);
            else picks[key] = who;
        }

        /// <summary>
        /// The file holds the time in ms on its first line and the path after it; Read skips that
        /// first line. Any earlier file for the route is overwritten.
        /// </summary>
        public static void SaveMine(string pool, string map, int spawn, string weapon, int ms, string path)
        {
            try
            {
                Directory.CreateDirectory(Dir());
                File.WriteAllText(FileOf(pool, map, spawn, weapon), ms.ToString(CultureInfo.InvariantCulture) + "\n" + path);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Routes: couldn't save your ghost (" + e.Message + ")"); }
        }

        public static void Ready(string pool, string map, int spawn, string weapon, FirstPersonController me)
        {
            // Clearing first removes the previous route's capsule even when the ghost option is
            // off.
            Clear();
            if (show != null && !show.Value) return;
            var who = Other(pool, map, spawn, weapon);
            if (who != 0UL)
            {
                var url = "https://routes.example/api/routes/path?pool=" + pool + "&map=" + Uri.EscapeDataString(map) + "&spawn=" + spawn
                    + "&weapon=" + Uri.EscapeDataString(weapon) + "&steam=" + who.ToString(CultureInfo.InvariantCulture);
                // ++loading gives this download the current number. Without a plugin instance
                // nothing loads and no ghost shows.
                if (Plugin.I != null) Plugin.I.StartCoroutine(Fetch(url, ++loading));
                // A picked run never falls back to the local file, even if the download fails.
                return;
            }
            try
            {
                var file = FileOf(pool, map, spawn, weapon);
                if (File.Exists(file)) Read(File.ReadAllText(file));
            }
            catch (Exception e) { Plugin.Log.LogInfo("Routes: no ghost (" + e.Message + ")"); }
        }

        private static IEnumerator Fetch(string url, int n)
        {
            using (var req = UnityWebRequest.Get(url))
            {
                req.timeout = 15;
                yield return req.SendWebRequest();
                // A failed request, or a Clear or new Ready since it started, leaves no ghost.
                if (n == loading && req.result == UnityWebRequest.Result.Success) Read(req.downloadHandler.text);
            }
        }

        private static void Read(string text)
        {
            // The first line is skipped; text with no newline is read entirely as path.
            var nl = text.IndexOf('\n');
            foreach (var point in (nl >= 0 ? text.Substring(nl + 1) : text).Split(';'))
            {
                var f = point.Split(',');
                int ms, x, y, z;
                // Points with fewer than four fields or a non-integer field are dropped, including
                // the empty piece after the trailing ';'.
                if (f.Length < 4 || !int.TryParse(f[0], out ms) || !int.TryParse(f[1], out x) || !int.TryParse(f[2], out y) || !int.TryParse(f[3], out z)) continue;
                // Example: "1500,120,-50,300,1" gives 1.5 s at (1.2, -0.5, 3), crouched.
                times.Add(ms / 1000f);
                spots.Add(new Vector3(x, y, z) / 100f);
                crouched.Add(f.Length > 4 && f[4] == "1");
            }
            // No capsule is made unless at least one point parsed, so Frame does nothing for an
            // empty path.
            if (times.Count == 0) return;
            ghost = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            // Without the collider, players and shots pass through the ghost.
            UnityEngine.Object.Destroy(ghost.GetComponent<Collider>());
            ghost.name = "RT_Ghost";
            ghost.SetActive(false);
        }

        public static void Clear()
        {
            // Bumping the counter makes any download still in flight ignore its reply.
            loading++;
            times.Clear(); spots.Clear(); crouched.Clear();
            if (ghost != null) UnityEngine.Object.Destroy(ghost);
            ghost = null;
        }

        // Where the ghost was t seconds into its run; it waits at the start and stays at the end.
        public static void Frame(bool running, float t)
        {
            if (ghost == null) return;
            if (ghost.activeSelf != running) ghost.SetActive(running);
            if (!running) return;
            // i is the first point later than t, so times[i-1] <= t < times[i] and the blend below
            // never divides by zero. Example: times 0, 1, 2 and t = 1.5 give i = 2 and a point
            // halfway between spots[1] and spots[2]. Before the first time i is 0; after the last,
            // FindIndex gives -1.
            int i = times.FindIndex(s => s > t);
            Vector3 at;
            if (i < 0) { i = times.Count - 1; at = spots[i]; }
            else if (i == 0) at = spots[0];
            else at = Vector3.Lerp(spots[i - 1], spots[i], (t - times[i - 1]) / (times[i] - times[i - 1]));
            // Unity's capsule is 2 units tall around its centre, so lifting by 1 puts its base on
            // the point. A crouched point halves the height and lifts by 0.5.
            ghost.transform.position = at + Vector3.up * (crouched[i] ? 0.5f : 1f);
            ghost.transform.localScale = new Vector3(0.8f, crouched[i] ? 0.5f : 1f, 0.8f);
        }

        public static void AppendState(StringBuilder sb, FirstPersonController p)
        {
            bool down = false;
            // If reading the crouch input fails, the point counts as standing. The ",0" or ",1"
            // becomes the fifth field that Read checks.
            try { down = p.crouch != null && p.crouch.IsPressed(); } catch { }
            sb.Append(down ? ",1" : ",0");
        }
    }
}
