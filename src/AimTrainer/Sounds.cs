using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using UnityEngine;

namespace Cymerio.AimTrainer
{
    // The trainer's sounds. The picks are made here in code (a decaying tone with a little noise), "default" is the game's own clip.
    internal static class Sounds
    {
        private const int Rate = 44100;
        /// <summary>
        /// Index 0 means the game's own clip. Any other index sets the tone in Made, so reordering
        /// a list changes the sound of every pick after the change.
        /// </summary>
        private static readonly string[] Hits = { "default", "wood knock", "soft tap", "rim", "thud", "click", "pop", "tink", "thock", "keycap" };
        private static readonly string[] Heads = { "default", "hollow block", "bamboo", "tom", "rimshot", "low bell", "ding", "chime", "crack", "marble" };
        private static readonly string[] Kills = { "default", "soft tom", "deep kick", "double clack", "bass drop", "brush", "rise", "punch", "bell", "vice" };
        private static readonly Dictionary<string, AudioClip> made = new Dictionary<string, AudioClip>();
        private static AudioSource source;
        private static AudioClip tick, go, high, won, lost;
        private static readonly AudioClip[] gameClips = new AudioClip[3];
        private static Type combatSounds;

        public static IEnumerable<string> HitNames => Hits;
        public static IEnumerable<string> HeadNames => Heads;
        public static IEnumerable<string> KillNames => Kills;

        public static void Init(GameObject host)
        {
            source = host.AddComponent<AudioSource>();
            source.playOnAwake = false;
            // With spatialBlend 0 the sounds play fully 2D, at the same level wherever the host
            // is.
            source.spatialBlend = 0f;
            tick = Tone("ST_Tick", 880f, 0.08f, 0f, 1f);
            go = Tone("ST_Go", 1320f, 0.25f, 0f, 1f);
            high = Tone("ST_Highscore", 660f, 0.6f, 0f, 2f);
            won = Tone("ST_Won", 780f, 0.8f, 0f, 1.5f);
            lost = Tone("ST_Lost", 220f, 0.8f, 0f, 0.75f);
        }

        // Combat Sounds, when it is loaded, plays its own hit and kill sounds.
        public static void LookUpCombatSounds()
        {
            combatSounds = ModType("examplemaker.straftat.combatsounds", "CombatSounds.SoundSlot");
        }

        /// <summary>
        /// Slots 0 to 2 are hit, head and kill, the same numbering Pick uses.
        /// </summary>
        public static bool CombatSoundsReplaces(int which) => combatSounds != null && which >= 0 && which <= 2;

        // A type of another loaded plug-in, found through its GUID; null when it is not loaded.
        public static Type ModType(string guid, string typeName)
        {
            if (!Chainloader.PluginInfos.TryGetValue(guid, out var info) || info.Instance == null) return null;
            return info.Instance.GetType().Assembly.GetType(typeName);
        }

        /// <summary>
        /// 0 is hit, 1 is head, and any other value is kill.
        /// </summary>
        private static string Pick(int which) => which == 0 ? Cfg.HitSound.Value : which == 1 ? Cfg.HeadSound.Value : Cfg.KillSound.Value;

        public static bool GameSound(int which) => Pick(which) == "default";

        public static void Preview(int which)
        {
            if (GameSound(which)) PlayGameClip(GameClip(which));
            else Play(Made(which), 1f);
        }

        public static void Tick() => Play(tick, 1f);
        public static void Go() => Play(go, 1f);
        public static void Highscore() => Play(high, 1f);
        public static void MatchEnd(bool won_) => Play(won_ ? won : lost, 1f);

        // Ours only: with the default pick the game plays its own clip.
        public static void Head() { if (!GameSound(1)) Play(Made(1), 1f); }
        public static void Body(bool soft) { if (!GameSound(0)) Play(Made(0), soft ? 0.5f : 1f); }

        // A kill the game never sees: the pick, or the game's own kill clip.
        public static void KillUnseen() => Preview(2);

        public static void PlayGameClip(AudioClip clip) => Play(clip, 1f);

        private static void Play(AudioClip clip, float scale)
        {
            if (source == null || clip == null) return;
            source.PlayOneShot(clip, Cfg.Volume.Value * scale);
        }

        // The game's own head, body and kill clips, off the first weapon that has them.
        private static AudioClip GameClip(int which)
        {
            // All three slots are filled at once from one weapon. A slot the weapon leaves null is
            // looked up again on the next call. which must be 0 to 2.
            if (gameClips[which] != null) return gameClips[which];
            var w = UnityEngine.Object.FindObjectOfType<Weapon>();
            if (w == null)
            {
                var prefab = Game.FindWeapon("Gun");
                w = prefab != null ? prefab.GetComponent<Weapon>() : null;
            }
            if (w == null) return null;
            gameClips[0] = w.bodyHitClip;
            gameClips[1] = w.headHitClip;
            gameClips[2] = w.deathClip;
            return gameClips[which];
        }

        private static AudioClip Made(int which)
        {
            string name = Pick(which);
            if (made.TryGetValue(name, out var c)) return c;
            string[] list = which == 0 ? Hits : which == 1 ? Heads : Kills;
            // "default" and a name not in the list both land on index 1.
            int i = Math.Max(1, Array.IndexOf(list, name));
            // each pick its own pitch, length and grain: hits short and high, heads ringing, kills low and long
            float freq = which == 0 ? 300f + i * 140f : which == 1 ? 500f + i * 160f : 80f + i * 60f;
            float len = which == 0 ? 0.06f + i * 0.01f : which == 1 ? 0.15f + i * 0.03f : 0.2f + i * 0.03f;
            c = Tone("ST_" + name, freq, len, i % 3 * 0.15f, 1f);
            made[name] = c;
            return c;
        }

        // A tone that decays to nothing, its pitch sliding by glide over its length, with some noise mixed in.
        private static AudioClip Tone(string name, float freq, float len, float noise, float glide)
        {
            // At least one sample, so a zero length still gives a valid clip.
            int n = Mathf.Max(1, (int)(Rate * len));
            var data = new float[n];
            // Seeded from the name, so the same clip gets the same noise each time it is made
            // within a run.
            var rng = new System.Random(name.GetHashCode());
            double phase = 0;
            for (int s = 0; s < n; s++)
            {
                float t = (float)s / n;
                // The phase is summed sample by sample, so the pitch can slide without jumps.
                // "ST_Highscore" goes from 660 Hz to 1320 Hz, and "ST_Lost" from 220 Hz to 165 Hz.
                phase += 2.0 * Math.PI * freq * Mathf.Lerp(1f, glide, t) / Rate;
                // The envelope ends at e^-5, about 0.7% of the start. The first 40 samples (under
                // 1 ms) ramp in, so the clip does not open with a click.
                float env = Mathf.Exp(-5f * t) * Mathf.Min(1f, s / 40f);
                // The peak stays at or below 0.7, inside the -1 to 1 range of audio data.
                data[s] = env * (0.8f * (float)Math.Sin(phase) * (1f - noise) + noise * ((float)rng.NextDouble() * 2f - 1f)) * 0.7f;
            }
            var clip = AudioClip.Create(name, n, 1, Rate, false);
            clip.SetData(data, 0);
            return clip;
        }
    }
}
