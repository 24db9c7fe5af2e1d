/*
 * Keeps a run's account between Begin and Finish and writes it as a one-line JSON object. Begin
 * resets the counters, and Picked, NotFromSpawner, Frame and Held add to them during the run.
 * Times go out in ms and positions in cm.
 */
using System.Globalization;
using System.Text;
using UnityEngine;

namespace Cymerio.Routes
{
    /// <summary>
    /// The run's own account, posted beside its path: where it started and ended, the fastest it
    /// went, which spawner each pick-up came from, pick-ups from anywhere else, and how long the
    /// weapon was held.
    /// </summary>
    internal static class RouteCheck
    {
        private static readonly StringBuilder picks = new StringBuilder();
        /// <summary>
        /// Real time, so pick times don't follow the time scale.
        /// </summary>
        private static float startAt, top, held;
        private static int frames, loose;
        private static Vector3 start;

        public static void Begin(FirstPersonController p)
        {
            // Setting Length to 0 empties the builder for reuse.
            picks.Length = 0;
            startAt = Time.realtimeSinceStartup;
            top = held = 0f;
            frames = loose = 0;
            start = p != null ? p.transform.position : Vector3.zero;
        }

        public static void Picked(Vector3 from)
        {
            if (picks.Length > 0) picks.Append(',');
            // Each pick is "[ms,x,y,z]"; a pick at 2.345 s from (1, 0.5, -2) gives
            // [2345,100,50,-200].
            picks.Append('[').Append(Ms(Time.realtimeSinceStartup - startAt)).Append(',').Append(Pos(from)).Append(']');
        }

        public static void NotFromSpawner() { loose++; }

        public static void Frame(FirstPersonController p)
        {
            frames++;
            if (p != null && p.playerSpeed > top) top = p.playerSpeed;
        }

        /// <summary>
        /// Only the last value passed is kept.
        /// </summary>
        public static void Held(float seconds) { held = seconds; }

        public static string Finish(FirstPersonController p)
        {
            var sb = new StringBuilder("{\"v\":1");
            sb.Append(",\"start\":[").Append(Pos(start)).Append(']');
            sb.Append(",\"end\":[").Append(Pos(p != null ? p.transform.position : Vector3.zero)).Append(']');
            sb.Append(",\"frames\":").Append(frames);
            // At most two decimals: 12.3456 gives 12.35 and 12 gives 12.
            sb.Append(",\"top\":").Append(top.ToString("0.##", CultureInfo.InvariantCulture));
            sb.Append(",\"picks\":[").Append(picks).Append(']');
            sb.Append(",\"loose\":").Append(loose);
            sb.Append(",\"held\":").Append(Ms(held));
            return sb.Append('}').ToString();
        }

        private static string Ms(float s) { return Mathf.RoundToInt(s * 1000f).ToString(CultureInfo.InvariantCulture); }
        private static string Pos(Vector3 v)
        {
            return Mathf.RoundToInt(v.x * 100f).ToString(CultureInfo.InvariantCulture) + "," + Mathf.RoundToInt(v.y * 100f).ToString(CultureInfo.InvariantCulture)
                + "," + Mathf.RoundToInt(v.z * 100f).ToString(CultureInfo.InvariantCulture);
        }
    }
}
