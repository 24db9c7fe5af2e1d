/*
 * Keeps the route feature's data: local best times, pinned routes and known map layouts each live
 * in a pipe-separated text file under the BepInEx config folder, loaded lazily on first use and
 * rewritten whole on every change. Online boards, per route and per map, are cached in memory and
 * refreshed by a coroutine on the plugin instance at most once a minute unless forced. All share
 * one key shape, pool|map|spawn|weapon, built by RouteBoards.Key. Each finished fetch bumps
 * RouteBoards.Version and rebuilds the open shell so the UI picks up new rows.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using UnityEngine;

namespace Cymerio.Routes
{
    // local riding records, per map + spawn + weapon. best ms each.
    internal static class RouteRecords
    {
        /// <summary>
        /// best time in ms keyed by RouteBoards.Key. null until the first Load, which is what makes
        /// Load run only once.
        /// </summary>
        private static Dictionary<string, int> best;

        private static string PathOf()
        {
            return Path.Combine(Paths.ConfigPath, "brarafen.straftat.cymerio.routes.txt");
        }

        /// <summary>
        /// reads the file once per session. each line is the key plus |ms, so five parts:
        /// pool|map|spawn|weapon|ms. lines that don't split into exactly five, or whose spawn or ms
        /// isn't a number, are skipped. if reading throws, the file is copied to .bak and whatever
        /// was parsed so far stays, so the next save doesn't lose the original.
        /// </summary>
        private static void Load()
        {
            if (best != null) return;
            best = new Dictionary<string, int>();
            try
            {
                if (!File.Exists(PathOf())) return;
                foreach (var line in File.ReadAllLines(PathOf()))
                {
                    var p = line.Split('|');
                    int sp, ms;
                    if (p.Length == 5 && int.TryParse(p[2], out sp) && int.TryParse(p[4], out ms))
                        best[RouteBoards.Key(p[0], p[1], sp, p[3])] = ms;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Routes: couldn't read your times (" + e.Message + ")"); try { File.Copy(PathOf(), PathOf() + ".bak", true); } catch { } }
        }

        /// <summary>
        /// -1 means no local time for this route.
        /// </summary>
        public static int Best(string pool, string map, int spawn, string weapon)
        {
            Load();
            int ms;
            return best.TryGetValue(RouteBoards.Key(pool, map, spawn, weapon), out ms) ? ms : -1;
        }

        public static bool Add(string pool, string map, int spawn, string weapon, int ms)
        {
            Load();
            var key = RouteBoards.Key(pool, map, spawn, weapon);
            int cur;
            // lower is better; an equal or slower time is rejected. e.g. stored 12000, new 11850
            // is kept and returns true, new 12000 returns false.
            if (best.TryGetValue(key, out cur) && cur <= ms) return false;
            best[key] = ms;
            try
            {
                var lines = new List<string>();
                // the whole table is rewritten. the key already holds four parts, so each line
                // reads back as five in Load.
                foreach (var kv in best) lines.Add(kv.Key + "|" + kv.Value.ToString(CultureInfo.InvariantCulture));
                File.WriteAllLines(PathOf(), lines.ToArray());
            }
            catch (Exception e) { Plugin.Log.LogWarning("Routes: couldn't save your time (" + e.Message + ")"); }
            // true even if the write failed: the new best stays in memory for this session.
            return true;
        }
    }

    // which routes you pinned.
    internal static class RoutePicks
    {
        public const ulong CuratorSteam = 76561198121410669UL;
        /// <summary>
        /// true only when the local player's Steam id equals the constant above.
        /// </summary>
        public static bool Curator { get { return Net.Me == CuratorSteam; } }

        /// <summary>
        /// null until All first runs. after that the same list is returned and changed in place by
        /// Toggle.
        /// </summary>
        private static List<RoutePool.Route> picks;

        private static string PathOf()
        {
            return Path.Combine(Paths.ConfigPath, "brarafen.straftat.cymerio.route-picks.txt");
        }

        /// <summary>
        /// lazy load like RouteRecords. lines need at least four parts with a numeric spawn; extra
        /// parts are ignored. a read error backs the file up to .bak and keeps what was parsed.
        /// </summary>
        public static List<RoutePool.Route> All()
        {
            if (picks != null) return picks;
            picks = new List<RoutePool.Route>();
            try
            {
                if (File.Exists(PathOf()))
                    foreach (var line in File.ReadAllLines(PathOf()))
                    {
                        var p = line.Split('|');
                        int sp;
                        if (p.Length >= 4 && int.TryParse(p[2], out sp))
                            picks.Add(new RoutePool.Route { Pool = p[0], Map = p[1], Spawn = sp, Weapon = p[3] });
                    }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Routes: couldn't read your picks (" + e.Message + ")"); try { File.Copy(PathOf(), PathOf() + ".bak", true); } catch { } }
            return picks;
        }

        public static bool Has(string pool, string map, int spawn, string weapon)
        {
            var k = RouteBoards.Key(pool, map, spawn, weapon);
            // linear scan, so cost grows with the number of pins.
            foreach (var r in All()) if (r.Key == k) return true;
            return false;
        }

        public static void Toggle(string pool, string map, int spawn, string weapon)
        {
            var k = RouteBoards.Key(pool, map, spawn, weapon);
            var all = All();
            // pin if absent, unpin if present. the file is then rewritten in list order.
            int ix = all.FindIndex(r => r.Key == k);
            if (ix >= 0) all.RemoveAt(ix);
            else all.Add(new RoutePool.Route { Pool = pool, Map = map, Spawn = spawn, Weapon = weapon });
            try
            {
                var lines = new List<string>();
                foreach (var r in all) lines.Add(r.Pool + "|" + r.Map + "|" + r.Spawn.ToString(CultureInfo.InvariantCulture) + "|" + r.Weapon);
                File.WriteAllLines(PathOf(), lines.ToArray());
            }
            catch (Exception e) { Plugin.Log.LogWarning("Routes: couldn't save your picks (" + e.Message + ")"); }
        }
    }

    internal static class RouteBoards
    {
        /// <summary>
        /// bumped after every finished fetch, success or not, so callers can tell cached data
        /// changed.
        /// </summary>
        public static int Version;

        /// <summary>
        /// shared key for records, picks and boards. e.g. pool A, map X, spawn 2, weapon W gives
        /// A|X|2|W.
        /// </summary>
        public static string Key(string pool, string map, int spawn, string weapon)
        {
            return pool + "|" + map + "|" + spawn + "|" + weapon;
        }

        /// <summary>
        /// per-route boards keyed by Key and per-map summaries keyed by pool|map, kept for the
        /// whole session.
        /// </summary>
        private static readonly Dictionary<string, Board> boards = new Dictionary<string, Board>();
        private static readonly Dictionary<string, MapRecords> maps = new Dictionary<string, MapRecords>();

        internal sealed class Row
        {
            public ulong Steam;
            public int Ms;
            public string Name;
        }

        internal sealed class Record
        {
            public int Spawn;
            public string Weapon;
            public int Ms;
            public string Name;
            public int Players;
        }

        internal sealed class MapRecords
        {
            /// <summary>
            /// -10000 marks never fetched; KnownTop checks for it.
            /// </summary>
            public float At = -10000f;
            public bool Loading, Failed;
            public readonly List<Record> Records = new List<Record>();
            /// <summary>
            /// the local player's own times, keyed spawn|weapon.
            /// </summary>
            public readonly Dictionary<string, int> Mine = new Dictionary<string, int>();
        }

        internal sealed class Board
        {
            public float At = -10000f;
            public bool Loading, Failed;
            public readonly List<Row> Rows = new List<Row>();
        }

        /// <summary>
        /// returns the cached board at once and may start a refresh in the background, so Rows can
        /// be empty or stale until Fetch calls back. a refresh starts when not already loading and
        /// either fresh is set or 60 s passed since the last start. At is stamped at start, so a
        /// failed fetch also waits 60 s.
        /// </summary>
        public static Board Get(string pool, string map, int spawn, string weapon, bool fresh = false)
        {
            var key = Key(pool, map, spawn, weapon);
            Board b;
            if (!boards.TryGetValue(key, out b)) boards[key] = b = new Board();
            if (b.Loading) return b;
            if (!fresh && Time.realtimeSinceStartup - b.At <= 60f) return b;
            var p = Plugin.I;
            // no plugin instance to run the coroutine: hand back the board untouched.
            if (p == null) return b;
            b.Loading = true;
            b.At = Time.realtimeSinceStartup;
            var url = "https://routes.example/api/routes/board?fmt=txt&pool=" + pool + "&map=" + Uri.EscapeDataString(map) + "&spawn=" + spawn + "&weapon=" + Uri.EscapeDataString(weapon);
            p.StartCoroutine(Fetch(url, delegate (string text)
            {
                b.Loading = false;
                if (text == null) { b.Failed = true; return; }
                b.Failed = false;
                // reply is steam|ms|name per line; shorter or non-numeric lines are dropped. rows
                // keep server order, and KnownTop takes the first as the top.
                b.Rows.Clear();
                foreach (var line in text.Split('\n'))
                {
                    var p2 = line.Trim().Split('|');
                    if (p2.Length < 3) continue;
                    ulong steam;
                    int ms;
                    if (!ulong.TryParse(p2[0], out steam) || !int.TryParse(p2[1], out ms)) continue;
                    b.Rows.Add(new Row { Steam = steam, Ms = ms, Name = p2[2] });
                }
            }));
            return b;
        }

        /// <summary>
        /// -1 means unknown, 0 means loaded but no time, otherwise the top ms. the route board wins
        /// once fetched and not failed. while its first load is still running with no rows, it
        /// falls back to the map summary's record for the same spawn and weapon.
        /// </summary>
        public static int KnownTop(string pool, string map, int spawn, string weapon)
        {
            Board b;
            if (boards.TryGetValue(Key(pool, map, spawn, weapon), out b) && !b.Failed && b.At > -10000f && (!b.Loading || b.Rows.Count > 0))
                return b.Rows.Count > 0 ? b.Rows[0].Ms : 0;
            MapRecords m;
            if (maps.TryGetValue(pool + "|" + map, out m) && !m.Failed && m.At > -10000f && (!m.Loading || m.Records.Count > 0))
            {
                foreach (var r in m.Records) if (r.Spawn == spawn && r.Weapon == weapon) return r.Ms;
                return 0;
            }
            return -1;
        }

        /// <summary>
        /// same caching rules as Get, keyed by pool|map. the request also sends the local Steam id
        /// so the reply can carry your own times.
        /// </summary>
        public static MapRecords GetMap(string pool, string map, bool fresh = false)
        {
            var key = pool + "|" + map;
            MapRecords m;
            if (!maps.TryGetValue(key, out m)) maps[key] = m = new MapRecords();
            if (m.Loading) return m;
            if (!fresh && Time.realtimeSinceStartup - m.At <= 60f) return m;
            var p = Plugin.I;
            if (p == null) return m;
            m.Loading = true;
            m.At = Time.realtimeSinceStartup;
            var url = "https://routes.example/api/routes/map?fmt=txt&pool=" + pool + "&map=" + Uri.EscapeDataString(map) + "&steam=" + Net.Me.ToString(System.Globalization.CultureInfo.InvariantCulture);
            p.StartCoroutine(Fetch(url, delegate (string text)
            {
                m.Loading = false;
                if (text == null) { m.Failed = true; return; }
                m.Failed = false;
                m.Records.Clear();
                m.Mine.Clear();
                foreach (var line in text.Split('\n'))
                {
                    var p2 = line.Trim().Split('|');
                    int spawn, ms, players;
                    // two line shapes: Y|spawn|weapon|ms fills Mine, spawn|weapon|ms|name|players
                    // adds a record. a Y line that fails the first check falls to the second,
                    // where Y fails to parse as spawn.
                    if (p2.Length >= 4 && p2[0] == "Y" && int.TryParse(p2[1], out spawn) && int.TryParse(p2[3], out ms)) m.Mine[spawn + "|" + p2[2]] = ms;
                    else if (p2.Length >= 5 && int.TryParse(p2[0], out spawn) && int.TryParse(p2[2], out ms) && int.TryParse(p2[4], out players))
                        m.Records.Add(new Record { Spawn = spawn, Weapon = p2[1], Ms = ms, Name = p2[3], Players = players });
                }
            }));
            return m;
        }

        private static IEnumerator Fetch(string url, Action<string> done)
        {
            using (var req = UnityEngine.Networking.UnityWebRequest.Get(url))
            {
                // seconds. a timeout ends in a non-success result and done gets null.
                req.timeout = 15;
                yield return req.SendWebRequest();
                // null tells the callback the request failed; it then sets Failed and keeps the
                // old rows.
                done(req.result == UnityEngine.Networking.UnityWebRequest.Result.Success ? req.downloadHandler.text : null);
                // done runs before the bump and rebuild, so the UI sees the new data.
                Version++;
                { if (Shell.IsOpen) Shell.I.Rebuild(); }
            }
        }
    }

    internal static class RouteMaps
    {
        internal sealed class Info
        {
            public int Spawns;
            /// <summary>
            /// stays 2 when a saved line has no fourth field.
            /// </summary>
            public int Spawns1 = 2;
            public readonly List<string> Items = new List<string>();
        }

        /// <summary>
        /// layouts per map name, loaded once; Record updates and saves it.
        /// </summary>
        private static Dictionary<string, Info> maps;

        private static string PathOf()
        {
            return Path.Combine(Paths.ConfigPath, "brarafen.straftat.cymerio.route-maps.txt");
        }

        private static void Load()
        {
            if (maps != null) return;
            maps = new Dictionary<string, Info>();
            try
            {
                if (!File.Exists(PathOf())) return;
                foreach (var line in File.ReadAllLines(PathOf()))
                {
                    var p = line.Split('|');
                    int sp;
                    // line format map|spawns|item;item;...|spawns1. empty items are skipped and a
                    // later line for the same map wins.
                    if (p.Length >= 3 && int.TryParse(p[1], out sp))
                    {
                        var info = new Info { Spawns = sp };
                        foreach (var it in p[2].Split(';')) if (it.Length > 0) info.Items.Add(it);
                        int s1;
                        if (p.Length >= 4 && int.TryParse(p[3], out s1)) info.Spawns1 = s1;
                        maps[p[0]] = info;
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Routes: couldn't read the map list (" + e.Message + ")"); }
        }

        /// <summary>
        /// saved layout first. otherwise one built from RoutePool.MapItems with 4 spawns, made
        /// fresh each call and not cached. null if the map is in neither.
        /// </summary>
        public static Info Get(string map)
        {
            Load();
            Info info;
            if (maps.TryGetValue(map, out info)) return info;
            List<string> items;
            if (!RoutePool.MapItems.TryGetValue(map, out items)) return null;
            info = new Info { Spawns = 4 };
            info.Items.AddRange(items);
            return info;
        }

        /// <summary>
        /// true only for maps that came from the file or Record, not the fallback.
        /// </summary>
        public static bool Read(string map)
        {
            Load();
            return maps.ContainsKey(map);
        }

        // saved only when it changes.
        public static void Record(string map, int spawns, int spawns1, List<string> items)
        {
            Load();
            // sorts the caller's list in place so the comparison with the stored, already sorted
            // items ignores order.
            items.Sort(StringComparer.Ordinal);
            Info cur;
            maps.TryGetValue(map, out cur);
            // unchanged: skip the write.
            if (cur != null && cur.Spawns == spawns && cur.Spawns1 == spawns1 && string.Join(";", cur.Items.ToArray()) == string.Join(";", items.ToArray())) return;
            var info = new Info { Spawns = spawns, Spawns1 = spawns1 };
            info.Items.AddRange(items);
            maps[map] = info;
            try
            {
                var lines = new List<string>();
                foreach (var kv in maps) lines.Add(kv.Key + "|" + kv.Value.Spawns.ToString(CultureInfo.InvariantCulture) + "|" + string.Join(";", kv.Value.Items.ToArray()) + "|" + kv.Value.Spawns1.ToString(CultureInfo.InvariantCulture));
                File.WriteAllLines(PathOf(), lines.ToArray());
            }
            catch (Exception e) { Plugin.Log.LogWarning("Routes: couldn't save the map list (" + e.Message + ")"); }
        }
    }
}
