// Stand-in for the other STRAFTAT mods the mod knows of: Mod Menu (ModMenu, ModMenu.Api), ComputerysModdingUtilities,
// ModDetails, FPSControl. None of them is loaded here; only what the mod's code names.
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ModMenu.Api
{
    public static class ModMenuCustomisation
    {
        internal static readonly HashSet<ConfigEntryBase> Hidden = new HashSet<ConfigEntryBase>();

        // Mod Menu leaves these entries off its stock settings panel.
        public static void HideEntries(IEnumerable<ConfigEntryBase> entries)
        {
            foreach (ConfigEntryBase e in entries) Hidden.Add(e);
        }
    }
}

// The mod imports these namespaces and uses none of their members; one type each keeps the namespace.
namespace ComputerysModdingUtilities
{
    [System.AttributeUsage(System.AttributeTargets.Assembly)]
    public sealed class StraftatModAttribute : System.Attribute
    {
        public StraftatModAttribute(bool isVanillaCompatible) { }
    }
}

namespace ModDetails
{
    internal static class Marker { }
}

namespace FPSControl
{
    internal static class Marker { }
}
