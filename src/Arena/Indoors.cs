using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace Cymerio
{
    /// <summary>
    /// Makes an arena feel indoors while someone is in one, and puts the sun back when they all leave, so the menu and the rest of the game are untouched.
    /// </summary>
    internal static class Indoors
    {
        private static readonly Color Ambient = new Color(0.5f, 0.5f, 0.52f);
        private static readonly HashSet<Arena> rooms = new HashSet<Arena>();
        private static bool saved;
        private static AmbientMode mode; private static Color light; private static float intensity;
        private static SphericalHarmonicsL2 probe;
        private static int scene;
        // The lights we switched off.
        private static readonly List<Light> suns = new List<Light>();

        public static void Set(Arena room, bool roofed)
        {
            // Add and Remove return false on a duplicate or unknown room, so repeated calls change
            // nothing; only the first room in and the last room out do any work.
            if (!(roofed ? rooms.Add(room) : rooms.Remove(room))) return;
            if (rooms.Count > 0 && !saved)
            {
                saved = true;
                // The scene is recorded so the saved settings are only put back on the scene they
                // came from.
                scene = SceneManager.GetActiveScene().handle;
                mode = RenderSettings.ambientMode; light = RenderSettings.ambientLight; intensity = RenderSettings.ambientIntensity; probe = RenderSettings.ambientProbe;
                RenderSettings.ambientMode = AmbientMode.Flat;
                RenderSettings.ambientLight = Ambient;
                RenderSettings.ambientIntensity = 1f;
                // The ambient probe is set to the same flat color so objects lit by the probe
                // match the ambient light.
                SphericalHarmonicsL2 h = default;
                h.AddAmbientLight(Ambient);
                RenderSettings.ambientProbe = h;
                suns.Clear();
                foreach (Light lt in Object.FindObjectsOfType<Light>())
                {
                    // Only lights that are on are switched off and remembered, so lights already
                    // off stay off when the arena empties.
                    if (lt == null || !lt.enabled || lt.type != LightType.Directional) continue;
                    // Directional lights whose name starts with "ST_" are left on.
                    if (lt.gameObject.name.StartsWith("ST_", System.StringComparison.Ordinal)) continue;
                    lt.enabled = false;
                    suns.Add(lt);
                }
            }
            else if (rooms.Count == 0 && saved)
            {
                saved = false;
                // A scene loaded since then has its own RenderSettings, which the old values must
                // not overwrite.
                if (SceneManager.GetActiveScene().handle == scene)
                {
                    RenderSettings.ambientMode = mode; RenderSettings.ambientLight = light; RenderSettings.ambientIntensity = intensity; RenderSettings.ambientProbe = probe;
                }
                // turn back on only the ones still here, on whatever scene that is now
                foreach (Light lt in suns) if (lt != null) lt.enabled = true;
                suns.Clear();
            }
        }
    }
}
