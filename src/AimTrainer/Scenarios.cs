/*
 * Holds the fixed catalog of aim-training scenarios, along with lookups and the text lines that
 * describe how each scenario is scored. `All` is the catalog: `Get` scans it by id, and `InGroup`
 * filters it by the group strings listed in `Groups`. `Benchmark` and `Last` are id sets kept next
 * to the catalog. `Scoring` builds its lines from the scenario's `Kind` and adds a headshot line
 * when `Headshots` agrees. `Headshots` first checks the scenario's own multiplier, then gun
 * exclusions, and finally falls back to reading the scene weapon's `headMultiplier` through
 * `Game.FindWeapon`, caching the result per gun. The ramp constants and `RampHeight` feed the two
 * sawed-off entries.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Cymerio.AimTrainer
{
    /// <summary>
    /// Holds only static data and pure lookups, apart from the lazily filled `headDamage` cache,
    /// which every caller shares.
    /// </summary>
    internal static class Scenarios
    {
        /// <summary>
        /// `InGroup` matches these strings exactly and case-sensitively, so every
        /// `ScenarioDef.Group` in `All` has to be spelled the same way. Each of the three values is
        /// used by at least one entry.
        /// </summary>
        public static readonly string[] Groups = new[] { "clicking", "tracking", "switching" };

        /// <summary>
        /// Holds 18 ids, six from each group in `All`: six clicking, six tracking and six
        /// switching. A `HashSet` gives constant-time membership tests, and writing the same id
        /// twice would store it once.
        /// </summary>
        public static readonly HashSet<ScenarioId> Benchmark = new HashSet<ScenarioId>
        {
            ScenarioId.GroundClicking, ScenarioId.PasuClicking, ScenarioId.FgTargets,
            ScenarioId.SmithClicking, ScenarioId.SmithPeek, ScenarioId.FgRandom,
            ScenarioId.CloseStrafes, ScenarioId.Tracking, ScenarioId.KusmaStrafes,
            ScenarioId.EvolvedTracking, ScenarioId.LeapTracking, ScenarioId.GroundPlaza,
            ScenarioId.Switching, ScenarioId.FrogKilla, ScenarioId.KusmaSwitch,
            ScenarioId.Switch360, ScenarioId.TwoTargets, ScenarioId.BounceHouse,
        };

        /// <summary>
        /// Array order matters in two places. `Get` falls back to index 0 (ground strafes) for an
        /// unknown id, and `InGroup` returns entries in this order. Ids are unique across all 34
        /// entries; because `Get` returns the first match, a repeated id would hide the later
        /// entry. Fields left unset take the `ScenarioDef` defaults. `Kind`, not `Group`, decides
        /// the scoring text. For example, both sawed-off entries sit in "clicking" but use
        /// `ScoreKind.Track`, so `Scoring` lists per-hit points and no accuracy penalty for them.
        /// Entries marked `OneShot` skip the weapon-based headshot check in `HeadDamage`.
        /// </summary>
        public static readonly ScenarioDef[] All = new[] {
            new ScenarioDef { Id = ScenarioId.GroundClicking, Title = "silenzzio ground strafes", Group = "clicking", Kind = ScoreKind.Kills,
                Gun = GunKind.Click, Dual = true, HealthMult = 2f, Rules = 2,
                HalfW = 22f, Back = 6f, Front = 34f,
                ZoneMin = new Vector2(-18f, 10f), ZoneMax = new Vector2(18f, 30f),
                MinDist = 12f, MaxDist = 30f, Count = 3,
                Move = new Dodge { TapMin = 0.24f, TapMax = 0.75f, Long = 0.22f, Circle = 0.10f,
                    Walk = 0.18f, MinFlip = 0.35f, ByRange = 0.2f, HoldRange = true } },
            new ScenarioDef { Id = ScenarioId.PasuClicking, Title = "silenzzio jump strafes", Group = "clicking", Kind = ScoreKind.Kills,
                Gun = GunKind.Click, Dual = true, HealthMult = 2f,
                HalfW = 17f, Back = 6f, Front = 25f,
                ZoneMin = new Vector2(-13f, 6f), ZoneMax = new Vector2(13f, 21f),
                MinDist = 7f, MaxDist = 20f, Count = 2,
                Move = new Dodge { TapMin = 0.20f, TapMax = 0.60f, Long = 0.14f, Circle = 0.14f,
                    Slide = 0.07f, Jump = 0.40f, Crouch = 0.02f, Walk = 0.08f, SideSlides = true } },
            new ScenarioDef { Id = ScenarioId.FgTargets, Title = "fg circle strafes", Group = "clicking", Kind = ScoreKind.Kills,
                Gun = GunKind.FG, HalfW = 26f, Back = 6f, Front = 30f,
                ZoneMin = new Vector2(-22f, 2f), ZoneMax = new Vector2(22f, 26f),
                MinDist = 9f, MaxDist = 20f, Count = 2,
                Move = new Dodge { TapMin = 0.35f, TapMax = 0.8f, Long = 0.22f, Circle = 0.5f,
                    Jump = 0.14f, Crouch = 0.03f } },
            new ScenarioDef { Id = ScenarioId.FgFlick, Title = "fg reflex flicks", Group = "clicking", Kind = ScoreKind.Kills,
                Gun = GunKind.FG, Rules = 2, HalfW = 26f, Back = 6f, Front = 26f,
                ZoneMin = new Vector2(-23f, 1f), ZoneMax = new Vector2(23f, 23f), MinDist = 10f, MaxDist = 18f,
                Move = new Dodge { Speed = 5f } },
            new ScenarioDef { Id = ScenarioId.SmithClicking, Title = "smith ground strafes", Group = "clicking", Kind = ScoreKind.Kills,
                Gun = GunKind.Smith, HalfW = 22f, Back = 6f, Front = 28f,
                ZoneMin = new Vector2(-18f, 8f), ZoneMax = new Vector2(18f, 24f),
                MinDist = 9f, MaxDist = 24f, Count = 3,
                Move = new Dodge { TapMin = 0.25f, TapMax = 0.8f, Long = 0.28f, Circle = 0.10f,
                    Slide = 0.02f, Jump = 0.05f, Crouch = 0.04f, Walk = 0.22f } },
            new ScenarioDef { Id = ScenarioId.SmithPeek, Title = "smith peeks", Group = "clicking", Kind = ScoreKind.Kills,
                Gun = GunKind.Smith, HalfW = 20f, Back = 8f, Front = 28f,
                ZoneMin = new Vector2(-17f, 8f), ZoneMax = new Vector2(17f, 26f),
                MinDist = 4f, MaxDist = 30f, Count = 1,
                Start = new Vector3(0f, 0f, -3f), Peek = true, Free = true,
                OneShot = true, HeadMult = 1.5f,
                Move = new Dodge { TapMin = 0.40f, TapMax = 0.95f, Long = 0.30f, Circle = 0.28f,
                    Slide = 0.02f, Jump = 0.06f, Crouch = 0.04f, Walk = 0.25f } },
            new ScenarioDef { Id = ScenarioId.RevolverPeek, Title = "revolver peeks", Group = "clicking", Kind = ScoreKind.Kills,
                Gun = GunKind.Revolver, Dual = true, OneShot = true,
                HalfW = 20f, Back = 8f, Front = 28f,
                ZoneMin = new Vector2(-17f, 8f), ZoneMax = new Vector2(17f, 26f),
                MinDist = 4f, MaxDist = 30f, Count = 1,
                Start = new Vector3(0f, 0f, -3f), Peek = true, Free = true,
                Move = new Dodge { TapMin = 0.40f, TapMax = 0.95f, Long = 0.30f, Circle = 0.28f,
                    Slide = 0.02f, Jump = 0.06f, Crouch = 0.04f, Walk = 0.25f } },
            new ScenarioDef { Id = ScenarioId.RevolverLeap, Title = "revolver leap flicks", Group = "clicking", Kind = ScoreKind.Kills,
                Gun = GunKind.Revolver, Dual = true, OneShot = true,
                HalfW = 22f, Back = 6f, Front = 24f,
                ZoneMin = new Vector2(-19f, 13f), ZoneMax = new Vector2(19f, 21f), MinDist = 7f, MaxDist = 17f, Count = 1,
                Start = new Vector3(0f, 0f, 2f), Move = new Dodge() },
            new ScenarioDef { Id = ScenarioId.RevolverAscended, Title = "revolver ascended", Group = "clicking", Kind = ScoreKind.Kills,
                Gun = GunKind.Revolver, Dual = true, HalfW = 16f, Back = 6f, Front = 28f,
                WallH = 13f, ZoneMin = new Vector2(-13f, 12.5f), ZoneMax = new Vector2(13f, 23.4f), MinDist = 0f, MaxDist = 999f,
                Tiers = true, Count = 3,
                Move = new Dodge { TapMin = 0.25f, TapMax = 0.7f, Long = 0.2f } },
            new ScenarioDef { Id = ScenarioId.SawedFlat, Title = "double sawed off flat", Group = "clicking", Kind = ScoreKind.Track,
                Gun = GunKind.SawedOff, Dual = true, HalfW = 6.3f * 2f, Back = RampBack, Front = RampFront,
                ZoneMin = new Vector2(-9.9f, 2.7f), ZoneMax = new Vector2(9.9f, 11.7f), MinDist = 1.8f * 2f, MaxDist = 4.05f * 2f,
                Move = new Dodge { TapMin = 0.12f, TapMax = 0.32f, Long = 0.03f, Circle = 0.06f,
                    Slide = 0.45f, SlideAny = 0.45f, Jump = 0.25f, Crouch = 0.02f } },
            new ScenarioDef { Id = ScenarioId.SawedRamp, Title = "double sawed off ramp", Group = "clicking", Kind = ScoreKind.Track,
                Gun = GunKind.SawedOff, Dual = true, Ramp = true, HalfW = 6.3f * 2f, Back = RampBack, Front = RampFront, WallH = 15f,
                ZoneMin = new Vector2(-9.9f, 2.7f), ZoneMax = new Vector2(9.9f, 11.7f), MinDist = 1.8f * 2f, MaxDist = 4.05f * 2f,
                Start = new Vector3(0f, RampHeight(0f) + 0.05f, 0f),
                Move = new Dodge { TapMin = 0.12f, TapMax = 0.35f, Long = 0.05f, Circle = 0.15f,
                    Slide = 0.20f, SlideAny = 0.30f, Jump = 0.06f, Crouch = 0.03f, Walk = 0.06f } },
            new ScenarioDef { Id = ScenarioId.CloseStrafes, Title = "yangtse close strafes", Group = "tracking", Kind = ScoreKind.Track,
                Gun = GunKind.Yangtse, HeadMult = 2f, HalfW = 14f, Back = 6f, Front = 16f,
                ZoneMin = new Vector2(-11f, 3f), ZoneMax = new Vector2(11f, 13f), MinDist = 5f, MaxDist = 8f,
                Move = new Dodge { TapMin = 0.18f, TapMax = 0.55f, Long = 0.05f, Circle = 0.16f,
                    Slide = 0.05f, Jump = 0.08f, Walk = 0.08f, Smooth = true, SideSlides = true } },
            new ScenarioDef { Id = ScenarioId.Tracking, Title = "yangtse mid strafes", Group = "tracking", Kind = ScoreKind.Track,
                Gun = GunKind.Yangtse, HeadMult = 2f, HalfW = 18f, Back = 6f, Front = 24f,
                ZoneMin = new Vector2(-15f, 7f), ZoneMax = new Vector2(15f, 21f), MinDist = 9f, MaxDist = 16f,
                Move = new Dodge { TapMin = 0.22f, TapMax = 0.65f, Long = 0.07f, Circle = 0.18f,
                    Slide = 0.05f, Jump = 0.12f, Crouch = 0.06f, SideSlides = true } },
            new ScenarioDef { Id = ScenarioId.KusmaStrafes, Title = "kusma far strafes", Group = "tracking", Kind = ScoreKind.Track,
                Gun = GunKind.Kusma, HeadMult = 2f, HalfW = 24f, Back = 6f, Front = 38f,
                ZoneMin = new Vector2(-20f, 18f), ZoneMax = new Vector2(20f, 35f), MinDist = 20f, MaxDist = 32f,
                Move = new Dodge { TapMin = 0.22f, TapMax = 0.7f, Long = 0.08f, Circle = 0.12f,
                    Jump = 0.1f, Crouch = 0.05f, Walk = 0.08f } },
            new ScenarioDef { Id = ScenarioId.EvolvedTracking, Title = "kusma ascended", Group = "tracking", Kind = ScoreKind.Track,
                Gun = GunKind.Kusma, HeadMult = 2f, HalfW = 16f, Back = 6f, Front = 28f, WallH = 13f,
                ZoneMin = new Vector2(-13f, 12.5f), ZoneMax = new Vector2(13f, 23.4f), MinDist = 0f, MaxDist = 999f,
                Tiers = true,
                Move = new Dodge { TapMin = 0.2f, TapMax = 0.65f, Long = 0.2f, Crouch = 0.04f } },
            new ScenarioDef { Id = ScenarioId.LeapTracking, Title = "ar leaptrack", Group = "tracking", Kind = ScoreKind.Track,
                Gun = GunKind.AR, HalfW = 23.4f, Back = 14.4f, Front = 27f,
                ZoneMin = new Vector2(-20.7f, -11.7f), ZoneMax = new Vector2(20.7f, 24.3f), MinDist = 5.4f, MaxDist = 19.8f, WallH = 13f,
                Move = new Dodge { TapMin = 0.18f, TapMax = 0.5f, Jump = 0.08f } },
            new ScenarioDef { Id = ScenarioId.GroundPlaza, Title = "ar ground plaza", Group = "tracking", Kind = ScoreKind.Track,
                Gun = GunKind.AR, HeadMult = 2f, Rules = 2, HalfW = 26f, Back = 6f, Front = 30f,
                ZoneMin = new Vector2(-22f, 8f), ZoneMax = new Vector2(22f, 26f), MinDist = 10f, MaxDist = 19f,
                Centered = true, Stay = 12.75f, Gap = 3f,
                Move = new Dodge { Speed = 8f, TapMin = 0.20f, TapMax = 0.55f, Long = 0.10f, Circle = 0.06f, Smooth = true } },
            new ScenarioDef { Id = ScenarioId.YangtseFloat, Title = "yangtse float track", Rules = 2, Float = true, Group = "tracking", Kind = ScoreKind.Track,
                Gun = GunKind.Yangtse, Dual = true, HeadMult = 2f, HalfW = 20f, Back = 6f, Front = 22f, WallH = 14f,
                ZoneMin = new Vector2(-17f, 6f), ZoneMax = new Vector2(17f, 19f), MinDist = 7f, MaxDist = 16f,
                Move = new Dodge { TapMin = 0.22f, TapMax = 0.7f } },
            new ScenarioDef { Id = ScenarioId.Switching, Title = "smg speed switching", Group = "switching", Kind = ScoreKind.Clear,
                Gun = GunKind.Track, HalfW = 19.8f, Back = 5.4f, Front = 20.7f,
                ZoneMin = new Vector2(-17.1f, 5.4f), ZoneMax = new Vector2(17.1f, 18f),
                MinDist = 6.3f, MaxDist = 17.1f, Count = 3, Dual = true, Spread = 0.72f * 15f,
                Move = new Dodge { TapMin = 0.2f, TapMax = 0.65f, Long = 0.18f, Circle = 0.14f,
                    Slide = 0.05f, Jump = 0.1f, Crouch = 0.05f, Walk = 0.12f, SideSlides = true } },
            new ScenarioDef { Id = ScenarioId.FrogKilla, Title = "smg frog killa", Group = "switching", Kind = ScoreKind.Clear,
                Gun = GunKind.Track, Dual = true, HalfW = 19.8f, Back = 5.4f, Front = 19.8f, WallH = 13f,
                ZoneMin = new Vector2(-17f, 2.5f), ZoneMax = new Vector2(17f, 17f), MinDist = 4f, MaxDist = 13f,
                Count = 4, Spread = 0.4f * 15f,
                Move = new Dodge { TapMin = 0.18f, TapMax = 0.5f, Jump = 0.08f, LeapScale = 0.6f } },
            new ScenarioDef { Id = ScenarioId.KusmaSwitch, Title = "kusma reactive switching", Group = "switching", Kind = ScoreKind.Clear,
                Gun = GunKind.Kusma, HalfW = 20f, Back = 6f, Front = 18f,
                ZoneMin = new Vector2(-17f, 1f), ZoneMax = new Vector2(17f, 15f), MinDist = 5f, MaxDist = 14f, Count = 3,
                Spread = 7f,
                Move = new Dodge { TapMin = 0.16f, TapMax = 0.5f, Long = 0.14f, Circle = 0.20f,
                    Slide = 0.08f, Jump = 0.14f, Crouch = 0.06f, Walk = 0.08f } },
            new ScenarioDef { Id = ScenarioId.Switch360, Title = "kusma 360 switching", Group = "switching", Kind = ScoreKind.Clear,
                Gun = GunKind.Kusma, HalfW = 18f, Back = 18f, Front = 18f,
                ZoneMin = new Vector2(-15f, -15f), ZoneMax = new Vector2(15f, 15f), MinDist = 5f, MaxDist = 13f, Count = 5,
                Move = new Dodge { TapMin = 0.18f, TapMax = 0.55f, Long = 0.16f, Circle = 0.18f,
                    Slide = 0.05f, Jump = 0.12f, Crouch = 0.05f, Walk = 0.12f } },
            new ScenarioDef { Id = ScenarioId.TwoTargets, Title = "ar two targets", Group = "switching", Kind = ScoreKind.Clear,
                Gun = GunKind.AR, HalfW = 22f, Back = 6f, Front = 26f,
                ZoneMin = new Vector2(-18f, 7f), ZoneMax = new Vector2(18f, 22f), MinDist = 8f, MaxDist = 20f,
                Count = 2, Spread = 8f,
                Move = new Dodge { TapMin = 0.18f, TapMax = 0.9f, Long = 0.25f, Circle = 0.12f,
                    Slide = 0.12f, SlideAny = 0.15f, LongSlide = 0.6f, Crouch = 0.03f, Smooth = true } },
            new ScenarioDef { Id = ScenarioId.BounceHouse, Title = "ar bounce house", Group = "switching", Kind = ScoreKind.Clear,
                Gun = GunKind.AR, HalfW = 22f, Back = 6f, Front = 26f, WallH = 13f,
                ZoneMin = new Vector2(-19f, 4f), ZoneMax = new Vector2(19f, 23f), MinDist = 6f, MaxDist = 19f,
                Count = 4, Spread = 6f,
                Move = new Dodge { TapMin = 0.2f, TapMax = 0.65f, Long = 0.18f, Circle = 0.14f,
                    Slide = 0.06f, Crouch = 0.04f, LeapScale = 0.8f, Smooth = true } },
            new ScenarioDef { Id = ScenarioId.YangtseDuo, Title = "yangtse duo ts", Group = "switching", Kind = ScoreKind.Clear,
                Gun = GunKind.Yangtse, Dual = true, HalfW = 20f, Back = 6f, Front = 20f,
                ZoneMin = new Vector2(-15f, 6f), ZoneMax = new Vector2(15f, 17f), MinDist = 7f, MaxDist = 15f,
                Count = 2, Spread = 9f,
                Move = new Dodge { TapMin = 0.16f, TapMax = 0.55f, Long = 0.15f, Circle = 0.15f,
                    Slide = 0.08f, Jump = 0.12f, Crouch = 0.05f, Smooth = true } },
            new ScenarioDef { Id = ScenarioId.SniperMoving, Title = "m2000 far strafes", Group = "clicking", Kind = ScoreKind.Kills,
                Gun = GunKind.Sniper, HalfW = 26f, Back = 6f, Front = 70f, WallH = 10f,
                ZoneMin = new Vector2(-22f, 28f), ZoneMax = new Vector2(22f, 66f), MinDist = 28f, MaxDist = 68f,
                Count = 2,
                Move = new Dodge { TapMin = 0.25f, TapMax = 0.9f, Long = 0.25f, Circle = 0.10f,
                    Slide = 0.04f, Jump = 0.10f, Crouch = 0.10f, Walk = 0.25f } },
            new ScenarioDef { Id = ScenarioId.Quickscopes, Title = "m2000 close quickscopes", Group = "clicking", Kind = ScoreKind.Kills,
                Gun = GunKind.Sniper, HalfW = 18f, Back = 18f, Front = 18f,
                ZoneMin = new Vector2(-15f, -15f), ZoneMax = new Vector2(15f, 15f), MinDist = 6f, MaxDist = 15f, Count = 4,
                Move = new Dodge { TapMin = 0.2f, TapMax = 0.7f, Long = 0.2f, Circle = 0.15f,
                    Slide = 0.05f, Jump = 0.12f, Crouch = 0.08f, Walk = 0.15f } },
            new ScenarioDef { Id = ScenarioId.KusmaUneven, Title = "kusma uneven strafes", Group = "tracking", Kind = ScoreKind.Track,
                Gun = GunKind.Kusma, HeadMult = 2f, Bumps = true, HalfW = 17f, Back = 6f, Front = 19f,
                ZoneMin = new Vector2(-14f, 4f), ZoneMax = new Vector2(14f, 15f), MinDist = 5f, MaxDist = 10f,
                Move = new Dodge { TapMin = 0.16f, TapMax = 0.45f, Long = 0.06f, Circle = 0.14f,
                    Slide = 0.04f, Jump = 0.06f, Crouch = 0.03f, Smooth = true, SideSlides = true } },
            new ScenarioDef { Id = ScenarioId.KusmaUnevenFar, Title = "kusma uneven far strafes", Group = "tracking", Kind = ScoreKind.Track,
                Gun = GunKind.Kusma, HeadMult = 2f, FarBumps = true, HalfW = 24f, Back = 6f, Front = 38f,
                ZoneMin = new Vector2(-20f, 18f), ZoneMax = new Vector2(20f, 35f), MinDist = 20f, MaxDist = 32f,
                Move = new Dodge { TapMin = 0.28f, TapMax = 0.8f, Long = 0.1f, MinFlip = 0.22f, SmoothChance = 0.2f } },
            new ScenarioDef { Id = ScenarioId.YangtseAirSwitch, Title = "yangtse air switching", Rules = 2, Group = "switching", Kind = ScoreKind.Clear,
                Gun = GunKind.Yangtse, Dual = true, HalfW = 20f, Back = 6f, Front = 22f, WallH = 14f,
                ZoneMin = new Vector2(-17f, 6f), ZoneMax = new Vector2(17f, 19f), MinDist = 7f, MaxDist = 16f,
                Count = 3, Spread = 7f, Float = true,
                Move = new Dodge { TapMin = 0.22f, TapMax = 0.7f } },
            new ScenarioDef { Id = ScenarioId.FgDoubleJump, Title = "fg double jump", Group = "clicking", Kind = ScoreKind.Kills,
                Gun = GunKind.FG, DoubleJump = true, HalfW = 24f, Back = 6f, Front = 26f, WallH = 13f,
                ZoneMin = new Vector2(-21f, 5f), ZoneMax = new Vector2(21f, 22f), MinDist = 8f, MaxDist = 20f,
                Count = 2, Spread = 7f,
                Move = new Dodge { TapMin = 0.18f, TapMax = 0.5f } },
            new ScenarioDef { Id = ScenarioId.FgPillars, Title = "fg pillar flicks", Group = "clicking", Kind = ScoreKind.Kills,
                Gun = GunKind.FG, Columns = true, HalfW = 16f, Back = 6f, Front = 22f,
                WallH = 9f, ZoneMin = new Vector2(-12f, 14f), ZoneMax = new Vector2(12f, 17f), MinDist = 0f, MaxDist = 999f,
                Count = 3, Spread = 0f,
                Move = new Dodge() },
            new ScenarioDef { Id = ScenarioId.FgRandom, Title = "fg random flicks", Group = "clicking", Kind = ScoreKind.Kills,
                Gun = GunKind.FG, HalfW = 26f, Back = 6f, Front = 26f,
                ZoneMin = new Vector2(-23f, 1f), ZoneMax = new Vector2(23f, 23f), MinDist = 5f, MaxDist = 15f,
                FlickMin = 15f, FlickMax = 70f, Teleport = true,
                Move = new Dodge { TapMin = 0.25f, TapMax = 0.7f, Long = 0.1f, Walk = 0.05f } },
            new ScenarioDef { Id = ScenarioId.YangtseSuperClose, Title = "yangtse super close strafes", Group = "tracking", Kind = ScoreKind.Track,
                Gun = GunKind.Yangtse, HeadMult = 2f, HalfW = 12f, Back = 6f, Front = 12f,
                ZoneMin = new Vector2(-9f, 1.5f), ZoneMax = new Vector2(9f, 8f), MinDist = 2.5f, MaxDist = 4.5f,
                Move = new Dodge { TapMin = 0.2f, TapMax = 0.6f, Long = 0.06f, Circle = 0.10f,
                    Walk = 0.06f, Smooth = true, HoldRange = true } },
        };

        /// <summary>
        /// Lists the two sniper scenarios and the two sawed-off scenarios. None of these four ids
        /// is in `Benchmark`, and each has an entry in `All`.
        /// </summary>
        public static readonly HashSet<ScenarioId> Last = new HashSet<ScenarioId>
        {
            ScenarioId.SniperMoving, ScenarioId.Quickscopes, ScenarioId.SawedFlat, ScenarioId.SawedRamp,
        };

        /// <summary>
        /// These are compile-time constants, which is why `All` can use them even though they are
        /// declared later in the class. A `static readonly` field read from an earlier initializer
        /// would still hold zero at that point. The values are `RampRise` = 7.5, `RampBack` = 5.4
        /// and `RampFront` = 14.4.
        /// </summary>
        public const float RampRise = 0.5f * 15f, RampBack = 0.36f * 15f, RampFront = 0.96f * 15f;
        /// <summary>
        /// The height grows linearly with z and is zero at z = -(`RampBack` + 0.5) = -5.9. It gains
        /// `RampRise`/20.8 per unit, so it reaches 7.5 at z = 14.9. Examples: z = 0 gives 7.5 × 5.9
        /// / 20.8 ≈ 2.13, which is where the sawed-off ramp start gets its height before its +0.05.
        /// The back edge z = -5.4 gives about 0.18, and the front edge z = 14.4 gives about 7.32.
        /// Nothing clamps the result, so z below -5.9 returns a negative height.
        /// </summary>
        public static float RampHeight(float z) { return RampRise * (z + RampBack + 0.5f) / 20.8f; }

        /// <summary>
        /// Runs a linear search over the 34 entries. It never returns null: an id with no entry
        /// silently yields `All[0]` instead of failing, so a wrong id shows up as ground strafes
        /// rather than as an error.
        /// </summary>
        public static ScenarioDef Get(ScenarioId id)
        {
            foreach (var d in All) if (d.Id == id) return d;
            return All[0];
        }
        /// <summary>
        /// Builds a new list on every call, so callers may modify it freely. An unknown or
        /// differently cased group name gives an empty list, not null.
        /// </summary>
        public static List<ScenarioDef> InGroup(string g)
        {
            var l = new List<ScenarioDef>();
            foreach (var d in All) if (d.Group == g) l.Add(d);
            return l;
        }

        /// <summary>
        /// Produces display lines, two from `Kind` plus an optional third. Example: yangtse close
        /// strafes is `Track` with `HeadMult` 2, so it yields the rounded `Trainer.PerHit` followed
        /// by " per hit", then "no accuracy penalty", then "headshot multiplier". A `Kind` outside
        /// the three cases adds nothing in the switch, leaving at most the headshot line.
        /// </summary>
        public static List<string> Scoring(ScenarioDef d)
        {
            var l = new List<string>();
            switch (d.Kind)
            {
                case ScoreKind.Kills: l.Add("100 per kill"); l.Add("accuracy penalty"); break;
                case ScoreKind.Clear: l.Add("100 per kill"); l.Add("small accuracy penalty"); break;
                // The per-hit value is read from `Trainer` each time this runs, so the text
                // follows any change to `PerHit`. Only the whole-number rounding from `Fmt` is
                // shown.
                case ScoreKind.Track: l.Add(Fmt(Trainer.PerHit) + " per hit"); l.Add("no accuracy penalty"); break;
            }
            if (Headshots(d)) l.Add("headshot multiplier");
            return l;
        }
        /// <summary>
        /// `Mathf.RoundToInt` rounds halves to the nearest even integer, so 2.5 becomes "2" and 3.5
        /// becomes "4". The invariant culture keeps the digits free of locale-specific formatting.
        /// </summary>
        static string Fmt(float v) { return UnityEngine.Mathf.RoundToInt(v).ToString(System.Globalization.CultureInfo.InvariantCulture); }

        /// <summary>
        /// Caches each gun's weapon `headMultiplier` after the first successful lookup. Entries are
        /// never removed, so a later change to a weapon's multiplier is not seen. Failed lookups
        /// are not stored and are retried on the next call.
        /// </summary>
        static readonly Dictionary<GunKind, float> headDamage = new Dictionary<GunKind, float>();
        /// <summary>
        /// Answers whether the scene weapon for the scenario's gun deals extra head damage. It is
        /// the last stage of `Headshots` and is only reached for guns not excluded there.
        /// </summary>
        static bool HeadDamage(ScenarioDef d)
        {
            // One-shot scenarios and `Track` scenarios return false without touching the scene, so
            // their guns are never looked up or cached here.
            if (d.OneShot || (d.Kind != ScoreKind.Kills && d.Kind != ScoreKind.Clear)) return false;
            float m;
            // On a cache miss, the gun's display name from `WeaponName` is resolved to a scene
            // object, and the `Weapon` component on that object supplies the multiplier.
            if (!headDamage.TryGetValue(d.Gun, out m))
            {
                var wp = Game.FindWeapon(WeaponName(d.Gun));
                var w = wp != null ? wp.GetComponent<Weapon>() : null;
                // When the object or component is missing, the method returns false without
                // caching anything, so a weapon that appears later is still picked up on a
                // following call.
                if (w == null) return false;
                m = w.headMultiplier;
                headDamage[d.Gun] = m;
            }
            // The comparison is strict, so a multiplier of exactly 1 counts as no headshot bonus.
            return m > 1f;
        }

        /// <summary>
        /// Supplies the names `HeadDamage` passes to `Game.FindWeapon`. `GunKind.Track`, used by
        /// the two smg switching scenarios, has no case of its own and reaches the default branch,
        /// as does any other kind not listed.
        /// </summary>
        public static string WeaponName(GunKind g)
        {
            switch (g)
            {
                case GunKind.Click: return "Silenzzio";
                case GunKind.Sniper: return "M2000";
                case GunKind.Smith: return "Smith Carbine";
                case GunKind.Revolver: return "Revolver";
                case GunKind.FG: return "FG4";
                case GunKind.Kusma: return "Kusma";
                case GunKind.Yangtse: return "Yangtse";
                case GunKind.SawedOff: return "Sawed Off";
                case GunKind.Havoc: return "Havoc";
                case GunKind.Shotgun: return "Shotgun";
                case GunKind.Rocket: return "Rocket Launcher";
                case GunKind.Flamberge: return "Flamberge";
                case GunKind.Webley: return "Webley";
                case GunKind.Lightning: return "Prophet";
                case GunKind.AR: return "AR15";
                default: return "SMG";
            }
        }

        /// <summary>
        /// Returns true for nine gun kinds. Click, `Kusma`, `Yangtse`, `AR`, `Track`, `Rocket` and
        /// `Lightning` return false.
        /// </summary>
        public static bool Vanilla(GunKind g)
        {
            return g == GunKind.Sniper || g == GunKind.Smith || g == GunKind.Revolver || g == GunKind.FG
                || g == GunKind.SawedOff || g == GunKind.Havoc || g == GunKind.Shotgun || g == GunKind.Flamberge || g == GunKind.Webley;
        }

        /// <summary>
        /// Returns true for five kinds: `Sniper`, `Smith`, `SawedOff`, `Havoc` and `Lightning`.
        /// </summary>
        public static bool AlwaysVisible(GunKind g)
        {
            return g == GunKind.Sniper || g == GunKind.Smith || g == GunKind.SawedOff
                || g == GunKind.Havoc || g == GunKind.Lightning;
        }

        /// <summary>
        /// `Headshots` consults this only after its `HeadMult` check. A scenario's own multiplier
        /// therefore overrides it: ar ground plaza uses `AR` but still reports headshots.
        /// </summary>
        public static bool NoHeadshots(GunKind g)
        {
            return g == GunKind.SawedOff || g == GunKind.Havoc || g == GunKind.Shotgun
                || g == GunKind.Track || g == GunKind.AR;
        }

        /// <summary>
        /// `AR` is the only kind that returns true.
        /// </summary>
        public static bool KeepsRecoil(GunKind g) { return g == GunKind.AR; }

        /// <summary>
        /// Decides in three stages, and the first stage that gives an answer wins. Examples: smith
        /// peeks (`Kills`, `HeadMult` 1.5) is true at the first stage. Ar two targets is `Clear`,
        /// so the first stage cannot apply, and `AR` being in `NoHeadshots` makes it false. Kusma
        /// reactive switching is also `Clear`, but its gun is not excluded, so the result comes
        /// from the `Kusma` weapon's multiplier.
        /// </summary>
        public static bool Headshots(ScenarioDef d)
        {
            // A scenario multiplier above 1 settles the answer for `Track` and `Kills` scenarios
            // without any weapon lookup. `Clear` scenarios always go on to the next checks.
            if (d.HeadMult > 1f && (d.Kind == ScoreKind.Track || d.Kind == ScoreKind.Kills)) return true;
            // These exclusions are checked before the scene lookup, so the sniper, revolver peeks
            // and the guns in `NoHeadshots` never reach `HeadDamage` or its cache.
            if (d.Gun == GunKind.Sniper || d.Id == ScenarioId.RevolverPeek || NoHeadshots(d.Gun)) return false;
            // What remains depends on the live weapon's multiplier. `HeadDamage` itself also
            // returns false for `Track` and one-shot scenarios.
            return HeadDamage(d);
        }
    }
}
