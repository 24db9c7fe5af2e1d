/*
 * Zeroes the local player's first-person arm sway while the feature is on, and puts back the
 * game's own values when it goes off or the arms object changes. Tick is called with the on state
 * each time. LocalArms finds the arms and caches them per player. The first Tick on a given arms
 * object saves its rotation and its jump and fall offsets, and Restore writes those back to that
 * same object.
 */
using HarmonyLib;
using UnityEngine;

namespace Cymerio
{
    internal static class NoSway
    {
        /// <summary>
        /// Refs to the private offset fields, so they can be read and written in place on any
        /// FPArms.
        /// </summary>
        private static readonly AccessTools.FieldRef<FPArms, Vector3> Jump = AccessTools.FieldRefAccess<FPArms, Vector3>("jumpOffset");
        private static readonly AccessTools.FieldRef<FPArms, Vector3> Fall = AccessTools.FieldRefAccess<FPArms, Vector3>("fallOffset");

        private static FirstPersonController player;
        private static FPArms arms;
        /// <summary>
        /// The arms currently held at zero; null means nothing is saved and there is nothing to
        /// restore.
        /// </summary>
        private static FPArms zeroed;
        private static float rotation;
        private static Vector3 jump, fall;

        public static void Tick(bool on)
        {
            FPArms now = on ? LocalArms() : null;

            // When off, now is null, so this restores. When the arms changed, the old object gets
            // its values back before the new one's are saved below.
            if (zeroed != null && zeroed != now) Restore();       // respawned or left the match
            if (now == null) return;

            if (zeroed == null)
            {
                zeroed = now;                                     // remember what the game had set
                rotation = now.maxRotationAmount;
                jump = Jump(now);
                fall = Fall(now);
            }
            // Written on every Tick, so anything that sets these again is undone on the next Tick.
            now.maxRotationAmount = 0f;
            Jump(now) = Vector3.zero;
            Fall(now) = Vector3.zero;
        }

        private static void Restore()
        {
            if (zeroed != null)
            {
                zeroed.maxRotationAmount = rotation;
                Jump(zeroed) = jump;
                Fall(zeroed) = fall;
            }
            zeroed = null;
        }

        private static FPArms LocalArms()
        {
            FirstPersonController p = Game.LocalPlayer;
            if (p == null) return null;
            // Looked up again only when the local player changes or the cached arms are gone;
            // passing true also finds inactive children.
            if (p != player || arms == null)
            {
                player = p;
                arms = p.GetComponentInChildren<FPArms>(true);
            }
            return arms;
        }
    }
}
