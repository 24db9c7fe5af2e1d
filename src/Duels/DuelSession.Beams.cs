/*
 * Draws and sounds the lightning beams in a duel, and runs the boost shots fired with the zoom
 * input. Beam messages from other roster players update a per-player BeamView. Each frame
 * DrawBeams turns every view into three stacked line renderers from a muzzle to a landing point,
 * or hides them and fades their hum once the view goes stale. Muzzles come from Muzzle for the
 * local player and RemoteMuzzle for others, backed by per-weapon barrel and per-player hand
 * caches, and remote beams are shortened by ClipToBodies. The static buffers beamPts, widthKeys
 * and widthCurve are shared by all beams, so one beam's points must be written and used before the
 * next beam is computed.
 */
using UnityEngine;
using BepInEx;
using ComputerysModdingUtilities;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine.UI;
using TMPro;
using System.Linq;

namespace Cymerio.Duels
{
    internal sealed partial class DuelSession : MonoBehaviour
    {
        /// <summary>
        /// Seconds a beam stays drawn after its view was last marked seen; DrawBeams compares
        /// Time.time - Seen against it, so a beam whose messages stop disappears within 0.3 s.
        /// </summary>
        private const float BeamLinger = 0.3f;

        // ---------- beams ----------

        private void OnBeam(ulong from, string[] f)
        {
            // Field layout: f[0] is an on flag, f[1..3] the landing point that DrawBeams later
            // passes through arena.World, and an optional f[4] the shooter's yaw at the time it
            // was measured.
            if (arena == null || from == Net.Me || !roster.Contains(from) || f.Length == 0) return;
            // The view is fetched before the flag is checked, so even an off message creates the
            // beam objects for that sender.
            BeamView v = View(from);
            // Any flag other than 1, or fewer than four fields, counts as an off message.
            if (Int(f[0]) != 1 || f.Length < 4)
            {
                v.On = false;
                return;
            }
            Vector3 end = new Vector3(Float(f[1]), Float(f[2]), Float(f[3]));
            // When the beam was off, Shown jumps straight to the new end, so the easing in
            // DrawBeams does not sweep in from a stale point.
            if (!v.On) v.Shown = end;
            v.End = end;
            // With a yaw present, DrawBeams uses End directly and turns it by how far the shooter
            // has rotated since.
            v.HasYaw = f.Length >= 5;
            if (v.HasYaw) v.Yaw = Float(f[4]);
            v.On = true;
            v.Seen = Time.time;
        }

        /// <summary>
        /// Returns the cached view unless its GameObject was destroyed, in which case a new view
        /// replaces the dictionary entry. The root is parented under the arena with
        /// worldPositionStays false.
        /// </summary>
        private BeamView View(ulong id)
        {
            if (beams.TryGetValue(id, out BeamView v) && v.Go != null) return v;
            v = new BeamView { Go = new GameObject("ST_Beam") };
            if (arena != null && arena.Root != null) v.Go.transform.SetParent(arena.Root.transform, false);
            // Haze under glow under core, three line renderers sharing the arc points.
            v.Haze = BeamLine(v.Go, "haze", 0.49f, new Color(0f, 0f, 0f, 0.1f), order: 0);
            v.Glow = BeamLine(v.Go, "glow", 0.28f, new Color(0f, 0f, 0f, 0.24f), order: 1);
            // All three layers are black and differ in width and alpha; the core, at full alpha
            // and sorting order 2, draws over the other two.
            v.Line = BeamLine(v.Go, "core", BeamFat, new Color(0f, 0f, 0f, 1f), order: 2);
            // Both hum sources are 2D for the local player's own beam. Hum2 only carries the part
            // of the level above 1, as split by SetHum.
            v.Hum = HumSource(v.Go, id == Net.Me);
            v.Hum2 = HumSource(v.Go, id == Net.Me);
            beams[id] = v;
            return v;
        }

        // Width tapers in at the near end and scales with each point's distance from
        // the eye, never below `floor`. The keys are rewritten in place, no allocation.
        private static AnimationCurve BeamWidths(Vector3 eye, float floor)
        {
            // Reads beamPts, so it must run after DrawBeams has filled them for the current beam.
            // Example: at t = 0.04 the taper is Lerp(0.45, 1, 0.5) = 0.725, and a point at half of
            // BeamFullWidthAt gives far = 0.5 unless the floor is higher.
            for (int i = 0; i < BeamPoints; i++)
            {
                float t = i / (float)(BeamPoints - 1);
                float taper = t < 0.08f ? Mathf.Lerp(0.45f, 1f, t / 0.08f) : 1f;
                float far = Mathf.Clamp(Vector3.Distance(eye, beamPts[i]) / BeamFullWidthAt, floor, 1f);
                widthKeys[i] = new Keyframe(t, taper * far);
            }
            widthCurve.keys = widthKeys;
            return widthCurve;
        }

