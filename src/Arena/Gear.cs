using System.Collections;
using System.Collections.Generic;
using FishNet;
using FishNet.Object;
using HarmonyLib;
using UnityEngine;

namespace Cymerio
{
    /// <summary>
    /// The guns the mod hands out, one kit per trainer or match: which are ours, in which hand, shown or not,
    /// and the static helpers that put a gun in a hand, take it away and move the player.
    /// </summary>
    internal sealed class Gear
    {
        /// <summary>Marks a gun the mod handed out: its hit sounds play through Sounds at the mod's volume.</summary>
        internal sealed class ShotSound : MonoBehaviour { }

        public bool Tuned, ShowAlways;
        public GameObject Right, Left;
        public readonly List<Weapon> Spare = new List<Weapon>();
        private readonly List<Renderer> armsOff = new List<Renderer>();
        private bool held;

        public Weapon RightW => Right != null ? Right.GetComponent<Weapon>() : null;
        public bool Has => Right != null || Left != null;

        public bool Holds(Weapon w)
        {
            if (w == null) return false;
            GameObject go = w.gameObject;
            return (Right != null && go == Right) || (Left != null && go == Left) || Spare.Contains(w);
        }

        public void Set(GameObject go, bool right)
        {
            if (go == null) return;
            if (right) Right = go;
            else Left = go;
            // Added once, however often the gun is set.
            if (go.GetComponent<ShotSound>() == null) go.AddComponent<ShotSound>();
            Weapon w = go.GetComponent<Weapon>();
            SetVolume(w);
            Bloodless(w);
            Trails(w);
        }

        /// <summary>Lets go of the kit without touching the guns.</summary>
        public void Forget()
        {
            // The guns stay in the world; only the references are dropped.
            Right = Left = null;
            Spare.Clear();
        }

        /// <summary>A fresh gun stays unseen until the viewmodel setting is put on it.</summary>
        public void HideNew(GameObject go)
        {
            if (go == null) return;
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
        }

        /// <summary>Shows or hides the gun and arms as the viewmodel setting says; some guns always show.</summary>
        public void ApplyViewmodel(FirstPersonController p)
        {
            bool show = Cfg.Viewmodel.Value || ShowAlways;
            Show(Right, show);
            Show(Left, show);
            if (p == null) return;
            FPArms arms = p.GetComponentInChildren<FPArms>(true);
            if (arms == null) return;
            foreach (Renderer r in arms.GetComponentsInChildren<Renderer>(true))
            {
                // Only renderers this kit switched off come back on; ones already off stay off.
                if (show && armsOff.Remove(r)) r.enabled = true;
                else if (!show && r.enabled) { r.enabled = false; armsOff.Add(r); }
            }
        }

