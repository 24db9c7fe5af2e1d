using System;
using System.Collections;
using System.Reflection;
using UnityEngine;
using HarmonyLib;

namespace Cymerio
{
    // Core stuff that actually changes behaviour: the pause/menu fix, and the host waiting for
    // its own player before loading into a level.
    internal static class CorePatches
    {
        private static readonly FieldInfo LobbyInstance = AccessTools.Field(typeof(LobbyController), "Instance");
        private static readonly FieldInfo LocalController = AccessTools.Field(typeof(LobbyController), "LocalPlayerController");

        public static void Apply()
        {
            Patcher.Pre(typeof(PauseManager), "Update", typeof(CorePatches), nameof(PauseUpdatePrefix));
            Patcher.Pre(typeof(PauseManager), "Menu", typeof(CorePatches), nameof(PauseMenuPrefix));
            Patcher.Pre(typeof(WindowPositionTween), "Update", typeof(CorePatches), nameof(PauseMenuPrefix));

            // When the host steps into a level its own player controller takes a couple of frames
            // to spawn, so the spawn point finds nothing and they're dropped near the origin.
            // Waiting for it first puts them where they're meant to be.
            foreach (MethodInfo method in Patcher.Find((t, m) => t == typeof(SceneMotor)
                && m.Name.StartsWith("RpcLogic___EnterScene_", StringComparison.Ordinal)
                && Patcher.Takes(m, typeof(string), typeof(FishNet.Connection.NetworkConnection))))
            {
                Patcher.Patch(enterScene = method, typeof(CorePatches), nameof(EnterScenePrefix));
            }
        }

        private static MethodInfo enterScene;
        private static bool waitingToEnter, entering;

        private static bool LocalPlayerReady
        {
            get
            {
                // If either field couldn't be found by reflection, the player counts as ready, so
                // the patch never holds up loading.
                if (LobbyInstance == null || LocalController == null) return true;
                var lobby = LobbyInstance.GetValue(null) as LobbyController;
                // Casting to UnityEngine.Object makes the null test use Unity's equality, so a
                // destroyed controller also counts as not ready.
                return lobby != null && LocalController.GetValue(lobby) as UnityEngine.Object != null;
            }
        }

        private static bool EnterScenePrefix(SceneMotor __instance, string __0, FishNet.Connection.NetworkConnection __1)
        {
            // The entering flag lets the deferred call through. Non-host connections, or a host
            // whose player already exists, run the original unchanged.
            if (entering || __1 == null || !__1.IsHost || LocalPlayerReady) return true;
            // Returning false skips the original. A repeat call while a wait is running is
            // dropped, not queued.
            if (!waitingToEnter && Plugin.I != null)
            {
                waitingToEnter = true;
                Plugin.I.StartCoroutine(EnterWhenReady(__instance, __0, __1));
            }
            return false;
        }

        private static IEnumerator EnterWhenReady(SceneMotor motor, string scene, FishNet.Connection.NetworkConnection conn)
        {
            // Unscaled time keeps the 15s cap real while the game is paused or time-scaled.
            float until = Time.unscaledTime + 15f;
            while (!LocalPlayerReady && Time.unscaledTime < until) yield return null;

            // Client spawn registration can lag a beat behind the local player being ready.
            yield return new WaitForSecondsRealtime(0.2f);

            // Cleared before the null check, so a later call can start a fresh wait even if this
            // one gives up.
            waitingToEnter = false;
            if (motor == null || enterScene == null) yield break;
            Plugin.Log.LogInfo("Waited for your player before loading " + scene + ".");
            if (!LocalPlayerReady) Plugin.Log.LogWarning("Your player still wasn't ready after 15s, loading anyway.");

            // Set around our own invoke so the prefix passes it straight through instead of
            // deferring again. The finally block resets it even if loading throws.
            entering = true;
            try { enterScene.Invoke(motor, new object[] { scene, conn }); }
            catch (Exception e) { Plugin.Log.LogError("Loading " + scene + " failed: " + (e.InnerException ?? e)); }
            finally { entering = false; }
        }

        /// <summary>
        /// Shared by PauseManager.Menu and WindowPositionTween.Update. Both are skipped while the
        /// shell is open or is swallowing Escape.
        /// </summary>
        private static bool PauseMenuPrefix() { return !Shell.IsOpen && !Shell.SwallowEscape; }

        // The cursor is normally only released during the brief pause animation, so the menu
        // would open with the game still holding it. Hold it free for as long as we're open.
        private static bool PauseUpdatePrefix(PauseManager __instance)
        {
            if (!Shell.IsOpen) return true;
            // The game's Update is skipped, so pause is pinned here for as long as the shell is
            // open.
            __instance.pause = true;
            if (Cursor.lockState != CursorLockMode.None) Cursor.lockState = CursorLockMode.None;
            if (!Cursor.visible) Cursor.visible = true;
            return false;
        }
    }
}