        /// <summary>
        /// Builds one world-space layer with BeamPoints positions and a default curve matching the
        /// near-end taper that BeamWidths writes. It starts disabled until DrawBeams has positions
        /// for it.
        /// </summary>
        private static LineRenderer BeamLine(GameObject parent, string name, float width, Color c, int order)
        {
            GameObject g = new GameObject(name);
            g.transform.SetParent(parent.transform, false);
            LineRenderer lr = g.AddComponent<LineRenderer>();
            lr.sharedMaterial = Shields.LineMaterial();
            lr.useWorldSpace = true;
            lr.positionCount = BeamPoints;
            lr.widthMultiplier = width;
            lr.widthCurve = new AnimationCurve(new Keyframe(0f, 0.45f), new Keyframe(0.08f, 1f), new Keyframe(1f, 1f));
            lr.endColor = lr.startColor = c;
            lr.numCapVertices = 4;
            lr.sortingOrder = order;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.enabled = false;
            return lr;
        }

        /// <summary>
        /// Runs every frame over all views: it decides whether each beam is live, finds its start
        /// and tip, rebuilds the wobbling points and widths, and ramps the hum level.
        /// </summary>
        private void DrawBeams()
        {
            if (beams.Count == 0) return;
            FirstPersonController local = Game.LocalPlayer;
            foreach (KeyValuePair<ulong, BeamView> pair in beams)
            {
                BeamView v = pair.Value;
                if (v.Go == null) continue;
                // A view is live only while On, fresher than BeamLinger, and with an arena to map
                // points into.
                bool on = v.On && Time.time - v.Seen < BeamLinger && arena != null;
                Vector3 start = Vector3.zero;
                Camera cam = null;
                Camera drawBy = null;
                int drawLayer = 0;
                if (on)
                {
                    if (pair.Key == Net.Me)
                    {
                        cam = local != null ? local.playerCamera : null;
                        start = Muzzle(gear.RightW, cam, local, out drawBy, out drawLayer);
                    }
                    else start = RemoteMuzzle(pair.Key, arena.World(v.Shown));
                    // Both muzzle lookups return Vector3.zero when they find nothing, and that
                    // result turns the beam off for this frame.
                    on = start != Vector3.zero;
                }
                if (!on)
                {
                    // The three layers are toggled together, so checking the core alone is enough.
                    if (v.Line.enabled)
                    {
                        v.Line.enabled = false;
                        v.Glow.enabled = false;
                        v.Haze.enabled = false;
                    }
                    if (v.Hum.isPlaying)
                    {
                        // The level falls by 24 per second; from the 1.6 cap that takes about 0.07
                        // s, after which both sources stop.
                        v.Level = Mathf.MoveTowards(v.Level, 0f, Time.deltaTime * 24f);
                        SetHum(v);
                        if (v.Level <= 0.001f) { v.Hum.Stop(); v.Hum2.Stop(); }
                    }
                    continue;
                }

                // Remote beams without yaw ease toward End by deltaTime*25 of the gap each frame;
                // at 60 fps that is about 42% per frame.
                v.Shown = (pair.Key == Net.Me || v.HasYaw) ? v.End : Vector3.Lerp(v.Shown, v.End, Mathf.Clamp01(Time.deltaTime * 25f));
                Vector3 world = arena.World(v.Shown);
                if (pair.Key == Net.Me)
                {
                    // Keep the measured range but lay it along the camera's own aim.
                    if (cam != null)
                    {
                        Vector3 eye = cam.transform.position;
                        // Example: a landing point 12 m from the eye becomes the point 12 m
                        // straight along the camera's forward vector.
                        world = eye + cam.transform.forward * (world - eye).magnitude;
                    }
                }
                else if (v.HasYaw)
                {
                    // Turn the landing point about the shooter's body by how far they
                    // have turned since it was measured.
                    PlayerHealth from = HealthOf(pair.Key);
                    if (from != null)
                    {
                        Vector3 hold = from.transform.position + Vector3.up * 1.5f;
                        // DeltaAngle gives the signed shortest turn, so a yaw measured at 350 with
                        // the body now at 10 gives 20 degrees, not -340. The turn pivots on a
                        // point 1.5 m above the player's root.
                        float yaw = Mathf.DeltaAngle(v.Yaw, from.transform.eulerAngles.y);
                        world = hold + Quaternion.Euler(0f, yaw, 0f) * (world - hold);
                    }
                }
                // Only other players' beams are clipped; the local beam ends where it was laid
                // along the camera.
                if (pair.Key != Net.Me) world = ClipToBodies(pair.Key, start, world);
                // Project the tip through the camera that draws the gun, so it stays
                // on the same screen point.
                if (drawBy != null)
                {
                    // The main camera is non-null here because Muzzle returns before setting
                    // drawBy when it has no camera. Depth is clamped between 0.5 and 90% of the
                    // weapon camera's far plane, so the tip stays inside what that camera renders.
                    Vector3 s = cam.WorldToScreenPoint(world);
                    world = drawBy.ScreenToWorldPoint(new Vector3(s.x, s.y, Mathf.Clamp(s.z, 0.5f, drawBy.farClipPlane * 0.9f)));
                }
                // The root and its three children take the layer of the gun part that produced the
                // muzzle, so the same camera culls them as culls the gun. Remote beams always use
                // layer 0, and the layer is only written when it changes.
                if (v.Go.layer != drawLayer)
                {
                    v.Go.layer = drawLayer;
                    foreach (Transform t in v.Go.transform) t.gameObject.layer = drawLayer;
                }

                // Wobble is re-rolled every 0.04 s, 25 times a second, rather than every frame.
                // Its amplitude follows sin(pi*t), zero at both ends and 0.03 at the middle, so
                // the start and tip stay pinned.
                if (Time.time >= v.NextJitter)
                {
                    v.NextJitter = Time.time + 0.04f;
                    for (int i = 0; i < BeamPoints; i++)
                    {
                        float amp = Mathf.Sin(i / (float)(BeamPoints - 1) * Mathf.PI) * 0.03f;
                        v.Wobble[i] = new Vector2(UnityEngine.Random.Range(-amp, amp), UnityEngine.Random.Range(-amp, amp));
                    }
                }
                Vector3 fwd = world - start;
                // Builds a frame around the beam for the wobble offsets; for a near-vertical beam
                // the cross product with up vanishes, so world right stands in.
                Vector3 perp = Vector3.Cross(fwd, Vector3.up);
                if (perp.sqrMagnitude < 0.0001f) perp = Vector3.right;
                perp.Normalize();
                Vector3 up = Vector3.Cross(perp, fwd.normalized);
                for (int i = 0; i < BeamPoints; i++)
                {
                    float t = i / (float)(BeamPoints - 1);
                    // A straight line from start to tip, plus each point's sideways and upward
                    // wobble.
                    beamPts[i] = start + fwd * t + perp * v.Wobble[i].x + up * v.Wobble[i].y;
                }
                v.Line.SetPositions(beamPts);
                v.Glow.SetPositions(beamPts);
                v.Haze.SetPositions(beamPts);
                // Widths are measured from the camera that draws the beam, so a beam drawn by the
                // weapon camera tapers relative to that camera.
                Camera wc = drawBy != null ? drawBy : local != null ? local.playerCamera : null;
                if (wc != null)
                {
                    // Width floor: 0.4 for the local beam and 0.15 for others.
                    AnimationCurve width = BeamWidths(wc.transform.position, pair.Key == Net.Me ? 0.4f : 0.15f);
                    v.Line.widthCurve = width;
                    v.Glow.widthCurve = width;
                    v.Haze.widthCurve = width;
                }
                if (!v.Line.enabled) { v.Line.enabled = true; v.Glow.enabled = true; v.Haze.enabled = true; }

                // The renderers use world space, so moving the root here places the hum sources at
                // the muzzle rather than the line itself.
                v.Go.transform.position = start;
                // Example: a gun volume of 0.5 gives 1.28 for the local beam, so Hum plays at 1
                // and Hum2 at 0.28; others' beams get 0.768. The level is capped at 1.6.
                float target = Mathf.Min(1.6f, Gear.GunVolumeNow() * (pair.Key == Net.Me ? 2.56f : 1.536f));
                if (!v.Hum.isPlaying)
                {
                    // A fresh start ramps up from zero at 40 per second, so reaching 1.6 takes
                    // 0.04 s.
                    v.Level = 0f;
                    SetHum(v);
                    v.Hum.Play();
                    v.Hum2.Play();
                }
                v.Level = Mathf.MoveTowards(v.Level, target, Time.deltaTime * 40f);
                SetHum(v);
            }
        }

