/*
 * Plain data with no behaviour: ScenarioDef holds one scenario's settings, and its Move field
 * carries a Dodge with that scenario's bot movement tuning.
 */
using UnityEngine;

namespace Cymerio.AimTrainer {
    /// <summary>
    /// How a live bot moves across its lane in a scenario.
    /// </summary>
    internal sealed class Dodge {
        public float Speed = 8.5f;
        public float Long;
        public float Circle;
        public float Slide;
        public float Jump;
        public float Crouch;
        public float TapMin = 0.14f;
        public float TapMax = 0.5f;

        public float Walk;
        public float SlideAny;
        public float LongSlide;
        public float ByRange;
        public bool HoldRange;

        public bool Smooth;
        public bool SideSlides;
        public float SmoothChance = .4f;
        public float MinFlip;
        public float LeapScale = 1f;
    }

    internal sealed class ScenarioDef {
        /// <summary>
        /// Id keys the leaderboard's status lines and board links, and its ToString text is sent as
        /// the scenario field and signed into the proof, so renaming an enum value changes what the
        /// site receives.
        /// </summary>
        public ScenarioId Id;
        public string Title;
        public string Group;
        public ScoreKind Kind;
        public GunKind Gun;
        public float HalfW, Back, Front;
        public Vector2 ZoneMin, ZoneMax;
        public float MinDist, MaxDist;
        public int Count = 1;
        public float HeadMult = 1f, HealthMult = 1f;
        public Vector3 Start;
        public bool Tiers;
        public bool Peek;
        public bool Free;
        public bool OneShot;
        public bool Dual;
        public bool Ramp;
        public bool Bumps;
        public bool FarBumps;
        public bool Float;
        public bool LeapWalls;
        public bool DoubleJump;
        public bool Columns;
        public bool Centered;
        public float Stay;
        public float Gap;
        public bool Teleport;
        /// <summary>
        /// Move has no initializer, so it stays null unless a scenario sets it.
        /// </summary>
        public Dodge Move;
        public float FlickMin, FlickMax;
        public float WallH = 8f;
        /// <summary>
        /// Rules is sent unquoted in the submit body and is part of the signed proof string, so
        /// changing it changes both the body and the signature.
        /// </summary>
        public int Rules = 1;
        public float Spread = 4f;
    }
}
