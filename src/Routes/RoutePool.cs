/*
 * Downloads the cup's map pools and the release's routes as pipe-separated lines and fills shared
 * static tables. Ask starts a download at most once per five minutes. Fetch clears Loading, sets
 * Failed, bumps Version and rebuilds the open shell. Find, ForScene and RoutesOn read the tables.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace Cymerio.Routes
{
    /// <summary>
    /// The cup's map pools and the routes picked on them, from the route site.
    /// Asked once a page needs it and again after five minutes.
    /// </summary>
    internal static class RoutePool
    {
        internal sealed class MapEntry
        {
            public string Pool, Map;
            public readonly Dictionary<string, string> Swaps = new Dictionary<string, string>();   // the cup's gun swaps on this map
        }

        internal sealed class Route
        {
            public string Pool, Map, Weapon, Label;
            public int Spawn;
            public string Key { get { return RouteBoards.Key(Pool, Map, Spawn, Weapon); } }
        }

        /// <summary>
        /// Rises after every finished download, whether it succeeded or failed.
        /// </summary>
        public static int Version;
        public static bool Loading, Failed;
        public static readonly Dictionary<string, List<MapEntry>> Maps = new Dictionary<string, List<MapEntry>>();
        public static readonly List<Route> Picked = new List<Route>();   // the routes in the release
        public static readonly Dictionary<string, List<string>> MapItems = new Dictionary<string, List<string>>();   // what a map's spawners hand out
        /// <summary>
        /// Starting far in the past lets the first Ask pass the 300 s check.
        /// </summary>
        private static float at = -10000f;

        public static void Ask()
        {
            // Nothing happens while a download runs or within 300 s of the last one's start. A
            // failed download also waits the full 300 s.
            if (Loading || Time.realtimeSinceStartup - at <= 300f || Plugin.I == null) return;
            Loading = true;
            at = Time.realtimeSinceStartup;
            Plugin.I.StartCoroutine(Fetch());
        }

        private static IEnumerator Fetch()
        {
            using (var req = UnityWebRequest.Get("https://trainer-board.example/api/routes/pool?fmt=txt"))
            {
                req.timeout = 15;
                yield return req.SendWebRequest();
                Loading = false;
                // On failure the tables keep their last good contents.
                Failed = req.result != UnityWebRequest.Result.Success;
                if (!Failed) Read(req.downloadHandler.text);
                Version++;
                if (Shell.IsOpen) Shell.I.Rebuild();
            }
        }

        // M|pool|map|from>to;..|item;..  and  R|pool|map|spawn|weapon|label
        private static void Read(string text)
        {
            // A successful reply replaces every table, so an empty reply empties them.
            Maps.Clear(); Picked.Clear(); MapItems.Clear();
            foreach (var line in text.Split('\n'))
            {
                // Removing '\r' lets replies with CRLF line endings parse.
                var p = line.TrimEnd('\r').Split('|');
                int spawn;
                // Example: "M|cup|Adobe_00|AK-K>Gun|Gun;SawedOff" gives the swap AK-K to Gun and
                // the items Gun and SawedOff.
                if (p.Length >= 5 && p[0] == "M")
                {
                    var e = new MapEntry { Pool = p[1], Map = p[2] };
                    foreach (var s in p[3].Split(';'))
                    {
                        var ft = s.Split('>');
                        // Pieces without exactly one '>' are skipped; a repeated source gun keeps
                        // its last target.
                        if (ft.Length == 2) e.Swaps[ft[0]] = ft[1];
                    }
                    if (!Maps.ContainsKey(e.Pool)) Maps[e.Pool] = new List<MapEntry>();
                    Maps[e.Pool].Add(e);
                    // A map listed in two pools keeps the items of its later line.
                    MapItems[e.Map] = new List<string>(p[4].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
                }
                else if (p.Length >= 5 && p[0] == "R" && int.TryParse(p[3], out spawn))
                    Picked.Add(new Route { Pool = p[1], Map = p[2], Spawn = spawn, Weapon = p[4], Label = p.Length > 5 && p[5].Length > 0 ? p[5] : null });
            }
        }

        public static MapEntry Find(string pool, string scene)
        {
            List<MapEntry> list;
            // Gives the first entry for that map in the pool, or null.
            return Maps.TryGetValue(pool, out list) ? list.Find(e => e.Map == scene) : null;
        }

        public static MapEntry ForScene(string scene)
        {
            // When a scene is in several pools, which entry comes back depends on dictionary
            // order.
            foreach (var kv in Maps)
            {
                var e = kv.Value.Find(m => m.Map == scene);
                if (e != null) return e;
            }
            return null;
        }

        // The release's routes on a map, then your own picks that are not among them.
        public static List<Route> RoutesOn(string pool, string map)
        {
            // Your own picks are matched by route key, so a pick with the same key as a release
            // route is not added twice.
            var o = Picked.FindAll(r => r.Pool == pool && r.Map == map);
            foreach (var r in RoutePicks.All())
                if (r.Pool == pool && r.Map == map && !o.Exists(q => q.Key == r.Key)) o.Add(r);
            return o;
        }
    }
}