        /// <summary>
        /// Reads the first-person arm objects through the reflected FpArmsField; null when the
        /// field was not found or does not hold a GameObject array.
        /// </summary>
        private static GameObject[] SetupArms(PlayerSetup s)
            => FpArmsField != null ? FpArmsField.GetValue(s) as GameObject[] : null;

        // The shooter's hand, so a remote beam starts where the gun is held. Among the
        // live humanoid rigs that are not first-person arms, the one whose hips sit
        // lowest relative to the player's root wins. Kept per player once found.
        private Transform HandOf(ulong id, PlayerHealth ph)
        {
            // Only found hands are cached, so a player whose rig was not ready is searched again
            // on the next call.
            if (hands.TryGetValue(id, out Transform cached) && cached != null) return cached;
            if (ph == null) return null;
            PlayerSetup setup = ph.GetComponent<PlayerSetup>();
            GameObject[] arms = setup != null ? SetupArms(setup) : null;
            Vector3 root = ph.transform.position;
            Transform found = null;
            float best = float.MaxValue;
            Animator[] rigs = ph.GetComponentsInChildren<Animator>(true);
            for (int i = 0; i < rigs.Length; i++)
            {
                Animator rig = rigs[i];
                if (rig == null || !rig.isHuman) continue;
                Transform b = rig.GetBoneTransform(HumanBodyBones.RightHand);
                Transform r = rig.GetBoneTransform(HumanBodyBones.Hips);
                if (b == null || !rig.enabled || !rig.gameObject.activeInHierarchy) continue;
                // First-person arm rigs are skipped.
                if (arms != null && Array.Exists(arms, x => x != null && (x.transform.IsChildOf(rig.transform) || rig.transform.IsChildOf(x.transform))))
                    continue;
                // A rig without a hips bone scores 99 and only wins when no rig with hips
                // qualifies.
                float h = r != null ? r.position.y - root.y : 99f;
                if (h >= best) continue;
                best = h;
                found = b;
            }
            if (found != null) hands[id] = found;
            return found;
        }

