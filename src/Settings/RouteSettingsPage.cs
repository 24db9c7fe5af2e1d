/*
 * A settings page for the route trainer: three HUD toggles that write straight to RouteTrainer's
 * settings, and a countdown picker that steps through 0 to 3 seconds.
 */
namespace Cymerio.Routes
{
    internal sealed class RouteSettingsPage : MenuPage
    {
        public override string[] Path { get { return new[] { "settings", "route trainer" }; } }

        public override void Build(PageUI ui)
        {
            ui.Crumb();
            ui.Header("hud");
            ui.Toggle("timer", "time, your best and the record at the top",
                RouteTrainer.TimerHud.Value, v => RouteTrainer.TimerHud.Value = v);
            ui.Toggle("key presses", "the keys you press at the bottom",
                RouteTrainer.KeysHud.Value, v => RouteTrainer.KeysHud.Value = v);
            ui.Toggle("speed", "your speed at the bottom",
                RouteTrainer.SpeedHud.Value, v => RouteTrainer.SpeedHud.Value = v);

            ui.Header("runs");
            ui.Pick("countdown", RouteTrainer.CountdownSeconds == 0 ? "off"
                : RouteTrainer.CountdownSeconds == 1 ? "1 second" : RouteTrainer.CountdownSeconds + " seconds",
                s =>
                {
                    // Adding 4 keeps the remainder non-negative when stepping back: from 0 with a
                    // step of -1, (0 - 1 + 4) % 4 is 3; Rebuild redraws the new label.
                    RouteTrainer.CountdownCfg.Value = (RouteTrainer.CountdownSeconds + s + 4) % 4;
                    ui.Rebuild();
                });
        }
    }
}
