using System;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace Cymerio.AimTrainer
{
    // Time on the free course, kept in the scores file.
    internal static class Trained
    {
        static double total;
        static double unsent;
        /// <summary>
        /// Far from any frame number, so the first running frame is never taken as already counted.
        /// </summary>
        static int lastRun = -10;
        static bool dirty;
        static bool read;

        public static double Total { get { return total; } }
        // Trained time no run has been sent for yet.
        public static int Unsent { get { return (int)unsent; } }

        public static void Read(string text)
        {
            string[] f = text.Trim().Split('|');
            if (f.Length < 2) return;
            // TryParse sets the value to 0 when it fails.
            double.TryParse(f[0], NumberStyles.Float, CultureInfo.InvariantCulture, out total);
            double.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out unsent);
            if (total < 0) total = 0;
            // Unsent is kept within 0 to total, so total 100 with unsent 150 becomes 100.
            if (unsent < 0 || unsent > total) unsent = Math.Max(0, Math.Min(unsent, total));
            read = true;
        }

        public static string Write()
        {
            // Rounded to whole seconds, so 12.6 is saved as 13.
            return total.ToString("0", CultureInfo.InvariantCulture) + "|"
                + unsent.ToString("0", CultureInfo.InvariantCulture);
        }

        // Takes the time from an older separate file, unless it was already read.
        public static void TakeOld(string path)
        {
            // Time already read from the scores file wins over the old file.
            if (read) return;
            try
            {
                if (!File.Exists(path)) return;
                Read(File.ReadAllText(path));
                // Marked dirty so the time is written into the scores file.
                dirty = true;
                Save();
            }
            catch { }
        }

        // Called once a frame. While running, unscaled time is counted, at
        // most half a second a frame; once running has stopped for a few
        // frames, the count is saved.
        public static void Tick(bool running)
        {
            // A frame already counted stays counted.
            if (running)
            {
                // Tick can come more than once a frame. Only the first call counts.
                if (lastRun == Time.frameCount) return;
                lastRun = Time.frameCount;
                // A 3 second stall adds only 0.5.
                double step = Math.Min(Time.unscaledDeltaTime, 0.5f);
                total += step;
                unsent += step;
                dirty = true;
            }
            else if (dirty && Time.frameCount - lastRun > 2)
            {
                // If the last counted frame was 100, this saves at frame 103 or later.
                Save();
            }
        }

        // Trained time a run carried out of the recorded total.
        public static void Sent(int seconds)
        {
            if (seconds <= 0) return;
            // This never goes below zero.
            unsent = Math.Max(0, unsent - seconds);
            dirty = true;
        }

        public static void Save()
        {
            if (!dirty) return;
            // Cleared before writing, so a write that fails or has no file is not retried until
            // more time is counted.
            dirty = false;
            // The time is written with the scores file.
            Records.Save();
        }
    }
}