        // Stop the beam at the first body it passes through, other than the shooter's
        // own, and short of the local player's capsule when someone else fires.
        private Vector3 ClipToBodies(ulong shooter, Vector3 from, Vector3 to)
        {
            Vector3 d = to - from;
            float len = d.magnitude;
            // Beams shorter than 5 cm are returned unchanged.
            if (len < 0.05f) return to;
            Vector3 dir = d / len;
            PlayerHealth own = HealthOf(shooter);
            Transform hisBody = own != null ? own.transform.root : null;
            FirstPersonController me = Game.LocalPlayer;
            Transform myBody = me != null ? me.transform.root : null;
            float stop = len;
            // Sphere-casts 5 cm wide on BodyLayer, triggers included, into beamBodies. Hits at
            // distance 0 began inside a collider and are skipped.
            int n = Physics.SphereCastNonAlloc(from, 0.05f, dir, beamBodies, len, BodyLayer, QueryTriggerInteraction.Collide);
            for (int i = 0; i < n; i++)
            {
                Collider c = beamBodies[i].collider;
                if (c == null || beamBodies[i].distance <= 0f) continue;
                if (hisBody != null && c.transform.IsChildOf(hisBody)) continue;
                if (beamBodies[i].distance < stop) stop = beamBodies[i].distance;
            }
            // The local player's body is tested as a capsule from 0.35 to 1.6 above its position
            // with radius 0.42. The test is skipped when the local player is the shooter. A stop
            // inside the capsule is kept at least 0.3 from the muzzle.
            if (me != null && myBody != hisBody)
            {
                Vector3 eye = me.transform.position;
                float g = ThroughCapsule(from, dir, stop, eye + Vector3.up * 0.35f, eye + Vector3.up * 1.6f, 0.42f);
                if (g < stop) stop = Mathf.Max(0.3f, g);
            }
            return from + dir * stop;
        }

