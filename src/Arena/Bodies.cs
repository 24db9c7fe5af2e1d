using System.Collections.Generic;
using UnityEngine;

namespace Cymerio
{
    /// <summary>What the mod does to bodies in its arenas: outlines, and the hats that fall off them.</summary>
    internal static class Bodies
    {
        private static readonly Color Red = new Color(1f, 0.15f, 0.15f);
        private static readonly Dictionary<PlayerSetup, Color> outlined = new Dictionary<PlayerSetup, Color>();

        /// <summary>Turns the outline on the body's meshes on or off; force does it even when nothing changed.</summary>
        public static void Outline(PlayerSetup setup, bool on, bool force, Color color = default)
        {
            if (setup == null) return;
            // default(Color) is transparent black, so that color can't be asked for; it means red.
            Color c = color == default ? Red : color;
            bool had = outlined.TryGetValue(setup, out Color was);
            // Nothing to do when the state is unchanged and, if on, the color too; turning off
            // ignores the color.
            if (!force && had == on && (!on || was == c)) return;
            if (on) outlined[setup] = c;
            else outlined.Remove(setup);
            foreach (SkinnedMeshRenderer r in setup.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // Renderer.material gives this renderer its own material copy, so the outline
                // stays on this body.
                Material m = r.material;
                if (on) { m.EnableKeyword("OUTLINE_ON"); m.SetColor("_OutlineColor", c); }
                else m.DisableKeyword("OUTLINE_ON");
            }
        }

        /// <summary>Hats lying loose in the arena are cleared away.</summary>
        public static void SweepHats(Arena arena)
        {
            if (arena == null || arena.Root == null || !arena.HasExtent) return;
            Bounds room = arena.Extent;
            // Bounds.Expand adds to the size, so each side grows by 5 units.
            room.Expand(10f);
            foreach (GameObject hat in GameObject.FindGameObjectsWithTag("Hat"))
            {
                // Hats whose root is still a player are worn, not loose.
                if (hat.transform.root.GetComponent<PlayerSetup>() != null) continue;
                if (room.Contains(arena.Local(hat.transform.position))) Object.Destroy(hat);
            }
        }
    }
}
