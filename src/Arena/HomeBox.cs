using UnityEngine;

namespace Cymerio
{
    /// <summary>
    /// The CYMERIO box: a small closed room beside the map where the player waits between runs and matches.
    /// </summary>
    internal static class HomeBox
    {
        private const float Half = 4f, High = 4f;
        private static Arena box;

        /// <summary>The local player stands in the box.</summary>
        public static bool InBox
        {
            get
            {
                FirstPersonController p = Game.LocalPlayer;
                if (p == null || box == null || box.Root == null) return false;
                Vector3 at = box.Local(p.transform.position);
                // The test reaches one unit past the 4-unit half-width and 2 units below the floor
                // and above the roof, so a player at a wall or mid-jump still counts. For example,
                // x = 4.9 is inside and x = 5 is outside.
                return Mathf.Abs(at.x) < Half + 1f && Mathf.Abs(at.z) < Half + 1f && at.y > -2f && at.y < High + 2f;
            }
        }

        /// <summary>Builds the box where there is room, once a map, and puts the player in it.</summary>
        public static void Send(FirstPersonController p)
        {
            if (p == null) return;
            // A box whose objects went with the scene has a null Root, so it is built again for
            // the new map.
            if (box == null || box.Root == null)
            {
                Arena.GroundStyle(p, out int layer, out string ground);
                box = new Arena(Arena.FindSpace(new Vector3(Half * 2f, High, Half * 2f)), layer, ground);
                box.Begin();
                box.Room(Half, Half, Half, High);
                // This slab, one unit thick and from 4 to 5 high, spans the walls' outer edge at
                // ±5 and closes the top.
                box.Box(new Vector3(-Half - 1f, High, -Half - 1f), new Vector3(Half + 1f, High + 1f, Half + 1f));
                box.End(true);
                box.ApplyLook();
            }
            // Placing the player 0.05 above the floor keeps the feet from starting inside it.
            Gear.Teleport(p, box.World(new Vector3(0f, 0.05f, 0f)), 0f);
        }

        /// <summary>A start that fell through: the cover comes down and the player, if in a map, goes to the box.</summary>
        public static void Fallback()
        {
            Cover.Hide();
            FirstPersonController p = Game.LocalPlayer;
            if (p != null && !Game.InMainMenu) Send(p);
        }

        /// <summary>Out of the lobby, back to the main menu, as the game's own leave button does.</summary>
        public static void Leave()
        {
            // Dropping the box here means the next Send builds a fresh one.
            if (box != null) box.Destroy();
            box = null;
            SteamLobby lobby = SteamLobby.Instance;
            if (lobby != null) lobby.LeaveLobby();
        }
    }
}