        // The distance along the ray o + t*dir, t in [0, maxT], where it first comes
        // within r of the segment a-b, or maxT when it never does.
        private static float ThroughCapsule(Vector3 o, Vector3 dir, float maxT, Vector3 a, Vector3 b, float r)
        {
            // Expects dir to be unit length, as ClipToBodies passes it.
            Vector3 u = b - a;
            Vector3 w = o - a;
            float uu = Vector3.Dot(u, u);
            float ud = Vector3.Dot(u, dir);
            float uw = Vector3.Dot(u, w);
            float dw = Vector3.Dot(dir, w);
            float den = uu - ud * ud;
            // Solves for the closest approach of the ray's line to the segment's line; den is zero
            // when they are parallel, and t = 0 is used then.
            float t = den > 1e-5f ? (ud * uw - uu * dw) / den : 0f;
            t = Mathf.Clamp(t, 0f, maxT);
            // s is the segment parameter, clamped to [0, 1] to stay between a and b.
            float s = Mathf.Clamp01((uw + ud * t) / uu);
            // Second pass at the closest point to the now-bounded segment point.
            Vector3 p = a + u * s;
            t = Mathf.Clamp(Vector3.Dot(p - o, dir), 0f, maxT);
            float miss = Vector3.Distance(o + dir * t, p);
            if (miss >= r) return maxT;
            // Backs off from the closest point by the half-chord sqrt(r*r - miss*miss) to where
            // the ray enters the capsule. Example: with r = 0.42 and miss = 0 the entry is 0.42
            // before the closest point.
            return Mathf.Max(0f, t - Mathf.Sqrt(r * r - miss * miss));
        }

        // The muzzle for other players: their spawned gun's muzzle when it is close to
        // them, otherwise a point ahead of their hand toward the impact.
        private Vector3 RemoteMuzzle(ulong id, Vector3 aimAt)
        {
            PlayerHealth ph = HealthOf(id);
            if (ph == null) return Vector3.zero;
            // Reference point 1.5 m above the player's root, the same hold height used for the yaw
            // turn.
            Vector3 root = ph.transform.position + Vector3.up * 1.5f;
            if (guns.TryGetValue(id, out GameObject gun) && gun != null)
            {
                Weapon w = gun.GetComponent<Weapon>();
                if (w == null) w = gun.GetComponentInChildren<Weapon>();
                Transform tip = MuzzlePoint(w);
                // The gun's own muzzle is used only within 3 m of that point (squared distance 9).
                if (tip != null && (tip.position - root).sqrMagnitude < 9f) return tip.position;
            }
            Vector3 dir = aimAt - root;
            // With no usable aim direction the player's facing is used.
            dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : ph.transform.forward;
            Transform hand = HandOf(id, ph);
            // Without a hand, the start is 0.35 below the hold point and 0.5 toward the aim.
            if (hand == null) return root + Vector3.down * 0.35f + dir * 0.5f;
            return hand.position + dir * HandToBarrel;
        }

        // The local player's muzzle: the gun's flash or shoot point, else the tip of
        // its barrel mesh, else a fixed spot in front of the camera. When the weapon
        // camera draws that point, it is handed back with the layer to draw on.
        private Vector3 Muzzle(Weapon w, Camera cam, FirstPersonController p, out Camera drawBy, out int layer)
        {
            drawBy = null;
            layer = 0;
            if (cam == null) return Vector3.zero;
            Vector3 eye = cam.transform.position;
            Transform tip = MuzzlePoint(w);
            // A tip more than 3 m from the eye is ignored, and the barrel mesh is tried instead.
            if (tip != null && (tip.position - eye).sqrMagnitude < 9f)
            {
                Camera wc = WeaponCamera(p);
                int l = tip.gameObject.layer;
                // The weapon camera takes over only when it differs from the main camera and its
                // culling mask includes the tip's layer.
                if (wc != null && wc != cam && (wc.cullingMask & (1 << l)) != 0)
                {
                    drawBy = wc;
                    layer = l;
                }
                return tip.position;
            }
            if (w != null)
            {
                // Barrels are cached per weapon and found again if the cached transform was
                // destroyed. The offset is stored in the part's local space, so after the first
                // search it follows the gun's animation.
                if (!barrels.TryGetValue(w, out KeyValuePair<Transform, Vector3> barrel) || barrel.Key == null)
                {
                    barrel = Barrel(w, eye, cam.transform.forward);
                    if (barrel.Key != null) barrels[w] = barrel;
                }
                if (barrel.Key != null && barrel.Key.gameObject.activeInHierarchy)
                {
                    Vector3 at = barrel.Key.TransformPoint(barrel.Value);
                    if ((at - eye).sqrMagnitude < 9f)
                    {
                        Camera wc = WeaponCamera(p);
                        int l = barrel.Key.gameObject.layer;
                        if (wc != null && wc != cam && (wc.cullingMask & (1 << l)) != 0)
                        {
                            drawBy = wc;
                            layer = l;
                        }
                        return at;
                    }
                }
            }
            // Last fallback: 0.22 right, 0.2 down and 0.5 forward of the camera, drawn by the main
            // camera on layer 0.
            return eye + cam.transform.right * 0.22f - cam.transform.up * 0.2f + cam.transform.forward * 0.5f;
        }