        private static void Show(GameObject go, bool show)
        {
            if (go == null) return;
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true)) r.enabled = show;
        }

        public void RestoreViewmodel()
        {
            foreach (Renderer r in armsOff) if (r != null) r.enabled = true;
            armsOff.Clear();
            Show(Right, true);
            Show(Left, true);
        }

        /// <summary>Keeps the kit as set: the game turns a drawn gun's renderers back on.</summary>
        public void Maintain(FirstPersonController p)
        {
            // Only a hidden kit needs keeping; a shown one is left to the game.
            if (!Has || Cfg.Viewmodel.Value || ShowAlways) return;
            ApplyViewmodel(p);
        }

        public void ReloadHeld()
        {
            Reload(RightW);
            Reload(Left != null ? Left.GetComponent<Weapon>() : null);
        }

        /// <summary>
        /// A fresh magazine is the same reload of both hands.
        /// </summary>
        public void FreshMags() => ReloadHeld();

        /// <summary>While a run is paused the guns stand still.</summary>
        public void HoldReloads(bool hold)
        {
            if (hold == held) return;
            held = hold;
            foreach (GameObject go in new[] { Right, Left })
            {
                Weapon w = go != null ? go.GetComponent<Weapon>() : null;
                // Animator speed 0 freezes the gun's animation mid-reload; 1 lets it run on.
                if (w != null && w.animator != null) w.animator.speed = hold ? 0f : 1f;
            }
        }

        /// <summary>The settings changed: volume, blood, trails and the viewmodel again.</summary>
        public void Retune()
        {
            foreach (GameObject go in new[] { Right, Left })
            {
                Weapon w = go != null ? go.GetComponent<Weapon>() : null;
                SetVolume(w);
                Bloodless(w);
                Trails(w);
            }
            if (Has) ApplyViewmodel(Game.LocalPlayer);
        }

        public void Reset()
        {
            // Unlike Forget, this also drops the arms record and the hold state.
            Forget();
            armsOff.Clear();
            held = false;
        }

        /// <summary>Out of the hands, then gone.</summary>
        public IEnumerator Remove()
        {
            FirstPersonController p = Game.LocalPlayer;
            if (p != null) DropHeld(p);
            // The despawn waits one frame after the hands are emptied.
            yield return null;
            Despawn();
        }

        public void Despawn()
        {
            Despawn(Right);
            Despawn(Left);
            Forget();
        }

        // ------------------------------------------------------------ statics

        /// <summary>Stands in for an effect: instantiating it makes nothing that shows.</summary>
        public static readonly GameObject NoFx = MakeNoFx();
        private static readonly Dictionary<Weapon, int> full = new Dictionary<Weapon, int>();
        private static readonly Dictionary<Weapon, GameObject> trails = new Dictionary<Weapon, GameObject>();
        private static readonly System.Reflection.FieldInfo BloodField = AccessTools.Field(typeof(Weapon), "bloodImpact");
        private static readonly System.Reflection.FieldInfo TrailField = AccessTools.Field(typeof(Weapon), "bulletTrail");
        private static readonly AccessTools.FieldRef<CustomAddForce, Vector3> Impact = AccessTools.FieldRefAccess<CustomAddForce, Vector3>("impact");

        private static GameObject MakeNoFx()
        {
            // Inactive, so copies made from it are inactive too and nothing shows.
            GameObject go = new GameObject("ST_NoFx");
            go.SetActive(false);
            // Kept across scene loads, since weapon fields keep pointing at it.
            Object.DontDestroyOnLoad(go);
            return go;
        }

        public static float GunVolumeNow() => Cfg.GunVolume.Value;

        /// <summary>The gun at the arena's gun volume; its full magazine is noted for reloads.</summary>
        public static void SetVolume(Weapon w)
        {
            if (w == null) return;
            // Only the first count seen for a gun is kept; later calls never overwrite it.
            if (!full.ContainsKey(w)) full[w] = w.sync___get_value_currentAmmo();
            AudioSource src = w.audio != null ? w.audio : w.GetComponent<AudioSource>();
            if (src != null) src.volume = GunVolumeNow();
        }

        /// <summary>With blood sparks off a hit leaves nothing.</summary>
        public static void Bloodless(Weapon w)
        {
            // With blood sparks on nothing is touched here.
            if (w == null || BloodField == null || Cfg.BloodSparks.Value) return;
            BloodField.SetValue(w, NoFx);
        }

        private static void Trails(Weapon w)
        {
            if (w == null || TrailField == null) return;
            if (!Cfg.Trails.Value)
            {
                // The gun's own trail is saved only the first time, so a second call never saves
                // NoFx as the original.
                if (!trails.ContainsKey(w)) trails[w] = TrailField.GetValue(w) as GameObject;
                TrailField.SetValue(w, NoFx);
            }
            else if (trails.TryGetValue(w, out GameObject was)) { TrailField.SetValue(w, was); trails.Remove(w); }
        }

        public static void RestoreTrails()
        {
            // Guns destroyed since are skipped.
            foreach (KeyValuePair<Weapon, GameObject> kv in trails) if (kv.Key != null) TrailField.SetValue(kv.Key, kv.Value);
            trails.Clear();
        }

        /// <summary>A full magazine, as much as the gun had when it was first seen.</summary>
        public static void Reload(Weapon w)
        {
            if (w == null || !full.TryGetValue(w, out int n)) return;
            w.isReloading = false;
            w.sync___set_value_currentAmmo(n, true);
        }

        /// <summary>Empties both hands; what was held stays where it is.</summary>
        public static void DropHeld(FirstPersonController p)
        {
            PlayerPickup pickup = p != null ? p.GetComponent<PlayerPickup>() : null;
            if (pickup == null) return;
            foreach (GameObject go in new[] { pickup.sync___get_value_objInHand(), pickup.sync___get_value_objInLeftHand() })
            {
                Weapon w = go != null ? go.GetComponent<Weapon>() : null;
                if (w != null) { w.inRightHand = w.inLeftHand = false; w.isClicked = false; }
                // Unparented keeping its world position, so it stays where it was held.
                if (go != null) go.transform.SetParent(null, true);
            }
            pickup.sync___set_value_hasObjectInHand(false, true);
            pickup.sync___set_value_objInHand(null, true);
            pickup.sync___set_value_objInLeftHand(null, true);
            pickup.HandsReconstruct();
        }

        /// <summary>Puts go in the right or left hand; true when it is there.</summary>
        public static bool Equip(PlayerPickup pickup, GameObject go, bool right)
        {
            if (pickup == null || go == null) return false;
            try
            {
                Weapon w = go.GetComponent<Weapon>();
                if (w != null) { w.inRightHand = right; w.inLeftHand = !right; }
                pickup.sync___set_value_hasObjectInHand(true, true);
                if (right) pickup.sync___set_value_objInHand(go, true);
                else pickup.sync___set_value_objInLeftHand(go, true);
                pickup.HandsReconstruct();
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Equip failed: " + e.Message);
                return false;
            }
            // Success is judged by reading the hand back, not by the calls going through.
            return (right ? pickup.sync___get_value_objInHand() : pickup.sync___get_value_objInLeftHand()) == go;
        }

        /// <summary>Despawns a networked gun, or destroys it.</summary>
        public static void Despawn(GameObject go)
        {
            if (go == null) return;
            NetworkObject nob = go.GetComponent<NetworkObject>();
            // Only the server despawns a spawned network object; otherwise the object is destroyed
            // locally.
            if (nob != null && nob.IsSpawned && InstanceFinder.IsServer) InstanceFinder.ServerManager.Despawn(go);
            else Object.Destroy(go);
        }

        /// <summary>Kills any push the game still has going on the player.</summary>
        public static void StopPush(CustomAddForce f)
        {
            if (f != null) Impact(f) = Vector3.zero;
        }

        /// <summary>Puts the player at pos looking along yaw, with nothing carried over.</summary>
        public static void Teleport(FirstPersonController p, Vector3 pos, float yaw)
        {
            if (p == null) return;
            CharacterController cc = p.characterController;
            bool on = cc != null && cc.enabled;
            // An enabled CharacterController would override the position write, so it is off for
            // the move and back on only if it was on before.
            if (on) cc.enabled = false;
            p.transform.position = pos;
            p.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            p.moveDirection = Vector3.zero;
            p.customForceFinal = Vector3.zero;
            StopPush(p.GetComponent<CustomAddForce>());
            if (on) cc.enabled = true;
            // Physics sees the new position at once instead of at the next simulation step.
            Physics.SyncTransforms();
        }

        /// <summary>Where a gun for that hand sits: the camera child the item names.</summary>
        public static Transform Anchor(PlayerPickup pickup, bool bothHands, bool right, int childIndex)
        {
            FirstPersonController p = pickup.GetComponent<FirstPersonController>();
            Transform cam = p != null && p.playerCamera != null ? p.playerCamera.transform : pickup.transform;
            // The left gun of a two-handed item sits on the camera itself; an index out of range
            // falls back to the camera too, e.g. 2 with one child.
            int i = bothHands && !right ? -1 : childIndex;
            return i >= 0 && i < cam.childCount ? cam.GetChild(i) : cam;
        }
    }
}
