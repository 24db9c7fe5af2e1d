/*
 * Builds the audio page: three sound pickers, three volume sliders and a welcome-voice toggle,
 * each writing straight to its config entry. A picker steps through the available names, plays a
 * preview and rebuilds the page so the new name shows.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Cymerio
{
    internal sealed class AudioPage : MenuPage
    {
        public override string[] Path { get { return new[] { "audio" }; } }

        public override void Build(PageUI ui)
        {
            ui.Crumb();
            ui.Header("sounds");
            // Step gets a copy of the name list, the current name and the direction s; its result
            // becomes the new value. The index given to Preview matches the picker: 0 hit, 1
            // headshot, 2 kill.
            ui.Pick("hit", Cfg.HitSound.Value, s =>
            {
                Cfg.HitSound.Value = ArenaFeature.Step(new List<string>(AimTrainer.Sounds.HitNames), Cfg.HitSound.Value, s);
                AimTrainer.Sounds.Preview(0);
                // The row label was captured as a string when built, so without Rebuild it would
                // keep the old name.
                ui.Rebuild();
            });
            ui.Pick("headshot", Cfg.HeadSound.Value, s =>
            {
                Cfg.HeadSound.Value = ArenaFeature.Step(new List<string>(AimTrainer.Sounds.HeadNames), Cfg.HeadSound.Value, s);
                AimTrainer.Sounds.Preview(1);
                ui.Rebuild();
            });
            ui.Pick("kill", Cfg.KillSound.Value, s =>
            {
                Cfg.KillSound.Value = ArenaFeature.Step(new List<string>(AimTrainer.Sounds.KillNames), Cfg.KillSound.Value, s);
                AimTrainer.Sounds.Preview(2);
                ui.Rebuild();
            });

            ui.Header("volume");
            // Every slider runs from 0 to 1 and shows its value through PageUI.Pct.
            ui.Slider("hit sounds", 0f, 1f, Cfg.Volume.Value, PageUI.Pct, x => Cfg.Volume.Value = x);
            ui.Slider("guns", 0f, 1f, Cfg.GunVolume.Value, PageUI.Pct, x =>
            {
                Cfg.GunVolume.Value = x;
                // Gun volume also calls Retune so the change reaches the guns; announcer volume
                // plays a preview at the new level.
                VisualsPage.Retune();
            });
            ui.Slider("announcer", 0f, 1f, Cfg.AnnouncerVolume.Value, PageUI.Pct, x =>
            {
                Cfg.AnnouncerVolume.Value = x;
                Announcer.Preview();
            });
            ui.Toggle("welcome voice", null, Cfg.WelcomeVoice.Value, v => Cfg.WelcomeVoice.Value = v);
        }
    }
}
