using System.Collections.Generic;
using BepInEx.Configuration;
using ModMenu.Api;

namespace Cymerio
{
    /// <summary>
    /// Every hook except Name and Init has an empty default, so a feature overrides only what it
    /// uses.
    /// </summary>
    internal abstract class Feature
    {
        public abstract string Name { get; }
        public abstract void Init(ConfigFile config, UnityEngine.GameObject host);
        public virtual IEnumerable<MenuTab> Tabs() { yield break; }
        public virtual IEnumerable<MenuAction> Actions() { yield break; }
        public virtual IEnumerable<SettingsLink> Settings() { yield break; }
        public virtual void OnMenuOpened() { }
        public virtual void OnMenuClosed(bool byUser) { }
        // the page the menu opens to when this feature is asked for.
        public virtual MenuPage OpenOn() { return null; }
    }

    internal static class Features
    {
        /// <summary>
        /// Kept in the order added. Nothing here removes entries or rejects duplicates.
        /// </summary>
        public static readonly List<Feature> All = new List<Feature>();
        public static void Add(Feature f) { All.Add(f); }
    }

    // a feature's own tab in the bar
    internal sealed class MenuTab
    {
        public string Label;
        public System.Func<MenuPage> Root;     // the page shown when the tab is picked
        public int Order;                      // lower sits further left
        public bool InNav = true;
        /// <summary>
        /// The default order of 50 leaves room for tabs on either side.
        /// </summary>
        public MenuTab(string label, System.Func<MenuPage> root, int order = 50)
        { Label = label; Root = root; Order = order; }
    }

    // An entry on the SETTINGS page. It opens the feature's page.
    internal sealed class SettingsLink
    {
        public string Label;
        public string Info;
        /// <summary>
        /// The page comes from a factory, not a stored instance.
        /// </summary>
        public System.Func<MenuPage> Page;
        public SettingsLink(string label, string info, System.Func<MenuPage> page)
        { Label = label; Info = info; Page = page; }
    }

    internal sealed class MenuAction
    {
        public string Label;
        public System.Action Run;
        public bool Filled;
        public string Tip;
        public MenuAction(string label, System.Action run, bool filled = false, string tip = null)
        { Label = label; Run = run; Filled = filled; Tip = tip; }
    }
}
