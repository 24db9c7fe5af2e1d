using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace Cymerio.Social
{
  // The player file on the score site: what a player has set, their best scores and route times, and their place in
  // the benchmark standing. In memory only, not on the hard disk. A file is asked again once it is older than Keep, and
  // only when someone needs it.
  //
  // The level of a scenario is where the score falls between its floors: below the first one the fraction of it, then
  // one more for every floor passed, with the fraction between the two reached. The scenario floors are fetched once
  // (/api/scenarios), per benchmark category.
  internal static class Profiles
  {
    private const float Keep = 60f; // seconds before a file or the standing is asked again

    private static MonoBehaviour runner;
    private static readonly Dictionary<ulong, Player> players = new Dictionary<ulong, Player>();
    private static Dictionary<string, BenchRow> bench; // the last standing, null until it is there
    private static int benchPlayers;
    private static int benchMin;
    private static float benchAt = -999f;
    private static bool benchLoading;
    private static List<KeyValuePair<string, float[]>>[] benchSets; // the scenario floors, id mapped to the floors, per category, null until fetched
    private static string[] benchCats;                              // the category of each of them, in the same order
    private static float defsAt = -999f;
    private static bool defsLoading;
    private static readonly HashSet<string> noted = new HashSet<string>(); // what has already been written to the log, so only once each
    // goes up whenever a load or search has finished, so pages know to lay themselves out again
    public static int Version { get; private set; }

    public static void Init(MonoBehaviour host)
    {
      runner = host;
    }

    public sealed class Player
    {
      public State State;
      public string Name;
      public bool Banned;
      public int Trained = -1; // -1 when the answer has not said
      public string Handle;    // the chosen handle, null when there is none
      public readonly Dictionary<string, Best> Best = new Dictionary<string, Best>();
      public readonly List<RouteTime> Routes = new List<RouteTime>();
      public float At; // when it was last asked about
    }

    public sealed class RouteTime
    {
      public string Pool, Map, Weapon;
      public int Spawn, Ms, Rank, Total;
    }

    [System.Serializable]
    public sealed class BenchRow
    {
      public string steam;
      public int place;
      public float level;
    }

    [System.Serializable]
    public sealed class Hit
    {
      public string steam;
      public string name;
    }

    // What /api/player gives for one thing the player has played: its score, and the rank that score holds on the server,
    // out of everyone who has played it.
    [System.Serializable]
    public sealed class Best
    {
      public string scenario;
      public float score;
      public int rank;
      public int total;
      public int plays;
    }

    public enum State { Loading, Ready, None, Failed }

    // ---------------- the file ----------------

    // The player's file, asking when it has not been asked or is being refreshed after the time elapses.
    public static Player Get(ulong steam)
    {
      players.TryGetValue(steam, out Player p);
      // A file still loading is never counted stale, so only one request per player is ever out at
      // a time.
      bool stale = p != null && p.State != State.Loading && Time.unscaledTime - p.At > Keep;
      if (p == null || stale)
      {
        Player np = new Player();
        // The new file starts as a copy of the old one, including its State, so a Ready file stays
        // Ready and keeps showing its data while the refresh runs. The map now holds the new
        // object, so anyone still holding the old one no longer sees updates.
        if (stale) { np.Name = p.Name; np.State = p.State; np.Trained = p.Trained; np.Banned = p.Banned; np.Handle = p.Handle; np.Routes.AddRange(p.Routes); foreach (var e in p.Best) np.Best[e.Key] = e.Value; } // keep the old until this one says
        players[steam] = np;
        // At is set when asking as well as on the answer, so the Keep clock runs from the request.
        np.At = Time.unscaledTime;
        p = np;
        Start(LoadPlayer(steam, p));
      }
      return p;
    }

    private static IEnumerator LoadPlayer(ulong steam, Player p)
    {
      string body = null;
      long status = 0;
      using (UnityWebRequest req = UnityWebRequest.Get("https://scores.example/api/player?routes=1&steam=" + steam.ToString(CultureInfo.InvariantCulture)))
      {
        req.timeout = 10;
        yield return req.SendWebRequest();
        status = req.responseCode;
        // A 404 still counts as an answer: it means the player has no file, which becomes
        // State.None below.
        if (req.result == UnityWebRequest.Result.Success || status == 404) body = req.downloadHandler.text;
        else Note("player", req);
      }
      p.At = Time.unscaledTime;
      if (status == 404) p.State = State.None;
      else if (body == null) { if (p.State == State.Loading) p.State = State.Failed; }
      else
      {
        try
        {
          JObject json = JObject.Parse(body);
          p.Name = (string)json["name"];
          p.Banned = (bool?)json["banned"] == true;
          p.Trained = (int?)json["trained"] ?? -1;
          p.Handle = (string)json["handle"];
          p.Routes.Clear();
          if (json["routes"] is JArray rts) foreach (JToken r in rts)
            {
              var rt = new RouteTime { Pool = (string)r["pool"], Map = (string)r["map"], Weapon = (string)r["weapon"], Spawn = (int?)r["spawn"] ?? -1, Ms = (int?)r["ms"] ?? 0, Rank = (int?)r["rank"] ?? 0, Total = (int?)r["total"] ?? 0 };
              // Routes without pool, map or weapon, with no spawn, or with a time of zero or less
              // are dropped.
              if (rt.Pool != null && rt.Map != null && rt.Weapon != null && rt.Spawn >= 0 && rt.Ms > 0) p.Routes.Add(rt);
            }
          p.Best.Clear();
          if (json["best"] is JArray arr) foreach (JToken b in arr)
            {
              string scenario = (string)b["scenario"];
              if (scenario != null) p.Best[scenario] = new Best { scenario = scenario, score = (float?)b["score"] ?? 0, rank = (int?)b["rank"] ?? 0, total = (int?)b["total"] ?? 0, plays = (int?)b["plays"] ?? 0 };
            }
          p.State = State.Ready;
          // Logged once per steam id, with the answer cut to 240 characters.
          NoteOnce("player " + steam, "HTTP " + status + ", " + p.Best.Count + " scores, answer: " + (body.Length > 240 ? body.Substring(0, 240) : body), false);
        }
        catch (System.Exception e)
        {
          p.State = State.Failed;
          NoteOnce("player answer", e.Message);
        }
      }
      Version++;
    }

    // ---------------- the benchmark ----------------

    public static readonly string[] Ranks = { "postman", "sewer guy", "fencer", "chef", "pirate", "knight", "stuntman", "racer", "aboubi" };
    private static readonly Color[] RankColors =
    {
      new Color32(145, 185, 223, 255), // postman
      new Color32(195, 181, 120, 255), // sewer guy
      new Color32(194, 217, 185, 255), // fencer
      new Color32(239, 156, 135, 255), // chef
      new Color32( 69, 204, 192, 255), // pirate
      new Color32(134, 180, 255, 255), // knight
      new Color32(236, 144, 212, 255), // stuntman
      new Color32(233,  71,  67, 255), // racer
      new Color32(181, 247, 183, 255), // aboubi
    };

    // This player's row in the benchmark, asking for the standing when it is not there or has elapsed.
    public static BenchRow Bench(ulong steam)
    {
      // benchAt starts at -999, so the first call always loads. A failure also sets benchAt, so it
      // is retried only after Keep. Meanwhile the last standing is returned.
      if (!benchLoading && Time.unscaledTime - benchAt > Keep) Start(LoadBench());
      if (bench == null) return null;
      bench.TryGetValue(steam.ToString(CultureInfo.InvariantCulture), out BenchRow row);
      return row;
    }

    public static bool BenchReady => bench != null;
    public static int BenchPlayers => benchPlayers;
    public static int BenchMin => benchMin;

    private static IEnumerator LoadBench()
    {
      benchLoading = true;
      string body = null;
      using (UnityWebRequest req = UnityWebRequest.Get("https://scores.example/api/bench"))
      {
        req.timeout = 10;
        yield return req.SendWebRequest();
        if (req.result == UnityWebRequest.Result.Success) body = req.downloadHandler.text;
        else Note("benchmark", req);
      }
      benchLoading = false;
      benchAt = Time.unscaledTime;
      if (body != null)
      {
        try
        {
          JObject json = JObject.Parse(body);
          var map = new Dictionary<string, BenchRow>();
          if (json["rows"] is JArray rows) foreach (JToken r in rows)
            {
              string steam = (string)r["steam"];
              if (steam != null) map[steam] = new BenchRow { steam = steam, place = (int?)r["place"] ?? 0, level = (float?)r["level"] ?? 0f };
            }
          // The standing is replaced whole, and only after the answer has parsed. A bad answer
          // leaves the previous one in place.
          bench = map;
          benchPlayers = map.Count;
          benchMin = (int?)json["min"] ?? 0;
          NoteOnce("benchmark", map.Count + " players, min " + benchMin + ", answer starts: " + (body.Length > 160 ? body.Substring(0, 160) : body), false);
        }
        catch (System.Exception e)
        {
          NoteOnce("benchmark answer", e.Message);
        }
      }
      Version++;
    }

    // The scenario floors per category, fetched separately of the player file.
    private static IEnumerator LoadDefs()
    {
      defsLoading = true;
      string body = null;
      using (UnityWebRequest req = UnityWebRequest.Get("https://scores.example/api/scenarios"))
      {
        req.timeout = 10;
        yield return req.SendWebRequest();
        if (req.result == UnityWebRequest.Result.Success) body = req.downloadHandler.text;
      }
      defsLoading = false;
      defsAt = Time.unscaledTime;
      if (body != null)
      {
        try
        {
          JObject json = JObject.Parse(body);
          if (json["bench"] is JArray cats && json["scenarios"] is JArray all)
          {
            var sets = new List<KeyValuePair<string, float[]>>[cats.Count];
            for (int c = 0; c < cats.Count; c++)
            {
              var list = new List<KeyValuePair<string, float[]>>();
              foreach (JToken s in all)
              {
                // A scenario counts for a category only if its floor list has exactly one floor
                // per entry in Ranks.
                if (s["bench"] is not JObject b || (string)b["category"] != (string)cats[c]) continue;
                if (b["ranks"] is not JArray ra || ra.Count != Ranks.Length) continue;
                var ranks = new float[ra.Count];
                // A floor that is not a number throws here, and the empty catch below then drops
                // the whole answer.
                for (int i = 0; i < ra.Count; i++) ranks[i] = (float)ra[i];
                list.Add(new KeyValuePair<string, float[]>((string)s["id"], ranks));
              }
              sets[c] = list;
            }
            // benchSets and benchCats are set together and in the same order, so index c means the
            // same category in both.
            benchSets = sets;
            benchCats = new string[cats.Count];
            for (int c = 0; c < cats.Count; c++) benchCats[c] = (string)cats[c];
          }
        }
        catch { }
      }
      Version++;
    }

    /// <summary>
    /// Example with floors {100, 200, 400, ...}: a score of 50 gives 0.5, 150 gives 1.5, and 300
    /// gives 2.5. A score at or above the last floor gives Ranks.Length. The floors must rise for
    /// the bands to make sense.
    /// </summary>
    private static float LevelOf(float score, float[] ranks)
    {
      if (score < ranks[0]) return Mathf.Max(0f, score / ranks[0]);
      for (int i = 0; i < ranks.Length - 1; i++)
        if (score < ranks[i + 1])
          return (i + 1) + (score - ranks[i]) / (ranks[i + 1] - ranks[i]);
      return ranks.Length;
    }

    // The level of a scenario in the category it belongs to, or false when nothing has set it.
    public static bool ScenarioLevel(string id, float score, out float level)
    {
      level = 0f;
      if (benchSets == null) return false;
      foreach (var set in benchSets)
        foreach (var s in set)
          if (s.Key == id) { level = LevelOf(score, s.Value); return true; }
      return false;
    }

    // A player's level in a category this game has on file: the mean over all of the category's scenarios, each at
    // wherever the player's best falls between its floors, nothing for one not played. False when a category is not there.
    public static bool CategoryLevel(Player p, string category, out float level)
    {
      level = 0f;
      if (benchSets == null || benchCats == null || p == null || p.State != State.Ready) return false;
      for (int c = 0; c < benchSets.Length && c < benchCats.Length; c++)
      {
        // Only the first non-empty category with that name is used.
        if (benchCats[c] != category || benchSets[c].Count == 0) continue;
        float sum = 0f;
        foreach (var s in benchSets[c])
        {
          // A scenario not played adds nothing but still counts in the divisor, so missing
          // scenarios pull the mean down.
          if (!p.Best.TryGetValue(s.Key, out Best b)) continue;
          sum += LevelOf(b.score, s.Value);
        }
        level = sum / benchSets[c].Count;
        return true;
      }
      return false;
    }

    // this player's own level: the mean of the category levels, with the scenarios played and the scenarios on file counted
    public static bool OwnLevel(Player p, out float level, out int played, out int of)
    {
      level = 0f;
      played = 0;
      of = 0;
      if (benchSets == null)
      {
        // Only this method asks for the floors, and it retries every 30 seconds until they arrive.
        // Once they are there, they are never asked for again.
        if (!defsLoading && Time.unscaledTime - defsAt > 30f) Start(LoadDefs());
        return false;
      }
      if (p == null || p.State != State.Ready) return false;
      float mean = 0f;
      int cats = 0;
      foreach (var set in benchSets)
      {
        // Empty categories are left out of both the mean and the count.
        if (set.Count == 0) continue;
        float sum = 0f;
        foreach (var s in set)
        {
          of++;
          if (p.Best.TryGetValue(s.Key, out Best b))
          {
            played++;
            sum += LevelOf(b.score, s.Value);
          }
        }
        // Each category weighs the same however many scenarios it has. For example, category means
        // of 3 (from 2 scenarios) and 5 (from 6 scenarios) give a level of 4.
        mean += sum / set.Count;
        cats++;
      }
      if (cats == 0) return false;
      level = mean / cats;
      return true;
    }

    // ---------------- common ----------------

    private static void Note(string what, UnityWebRequest req)
    {
      NoteOnce(what, req.responseCode + " " + req.error);
    }

    private static void NoteOnce(string what, string why, bool warn = true)
    {
      // Once per key for the life of the process, so a later failure under the same key is not
      // logged.
      if (!noted.Add(what)) return;
      if (warn) Plugin.Log.LogWarning("scores.example " + what + ": " + why);
      else Plugin.Log.LogInfo("scores.example " + what + ": " + why);
    }

    public static Color RankColor(float level)
    {
      // Below 1 is grey. The floor of the level picks the band, capped at the last one, so 1.7
      // gives the first band and 12 gives the last.
      int n = Mathf.Min(Ranks.Length, Mathf.FloorToInt(level));
      return n < 1 ? new Color(0.6f, 0.6f, 0.6f, 1f) : RankColors[n - 1];
    }

    // the name of the band the level falls in
    public static string RankName(float level)
    {
      int n = Mathf.Min(Ranks.Length, Mathf.FloorToInt(level));
      return n < 1 ? "unranked" : Ranks[n - 1];
    }

    // ---------------- search ----------------

    public static string SearchFor { get; private set; } = "";
    public static List<Hit> Hits { get; private set; } = new List<Hit>();
    public static bool Searching { get; private set; }
    public static bool SearchFailed { get; private set; }
    private static string pending;
    private static float pendingAt;

    // A new search text waits a moment before being sent, so that a name is not asked about once for every character,
    // and there is only ever one asking at a time.
    public static void Search(string q)
    {
      q = (q ?? "").Trim();
      // The same text with nothing waiting changes nothing, so retyping a finished search does not
      // send it again.
      if (q == SearchFor && pending == null) return;
      pending = SearchFor = q;
      // Every new text pushes the send 0.35 seconds further out.
      pendingAt = Time.unscaledTime + 0.35f;
      // Clearing the text empties the results at once and sends nothing.
      if (q.Length == 0) { pending = null; SearchFor = ""; Hits = new List<Hit>(); SearchFailed = false; Version++; }
    }

    public static void Tick()
    {
      // While a search runs, the newest text waits and is sent after it finishes.
      if (pending == null || Time.unscaledTime < pendingAt || Searching) return;
      string q = pending;
      pending = null;
      Start(LoadSearch(q));
    }

    private static IEnumerator LoadSearch(string q)
    {
      Searching = true;
      Version++;
      string body = null;
      using (UnityWebRequest req = UnityWebRequest.Get("https://scores.example/api/search?q=" + UnityWebRequest.EscapeURL(q)))
      {
        req.timeout = 10;
        yield return req.SendWebRequest();
        if (req.result == UnityWebRequest.Result.Success) body = req.downloadHandler.text;
      }
      Searching = false;
      SearchFailed = body == null;
      var found = new List<Hit>();
      if (body != null)
      {
        try
        {
          JObject json = JObject.Parse(body);
          if (json["players"] is JArray arr) foreach (JToken p in arr)
            {
              string steam = (string)p["steam"];
              // Hits whose steam id is not a whole number are left out.
              if (steam != null && ulong.TryParse(steam, out _)) found.Add(new Hit { steam = steam, name = (string)p["name"] });
            }
        }
        catch { SearchFailed = true; }
      }
      // The results are replaced even when the search failed, leaving an empty list.
      Hits = found;
      Version++;
    }

    private static void Start(IEnumerator job)
    {
      // Before Init, no load is started.
      if (runner == null) return;
      runner.StartCoroutine(job);
    }
  }
}
