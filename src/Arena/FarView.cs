using UnityEngine;

namespace Cymerio
{
    /// <summary>In a match the camera stops short, so the map around the arena isn't drawn.</summary>
    internal static class FarView
    {
        private const float Far = 400f;
        private static Camera cam;
        private static float was;

        public static void Limit()
        {
            FirstPersonController p = Game.LocalPlayer;
            Camera c = p != null ? p.playerCamera : null;
            // The same camera is left alone, so was keeps its own plane and not 400.
            if (c == null || c == cam) return;
            // A new camera: the previous one gets its plane back first.
            Restore();
            cam = c;
            was = c.farClipPlane;
            // A nearer plane is kept: 250 stays 250, 1000 becomes 400.
            c.farClipPlane = Mathf.Min(was, Far);
        }

        public static void Restore()
        {
            if (cam != null) cam.farClipPlane = was;
            cam = null;
        }
    }
}
