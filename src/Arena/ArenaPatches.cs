/*
 * Harmony hooks that route the game's shots, damage, kills, explosions, projectiles, zoom, kill
 * cam and pause updates to the aim trainer and the running match. Apply registers every hook, and
 * each prefix that returns false makes Harmony skip the game's own method. DamagePrefix and
 * RemoveHealthPrefix share inDamage and damageFrame, so health taken inside a GiveDamage call that
 * was already judged is not judged a second time. FrameCap is separate: it saves the game's
 * frame-rate target when one of the mod's modes starts and puts it back when the mode ends.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Cymerio.AimTrainer;
using Cymerio.Duels;

namespace Cymerio
{
    // The game's shots, damage, kills and projectiles, handed to the trainer and the match that stand in an arena.
    internal static class ArenaPatches
    {
        /// <summary>
        /// The holder type passed with every registration, so each hook is looked up by name among
        /// this class's static methods.
        /// </summary>
        private static readonly Type T = typeof(ArenaPatches);
        // Damage dealt inside GiveDamage was already seen there (that victim, that frame).
        private static PlayerHealth inDamage;
        /// <summary>
        /// Starts at -1, which matches no Time.frameCount, so RemoveHealthPrefix cannot treat
        /// anything as already judged before the first GiveDamage call.
        /// </summary>
        private static int damageFrame = -1;

        public static void Apply()
        {
            Patcher.Pre(typeof(Weapon), "Shoot", T, nameof(ShootPrefix));
            // Finds each Fire method on Weapon or any of its subclasses that takes two Vector3s,
            // so overrides are hooked as well as the base method.
            foreach (MethodInfo m in Patcher.Find((t, m) => typeof(Weapon).IsAssignableFrom(t)
                && m.Name == "Fire" && Patcher.Takes(m, typeof(Vector3), typeof(Vector3))))
                Patcher.Patch(m, T, nameof(FirePrefix));
            Patcher.Pre(typeof(Weapon), "GiveDamage", T, nameof(DamagePrefix), nameof(DamagePostfix));
            Patcher.Pre(typeof(Weapon), "TriggerEnvironment", T, nameof(ImpactPrefix));
            Patcher.Pre(typeof(Weapon), "ApplyRecoil", T, nameof(KickPrefix));
            Patcher.Pre(typeof(PlayerHealth), "RemoveHealth", T, nameof(RemoveHealthPrefix));
            Patcher.Post(typeof(PlayerHealth), "sync___set_value_killer", T, nameof(KillerPostfix));
            foreach (MethodInfo m in Patcher.Find((t, m) => typeof(Weapon).IsAssignableFrom(t)
                && m.Name.StartsWith("RpcLogic___KillServer", StringComparison.Ordinal) && Patcher.Takes(m, typeof(PlayerHealth))))
                Patcher.Patch(m, T, nameof(HostKillPrefix));
            foreach (MethodInfo m in Patcher.Find((t, m) => typeof(Weapon).IsAssignableFrom(t)
                && m.Name == "KillServer" && Patcher.Takes(m, typeof(PlayerHealth))))
                Patcher.Patch(m, T, nameof(ShooterKillPrefix));
            foreach (MethodInfo m in Patcher.Find((t, m) => t == typeof(PlayerHealth)
                && m.Name.StartsWith("RpcLogic___ExplodeForAll", StringComparison.Ordinal)))
                Patcher.Patch(m, T, nameof(ExplodePrefix));
            Patcher.Pre(typeof(PredictedProjectile), "Update", T, nameof(ProjectilePrefix));
            Patcher.Post(typeof(PredictedProjectile), "Start", T, nameof(ProjectileStartPostfix));
            Patcher.Pre(typeof(FirstPersonController), "HandleZoom", typeof(DuelSession), nameof(DuelSession.ZoomPrefix));
            Patcher.Post(typeof(KillCam), "Update", T, nameof(KillCamPostfix));
            Patcher.Post(typeof(PauseManager), "Update", T, nameof(PausePostfix));
        }

        // One ray of a shot, before it hits anything. The mod's shotguns fire their fixed pellet pattern.
        private static void ShootPrefix(Weapon __instance, Vector3 __0, ref Vector3 __1)
        {
            // __1 is a ref argument, so the game's shot uses the pellet direction too, and the
            // trainer and the match record the same direction the shot really took.
            if (__instance is Shotgun sg && GunTags.Pattern(sg, out float tight)) __1 = GunTags.PelletDirection(sg, __1, tight);
            if (Trainer.I != null) Trainer.I.OnShot(__instance, __0, __1);
            if (DuelSession.Active) DuelSession.I.OnShot(__instance, __0, __1);
        }

        private static void FirePrefix(Weapon __instance, Vector3 __0, Vector3 __1)
        {
            if (__instance is DualLauncher dl && DuelSession.Active) DuelSession.I.SmashRocketFired(dl, __0, __1);
        }

        // Smash turns hits into knockback; the match's host keeps the score; otherwise the game's damage stands.
        private static bool DamagePrefix(Weapon __instance, float __0, PlayerHealth __1, string __2)
        {
            // Set before any early return: if GiveDamage runs, its own RemoveHealth call is
            // recognised, and DamagePostfix clears the mark afterwards.
            inDamage = __1;
            damageFrame = Time.frameCount;
            // The trainer blocks all damage to any victim it does not allow to be hurt, and
            // returning false skips GiveDamage entirely.
            if (Trainer.Active && !Trainer.I.Hurts(__1)) return false;
            DuelSession d = DuelSession.I;
            if (d == null) return true;
            d.NoteImpact(__instance);
            // A smash hit takes the place of damage and ends the call; only otherwise does the
            // host decide whether the game's damage goes ahead.
            if (d.SmashShooterHit(__instance, __1, __2)) return false;
            return d.HostDamage(__instance, __0, __1);
        }

        private static void DamagePostfix()
        {
            inDamage = null;
        }

        private static bool RemoveHealthPrefix(PlayerHealth __instance, float __0)
        {
            // Health removed by the same victim's GiveDamage in the same frame passes unchanged,
            // because DamagePrefix already decided on that damage. Health removed by any other
            // call goes to the match host. Example: GiveDamage on victim A in frame 500 sets
            // inDamage=A and damageFrame=500, so A's RemoveHealth in frame 500 returns true
            // straight away.
            if ((__instance == inDamage && Time.frameCount == damageFrame) || DuelSession.I == null) return true;
            return DuelSession.I.HostRemoveHealth(__instance, __0);
        }

        private static void KillerPostfix(PlayerHealth __instance, Transform __0)
        {
            if (DuelSession.I != null) DuelSession.I.HostSetKiller(__instance, __0);
        }

        private static bool HostKillPrefix(Weapon __instance, PlayerHealth __0)
        {
            return DuelSession.I == null || DuelSession.I.HostKill(__instance, __0);
        }

        private static bool ShooterKillPrefix(Weapon __instance, PlayerHealth __0)
        {
            return DuelSession.I == null || DuelSession.I.ShooterKill(__instance, __0);
        }

        // A match member's body is spared the game's death: the match respawns it.
        private static bool ExplodePrefix(PlayerHealth __instance)
        {
            // When the match spares the body, Spare returns true and the game's explosion is
            // skipped.
            return DuelSession.I == null || !DuelSession.I.Spare(__instance);
        }

        // The impact of our own gun plays; in vamp the others' impacts are muted.
        private static bool ImpactPrefix(Weapon __instance)
        {
            DuelSession d = DuelSession.I;
            if (d == null) return true;
            d.NoteImpact(__instance);
            // The impact is noted before MuteImpactNow is read, so the mute decision can take this
            // weapon's impact into account.
            return !d.MuteImpactNow;
        }

        private static bool KickPrefix(Weapon __instance, float __0)
        {
            // Guns tagged as having no kick never recoil. For other guns, recoil is skipped when
            // the trainer applies the kick in its place.
            if (GunTags.NoKick(__instance)) return false;
            return !Trainer.KickInstead(__instance, __0);
        }

        private static bool ProjectilePrefix(PredictedProjectile __instance)
        {
            // When the match takes over a smash projectile, the game's Update is skipped for that
            // frame.
            return DuelSession.I == null || !DuelSession.I.SmashProjectile(__instance);
        }

        private static void ProjectileStartPostfix(PredictedProjectile __instance)
        {
            // Projectiles without an owning weapon are left alone, because SmashRocketMade needs
            // the weapon's object.
            if (DuelSession.I != null && __instance.weapon != null) DuelSession.I.SmashRocketMade(__instance, __instance.weapon.gameObject);
        }

        private static void KillCamPostfix(KillCam __instance)
        {
            DuelSession.OutCamText(__instance);
        }

        // After the game set its pause for the frame.
        private static void PausePostfix(PauseManager __instance)
        {
            TrainerPatches.CountdownCursor(__instance);
            DuelSession.CountdownCursor(__instance);
        }

        /// <summary>
        /// int.MinValue means no game cap is saved, which lets FrameCap tell a saved cap from none.
        /// </summary>
        private static int gameCap = int.MinValue;

        /// <summary>In the mod's own modes the frame rate isn't held to the map's cap; off them the game's cap is back.</summary>
        public static void FrameCap()
        {
            bool ours = ModeLocks.InCymerio && !Game.InMainMenu;
            // Acts only when the mode changes, so it can be called every frame. Example: with the
            // map capped at 60, entering a mod mode saves 60 and sets -1 (no target), and leaving
            // writes 60 back and clears the saved value.
            if (ours && gameCap == int.MinValue)
            {
                gameCap = Application.targetFrameRate;
                Application.targetFrameRate = -1;
            }
            else if (!ours && gameCap != int.MinValue)
            {
                Application.targetFrameRate = gameCap;
                gameCap = int.MinValue;
            }
        }
    }
}