        // Where the bolt leaves the gun: its flash point, else its shoot point.
        private static Transform MuzzlePoint(Weapon w)
        {
            if (w == null) return null;
            Transform tip = w.muzzleFlashPoint;
            if (tip == null)
            {
                // The flash-point search includes inactive children.
                FlashPointObject fpo = w.GetComponentInChildren<FlashPointObject>(true);
                if (fpo != null) tip = fpo.transform;
            }
            // An inactive flash point falls back to the shoot point, and an inactive shoot point
            // gives null.
            if (tip == null || !tip.gameObject.activeInHierarchy) tip = w.shootPoint;
            if (tip == null || !tip.gameObject.activeInHierarchy) return null;
            return tip;
        }

        // The second camera of the player's setup, when it is active.
        private static Camera WeaponCamera(FirstPersonController p)
        {
            if (p == null || SetupCameras == null) return null;
            PlayerSetup s = p.GetComponent<PlayerSetup>();
            if (s == null) s = p.GetComponentInParent<PlayerSetup>();
            Camera[] cams = s != null ? SetupCameras.GetValue(s) as Camera[] : null;
            // The weapon camera is taken as index 1 of the setup's camera array.
            Camera cam = cams != null && cams.Length > 1 ? cams[1] : null;
            if (cam != null && cam.isActiveAndEnabled) return cam;
            return null;
        }

        // ---------- muzzle ----------

        private static KeyValuePair<Transform, Vector3> Barrel(Weapon w, Vector3 eye, Vector3 dir)
        {
            Transform pick = null;
            Vector3 at = Vector3.zero;
            float best = float.MinValue;
            Transform flash = w.muzzleFlashPoint;
            // Only active mesh children are searched, and each one is scored by how far along the
            // aim its furthest geometry lies.
            MeshFilter[] meshes = w.GetComponentsInChildren<MeshFilter>(false);
            for (int i = 0; i < meshes.Length; i++)
            {
                MeshFilter mf = meshes[i];
                MeshRenderer mr = mf.GetComponent<MeshRenderer>();
                Mesh mesh = mf.sharedMesh;
                if (mr == null || !mr.enabled || mr.forceRenderingOff || mesh == null) continue;
                Transform t = mf.transform;
                // Flash points, particles and effect meshes are not part of the gun.
                if (flash != null && t.IsChildOf(flash)) continue;
                if (t.GetComponentInParent<FlashPointObject>() != null) continue;
                if (t.GetComponentInParent<ParticleSystem>() != null) continue;
                // Name and material name are lowercased together, so a match in either excludes
                // the part.
                string tag = (t.name + " " + (mr.sharedMaterial != null ? mr.sharedMaterial.name : "")).ToLowerInvariant();
                if (tag.Contains("flash") || tag.Contains("muzzle") || tag.Contains("trail") || tag.Contains("laser") || tag.Contains("fx")) continue;
                // The part whose own geometry reaches furthest along the aim wins.
                Vector3 local = t.InverseTransformDirection(dir);
                float along;
                Vector3 tip;
                // Unreadable meshes, or a failed vertex read, fall back to the bounds.
                if (mesh.isReadable && Tip(mesh, local, out tip)) along = Vector3.Dot(t.TransformPoint(tip) - eye, dir);
                else
                {
                    Bounds b = mesh.bounds;
                    tip = b.center;
                    float ax = Mathf.Abs(local.x), ay = Mathf.Abs(local.y), az = Mathf.Abs(local.z);
                    // Picks the axis where the local aim is strongest and moves to that face of
                    // the bounds. Example: a local aim of (0, 0.2, -0.9) moves the centre to z
                    // minus extents.z.
                    if (ax >= ay && ax >= az) tip.x += Mathf.Sign(local.x) * b.extents.x;
                    else if (ay >= az) tip.y += Mathf.Sign(local.y) * b.extents.y;
                    else tip.z += Mathf.Sign(local.z) * b.extents.z;
                    along = Vector3.Dot(t.TransformPoint(tip) - eye, dir);
                }
                if (along <= best) continue;
                best = along;
                pick = t;
                at = tip;
            }
            return new KeyValuePair<Transform, Vector3>(pick, at);
        }

