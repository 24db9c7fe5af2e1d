/*
 * Keeps each scenario's best score and its last ten attempts in memory, and reads and writes them
 * to one text file. Load must run first, since it sets the path and Save does nothing while the
 * path is null. Load checks the seal on a current-version file against the install id, or failing
 * that against older ids, and then fills the map. Add records an attempt and saves at once. Save
 * rewrites the whole file: the version line, one line per scenario, the trained-time line, and
 * then a seal over all of that.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Cymerio.AimTrainer
{
    internal static class Records
    {
        /// <summary>
        /// Holds one Record per scenario, created on first Get; Save writes the lines in the
        /// dictionary's enumeration order.
        /// </summary>
        static readonly Dictionary<ScenarioId, Record> map = new Dictionary<ScenarioId, Record>();
        /// <summary>
        /// Set to null when a failed read cannot be backed up, which stops every later Save from
        /// overwriting the unread file.
        /// </summary>
        static string file;

        // Line 1 is the format version. A file at neither this version nor
        // the one before is backed up, and its tracking scores are left out.
        const string Version = "#scores v3";
        const string OldVersion = "#scores v2";
        // A seal over the file, made with the install id, so a copied file does
        // not carry on as this one.
        const string SigTag = "#sig|";

        // Time on the free course, a line of its own so scores files stay
        // readable on their own.
        const string TimeTag = "#time|";

        public static void Load(string path)
        {
            file = path;
            bool resign = false;
            try
            {
                if (!File.Exists(file)) return;
                string text = File.ReadAllText(file);
                // Empty lines are dropped, so an empty file gives no lines and adds nothing.
                string[] all = text.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                // Only the current version is sealed. A v2 file is read in full with no check. A
                // file whose first line is some other text is copied to ".old", and its other
                // lines are still read, except tracking scores.
                if (all.Length > 0 && all[0] == Version)
                {
                    // The sealed text is everything before the last tag, including its newline,
                    // which matches the body that Save signs.
                    int at = text.LastIndexOf(SigTag, StringComparison.Ordinal);
                    string id = Leaderboard.InstallId();
                    bool ok = at >= 0 && id != null
                        && text.Substring(at + SigTag.Length).Trim() == RunLog.Sign(id, text.Substring(0, at));
                    // A seal made with an older install id is accepted and the
                    // file is sealed again.
                    if (!ok && at >= 0)
                        foreach (string g in Leaderboard.OldIds())
                            if (text.Substring(at + SigTag.Length).Trim() == RunLog.Sign(g, text.Substring(0, at)))
                            { ok = true; resign = true; break; }
                    // The file path stays set, so the next Save replaces this file with a sealed
                    // one holding only what is in memory; the ".edited" copy keeps the old text.
                    if (!ok)
                    {
                        Plugin.Log.LogWarning("Stats file was edited, its scores are left out");
                        try { File.Copy(file, file + ".edited", true); } catch { }
                        return;
                    }
                }
                bool fromOld = all.Length > 0 && all[0] != Version && all[0] != OldVersion;
                if (fromOld)
                    try { File.Copy(file, file + ".old", true); } catch { }
                foreach (string line in all)
                {
                    // The version line and the "#sig|" line have fewer than three fields, so the
                    // check below skips them.
                    if (line.StartsWith(TimeTag, StringComparison.Ordinal))
                    {
                        Trained.Read(line.Substring(TimeTag.Length));
                        continue;
                    }
                    string[] f = line.Split('|');
                    if (f.Length < 3) continue;

                    ScenarioId id;
                    try { id = (ScenarioId)Enum.Parse(typeof(ScenarioId), f[0]); }
                    catch { continue; }

                    ScoreKind kind = Scenarios.Get(id).Kind;
                    if (fromOld && kind == ScoreKind.Track) continue;

                    Record r = Get(id);
                    // A value that cannot be parsed leaves High at 0.
                    float.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out r.High);
                    string[] pairs = f[2].Split(',');
                    foreach (string pair in pairs)
                    {
                        string[] ab = pair.Split(':');
                        float s, a;
                        // An attempt time stays 0 when only "score:acc" is given, as in v2 lines.
                        // Save leaves zero times out, so they stay absent.
                        long at = 0;
                        if (ab.Length >= 2
                            && float.TryParse(ab[0], NumberStyles.Float, CultureInfo.InvariantCulture, out s)
                            && float.TryParse(ab[1], NumberStyles.Float, CultureInfo.InvariantCulture, out a))
                        {
                            if (ab.Length >= 3)
                                long.TryParse(ab[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out at);
                            // Loaded attempts are not trimmed to ten here; the next Add for the
                            // scenario trims them.
                            r.Scores.Add(s);
                            r.Acc.Add(a);
                            r.At.Add(at);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not read stats: " + e.Message);
                try { File.Copy(file, file + ".bak", true); } catch { file = null; }
            }
            // Saving after the read seals all the scores just loaded with the current install id.
            if (resign) Save();
        }

        public static Record Get(ScenarioId id)
        {
            Record r;
            if (!map.TryGetValue(id, out r))
            {
                r = new Record();
                map[id] = r;
            }
            return r;
        }

        // Returns true when this attempt is the new best.
        public static bool Add(ScenarioId id, float score, float acc)
        {
            Record r = Get(id);
            // The test is strictly greater, so a score equal to the best is not a new best.
            bool best = score > r.High;
            if (best) r.High = score;

            r.Scores.Add(score);
            r.Acc.Add(acc);
            r.At.Add(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            // The three lists are trimmed together, oldest first, so their indexes stay aligned at
            // ten entries.
            while (r.Scores.Count > 10)
            {
                r.Scores.RemoveAt(0);
                r.Acc.RemoveAt(0);
                r.At.RemoveAt(0);
            }
            Save();
            return best;
        }

        // Writes the file again so it carries the current seal.
        internal static void Resign()
        {
            if (file != null) Save();
        }

        internal static void Save()
        {
            if (file == null) return;
            try
            {
                var sb = new StringBuilder(Version).Append('\n');
                foreach (var kv in map)
                {
                    // Each line reads "Name|high|score:acc[:time],...". For example, a score of
                    // 3.14159 with an accuracy of 0.8333 is written as "3.14:0.833".
                    sb.Append(kv.Key).Append('|').Append(kv.Value.High.ToString("0.##", CultureInfo.InvariantCulture)).Append('|');
                    for (int i = 0; i < kv.Value.Scores.Count; i++)
                    {
                        if (i > 0) sb.Append(',');
                        sb.Append(kv.Value.Scores[i].ToString("0.##", CultureInfo.InvariantCulture))
                          .Append(':')
                          .Append(kv.Value.Acc[i].ToString("0.###", CultureInfo.InvariantCulture));
                        // At may be shorter than Scores, and a missing time is written as nothing
                        // rather than ":0".
                        long at = i < kv.Value.At.Count ? kv.Value.At[i] : 0;
                        if (at > 0) sb.Append(':').Append(at.ToString(CultureInfo.InvariantCulture));
                    }
                    sb.Append('\n');
                }

                // The tuned-for clock is a line of its own too, so it is
                // readable on its own like the scores are.
                sb.Append(TimeTag).Append(Trained.Write()).Append('\n');

                // The seal covers everything written above it.
                string body = sb.ToString();
                string id = Leaderboard.InstallId();
                // Without an install id no seal is written. Load then finds no tag in a v3 file
                // and leaves its scores out.
                if (id != null) body += SigTag + RunLog.Sign(id, body) + "\n";
                File.WriteAllText(file, body);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not save stats: " + e.Message);
            }
        }
    }
}
