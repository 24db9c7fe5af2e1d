using System;
using UnityEngine;

namespace Cymerio.AimTrainer
{
    // Where inside a render frame the look turns.
    internal static class FrameSpots
    {
        // [0] the frame's start, [1] before the mouse look, [2] after it,
        // [3] just before rendering.
        public static readonly float[] Bucket = new float[4];
        /// <summary>
        /// When false, the next reading only sets the starting angles and adds nothing to any
        /// bucket.
        /// </summary>
        static bool have;

        // The player's look script, if there is one.
        public static Func<FirstPersonController> Who = () => null;

        static bool looked;
        static bool installed;

        // Adds hooks at the start and the end of the frame and just before
        // it is rendered.
        public static void Install(GameObject host)
        {
            // Hooks are added once, so the before-render handler is never subscribed twice.
            if (installed) return;
            installed = true;
            host.AddComponent<Early>();
            host.AddComponent<Late>();
            // Nothing can turn the camera once a frame is rendered, so this is
            // the last point a turn of this frame could miss.
            Application.onBeforeRender += () => Mark(3);
        }

        public static void Clear()
        {
            for (int i = 0; i < Bucket.Length; i++) Bucket[i] = 0;
            have = false;
        }

        static void Mark(int part)
        {
            try
            {
                FirstPersonController who = Who();
                // Without a controller the reading is dropped, so a turn across the gap is never
                // counted.
                if (who == null) { have = false; return; }
                float y = who.transform.eulerAngles.y;
                float p = who.rotationX;
                // Each bucket gets the turn since the previous reading. DeltaAngle takes the short
                // way round: yaw 359 to 1 adds 2, not 358.
                if (have) Bucket[part] += Mathf.Abs(Mathf.DeltaAngle(yaw, y)) + Mathf.Abs(p - pitch);
                yaw = y;
                pitch = p;
                have = true;
            }
            catch { have = false; }
        }

        static float yaw;
        static float pitch;

        public static void BeforeMouseLook() { Mark(1); }

        // Clears the last reading before taking the one after the look.
        public static void AfterMouseLook() { have = false; Mark(2); looked = true; }

        // First in the frame.
        [DefaultExecutionOrder(-32000)]
        sealed class Early : MonoBehaviour
        {
            /// <summary>
            /// Reset after marking, so Late can tell whether the look ran this frame.
            /// </summary>
            void Update() { Mark(0); looked = false; }
        }

        // Last in the frame, so a turn that left its hook is still seen.
        [DefaultExecutionOrder(32000)]
        sealed class Late : MonoBehaviour
        {
            void LateUpdate()
            {
                // If the look did not run this frame, the turn since the start counts as before
                // the look.
                Mark(looked ? 2 : 1);
            }
        }
    }
}
