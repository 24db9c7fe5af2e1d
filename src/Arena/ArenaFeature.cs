/*
 * Registers the arena feature with the mod's menu shell. Init binds config, loads the aim
 * trainer's saved records, applies the patches and adds the trainer, duel and route components to
 * the host object; after that the shell asks the feature for tabs, actions, settings links and a
 * page to reopen on. Actions and OpenOn read the live AimTrainer.Trainer.I and Duels.DuelSession.I
 * each time they are called, so what the menu offers follows whether a trainer arena or a match is
 * running. The page classes below build rows through PageUI, and each setter writes a config value
 * first, then pushes it to whatever is standing: the arena, the trainer or the duel session. Step
 * is the shared helper the pick rows use to cycle through a list of names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;

namespace Cymerio
{
    /// <summary>The multiplayer, Play tab and the Visuals page.</summary>
    internal sealed class ArenaFeature : Feature
    {
        public override string Name => "arena";

        public override void Init(ConfigFile config, GameObject host)
        {
            // The tabs are kept in static fields so pages built later can set their Tab to these
            // same objects, as OpenOn does when it chains pages together.
            PlayTab = new MenuTab("play", () => new PlayPage(), 10);
            VisualsTab = new MenuTab("visuals", () => new VisualsPage(), 30);
            AudioTab = new MenuTab("audio", () => new AudioPage(), 40);

            // Config is bound first, ahead of the loads, patches and components that follow. The
            // stats file and the older time file both sit in the BepInEx config folder.
            Cfg.Bind(config);
            AimTrainer.Records.Load(StatsPath());
            AimTrainer.Trained.TakeOld(System.IO.Path.Combine(BepInEx.Paths.ConfigPath,
                "brarafen.straftat.cymerio.aimtrainer.time.txt"));
            Looks.Init();
            ArenaPatches.Apply();
            AimTrainer.TrainerPatches.Apply();
            Patcher.Done();
            // Unity runs a component's Awake inside AddComponent, so these components start with
            // config, records and patches already in place.
            host.AddComponent<Announcer>();
            host.AddComponent<AimTrainer.Trainer>();
            host.AddComponent<Duels.DuelSession>();
            // The route trainer's own config entries are bound just before its component is added,
            // so they exist by the time its Awake runs.
            Routes.RouteTrainer.BindConfig(config);
            host.AddComponent<Routes.RouteTrainer>();
        }

        private static string StatsPath()
        {
            return System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "brarafen.straftat.cymerio.aimtrainer.stats.txt");
        }

        public override IEnumerable<MenuTab> Tabs()
        {
            yield return PlayTab;
            yield return VisualsTab;
            yield return AudioTab;
        }

        /// <summary>
        /// Built afresh each time the shell asks, from the live trainer and duel session. The
        /// trainer's leave and the match's end or leave can both appear at once. The lobby leave
        /// appears only when no match is active and the player is in the box but not in a trainer
        /// arena.
        /// </summary>
        public override IEnumerable<MenuAction> Actions()
        {
            AimTrainer.Trainer t = AimTrainer.Trainer.I;
            if (t != null && t.InArena)
                yield return new MenuAction("leave", () =>
                {
                    // The shell rebuilds after leaving, so the action list is worked out again
                    // from the new state.
                    t.LeaveArena(true);
                    Shell.I.Rebuild();
                }, tip: LeaveTrainerTip);
            Duels.DuelSession d = Duels.DuelSession.I;
            if (Duels.DuelSession.Active)
                yield return new MenuAction(d.IsHost ? "end" : "leave", () =>
                {
                    d.LeaveSelf();
                    Shell.I.Rebuild();
                }, tip: d.IsHost ? EndMatchTip : LeaveMatchTip);
            else if ((t == null || !t.InArena) && HomeBox.InBox)
                // In the box, leaving goes back to the main menu.
                yield return new MenuAction("leave", () =>
                {
                    Shell.I.Close(false);
                    HomeBox.Leave();
                }, tip: LeaveLobbyTip);
        }

        public override IEnumerable<SettingsLink> Settings()
        {
            yield return new SettingsLink("aim trainer", "stats hud, pb bar, countdown", () => new TrainerSettingsPage());
            yield return new SettingsLink("route trainer", "timer, key presses, speed, countdown", () => new Routes.RouteSettingsPage());
            yield return new SettingsLink("multiplayer", "smash and gun game keys, smash hud", () => new SmashKeysPage());
        }

        /// <summary>The trainer wants the cursor free while the menu is open and the mouse pulled back when it closes.</summary>
        public override void OnMenuOpened()
        {
            if (AimTrainer.Trainer.I != null) AimTrainer.Trainer.I.OnMenuOpened();
        }

        public override void OnMenuClosed(bool byUser)
        {
            if (AimTrainer.Trainer.I != null) AimTrainer.Trainer.I.OnMenuClosed(byUser);
        }

        // --- what the pages share ---

        public static string Fmt(float v)
        { return Mathf.RoundToInt(v).ToString(CultureInfo.InvariantCulture); }

        /// <summary>Steps a value along a ring of choices, wrapping at either end.</summary>
        public static string Step(List<string> list, string current, int step)
        {
            // An empty list leaves the value as it is.
            if (list.Count == 0) return current;
            int i = list.IndexOf(current);
            // A value that is not in the list counts as the first entry, so stepping +1 from an
            // unknown name lands on the second entry, not the first. With duplicates, IndexOf
            // takes the first match.
            if (i < 0) i = 0;
            // Adding Count after the first modulo keeps negative steps in range. With 3 entries,
            // index 0 and step -1 give ((-1 % 3) + 3) % 3 = 2, the last entry; index 2 and step +1
            // give 0.
            i = ((i + step) % list.Count + list.Count) % list.Count;
            return list[i];
        }

        /// <summary>
        /// Set in Init and null before it runs.
        /// </summary>
        public static MenuTab PlayTab;
        public static MenuTab VisualsTab, AudioTab;

        public const string LeaveTrainerTip = "leave the aim trainer and go back to the CYMERIO box";
        public const string EndMatchTip = "end the match for everyone, all players go back to the CYMERIO box";
        public const string LeaveMatchTip = "leave the match and go back to the CYMERIO box, the others keep playing";
        public const string LeaveLobbyTip = "leave the lobby and go back to the main menu, like the game's leave match button";

        /// <summary>Reopens on the page the player was on: the scenario they were changing, or the match's host picks.</summary>
        public override MenuPage OpenOn()
        {
            AimTrainer.Trainer t = AimTrainer.Trainer.I;
            // When the trainer has a Current scenario, its page is opened ahead of any match page.
            if (t != null && t.Current != null) return AimTrainer.TrainerPages.ScenarioPageFor(t.Current.Value);
            Duels.DuelSession d = Duels.DuelSession.I;
            if (Duels.DuelSession.Active && d != null)
            {
                // Back steps out to the multiplayer page, then the play page.
                PlayPage play = new PlayPage { Tab = PlayTab };
                MultiplayerPage multi = new MultiplayerPage { Tab = PlayTab, Parent = play };
                return new Duels.DuelPage(d.Mode) { Tab = PlayTab, Parent = multi };
            }
            // When there is neither a scenario nor a match, null is returned.
            return null;
        }
    }

    internal sealed class PlayPage : MenuPage
    {
        public override string[] Path { get { return new[] { "play" }; } }
        public override void Build(PageUI ui)
        {
            ui.Crumb();
            // The subtitles are worked out at build time: the scenario count, and for multiplayer
            // either the running mode's name or the number of modes.
            ui.Link("aim trainer", AimTrainer.Scenarios.All.Length + " scenarios", () => Child(new AimTrainer.SinglePlayerPage()));
            ui.Link("route trainer", "spawn to a weapon on the tournament maps", () => Child(new Routes.RoutesPage()));
            ui.Link("multiplayer", Duels.DuelSession.Active ? "playing " + Duels.DuelSession.I.Mode.Name
                : Duels.ModeDef.All.Length + " modes", () => Child(new MultiplayerPage()));
        }
    }

    internal sealed class MultiplayerPage : MenuPage
    {
        public override string[] Path { get { return new[] { "play", "multiplayer" }; } }
        public override bool InSearch { get { return false; } }
        public override void Build(PageUI ui)
        {
            ui.Crumb();
            foreach (Duels.ModeDef def in Duels.ModeDef.All)
            {
                Duels.ModeDef m = def;
                // A row counts as playing when its mode is the running one. The instagib row also
                // counts as playing while its bounce variant runs.
                bool active = Duels.DuelSession.Active && (Duels.DuelSession.I.Mode == m
                    || (m == Duels.InstagibMaps.Def && Duels.DuelSession.I.Mode == Duels.InstagibMaps.BounceDef));
                // A mode without spectators, with MaxPlayers 4 and PickMap over 6 stages, reads
                // "up to 4 players, 6 maps". A spectator mode reads "1v1, others spectate", plus
                // any map count.
                string sub = m.Spectators ? "1v1, others spectate" : "up to " + m.MaxPlayers + " players";
                if (m.PickMap) sub += ", " + m.Stages.Length + " maps";
                ui.Link(m.Name, active ? "playing" : sub,
                    () => Child(new Duels.DuelPage(m)), active);
            }
        }
    }

    internal sealed class VisualsPage : MenuPage
    {
        public override string[] Path { get { return new[] { "visuals" }; } }
        public override void Build(PageUI ui)
        {
            ui.Crumb();
            ui.Header("aim trainer arena");
            // Each subtitle shows the current value, read when the page is built, so a change made
            // on a child page appears here once this page is rebuilt.
            ui.Link("floor", Cfg.Floor.Texture.Value.ToLowerInvariant(), () => Child(new SurfacePage(Cfg.Floor, "floor")));
            ui.Link("walls", Cfg.Wall.Texture.Value.ToLowerInvariant(), () => Child(new SurfacePage(Cfg.Wall, "walls")));
            ui.Link("sky", Cfg.Sky.Value, () => Child(new SkyPage()));
            // The jump pad tint is read and written straight through Duels.Dressing.PadTint, not
            // through a Cfg entry.
            ui.HexColor("jump pads", Duels.Dressing.PadTint, c => { Duels.Dressing.PadTint = c; });
            ui.Header("players");
            ui.Link("bot look", AimTrainer.Trainer.Pretty(Cfg.BotSuit.Value) + ", " + AimTrainer.Trainer.Pretty(Cfg.BotHat.Value),
                () => Child(new BotsPage()));
            // Each toggle writes its config entry first, then pushes it to the trainer or duel
            // session only if that instance exists, since either may be absent.
            ui.Toggle("outlines", "red outline on players you shoot", Cfg.Outlines.Value,
                v => { Cfg.Outlines.Value = v; if (AimTrainer.Trainer.I != null) AimTrainer.Trainer.I.RefreshOutlines(); });
            ui.Toggle("blood sparks", "sparks on hits. off: no blood", Cfg.BloodSparks.Value,
                v => { Cfg.BloodSparks.Value = v; Retune(); });
            ui.Header("your gun");
            // Viewmodel touches the most: the trainer reapplies it to the local player, the duel
            // session reapplies it, and both retune their weapons.
            ui.Toggle("viewmodel", "show your gun and arms. some guns always show", Cfg.Viewmodel.Value,
                v => { Cfg.Viewmodel.Value = v; if (AimTrainer.Trainer.I != null) AimTrainer.Trainer.I.ApplyViewmodelSetting(Game.LocalPlayer); if (Duels.DuelSession.I != null) Duels.DuelSession.I.ApplyViewmodelSetting(); Retune(); });
            ui.Toggle("bullet trails", "your own trails, faded", Cfg.Trails.Value,
                v => { Cfg.Trails.Value = v; Retune(); });
            ui.Toggle("hitmarker", "a mark on your crosshair when you hit", Cfg.Hitmarker.Value,
                v => { Cfg.Hitmarker.Value = v; Retune(); });
            ui.Header("menu and hud");
            ui.Link("colors", Theme.IsDefault ? "default" : "custom", () => Child(new MenuColorPage()));
        }

        /// <summary>
        /// Shared by the toggles that change weapon effects. Each of the two owners is skipped when
        /// its instance is null.
        /// </summary>
        internal static void Retune()
        {
            if (AimTrainer.Trainer.I != null) AimTrainer.Trainer.I.RetuneWeapons();
            if (Duels.DuelSession.I != null) Duels.DuelSession.I.RetuneWeapons();
        }
    }

    /// <summary>Hex colors for the menu and the hud, with presets to pick from.</summary>
    internal sealed class MenuColorPage : MenuPage
    {
        public override string[] Path { get { return new[] { "visuals", "menu and hud colors" }; } }
        public override void Build(PageUI ui)
        {
            ui.Crumb();
            ui.Header("menu");
            // Colors are stored as hex text through Theme.Hex. Menu colors go through Theme.Apply
            // and a rebuild that waits for RebuildWhenReleased.
            ui.ColorPicker("text", Theme.Text, c => { Cfg.MenuColor.Value = Theme.Hex(c); Theme.Apply(); Shell.I.RebuildWhenReleased(); });
            ui.ColorPicker("background", Theme.Back, c => { Cfg.MenuBackground.Value = Theme.Hex(c); Theme.Apply(); Shell.I.RebuildWhenReleased(); });
            ui.Header("hud");
            // Hud colors do not rebuild the menu; they only bump UI.HudVersion after storing the
            // hex value.
            ui.ColorPicker("text", Theme.HudText, c => { Cfg.HudColor.Value = Theme.Hex(c); UI.HudVersion++; }, "hud text");
            ui.ColorPicker("background", Theme.HudBack, c => { Cfg.HudBackground.Value = Theme.Hex(c); UI.HudVersion++; }, "hud background");
            ui.Header("pb bar");
            ui.ColorPicker("on pace", Theme.OnPace, c => { Cfg.PbOnPace.Value = Theme.Hex(c); UI.HudVersion++; }, "pb bar on pace");
            ui.ColorPicker("behind", Theme.Behind, c => { Cfg.PbBehind.Value = Theme.Hex(c); UI.HudVersion++; }, "pb bar behind");
            ui.Unlisted = true;
            // Reset rebuilds the page so the pickers show the restored colors.
            ui.Row("reset", "default colors", () => { Theme.Reset(); ui.Rebuild(); });
        }
    }

    /// <summary>One surface's look. Changes repaint the arena that is standing right then.</summary>
    internal sealed class SurfacePage : MenuPage
    {
        private readonly Surface sf;
        private readonly string name;
        public SurfacePage(Surface sf, string name) { this.sf = sf; this.name = name; }
        public override string[] Path { get { return new[] { "visuals", name }; } }
        public override void Build(PageUI ui)
        {
            ui.Crumb();
            // The texture names are gathered from Looks.List on every build, in list order, so the
            // pick steps through them in that order.
            List<string> names = new List<string>();
            foreach (Looks.Entry e in Looks.List) names.Add(e.Name);
            // After stepping, the arena is told to repaint and the page is rebuilt so the pick
            // shows the new texture name.
            ui.Pick("texture", sf.Texture.Value, st => { sf.Texture.Value = ArenaFeature.Step(names, sf.Texture.Value, st); Arena.LookChanged(); ui.Rebuild(); });
            ui.ColorPicker("color", sf.Tint, c => { sf.Tint = c; Arena.LookChanged(); });
            // Scale shows at most one decimal, so 4 reads "4m" and 2.5 reads "2.5m". Brightness
            // and saturation use the shared percent formatter.
            ui.Slider("scale", 1f, 16f, sf.Scale.Value, x => x.ToString("0.#", CultureInfo.InvariantCulture) + "m",
                x => { sf.Scale.Value = x; Arena.LookChanged(); });
            ui.Slider("brightness", 0.3f, 1.6f, sf.Brightness.Value, PageUI.Pct,
                x => { sf.Brightness.Value = x; Arena.LookChanged(); });
            ui.Slider("saturation", 0f, 2f, sf.Saturation.Value, PageUI.Pct,
                x => { sf.Saturation.Value = x; Arena.LookChanged(); });
            ui.Unlisted = true;
            // Reset restores this one surface, then repaints and rebuilds.
            ui.Row("reset", "default look", () => { sf.Reset(); Arena.LookChanged(); ui.Rebuild(); });
        }
    }

    /// <summary>The look the training bots wear in the duel and the Tournament, the default matches the host's own bot.</summary>
    internal sealed class BotsPage : MenuPage
    {
        public override string[] Path { get { return new[] { "visuals", "bot look" }; } }
        public override void Build(PageUI ui)
        {
            ui.Crumb();
            // Values are stored by their raw names and shown through Pretty. Stepping walks the
            // suit or hat name list and wraps at either end.
            ui.Pick("outfit", AimTrainer.Trainer.Pretty(Cfg.BotSuit.Value), st => { Cfg.BotSuit.Value = ArenaFeature.Step(AimTrainer.Trainer.SuitNames(), Cfg.BotSuit.Value, st); ui.Rebuild(); });
            ui.Pick("hat", AimTrainer.Trainer.Pretty(Cfg.BotHat.Value), st => { Cfg.BotHat.Value = ArenaFeature.Step(AimTrainer.Trainer.HatNames(), Cfg.BotHat.Value, st); ui.Rebuild(); });
        }
    }

    internal sealed class SkyPage : MenuPage
    {
        public override string[] Path { get { return new[] { "visuals", "sky" }; } }
        public override void Build(PageUI ui)
        {
            ui.Crumb();
            ui.Unlisted = true;
            // One row is added per sky name, and the row equal to the stored value is passed true.
            // A click stores the name, calls Arena.SkyChanged and rebuilds, so that flag moves to
            // the new row.
            foreach (string n in Skies.Names())
            {
                string name = n;
                ui.Row(name, null, () => { Cfg.Sky.Value = name; Arena.SkyChanged(); ui.Rebuild(); }, name == Cfg.Sky.Value);
            }
        }
    }
}
