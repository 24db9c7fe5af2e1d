/*
 * Builds the multiplayer settings page: key binds for the smash weapons, two smash hud toggles and
 * two gun game key binds.
 */
namespace Cymerio
{
    internal sealed class SmashKeysPage : MenuPage
    {
        public override string[] Path { get { return new[] { "settings", "multiplayer" }; } }

        public override void Build(PageUI ui)
        {
            ui.Crumb();
            ui.Header("smash: weapon keys");
            string[] names = { "kusma", "smith", "shotgun", "rocket launcher" };
            // Rows pair by index, SmashKeys[0] with "kusma" and so on; bounding by both lengths
            // keeps either array from being read past its end.
            for (int i = 0; i < Cfg.SmashKeys.Length && i < names.Length; i++)
                ui.Key(names[i], "takes out the " + names[i], Cfg.SmashKeys[i]);
            ui.Header("smash: hud");
            ui.Toggle("knockback numbers", "how hard each hit launches",
                Cfg.HitNumbers.Value, v => Cfg.HitNumbers.Value = v);
            ui.Toggle("detailed scoreboard", "stats for every gun",
                Cfg.SmashDetailed.Value, v => Cfg.SmashDetailed.Value = v);
            ui.Header("gun game: keys with melee demotion on");
            // Indexed directly, so GunGameKeys needs at least two entries.
            ui.Key("main weapon", "takes out your gun", Cfg.GunGameKeys[0]);
            ui.Key("melee", "takes out your stylus", Cfg.GunGameKeys[1]);
        }
    }
}
