using System;
using BepInEx.Configuration;
using UnityEngine;

namespace Cymerio.Duels
{
    // One multiplayer mode: its page text, its rules and its stages.
    internal sealed class ModeDef
    {
        public DuelMode Id;
        public string Name;
        public string Desc;
        public string[] Tags;
        public Stage[] Stages;
        public float Vamp;               // share of the damage dealt that heals the shooter
        public int MaxPlayers = 8;
        public int KillLimit;
        public bool Rounds;             // each kill ends the round
        public float TimeLimit;
        public int Lives;
        public bool Beam;
        public bool OneShot;
        public bool Bounce;
        public bool GunGame;
        public bool NormalHealth;
        public bool Smash;
        public Func<ConfigEntry<string>> MapSetting;

        public bool Instagib { get { return OneShot; } }

        // The round modes seat two players and let the rest watch.
        public bool Spectators { get { return Rounds; } }

        public bool PickMap { get { return MapSetting != null && Stages.Length > 1; } }

        // Room for the largest stage.
        public Vector3 Space
        {
            get
            {
                Vector3 s = Vector3.zero;
                foreach (Stage st in Stages) s = Vector3.Max(s, st.Half);
                return s;
            }
        }

        // The stage the map setting names, else the first.
        public int PickedStage()
        {
            string want = MapSetting != null ? MapSetting().Value : null;
            for (int i = 0; i < Stages.Length; i++)
                if (string.Equals(Stages[i].Name, want, StringComparison.OrdinalIgnoreCase)) return i;
            return 0;
        }

        public ConfigEntry<int> RoundsSetting()
        {
            return Beam ? Cfg.LgRounds : Cfg.DuelRounds;
        }

        public static ModeDef[] All
        {
            get { return new[] { VampMap.Def, InstagibMaps.Def, Vamp1v1Maps.Def, SmashMaps.Def, VampLgMaps.Def, GunGameMaps.Def }; }
        }

        public static ModeDef Get(DuelMode mode)
        {
            switch (mode)
            {
                case DuelMode.Instagib: return InstagibMaps.Def;
                case DuelMode.InstagibBounce: return InstagibMaps.BounceDef;
                case DuelMode.Vamp1v1: return Vamp1v1Maps.Def;
                case DuelMode.Smash: return SmashMaps.Def;
                case DuelMode.VampLg1v1: return VampLgMaps.Def;
                case DuelMode.GunGame: return GunGameMaps.Def;
                default: return VampMap.Def;
            }
        }

        // A spawn faces the middle of the stage.
        public static float Yaw(Vector3 spawn)
        {
            if (spawn.x * spawn.x + spawn.z * spawn.z < 0.01f) return 0f;
            return Mathf.Atan2(-spawn.x, -spawn.z) * Mathf.Rad2Deg;
        }
    }
}
