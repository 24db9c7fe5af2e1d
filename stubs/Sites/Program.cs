// Stand-in for the mod's web sites: scores.example, scoreboard.example, ban-status.example, routes.example and
// trainer-board.example. One HttpListener on 127.0.0.1; the Unity stand-in's UnityWebRequest sends every request here
// (UNITY_WEB_BASE) with the site it was meant for in the X-Original-Host header. Port: first argument, else SITES_PORT,
// else 5080. Data (ban list, benchmark floors, route pool, known players): SITES_DATA, else sites.txt beside the program.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Sites
{
    static class Program
    {
        static void Main(string[] args)
        {
            var port = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("SITES_PORT") ?? "5080";
            var data = Environment.GetEnvironmentVariable("SITES_DATA") ?? Path.Combine(AppContext.BaseDirectory, "sites.txt");
            var store = new Store(File.ReadAllLines(data));
            var http = new HttpListener();
            http.Prefixes.Add("http://127.0.0.1:" + port + "/");
            http.Start();
            Console.WriteLine("sites listening on http://127.0.0.1:" + port);
            while (true)
            {
                var ctx = http.GetContext();
                var rq = ctx.Request;
                string body = null;
                if (rq.HasEntityBody) using (var r = new StreamReader(rq.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
                var host = (rq.Headers["X-Original-Host"] ?? rq.Url.Host).ToLowerInvariant();
                Reply a;
                try { a = store.Handle(host, rq.Url.AbsolutePath, rq.QueryString, body); }
                catch (Exception e) { a = new Reply(500, new { error = e.Message }); }
                Console.WriteLine(rq.HttpMethod + " " + host + rq.Url.PathAndQuery + " -> " + a.Code);
                var bytes = Encoding.UTF8.GetBytes(a.Text);
                ctx.Response.StatusCode = a.Code;
                ctx.Response.ContentType = a.Type;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
        }
    }

    sealed class Reply
    {
        public int Code;
        public string Type, Text;
        public Reply(int code, object json) { Code = code; Type = "application/json"; Text = JsonSerializer.Serialize(json); }
        public Reply(string text) { Code = 200; Type = "text/plain"; Text = text; }
    }

    sealed class Player
    {
        public string Name = "";
        public long Trained;
    }

    sealed class Best { public ulong Steam; public double Score, Acc, Cm; public int Kills, Plays; public long At; }
    sealed class RouteTime { public ulong Steam; public string Pool, Map, Weapon, Path; public int Spawn, Ms, Plays; public long At; }
    sealed class Ticket { public ulong Steam; public string Scenario; public bool Used; }

    sealed class Store
    {
        const int BenchMin = 1;   // benchmark scenarios played before a player has a place
        readonly Dictionary<ulong, string> bans = new Dictionary<ulong, string>();
        readonly List<string> cats = new List<string>();
        readonly List<(string Cat, string Id, double[] Floors)> floors = new List<(string, string, double[])>();
        readonly List<string> pool = new List<string>();
        readonly Dictionary<ulong, Player> players = new Dictionary<ulong, Player>();
        readonly Dictionary<ulong, (bool? Aim, bool? Routes)> hides = new Dictionary<ulong, (bool?, bool?)>();   // null until said
        readonly Dictionary<string, Dictionary<ulong, Best>> bests = new Dictionary<string, Dictionary<ulong, Best>>();
        readonly Dictionary<string, Dictionary<ulong, RouteTime>> routes = new Dictionary<string, Dictionary<ulong, RouteTime>>();
        readonly Dictionary<string, Ticket> tickets = new Dictionary<string, Ticket>();
        readonly HashSet<string> routeTickets = new HashSet<string>();

        // ban|steam|reason, floor|category|scenario|nine floors, M|... and R|... the route pool as the mod reads it,
        // player|steam|name|seconds trained a player the site already knows
        public Store(string[] lines)
        {
            foreach (var line in lines)
            {
                var p = line.Split('|');
                if (p[0] == "ban" && p.Length >= 3) bans[ulong.Parse(p[1])] = p[2];
                else if (p[0] == "floor" && p.Length >= 4)
                {
                    if (!cats.Contains(p[1])) cats.Add(p[1]);
                    floors.Add((p[1], p[2], p[3].Split(',').Select(f => double.Parse(f, CultureInfo.InvariantCulture)).ToArray()));
                }
                else if (p[0] == "M" || p[0] == "R") pool.Add(line);
                else if (p[0] == "player" && p.Length >= 4) players[ulong.Parse(p[1])] = new Player { Name = p[2], Trained = long.Parse(p[3]) };
            }
        }

        public Reply Handle(string host, string path, NameValueCollection q, string body)
        {
            switch (host + path)
            {
                case "scores.example/api/ticket": return AimTicket(ulong.Parse(q["steam"]), q["scenario"]);
                case "scores.example/api/submit": return Submit(Json(body));
                case "scores.example/api/board": return new Reply(Board(q["scenario"]));
                case "scores.example/api/player": return PlayerFile(ulong.Parse(q["steam"]), q["routes"] == "1");
                case "scores.example/api/bench": return Bench();
                case "scores.example/api/scenarios":
                    return new Reply(200, new { bench = cats, scenarios = floors.Select(f => new { id = f.Id, bench = new { category = f.Cat, ranks = f.Floors } }) });
                case "scores.example/api/search": return Search(q["q"] ?? "");
                case "scoreboard.example/api/hide": return Hide(Json(body));
                case "ban-status.example/api/status":
                    var steam = ulong.Parse(q["steam"]);
                    return bans.TryGetValue(steam, out var why) ? new Reply(200, new { banned = true, reason = why }) : new Reply(200, new { banned = false });
                case "routes.example/api/routes/board": return new Reply(RouteBoard(q));
                case "routes.example/api/routes/map": return new Reply(MapRecords(q["pool"], q["map"], ulong.Parse(q["steam"] ?? "0")));
                case "routes.example/api/routes/path":
                    return Times(Key(q["pool"], q["map"], q["spawn"], q["weapon"])).TryGetValue(ulong.Parse(q["steam"]), out var t)
                        ? new Reply(t.Ms + "\n" + t.Path) : new Reply(404, new { error = "no such run" });
                case "trainer-board.example/api/routes/ticket":
                    var rt = Hex(RandomNumberGenerator.GetBytes(16));
                    routeTickets.Add(rt);
                    return new Reply(rt);
                case "trainer-board.example/api/routes/run": return RouteRun(Json(body));
                case "trainer-board.example/api/routes/pool": return new Reply(string.Join("\n", pool));
            }
            return new Reply(404, new { error = "no such page" });
        }

        // ---- the aim trainer ----

        Reply AimTicket(ulong steam, string scenario)
        {
            if (bans.ContainsKey(steam)) return new Reply(200, new { banned = true });
            var t = Hex(RandomNumberGenerator.GetBytes(16));
            tickets[t] = new Ticket { Steam = steam, Scenario = scenario };
            return new Reply(200, new { ticket = t });
        }

        Reply Submit(JsonElement j)
        {
            var steam = ulong.Parse(Str(j, "steam"));
            var scenario = Str(j, "scenario");
            if (bans.ContainsKey(steam)) return new Reply(403, new { error = "banned" });
            var ticket = Str(j, "ticket");
            if (ticket == null || !tickets.TryGetValue(ticket, out var tk) || tk.Used || tk.Steam != steam || tk.Scenario != scenario)
                return new Reply(403, new { error = "no ticket for this run" });
            var log = Str(j, "logz") is string z ? Unzip(z) : Str(j, "log") ?? "";
            var proof = string.Join("|", Str(j, "steam"), scenario, Str(j, "rules"), Str(j, "score"), Str(j, "acc"), Str(j, "kills"), ticket, Sha(log));
            if (Sign(Str(j, "token"), proof) != Str(j, "sig")) return new Reply(403, new { error = "the run's signature doesn't match" });
            tk.Used = true;
            var p = Seen(steam, j);
            var score = Num(j, "score");
            if (!bests.TryGetValue(scenario, out var board)) bests[scenario] = board = new Dictionary<ulong, Best>();
            if (!board.TryGetValue(steam, out var b)) board[steam] = b = new Best { Steam = steam, Score = double.MinValue };
            b.Plays++;
            var improved = score > b.Score;
            if (improved)
            {
                b.Score = score; b.Acc = Num(j, "acc"); b.Kills = (int)Num(j, "kills"); b.Cm = Num(j, "cm");
                b.At = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            }
            var ranked = Ranked(scenario, steam);
            return new Reply(200, new { ok = true, rank = ranked.IndexOf(b) + 1, total = ranked.Count, improved });
        }

        // Best first; players who hid their scores are left off, but for the one asking.
        List<Best> Ranked(string scenario, ulong asking = 0)
        {
            if (!bests.TryGetValue(scenario, out var board)) return new List<Best>();
            return board.Values.Where(b => b.Steam == asking || !Hidden(b.Steam, true))
                .OrderByDescending(b => b.Score).ThenBy(b => b.At).ToList();
        }

        string Board(string scenario)
        {
            var ranked = Ranked(scenario);
            var sb = new StringBuilder("total|" + ranked.Count + "\n");
            for (int i = 0; i < ranked.Count && i < 50; i++)
            {
                var b = ranked[i];
                sb.Append(string.Join("|", b.Steam, i + 1, F(b.Acc), F(b.Score), b.Kills, b.At, F(b.Cm), b.Plays, players[b.Steam].Name)).Append('\n');
            }
            return sb.ToString();
        }

        // ---- players ----

        Player Seen(ulong steam, JsonElement j)
        {
            if (!players.TryGetValue(steam, out var p)) players[steam] = p = new Player();
            var name = Str(j, "name");
            if (!string.IsNullOrEmpty(name)) p.Name = name.Replace("|", "/").Replace("\n", " ");
            p.Trained += (long)Num(j, "trained");
            return p;
        }

        Reply PlayerFile(ulong steam, bool withRoutes)
        {
            if (!players.TryGetValue(steam, out var p)) return new Reply(404, new { error = "no such player" });
            var best = bests.Where(kv => kv.Value.ContainsKey(steam)).Select(kv =>
            {
                var ranked = Ranked(kv.Key, steam);
                var b = kv.Value[steam];
                return new { scenario = kv.Key, score = b.Score, rank = ranked.IndexOf(b) + 1, total = ranked.Count, plays = b.Plays };
            });
            var rts = !withRoutes ? null : routes.Where(kv => kv.Value.ContainsKey(steam)).Select(kv =>
            {
                var ranked = RankedRoute(kv.Key, steam);
                var t = kv.Value[steam];
                return new { pool = t.Pool, map = t.Map, weapon = t.Weapon, spawn = t.Spawn, ms = t.Ms, rank = ranked.IndexOf(t) + 1, total = ranked.Count };
            });
            return new Reply(200, new { steam = steam.ToString(), name = p.Name, banned = bans.ContainsKey(steam), trained = p.Trained, handle = (string)null, best, routes = rts });
        }

        // Where a score falls between a scenario's floors, as the mod reckons it.
        static double LevelOf(double score, double[] r)
        {
            if (score < r[0]) return Math.Max(0, score / r[0]);
            for (int i = 0; i < r.Length - 1; i++) if (score < r[i + 1]) return i + 1 + (score - r[i]) / (r[i + 1] - r[i]);
            return r.Length;
        }

        Reply Bench()
        {
            var rows = new List<(ulong Steam, double Level)>();
            foreach (var steam in players.Keys)
            {
                int played = 0;
                double sum = 0;
                foreach (var cat in cats)
                {
                    var set = floors.Where(f => f.Cat == cat).ToList();
                    double c = 0;
                    foreach (var f in set)
                        if (bests.TryGetValue(f.Id, out var board) && board.TryGetValue(steam, out var b)) { played++; c += LevelOf(b.Score, f.Floors); }
                    sum += c / set.Count;
                }
                if (played >= BenchMin && cats.Count > 0) rows.Add((steam, sum / cats.Count));
            }
            rows.Sort((a, b) => b.Level.CompareTo(a.Level));
            return new Reply(200, new { min = BenchMin, rows = rows.Select((r, i) => new { steam = r.Steam.ToString(), place = i + 1, level = Math.Round(r.Level, 3) }) });
        }

        Reply Search(string q)
        {
            q = q.Trim();
            var hits = q.Length == 0 ? Enumerable.Empty<KeyValuePair<ulong, Player>>()
                : players.Where(kv => kv.Value.Name.Contains(q, StringComparison.OrdinalIgnoreCase) || kv.Key.ToString() == q);
            return new Reply(200, new { players = hits.Take(20).Select(kv => new { steam = kv.Key.ToString(), name = kv.Value.Name }) });
        }

        // The share choices: true hides. A request without them only asks what is stored.
        Reply Hide(JsonElement j)
        {
            var steam = ulong.Parse(Str(j, "steam"));
            hides.TryGetValue(steam, out var h);
            if (j.TryGetProperty("aim", out var aim)) h.Aim = aim.GetBoolean();
            if (j.TryGetProperty("routes", out var rts)) h.Routes = rts.GetBoolean();
            if (h.Aim == null && h.Routes == null) return new Reply(200, new { ok = true, none = true });
            hides[steam] = h;
            return new Reply(200, new { ok = true, aim = h.Aim == true, routes = h.Routes == true });
        }

        bool Hidden(ulong steam, bool aim) { return hides.TryGetValue(steam, out var h) && (aim ? h.Aim : h.Routes) == true; }

        // ---- routes ----

        static string Key(string pool, string map, object spawn, string weapon) { return pool + "|" + map + "|" + spawn + "|" + weapon; }
        Dictionary<ulong, RouteTime> Times(string key) { return routes.TryGetValue(key, out var t) ? t : new Dictionary<ulong, RouteTime>(); }

        List<RouteTime> RankedRoute(string key, ulong asking = 0)
        {
            return Times(key).Values.Where(t => t.Steam == asking || !Hidden(t.Steam, false)).OrderBy(t => t.Ms).ThenBy(t => t.At).ToList();
        }

        string RouteBoard(NameValueCollection q)
        {
            return string.Concat(RankedRoute(Key(q["pool"], q["map"], q["spawn"], q["weapon"])).Take(50).Select(t => t.Steam + "|" + t.Ms + "|" + players[t.Steam].Name + "\n"));
        }

        // Each route's record on the map with how many have run it, then the asking player's own times.
        string MapRecords(string pool, string map, ulong steam)
        {
            var sb = new StringBuilder();
            foreach (var kv in routes)
            {
                var any = kv.Value.Values.FirstOrDefault();
                if (any == null || any.Pool != pool || any.Map != map) continue;
                var ranked = RankedRoute(kv.Key);
                if (ranked.Count > 0) sb.Append(string.Join("|", any.Spawn, any.Weapon, ranked[0].Ms, players[ranked[0].Steam].Name, ranked.Count)).Append('\n');
                if (kv.Value.TryGetValue(steam, out var mine)) sb.Append(string.Join("|", "Y", mine.Spawn, mine.Weapon, mine.Ms)).Append('\n');
            }
            return sb.ToString();
        }

        // The time on the board is the one the path ends at; the run must carry a ticket, its signature, and have
        // taken the weapon from a spawner and held it a second.
        Reply RouteRun(JsonElement j)
        {
            var steam = ulong.Parse(Str(j, "steam"));
            if (bans.ContainsKey(steam)) return new Reply(403, new { error = "banned" });
            var ticket = Str(j, "ticket");
            if (ticket == null || !routeTickets.Contains(ticket)) return new Reply(403, new { error = "no ticket for this run" });
            var path = Str(j, "pathz") is string z && z.Length > 0 ? Unzip(z) : "";
            var log = Str(j, "log") ?? "";
            string pool = Str(j, "pool"), map = Str(j, "map"), weapon = Str(j, "weapon"), spawn = Str(j, "spawn"), ms = Str(j, "ms");
            var proof = string.Join("|", Str(j, "steam"), pool, map, spawn, weapon, ms, Sha(path), Sha(log));
            if (Sign(Str(j, "token"), proof) != Str(j, "sig")) return new Reply(403, new { error = "the run's signature doesn't match" });
            var points = path.Split(';', StringSplitOptions.RemoveEmptyEntries);
            var found = points.Length > 0 ? int.Parse(points[^1].Split(',')[0]) : -1;
            if (found <= 0 || Math.Abs(found - int.Parse(ms)) > 50) return new Reply(400, new { error = "the time doesn't match its path" });
            using (var doc = JsonDocument.Parse(log))
            {
                var l = doc.RootElement;
                if (!l.TryGetProperty("picks", out var picks) || picks.GetArrayLength() == 0 || l.GetProperty("held").GetInt32() < 1000)
                    return new Reply(400, new { error = "the weapon wasn't taken from its spawner and held" });
            }
            routeTickets.Remove(ticket);
            Seen(steam, j);
            var key = Key(pool, map, spawn, weapon);
            if (!routes.TryGetValue(key, out var times)) routes[key] = times = new Dictionary<ulong, RouteTime>();
            if (!times.TryGetValue(steam, out var t))
                times[steam] = t = new RouteTime { Steam = steam, Pool = pool, Map = map, Weapon = weapon, Spawn = int.Parse(spawn), Ms = int.MaxValue };
            t.Plays++;
            var improved = found < t.Ms;
            if (improved) { t.Ms = found; t.Path = path; t.At = DateTimeOffset.UtcNow.ToUnixTimeSeconds(); }
            var ranked = RankedRoute(key, steam);
            return new Reply(200, new { ok = true, rank = ranked.IndexOf(t) + 1, total = ranked.Count, improved });
        }

        // ---- helpers ----

        // A field as it was written: strings unquoted, numbers and the rest in their own text.
        static string Str(JsonElement j, string name)
        {
            if (!j.TryGetProperty(name, out var v) || v.ValueKind == JsonValueKind.Null) return null;
            return v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText();
        }
        static JsonElement Json(string body) { return JsonDocument.Parse(body, new JsonDocumentOptions { AllowTrailingCommas = true }).RootElement; }
        static double Num(JsonElement j, string name)
        {
            return double.TryParse(Str(j, name), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;
        }
        static string F(double d) { return d.ToString("0.#####", CultureInfo.InvariantCulture); }
        static string Hex(byte[] b) { return Convert.ToHexString(b).ToLowerInvariant(); }
        static string Sha(string s) { return Hex(SHA256.HashData(Encoding.UTF8.GetBytes(s))); }

        static string Unzip(string b64)
        {
            using (var gz = new GZipStream(new MemoryStream(Convert.FromBase64String(b64)), CompressionMode.Decompress))
            using (var r = new StreamReader(gz, Encoding.UTF8)) return r.ReadToEnd();
        }

        // The mod signs with HMAC-SHA256 keyed by its build key and the pc's token.
        static string Sign(string token, string what)
        {
            string[] f = { "KEY_PART_1", "KEY_PART_2", "KEY_PART_3", "KEY_PART_4", "KEY_PART_5", "KEY_PART_6", "KEY_PART_7" };
            var key = new StringBuilder();
            for (int i = f.Length - 1; i >= 0; i--) key.Append(f[i]).Append(i * 7 % 5);
            return Hex(HMACSHA256.HashData(Encoding.UTF8.GetBytes(key + token), Encoding.UTF8.GetBytes(what)));
        }
    }
}