        // The centroid of the mesh's vertices that reach furthest along `dir`
        // (mesh space), within 2 cm of the furthest one.
        private static bool Tip(Mesh mesh, Vector3 dir, out Vector3 tip)
        {
            tip = Vector3.zero;
            Vector3[] v;
            // Reading vertices can throw, and that is reported as no tip.
            try { v = mesh.vertices; }
            catch { return false; }
            if (v == null || v.Length == 0) return false;
            float max = float.MinValue;
            for (int i = 0; i < v.Length; i++) max = Mathf.Max(max, Vector3.Dot(v[i], dir));
            Vector3 sum = Vector3.zero;
            int n = 0;
            for (int i = 0; i < v.Length; i++)
            {
                // Every vertex within 0.02 of the maximum projection joins the average, which
                // keeps a flat muzzle face centred rather than on one corner.
                if (Vector3.Dot(v[i], dir) < max - 0.02f) continue;
                sum += v[i];
                n++;
            }
            if (n == 0) return false;
            tip = sum / n;
            return true;
        }

        // ---------- cleanup ----------

        private void ClearBeams()
        {
            // Destroying each root takes its child renderers and audio sources with it; the caches
            // and hit tracking are then emptied.
            foreach (BeamView v in beams.Values)
            {
                if (v.Go != null) Destroy(v.Go);
            }
            beams.Clear();
            barrels.Clear();
            hands.Clear();
            beamDealt.Clear();
            beaming = false;
        }

        // ---------- hum ----------

        private static AudioSource HumSource(GameObject go, bool yours)
        {
            AudioSource src = go.AddComponent<AudioSource>();
            src.clip = HumClip();
            src.loop = true;
            src.playOnAwake = false;
            // The local player's own hum is 2D; others' hums are 3D with linear falloff from 4 to
            // 45 units and no doppler.
            src.spatialBlend = yours ? 0f : 1f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = 4f;
            src.maxDistance = 45f;
            src.dopplerLevel = 0f;
            return src;
        }

        // The first source carries the level up to 1, the second whatever is above it.
        private static void SetHum(BeamView v)
        {
            // Example: a level of 1.3 sets Hum to 1 and Hum2 to 0.3. Changes under 0.0005 are not
            // written.
            float first = Mathf.Min(1f, v.Level);
            float above = Mathf.Clamp01(v.Level - 1f);
            if (Mathf.Abs(v.Hum.volume - first) > 0.0005f) v.Hum.volume = first;
            if (Mathf.Abs(v.Hum2.volume - above) > 0.0005f) v.Hum2.volume = above;
        }

        private static AudioClip HumClip()
        {
            // Built once and kept in the static hum, marked DontDestroyOnLoad so it survives scene
            // loads.
            if (hum != null) return hum;
            float[] data = new float[44100];
            // One second of mono samples at 44100 Hz. Every carrier and modulator frequency is a
            // whole number of cycles per second, so the clip ends where it began and the loop
            // joins without a jump.
            for (int i = 0; i < data.Length; i++)
            {
                float t = i / 44100f;
                float w = 2f * Mathf.PI * t;
                float body = Mathf.Sin(w * 98f) + 0.5f * Mathf.Sin(w * 196f) + 0.3f * Mathf.Sin(w * 294f) + 0.18f * Mathf.Sin(w * 392f) + 0.05f * Mathf.Sin(w * 490f);
                float hiss = 0.45f * Mathf.Sin(w * 101f) + 0.2f * Mathf.Sin(w * 203f);
                float hash = 0.12f * Mathf.Sin(w * 587f + 1.6f * Mathf.Sin(w * 23f)) + 0.07f * Mathf.Sin(w * 881f + 1.1f * Mathf.Sin(w * 31f));
                float breath = 0.82f + 0.18f * Mathf.Sin(w * 14f);
                data[i] = (body + hiss + hash) * breath * 0.45f;
            }
            hum = AudioClip.Create("ST_LightningHum", data.Length, 1, 44100, false);
            hum.SetData(data, 0);
            UnityEngine.Object.DontDestroyOnLoad(hum);
            return hum;
        }

        // ---------- boost ----------

