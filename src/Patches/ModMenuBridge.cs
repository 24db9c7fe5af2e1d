using System.Collections.Generic;
using BepInEx.Configuration;
using ModMenu.Api;

namespace Cymerio
{
    internal static class ModMenuBridge
    {
        public const string Guid = "kestrel.straftat.modmenu";

        // Kept out of line so ModMenu's types are only touched when this runs.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void Register()
        {
            // The menu is ours, so the stock panel's list would sit behind it.
            // The entries stay in the config file and only their rows go away.
            List<ConfigEntryBase> hide = new List<ConfigEntryBase>();
            // Every setting except the menu key is hidden, so the stock panel still shows the one
            // entry needed to reach this menu.
            foreach (var kv in Plugin.Settings)
                if (kv.Value != CoreConfig.MenuKey) hide.Add(kv.Value);
            ModMenuCustomisation.HideEntries(hide);
        }
    }
}
