using UnityEngine;

namespace Cymerio
{
    /// <summary>Holds the game's minimal hud on while the mod runs something, and puts back what the player had.</summary>
    internal static class HudLock
    {
        private static bool forced, was;
        private static GameObject ui;

        public static void Force(FirstPersonController p)
        {
            PauseManager pm = PauseManager.Instance;
            if (p == null || pm == null || pm.minimalistUi == null) return;
            // The player's own state is read only on the first Force, or when the hud object has
            // been replaced. Reading it on later calls would record the forced-on state as theirs.
            if (!forced || ui != pm.minimalistUi)
            {
                forced = true;
                ui = pm.minimalistUi;
                was = ui.activeSelf;
            }
            if (!ui.activeSelf) ui.SetActive(true);
        }

        public static void Restore()
        {
            // Without an earlier Force there is nothing to put back.
            if (!forced) return;
            forced = false;
            if (ui != null) ui.SetActive(was);
            ui = null;
        }
    }
}