        private void ResetBoost(bool on)
        {
            // Clears queued shots and zeroes boostReady, so the first press after a reset fires at
            // once.
            BoostOn = on;
            boostShots.Clear();
            boostReady = 0f;
            Rescope();
        }

        private void TickBoost(FirstPersonController p)
        {
            // Runs only while the boost is on; the scope is forced off each tick and in-flight
            // shots advance even when firing is blocked.
            if (!BoostOn) return;
            // The boost uses the zoom input, so the scope stays off while it is on.
            if (p.isZooming) p.isZooming = false;
            Unscope();
            // Shots in flight keep moving whatever the input does.
            TickBoostShots(p);
            // No new shot while spectating, frozen, after the match is over, during the cooldown,
            // or without a zoom action.
            if (Spectating || Frozen || Over || Time.time < boostReady || p.zoom == null) return;
            PauseManager pm = PauseManager.Instance;
            // Pause, chat, the shell or typing also block a press.
            if (pm != null && (pm.pause || pm.chatting) || Shell.IsOpen || Game.Typing || !p.zoom.WasPressedThisFrame()) return;
            Camera cam = p.playerCamera;
            if (cam == null) return;
            // Scheduled on the press and not the impact.
            boostReady = Time.time + BoostEvery;
            BoostShot s = new BoostShot { Pos = cam.transform.position, Dir = cam.transform.forward };
            // The first 1.1 units are swept at once; a hit that close jumps immediately and the
            // shot is never queued.
            if (!BoostFly(p, s, s.Dir * 1.1f)) boostShots.Add(s);
        }

        private void TickBoostShots(FirstPersonController p)
        {
            float dt = Time.deltaTime;
            // From the end so a removal does not walk past itself.
            for (int i = boostShots.Count - 1; i >= 0; i--)
            {
                BoostShot s = boostShots[i];
                s.Age += dt;
                // A shot is dropped when it outlives BoostLife or when its step of BoostSpeed*dt
                // hits something.
                if (s.Age > BoostLife || BoostFly(p, s, s.Dir * (BoostSpeed * dt))) boostShots.RemoveAt(i);
            }
        }

        // Moves a shot one step. On a hit it shows a ring on the surface, pushes the
        // player away from it and reports true.
        private bool BoostFly(FirstPersonController p, BoostShot s, Vector3 step)
        {
            float full = step.magnitude;
            if (full < 0.0001f) return false;
            Transform me = p.transform.root;
            // Sweeps a sphere of RocketSize against every layer, ignoring triggers, and keeps the
            // nearest hit that is neither the player's own hierarchy nor any other player.
            int found = Physics.SphereCastNonAlloc(s.Pos, RocketSize, step / full, sweep, full, -1, QueryTriggerInteraction.Ignore);
            float nearest = float.MaxValue;
            int hit = -1;
            for (int i = 0; i < found; i++)
            {
                Collider c = sweep[i].collider;
                if (c == null || c.transform.IsChildOf(me)) continue;
                if (c.GetComponentInParent<PlayerHealth>() != null) continue;
                if (sweep[i].distance >= nearest) continue;
                nearest = sweep[i].distance;
                hit = i;
            }
            if (hit < 0)
            {
                // No hit: the shot moves the full step and stays queued.
                s.Pos += step;
                return false;
            }
            RaycastHit h = sweep[hit];
            // A cast that starts inside a collider reports distance 0 and no normal,
            // so the shot's own track stands in for the surface there.
            bool overlap = h.distance <= 0f;
            Vector3 at = overlap ? s.Pos : h.point;
            Vector3 surfaceNormal = overlap ? -s.Dir : h.normal;
            // mid sits 0.15 off the surface along its normal, or 0.35 back along the track when
            // overlapping, and is passed with the hit point to RocketJumpFrom.
            Vector3 mid = overlap ? s.Pos - s.Dir * 0.35f : s.Pos + step / full * h.distance + h.normal * 0.15f;
            // The ring sits 3 cm off the surface so it does not overlap it.
            Ring(at + surfaceNormal * 0.03f, surfaceNormal, 0.9f);
            RocketJumpFrom(at, mid);
            return true;
        }

        // Takes the scope off the held gun and remembers the gun so it can be restored.
        private void Unscope()
        {
            Weapon gun = gear.RightW;
            // Only guns with the scope flag are changed, and each is recorded once.
            if (gun == null || !gun.ScopeAimWeapon) return;
            gun.ScopeAimWeapon = false;
            if (!unscoped.Contains(gun)) unscoped.Add(gun);
        }
    }
}
