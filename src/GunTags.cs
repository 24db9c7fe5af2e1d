/*
 * Keeps a table of trainer gun kinds per weapon and adjusts each weapon once, on its first tag, by
 * scaling its fire interval, spread, head multiplier or animation punch to suit its kind. Pattern
 * and PelletDirection give shotgun-family guns a fixed ring pattern: the caller gets the tightness
 * from Pattern, then calls PelletDirection once per pellet within a frame, and a frame and index
 * pair kept per gun counts the pellets. The tables are keyed by weapon objects and are pruned of
 * destroyed ones once more than 64 are tagged.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Cymerio
{
    /// <summary>
    /// Which drop-in gun each weapon in the trainer belongs to, so the slots can be tuned per kind without touching any shared code.
    /// </summary>
    internal static class GunTags
    {
        private static readonly Dictionary<Weapon, AimTrainer.GunKind> kinds = new Dictionary<Weapon, AimTrainer.GunKind>();
        /// <summary>
        /// Weapons whose SetUp has already run. This is kept apart from kinds so a retag can change
        /// the kind without scaling the same weapon again.
        /// </summary>
        private static readonly HashSet<Weapon> setUp = new HashSet<Weapon>();
        /// <summary>
        /// AccessTools.Field yields null when the field is absent, and SetUp checks for that before
        /// using these.
        /// </summary>
        private static readonly FieldInfo PunchField = AccessTools.Field(typeof(Weapon), "animationPunch");
        private static readonly FieldInfo ForeArmPunchField = AccessTools.Field(typeof(Weapon), "foreArmAnimationPunch");
        // The game's own pellet count and spread.
        private static readonly AccessTools.FieldRef<Shotgun, int> Pellets = AccessTools.FieldRefAccess<Shotgun, int>("bulletAmount");
        private static readonly AccessTools.FieldRef<Shotgun, float> Spread = AccessTools.FieldRefAccess<Shotgun, float>("spread");
        /// <summary>
        /// Per gun, the frame of the last pellet and the index the next pellet will take.
        /// </summary>
        private static readonly Dictionary<Weapon, int> pelletFrame = new Dictionary<Weapon, int>();
        private static readonly Dictionary<Weapon, int> pelletIndex = new Dictionary<Weapon, int>();

        public static void Tag(Weapon w, AimTrainer.GunKind kind)
        {
            if (w == null) return;
            kinds[w] = kind;
            // Retagging a weapon updates its kind but returns here, so SetUp's multiplications
            // never stack; a rocket's fire interval is scaled by 2.2 only once.
            if (!setUp.Add(w)) return;
            SetUp(w, kind);
            // Pruning runs only when a new weapon is tagged while more than 64 are held.
            if (kinds.Count > 64) Prune();
        }

        public static bool TryKind(Weapon w, out AimTrainer.GunKind kind)
        {
            kind = AimTrainer.GunKind.None;
            return w != null && kinds.TryGetValue(w, out kind);
        }

        public static AimTrainer.GunKind KindOf(Weapon w) { AimTrainer.GunKind k; return TryKind(w, out k) ? k : AimTrainer.GunKind.None; }

        private static void SetUp(Weapon w, AimTrainer.GunKind kind)
        {
            switch (kind)
            {
                case AimTrainer.GunKind.Yangtse:
                    Game.SetField(w, "instantComebackOnFire", true);
                    break;
                case AimTrainer.GunKind.Track:
                    Game.SetField(w, "instantComebackOnFire", true);
                    // Dividing the interval by 0.9 slows fire to 90% of the rate: 0.1 s becomes
                    // about 0.111 s.
                    w.timeBetweenFire /= 0.9f;
                    w.headMultiplier = 1f;
                    break;
                case AimTrainer.GunKind.Click:
                    if (PunchField != null) PunchField.SetValue(w, (Vector3)PunchField.GetValue(w) * 0.5f);
                    if (ForeArmPunchField != null) ForeArmPunchField.SetValue(w, (Vector3)ForeArmPunchField.GetValue(w) * 0.5f);
                    break;
                case AimTrainer.GunKind.SawedOff:
                case AimTrainer.GunKind.Havoc:
                case AimTrainer.GunKind.Shotgun:
                    w.headMultiplier = 1f;
                    // A real Shotgun keeps its spread values. Other guns of these kinds are scaled
                    // by the same tightness that Pattern reports.
                    if (w is Shotgun) break;
                    // The drop-ins get a tighter spread of their own.
                    float f = kind == AimTrainer.GunKind.Shotgun ? 0.55f : 0.75f;
                    w.minSpread *= f; w.maxSpread *= f;
                    break;
                case AimTrainer.GunKind.Webley:
                    w.headMultiplier = 2f;
                    break;
                case AimTrainer.GunKind.AR:
                    w.headMultiplier = 1f;
                    break;
                case AimTrainer.GunKind.Lightning:
                    w.movementFactor = 1.375f;
                    w.headMultiplier = 1f;
                    break;
                case AimTrainer.GunKind.Rocket:
                    // The interval grows 2.2 times, so 0.5 s becomes 1.1 s, and the
                    // playerKnockback field is zeroed.
                    w.timeBetweenFire *= 2.2f;
                    Game.SetField(w, "playerKnockback", 0f);
                    break;
            }
        }

        /// <summary>
        /// Whether the gun fires the shared pellet pattern, and how tight it is.
        /// </summary>
        public static bool Pattern(Weapon w, out float tight)
        {
            // Guns of any other kind, and untagged ones, report false with tight left at 1.
            tight = 1f;
            switch (KindOf(w))
            {
                case AimTrainer.GunKind.SawedOff: case AimTrainer.GunKind.Havoc:
                    tight = 0.75f; return true;
                case AimTrainer.GunKind.Shotgun:
                    tight = 0.55f; return true;
            }
            return false;
        }

        /// <summary>
        /// The next pellet of the pattern for this shot, counted per frame.
        /// </summary>
        public static Vector3 PelletDirection(Shotgun gun, Vector3 fallback, float tight)
        {
            Camera cam = gun.cam;
            if (cam == null) return fallback;
            int frame = Time.frameCount, i;
            // The first pellet of a new frame starts again at index 0, and later pellets in the
            // same frame continue from the stored index. A shot that fires all its pellets in one
            // frame therefore walks the pattern once.
            if (!pelletFrame.TryGetValue(gun, out i) || i != frame) { pelletFrame[gun] = frame; i = 0; }
            else pelletIndex.TryGetValue(gun, out i);
            pelletIndex[gun] = i + 1;
            int n = Pellets(gun);
            float spread = Spread(gun);
            // At least one pellet is assumed, so PatternPoint never gets zero. The offset is
            // scaled by the game's spread times tight and added to forward without normalising.
            Vector2 p = PatternPoint(i, Mathf.Max(1, n)) * spread * tight;
            Transform t = cam.transform;
            return t.forward + t.right * p.x + t.up * p.y;
        }

        /// <summary>Pellet 0 is the centre, 1 to n-1 form an inner and an outer ring.</summary>
        private static Vector2 PatternPoint(int i, int n)
        {
            // With n = 10, pellet 0 is the centre. The other 9 split into 3 inner points at radius
            // 0.45 (90, 210 and 330 degrees) and 6 outer points at radius 0.95, starting at 30
            // degrees and 60 apart. Below 6 extra pellets there is no inner ring, so n = 5 puts 4
            // points on the outer ring at 45, 135, 225 and 315 degrees.
            if (i <= 0 || n <= 1) return Vector2.zero;
            int count = n - 1;
            int inner = count >= 6 ? count / 3 : 0;
            int outer = count - inner;
            int k = i - 1;
            if (k < inner) { float a = k / (float)inner * Mathf.PI * 2f + Mathf.PI * 0.5f; return new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * 0.45f; }
            k -= inner;
            // Indices past n - 1 keep going round the outer ring and repeat its points.
            float b = k / (float)Mathf.Max(1, outer) * Mathf.PI * 2f + Mathf.PI / Mathf.Max(1, outer);
            return new Vector2(Mathf.Cos(b), Mathf.Sin(b)) * 0.95f;
        }

        /// <summary>Whether the gun is a rocket launcher.</summary>
        public static bool NoKick(Weapon w) { return KindOf(w) == AimTrainer.GunKind.Rocket; }

        /// <summary>Weapons that were destroyed drop out of the tables.</summary>
        private static void Prune()
        {
            List<Weapon> gone = new List<Weapon>();
            // Destroyed Unity objects compare equal to null while still sitting in the table,
            // which is how they are found here.
            foreach (Weapon k in kinds.Keys) if (k == null) gone.Add(k);
            foreach (Weapon k in gone) { kinds.Remove(k); setUp.Remove(k); pelletFrame.Remove(k); pelletIndex.Remove(k); }
        }

        /// <summary>
        /// Makes the gun's reload 25% longer, once per weapon.
        /// </summary>
        public static void SlowerReload(Weapon w)
        {
            if (w == null) return;
            // The SlowReload component marks a weapon that is already slowed, so a 2 s reload
            // becomes 2.5 s once and stays that way on repeat calls.
            if (w.GetComponent<SlowReload>() != null) return;
            // The field is looked up on the runtime type. Guns without a float reloadTime field
            // are left alone and get no marker.
            FieldInfo f = AccessTools.Field(w.GetType(), "reloadTime");
            if (f == null || f.FieldType != typeof(float)) return;
            f.SetValue(w, (float)f.GetValue(w) * 1.25f);
            w.gameObject.AddComponent<SlowReload>().Gun = w;
        }
    }
}
