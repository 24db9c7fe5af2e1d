/*
 * Installs Harmony patches on game classes so a training run can freeze the local player, keep
 * spawned bots from running player-only component code, route hit and kill sounds through the
 * trainer's toggles, and hold movement, crouch and lean while locked. Apply registers the patches;
 * the patch methods then read shared flags such as Trainer.Active, RunPaused, Locked, Countdown,
 * HasBots and the Spawning field below. The mouse-look prefix and postfix pass the pre-look yaw
 * and pitch through Harmony's state argument so each frame's look change can be logged. Reload
 * coroutines are wrapped so their waits stop while the run is paused and shrink with a per-gun
 * speed. PatchOtherMods hooks another mod's sound slots only when that mod's type is found.
 * ResetPose and the crouch and lean patches reach private controller fields through reflected
 * accessors.
 */
using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Cymerio.AimTrainer
{
    // The mod's runtime patches (lifecycle, effects, other-mod compat). Nothing here posts an RPC.
    internal static class TrainerPatches
    {
        /// <summary>
        /// Patch methods are looked up by their string names on this type, so renaming one of them
        /// means changing the matching string in Apply.
        /// </summary>
        private static readonly Type T = typeof(TrainerPatches);
        /// <summary>
        /// While true, the PlayerHealth Awake prefix and postfix act on the new object, and
        /// SkipForBot skips the enable and disable logic of every instance, bot or not.
        /// </summary>
        public static bool Spawning;

        /// <summary>
        /// Kill-cam flags captured in HealthAwakePrefix and written back in HealthAwakePostfix, so
        /// any change a spawning object's Awake makes to them is undone.
        /// </summary>
        private static bool savedRagdollCam;
        private static bool savedIsDead;

        public static void Apply()
        {
            // Awake gets both a prefix and a postfix so the kill-cam flags can be saved before it
            // and restored after it.
            Patcher.Pre(typeof(PlayerHealth), "Awake", T, "HealthAwakePrefix", "HealthAwakePostfix");

            Patcher.Pre(typeof(FirstPersonController), "HandleMouseLook", T, "LookPrefix", "LookPostfix");

            // The lambda is evaluated on each call, giving the local player only while logging is
            // on and the run is not paused, and null otherwise.
            FrameSpots.Who = () => RunLog.On && !Trainer.RunPaused ? Game.LocalPlayer : null;
            if (Plugin.I != null) FrameSpots.Install(Plugin.I.gameObject);

            // These four components skip OnEnable and OnDisable on bots and on anything enabled or
            // disabled while Spawning is set.
            foreach (var t in new[]
            {
                typeof(FirstPersonController), typeof(PlayerPickup),
                typeof(PlayerShoot), typeof(FPArms),
            })
            {
                Patcher.Pre(t, "OnEnable", T, "SkipForBot");
                Patcher.Pre(t, "OnDisable", T, "SkipForBot");
            }
            // Update is skipped for bots only while the trainer has bots, so with none the
            // original runs after a single flag check.
            Patcher.Pre(typeof(FPArms), "Update", T, "SkipBotUpdate");
            Patcher.Pre(typeof(PlayerHealth), "OnDisable", T, "SkipForBot");
            Patcher.Pre(typeof(PlayerValues), "Update", T, "SkipBotUpdate");

            // Matches every Weapon subclass's one-parameter LocalSound(int); Priority.First places
            // this prefix ahead of other patches on the same method.
            foreach (var m in Patcher.Find((t, m) =>
                typeof(Weapon).IsAssignableFrom(t)
                && m.Name == "LocalSound" && Patcher.Takes(m, typeof(int))
                && m.GetParameters().Length == 1))
                Patcher.Patch(m, T, "LocalSoundPrefix", priority: Priority.First);

            // A prefix match, so each method whose name begins with this stem is patched, whatever
            // suffix follows.
            foreach (var m in Patcher.Find((t, m) =>
                t == typeof(PlayerHealth)
                && m.Name.StartsWith("RpcLogic___ExplodeForAll", StringComparison.Ordinal)))
                Patcher.Patch(m, T, "ExplodePrefix", "ExplodePostfix");

            // Only the parameterless coroutine form of Reload is matched, since the prefix and
            // postfix replace or wrap its IEnumerator result.
            foreach (var m in Patcher.Find((t, m) =>
                typeof(Weapon).IsAssignableFrom(t) && m.Name == "Reload"
                && m.GetParameters().Length == 0 && m.ReturnType == typeof(IEnumerator)))
                Patcher.Patch(m, T, "ReloadPrefix", "ReloadPostfix");

            Patcher.Pre(typeof(PauseManager), "WriteLog", T, "WriteLogPrefix");

            Patcher.Pre(typeof(Weapon), "TriggerEnvironment", T, "HatHitPrefix");

            foreach (var m in Patcher.Find((t, m) =>
                t == typeof(PlayerSetup)
                && m.Name.StartsWith("RpcLogic___StunMatObservers", StringComparison.Ordinal)))
                Patcher.Patch(m, T, "StunLookPrefix");

            Patcher.Pre(typeof(Weapon), "KillShockWave", T, "SkipWhileTraining");
            Patcher.Pre(typeof(FirstPersonController), "KillShockWave", T, "SkipWhileTraining");

            Patcher.Pre(typeof(FirstPersonController), "Jump", T, "SkipWhileLocked");
            Patcher.Pre(typeof(FirstPersonController), "HandleCrouch", T, "CrouchPrefix");
            Patcher.Post(typeof(FirstPersonController), "HandleMovementInput", T, "MovementPostfix");
            Patcher.Post(typeof(FirstPersonController), "Update", T, "PosePostfix");

            // With Priority.First this freeze check runs before other prefixes on Update; when it
            // skips the original, Harmony still runs PosePostfix.
            Patcher.Patch(AccessTools.Method(typeof(FirstPersonController), "Update"),
                T, "FreezePrefix", priority: Priority.First);
            Patcher.Patch(AccessTools.Method(typeof(CustomAddForce), "Update"),
                T, "FreezeForcePrefix", priority: Priority.First);
        }

        /// <summary>
        /// Returning false for the paused local player skips HandleMouseLook so the view cannot
        /// move; otherwise yaw from the transform and pitch from rotationX are saved before the
        /// look is applied.
        /// </summary>
        public static bool LookPrefix(FirstPersonController __instance, out Vector2 __state)
        {
            __state = default(Vector2);
            if (Trainer.RunPaused && __instance == Game.LocalPlayer) return false;
            if (!RunLog.On) return true;
            __state = new Vector2(__instance.transform.eulerAngles.y, __instance.rotationX);
            if (__instance == Game.LocalPlayer && !Trainer.RunPaused) FrameSpots.BeforeMouseLook();
            return true;
        }

        public static void LookPostfix(FirstPersonController __instance, Vector2 __state)
        {
            if (!RunLog.On || __instance != Game.LocalPlayer || Trainer.RunPaused) return;
            // DeltaAngle wraps yaw, so a turn from 359 to 1 degree logs 2 rather than -358; pitch
            // is a plain subtraction.
            RunLog.MouseLook(Mathf.DeltaAngle(__state.x, __instance.transform.eulerAngles.y),
                __instance.rotationX - __state.y);
            FrameSpots.AfterMouseLook();
        }

        private static bool FreezePrefix(FirstPersonController __instance)
        {
            // Only the local player is held while paused; bots and other controllers keep
            // updating.
            return !Trainer.RunPaused || __instance != Game.LocalPlayer;
        }

        private static bool FreezeForcePrefix(CustomAddForce __instance)
        {
            // While paused, force updates on the local player's object are blocked; with no local
            // player nothing is blocked.
            if (!Trainer.RunPaused) return true;
            var p = Game.LocalPlayer;
            return p == null || __instance.gameObject != p.gameObject;
        }

        private static bool otherModsPatched;
        private static FieldInfo slotName;

        public static void PatchOtherMods()
        {
            // The flag is set before the lookup, so a failed lookup is not retried on later calls.
            if (otherModsPatched) return;
            otherModsPatched = true;

            // Gets null when the other mod or its type is absent, and then nothing is patched.
            var slot = Sounds.ModType("examplemaker.straftat.combatsounds", "CombatSounds.SoundSlot");
            var play = slot != null ? AccessTools.Method(slot, "Play") : null;
            if (play == null) return;

            // If this field cannot be found, slotName stays null and CombatSoundsPrefix treats
            // every slot as unmatched, muting them all while training.
            slotName = AccessTools.Field(slot, "_name");
            Patcher.Patch(play, T, "CombatSoundsPrefix", priority: Priority.First);
        }

        // While training, Combat Sounds' hit and kill slots follow the trainer's game sound
        // toggles; its other slots stay silent.
        private static bool CombatSoundsPrefix(object __instance)
        {
            // Outside training the other mod's slots play untouched.
            if (!Trainer.Active) return true;
            string name = slotName != null ? slotName.GetValue(__instance) as string : null;
            // Indexes 0 hit, 1 head hit and 2 kill are the same ones LocalSoundPrefix passes to
            // Sounds.GameSound.
            int which =
                name == "Hit Sound" ? 0 :
                name == "Head Hit Sound" ? 1 :
                name == "Kill Sound" ? 2 :
                -1;
            // Any other slot name gives -1 and is silenced; known slots play only if the matching
            // game sound toggle is on.
            return which >= 0 && Sounds.GameSound(which);
        }

        private static void HealthAwakePrefix(PlayerHealth __instance)
        {
            // BotTag is added at most once, since an existing tag is checked first.
            if (!Spawning) return;
            if (__instance.GetComponent<BotTag>() == null)
                __instance.gameObject.AddComponent<BotTag>();
            var kc = Game.KillCam;
            if (kc != null)
            {
                savedRagdollCam = kc.ragdollCam;
                savedIsDead = kc.isDead;
            }
        }

        private static void HealthAwakePostfix()
        {
            if (!Spawning) return;
            var kc = Game.KillCam;
            if (kc != null)
            {
                kc.ragdollCam = savedRagdollCam;
                kc.isDead = savedIsDead;
            }
        }

        private static bool SkipForBot(UnityEngine.Component __instance)
        {
            // Returns false, skipping the original, for any instance while spawning and for bots
            // at any time.
            return !Spawning && !Game.IsBot(__instance);
        }

        private static bool SkipBotUpdate(UnityEngine.Component __instance)
        {
            return !Trainer.HasBots || !Game.IsBot(__instance);
        }

        private static bool SkipWhileTraining()
        {
            // Used for both KillShockWave patches, which are skipped whenever a training session
            // is active.
            return !Trainer.Active;
        }

        /// <summary>
        /// Frame of the last code-0 sound, so a code-1 sound in that same frame is treated as part
        /// of the head hit.
        /// </summary>
        private static int headLayerFrame = -1;

        /// <summary>
        /// Codes map to toggles: 0 gives 1 and records the frame; 1 gives 1 in that same frame,
        /// otherwise 0; 2 gives 2; other codes run the original. A body sound after a head sound in
        /// one frame thus follows the head-hit toggle.
        /// </summary>
        private static bool LocalSoundPrefix(Weapon __instance, int __0)
        {
            int which;
            switch (__0)
            {
                case 0: headLayerFrame = Time.frameCount; which = 1; break;
                case 1: which = headLayerFrame == Time.frameCount ? 1 : 0; break;
                case 2: which = 2; break;
                default: return true;
            }
            bool gear = __instance != null
                && __instance.GetComponent<Gear.ShotSound>() != null;
            // The checks run in order: outside training a weapon without ShotSound plays normally;
            // in training a disabled toggle mutes it; a replacing mod keeps the original; only
            // ShotSound weapons reach the clip below.
            if (!Trainer.Active && !gear) return true;
            if (Trainer.Active && !Sounds.GameSound(which)) return false;
            if (Sounds.CombatSoundsReplaces(which)) return true;
            if (!gear) return true;
            // The clip follows the raw code, so code 1 plays bodyHitClip even when counted as a
            // head hit.
            var clip = __0 == 0 ? __instance.headHitClip
                     : __0 == 1 ? __instance.bodyHitClip
                     : __instance.deathClip;
            Sounds.PlayGameClip(clip);
            return false;
        }

        // Clears slide, crouch and lean state and restores the standing capsule and camera.
        public static void ResetPose(FirstPersonController p)
        {
            if (p == null) return;
            // Setting leanGate here makes PosePostfix keep both leans cleared until the lean keys
            // are released.
            leanGate = true;
            try
            {
                // EndSlide is invoked by reflection; a failure here is logged separately so the
                // field resets below still run.
                if (p.isSliding && EndSlide != null) EndSlide.Invoke(p, null);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Pose reset (slide) failed: " + e.Message); }
            try
            {
                p.isSliding = false;
                p.IsSliding = false;
                p.isCrouching = false;
                p.isLeaning = false;
                CrouchPress(p) = false;
                LeanLeft(p) = false;
                LeanRight(p) = false;
                var ss = p.slopeSlideScript;
                if (ss != null)
                {
                    ss.isCrouchSlopeSliding = false;
                    ss.slopeSlideTrigger = false;
                    ss.slopeSlideTrigger2 = false;
                    ss.sprintSlideTrigger = false;
                }
                var cc = p.characterController;
                if (cc != null)
                {
                    // Center at half the height keeps the capsule's bottom at the transform
                    // origin: a stand height of 2 gives center y 1, spanning 0 to 2.
                    float h = StandHeight(p);
                    cc.height = h;
                    cc.center = new Vector3(0f, h / 2f, 0f);
                }
                var cam = LeanCamera(p);
                if (cam != null)
                {
                    cam.localRotation = Quaternion.identity;
                    // The camera position is reset only when camController is set and a capsule
                    // exists; otherwise only its rotation is cleared.
                    if (p.camController && cc != null)
                        cam.localPosition = cc.center
                            + new Vector3(0f, cc.height / 2f - 2.5f, 0f);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Pose reset failed: " + e.Message); }
        }

        // While locked, crouching is blocked and the local player's standing height is restored.
        private static bool CrouchPrefix(FirstPersonController __instance)
        {
            // SkipWhileLocked returns false while paused, so a paused run counts as locked here;
            // other controllers then skip HandleCrouch entirely.
            if (SkipWhileLocked()) return true;
            if (__instance != Game.LocalPlayer) return false;
            if (__instance.isSliding || __instance.isCrouching) ResetPose(__instance);
            try
            {
                float stand = StandHeight(__instance);
                var cc = __instance.characterController;
                // The 0.001 tolerance keeps AdjustHeight from being invoked every frame once the
                // height already matches; heightArg is reused to avoid allocating an argument
                // array on each call.
                if (AdjustHeight != null && cc != null && Mathf.Abs(cc.height - stand) > 0.001f)
                {
                    heightArg[0] = stand;
                    AdjustHeight.Invoke(__instance, heightArg);
                }
            }
            catch { }
            return false;
        }

        private static bool leanGate;

        private static void PosePostfix(FirstPersonController __instance)
        {
            if (!Trainer.Active || __instance != Game.LocalPlayer) return;
            // During the countdown the pose is reset on every frame, and lean handling is skipped.
            if (Trainer.Countdown) { ResetPose(__instance); return; }
            // Once a reset cleared the leans, hold them clear until the keys are let go.
            if (leanGate && !((__instance.leanLeft != null && __instance.leanLeft.ReadValue<float>() > 0.1f)
                || (__instance.leanRight != null && __instance.leanRight.ReadValue<float>() > 0.1f)))
                leanGate = false;
            // A lock also forces the leans off, independent of the gate.
            if (leanGate || Trainer.Locked)
            {
                __instance.isLeaning = false;
                LeanLeft(__instance) = false;
                LeanRight(__instance) = false;
            }
        }

        private static HarmonyLib.AccessTools.FieldRef<FirstPersonController, bool> LeanLeft =
            AccessTools.FieldRefAccess<FirstPersonController, bool>("isLeaningLeft");
        private static HarmonyLib.AccessTools.FieldRef<FirstPersonController, bool> LeanRight =
            AccessTools.FieldRefAccess<FirstPersonController, bool>("isLeaningRight");
        private static MethodInfo EndSlide = AccessTools.Method(
            typeof(FirstPersonController), "EndSlide");
        private static HarmonyLib.AccessTools.FieldRef<FirstPersonController, bool> CrouchPress =
            AccessTools.FieldRefAccess<FirstPersonController, bool>("crouchPress");
        private static HarmonyLib.AccessTools.FieldRef<FirstPersonController, Transform> LeanCamera =
            AccessTools.FieldRefAccess<FirstPersonController, Transform>("leanCamera");
        private static HarmonyLib.AccessTools.FieldRef<FirstPersonController, float> StandHeight =
            AccessTools.FieldRefAccess<FirstPersonController, float>("standHeight");
        private static MethodInfo AdjustHeight = AccessTools.Method(
            typeof(FirstPersonController), "AdjustHeight");
        private static readonly object[] heightArg = new object[1];

        /// <summary>
        /// True lets the original run; false means the player is paused, trainer-locked,
        /// duel-frozen or watch-locked.
        /// </summary>
        private static bool SkipWhileLocked()
        {
            if (Trainer.RunPaused) return false;
            return !Trainer.Locked && !Cymerio.Duels.DuelSession.Frozen
                && !Cymerio.Duels.DuelSession.WatchLocked;
        }

        private static void MovementPostfix(FirstPersonController __instance)
        {
            if (Trainer.Locked || Cymerio.Duels.DuelSession.Frozen
                || Cymerio.Duels.DuelSession.WatchLocked)
            {
                // Horizontal input and movement are zeroed while the vertical component of
                // moveDirection is kept.
                __instance.currentInput = Vector2.zero;
                var d = __instance.moveDirection;
                __instance.moveDirection = new Vector3(0f, d.y, 0f);
            }
        }

        private static bool WriteLogPrefix()
        {
            // Skips WriteLog only in the frame stored in BotKillFrame; the initial -1 matches no
            // frame.
            return Time.frameCount != BotKillFrame;
        }

        public static int BotKillFrame = -1;

        /// <summary>
        /// If this private field is missing, ReloadPostfix leaves every reload unwrapped.
        /// </summary>
        private static readonly FieldInfo WaitSeconds = AccessTools.Field(typeof(WaitForSeconds), "m_Seconds");

        private static IEnumerator NoReload()
        {
            yield break;
        }

        /// <summary>
        /// While paused, the original reload is replaced by an empty coroutine that ends at once.
        /// </summary>
        public static bool ReloadPrefix(ref IEnumerator __result)
        {
            if (!Trainer.RunPaused) return true;
            __result = NoReload();
            return false;
        }

        public static void ReloadPostfix(Weapon __instance, ref IEnumerator __result)
        {
            // Only trainer weapons are wrapped; others keep the game's own coroutine.
            if (__result == null || WaitSeconds == null || Trainer.I == null
                || !Trainer.I.IsTrainerWeapon(__instance)) return;
            __result = Pausable(__instance, __result,
                Trainer.I.HeldKind == GunKind.Smith ? SmithReload : 1f);
        }

        /// <summary>
        /// At 1.5, a 3-second wait lasts 2 seconds of unpaused time and the animator plays 1.5
        /// times faster.
        /// </summary>
        public const float SmithReload = 1.5f;

        // Each wait lasts its seconds divided by speed, counting only unpaused game time.
        // The animator speed is put back once the reload ends.
        private static IEnumerator Pausable(Weapon w, IEnumerator inner, float speed)
        {
            // The animator speed is changed after the first MoveNext, once the original reload has
            // started.
            bool fast = speed != 1f && w.animator != null;
            bool first = true;
            while (inner.MoveNext())
            {
                if (first && fast) w.animator.speed = speed;
                first = false;
                var c = inner.Current as WaitForSeconds;
                // Yields other than WaitForSeconds pass through unchanged; a wait is replaced by
                // frame-by-frame ticks that count only unpaused deltaTime.
                if (c == null) { yield return inner.Current; continue; }
                float left = (float)WaitSeconds.GetValue(c) / speed;
                while (left > 0f)
                {
                    if (!Trainer.RunPaused) left -= Time.deltaTime;
                    yield return null;
                }
            }
            // The speed is restored only if it still holds the value set here, so a change made
            // elsewhere in the meantime is kept.
            if (fast && w != null && w.animator != null && w.animator.speed == speed)
                w.animator.speed = 1f;
        }

        // A bot's death skips the game's explosion and drops its hat.
        private static bool ExplodePrefix(PlayerHealth __instance)
        {
            if (!Trainer.Active || !Game.IsBot(__instance)) return true;
            var setup = __instance.GetComponent<PlayerSetup>();
            if (setup != null) setup.hat = null;
            return false;
        }

        private static void ExplodePostfix(PlayerHealth __instance, bool __runOriginal)
        {
            // __runOriginal is false for bots skipped by ExplodePrefix during training, so this
            // cleanup covers bot deaths that ran the game's explosion.
            if (!__runOriginal) return;
            if (!Game.IsBot(__instance) || Trainer.I == null) return;
            var kc = Game.KillCam;
            if (kc != null && kc.ragdoll != null)
            {
                // The ragdoll is handed to the trainer as debris and detached from the kill cam so
                // the camera does not turn to look at it.
                Trainer.I.AddDebris(kc.ragdoll.root.gameObject);
                kc.ragdoll = null;
                kc.triggerLookAtBody = false;
            }
            var cross = Crosshair.Instance;
            if (cross != null && cross.hatObj != null)
            {
                UnityEngine.Object.Destroy(cross.hatObj);
                cross.hatObj = null;
            }
        }

        private static bool stunToldOnce;

        private static void StunLookPrefix(PlayerSetup __instance, ref int __0)
        {
            // Code 0 and non-bots pass through; bots have any other code rewritten to 0 before the
            // original runs.
            if (__0 == 0 || !Game.IsBot(__instance)) return;
            if (!stunToldOnce)
            {
                // The notice is logged only the first time.
                stunToldOnce = true;
                Plugin.Log.LogInfo("A bot was about to turn white (the game's stunned look), kept it off");
            }
            __0 = 0;
        }

        private static bool HatHitPrefix(GameObject __0)
        {
            // While training, environment hits on objects tagged Hat are skipped; a null target
            // runs the original.
            return !Trainer.Active || __0 == null || !__0.CompareTag("Hat");
        }

        public static bool PauseMenuOpen(PauseManager pm)
        {
            if (pm == null) return false;
            // The pause menu field is read once per manager.
            if (pm != pauseOwner)
            {
                pauseOwner = pm;
                pauseMenu = PauseMenuField != null
                    ? PauseMenuField.GetValue(pm) as GameObject : null;
            }
            // activeSelf is read fresh on each call; a destroyed menu object compares equal to
            // null under Unity's equality and counts as closed.
            return pauseMenu != null && pauseMenu.activeSelf;
        }

        private static PauseManager pauseOwner;
        private static GameObject pauseMenu;
        private static readonly FieldInfo PauseMenuField =
            AccessTools.Field(typeof(PauseManager), "pauseMenu");

        public static void CountdownCursor(PauseManager pm)
        {
            // During the countdown the game stays paused with the cursor locked, unless the
            // shell or the pause menu is open.
            if (!Trainer.Countdown || Shell.IsOpen || PauseMenuOpen(pm)) return;
            // Pause and the locked, hidden cursor are set again on each call, so they stay set for
            // the whole countdown.
            pm.pause = true;
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }
    }
}
