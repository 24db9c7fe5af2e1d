/*
 * Builds the aim trainer settings page: two hud toggles and a countdown picker that cycles through
 * 0 to 3 seconds.
 */
namespace Cymerio
{
    internal sealed class TrainerSettingsPage : MenuPage
    {
        public override string[] Path { get { return new[] { "settings", "aim trainer" }; } }

        public override void Build(PageUI ui)
        {
            ui.Crumb();
            ui.Header("hud");
            ui.Toggle("stats hud", "time, score and accuracy while you play",
                Cfg.StatsHud.Value, v => Cfg.StatsHud.Value = v);
            ui.Toggle("pb bar", "fills up to your best score while you play",
                Cfg.PbBar.Value, v => Cfg.PbBar.Value = v);

            ui.Header("runs");
            ui.Pick("countdown", Cfg.CountdownSeconds == 0 ? "off"
                : Cfg.CountdownSeconds == 1 ? "1 second" : Cfg.CountdownSeconds + " seconds",
                s =>
                {
                    // Adding 4 keeps the sum from going negative before the modulo, so stepping
                    // back from 0 with s = -1 gives (0 - 1 + 4) % 4 = 3. A value of 0 shows as
                    // "off".
                    Cfg.Countdown.Value = (Cfg.CountdownSeconds + s + 4) % 4;
                    ui.Rebuild();
                });
        }
    }
}
