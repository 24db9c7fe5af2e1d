/*
 * Clears the sky to one of two named flat colours by removing the skybox and fog and setting the
 * player camera to clear with a solid colour. The first Apply saves the map's settings, Restore
 * writes them back, and Forget drops them without restoring when the scene is gone.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Cymerio
{
    /// <summary>The arena's sky, a flat colour behind everything; what the map had is put back on leaving.</summary>
    internal static class Skies
    {
        private static readonly string[] names = { "clear day", "blackout" };
        private static readonly Color[] colors = { new Color(0.55f, 0.72f, 0.92f), Color.black };

        private static bool saved;
        private static Camera cam;
        private static Material sky;
        private static bool fog;
        private static CameraClearFlags flags;
        private static Color back;

        public static IEnumerable<string> Names() => names;

        public static void Apply(string name)
        {
            // An unknown name gives IndexOf -1, which is raised to 0, so the first colour is used.
            int i = Math.Max(0, Array.IndexOf(names, name));
            FirstPersonController p = Game.LocalPlayer;
            Camera c = p != null ? p.playerCamera : null;
            if (!saved)
            {
                // Only the first Apply after a Restore or Forget saves anything, so switching
                // between skies keeps the map's original settings rather than the arena's.
                saved = true;
                sky = RenderSettings.skybox;
                fog = RenderSettings.fog;
                cam = c;
                if (c != null) { flags = c.clearFlags; back = c.backgroundColor; }
            }
            RenderSettings.skybox = null;
            RenderSettings.fog = false;
            // Without a camera, the skybox and fog are still cleared, but cam stays null, so
            // Restore puts back only the render settings.
            if (c == null) return;
            c.clearFlags = CameraClearFlags.SolidColor;
            c.backgroundColor = colors[i];
        }

        public static void Restore()
        {
            if (!saved) return;
            saved = false;
            RenderSettings.skybox = sky;
            RenderSettings.fog = fog;
            if (cam != null) { cam.clearFlags = flags; cam.backgroundColor = back; }
            cam = null;
        }

        /// <summary>The scene went away and took what was saved with it.</summary>
        public static void Forget()
        {
            // Nothing is written back, because the saved objects went with the scene; the next
            // Apply saves fresh values.
            saved = false;
            cam = null;
            sky = null;
        }
    }
}
