/*
 * Draws two duel effects. Sparks builds one world-space particle system on first use, keeps it
 * across scene loads, and emits single specks from a struck wall, thrown back along the beam. The
 * specks are rate-limited by one shared timer. Shields keeps a pair of turning rings per player
 * id; a ring asked for before its body exists is held until Tick finds the body. Tick must run
 * every frame to attach held rings, animate live ones and destroy expired ones, and every ring
 * shares one lazily built material.
 */
using System;
using System.Collections.Generic;
using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Server;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Transporting;
using Steamworks;
using UnityEngine;
using UnityEngine.Rendering;

namespace Cymerio.Duels
{
    /// <summary>Sparks thrown off a wall that a beam strikes.</summary>
    internal static class Sparks
    {
        /// <summary>
        /// Each particle's colour is this start colour multiplied by the white colour-over-lifetime
        /// gradient, so only the gradient's alpha changes it.
        /// </summary>
        private static readonly Color Tint = new Color(1f, 0.93f, 0.80f, 1f);

        /// <summary>
        /// Null until Make succeeds; the Unity null check also rebuilds the system if its object
        /// was destroyed.
        /// </summary>
        private static ParticleSystem ps;
        /// <summary>
        /// Earliest Time.time for the next speck, shared by every caller, so at most about 11
        /// specks a second appear in total (1 / 0.0889); calls in between are dropped, not queued.
        /// </summary>
        private static float nextAt;

        /// <summary>A speck from a struck wall, thrown back along the beam.</summary>
        public static void Hit(Vector3 at, Vector3 beamDir)
        {
            if (Time.time < nextAt) return;
            // The timer moves on before Make, so a failed build is retried no more often than
            // specks would be emitted.
            nextAt = Time.time + 0.0889f;

            if (ps == null && !Make()) return;

            Vector3 back = -beamDir.normalized;
            // Example: a beam along +x gives roughly (-1.4, 1.2..2.2, 0), then up to 1.3 of random
            // spread, all scaled by 0.8 to 1.15; a zero beamDir leaves only the spread and the
            // lift.
            Vector3 v = (back * 1.4f
                         + UnityEngine.Random.insideUnitSphere * 1.3f
                         + Vector3.up * UnityEngine.Random.Range(1.2f, 2.2f))
                        * UnityEngine.Random.Range(0.8f, 1.15f);

            ParticleSystem.EmitParams e = new ParticleSystem.EmitParams();
            // Starts 0.1 back off the wall and 0.25 to 0.45 up, with 0.06 of jitter.
            e.position = at + back * 0.1f + Vector3.up * UnityEngine.Random.Range(0.25f, 0.45f)
                               + UnityEngine.Random.insideUnitSphere * 0.06f;
            e.velocity = v;
            e.startSize = UnityEngine.Random.Range(0.32f, 0.48f);
            e.startLifetime = UnityEngine.Random.Range(0.44f, 0.72f);
            e.startColor = Tint;
            // Emission is disabled, so this call is the only source of particles.
            ps.Emit(e, 1);
        }

        private static bool Make()
        {
            Shader shader = Shader.Find("Sprites/Default");
            if (shader == null) shader = Shader.Find("Legacy Shaders/Particles/Alpha Blended");
            // Returns before any GameObject exists, so a failed build leaves nothing behind.
            if (shader == null) return false;

            GameObject go = new GameObject("ST_Sparks");
            UnityEngine.Object.DontDestroyOnLoad(go);
            ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule m = ps.main;
            m.loop = true;
            m.playOnAwake = false;
            // World space lets Hit pass world positions directly and stops live specks from
            // following the GameObject.
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            // At the rate limit and a lifetime of at most 0.72 s, only about nine specks live at
            // once.
            m.maxParticles = 512;
            // Pulls specks down after the upward kick in Hit.
            m.gravityModifier = 1.5f;

            ParticleSystem.EmissionModule em = ps.emission;
            em.enabled = false;
            ParticleSystem.ShapeModule sh = ps.shape;
            sh.enabled = false;

            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            // Alpha is 1 at birth, 0.85 at 45% of life and 0 at death.
            g.SetKeys(new[]
            {
                new GradientColorKey(Color.white, 0f),
                new GradientColorKey(Color.white, 1f),
            }, new[]
            {
                new GradientAlphaKey(1f, 0f),
                new GradientAlphaKey(0.85f, 0.45f),
                new GradientAlphaKey(0f, 1f),
            });
            col.color = g;

            ParticleSystem.SizeOverLifetimeModule sz = ps.sizeOverLifetime;
            sz.enabled = true;
            // Example: a 0.4 start size becomes 0.32 at birth, 0.4 at 15% of life and 0.22 at the
            // end.
            sz.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 0.8f), new Keyframe(0.15f, 1f), new Keyframe(1f, 0.55f)));

            ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;

            Material mat = new Material(shader);
            mat.mainTexture = Dot();
            r.material = mat;

            ps.Play();
            return true;
        }

        /// <summary>A soft round dot, so each speck reads as one rather than a square.</summary>
        private static Texture2D Dot()
        {
            Texture2D tex = new Texture2D(8, 8, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.name = "ST_SparkDot";

            Color[] px = new Color[8 * 8];
            for (int y = 0; y < 8; y++)
            {
                for (int x = 0; x < 8; x++)
                {
                    // Maps pixel centres onto -1..1, so x = 0 gives -0.875 and x = 7 gives 0.875.
                    float dx = (x + 0.5f) / 8f * 2f - 1f;
                    float dy = (y + 0.5f) / 8f * 2f - 1f;
                    float d2 = dx * dx + dy * dy;
                    // A Gaussian falloff times a cone that reaches zero at radius 1. A centre
                    // pixel (d2 = 0.03125) gets a ≈ 0.745, stored alpha ≈ 0.67; a corner (distance
                    // ≈ 1.24) gets 0.
                    float a = Mathf.Exp(-3.2f * d2) * Mathf.Clamp01(1f - Mathf.Sqrt(d2));
                    px[y * 8 + x] = new Color(1f, 1f, 1f, 0.9f * a);
                }
            }
            tex.SetPixels(px);
            // Uploads without mipmaps and drops the CPU copy, so the pixels cannot be read back
            // afterwards.
            tex.Apply(false, true);
            UnityEngine.Object.DontDestroyOnLoad(tex);
            return tex;
        }
    }

    /// <summary>Two rings turning around a player while their spawn protection lasts.</summary>
    internal sealed class Shields
    {
        /// <summary>
        /// Until is the Time.time when protection ends; Length is the full duration and drives the
        /// fade.
        /// </summary>
        private sealed class Ring
        {
            public Transform Root;
            public LineRenderer[] Lines;
            public float Until;
            public float Length;
        }

        private readonly Dictionary<ulong, Ring> rings = new Dictionary<ulong, Ring>();

        // Protection given while the body has not been spawned yet waits here,
        // as its end time and length, until the body appears.
        private readonly Dictionary<ulong, KeyValuePair<float, float>> waiting
            = new Dictionary<ulong, KeyValuePair<float, float>>();
        /// <summary>
        /// Scratch list reused by Tick so that held entries can be removed while they are walked.
        /// </summary>
        private readonly List<ulong> waitingIds = new List<ulong>();

        /// <summary>One material shared by every ring.</summary>
        private static Material mat;

        /// <param name="seconds">0 or less takes the ring away.</param>
        public void Give(ulong id, float seconds, FirstPersonController body)
        {
            // Any held entry is dropped first, so the latest Give always wins.
            waiting.Remove(id);

            if (seconds <= 0f)
            {
                Ring gone;
                if (rings.TryGetValue(id, out gone))
                {
                    if (gone.Root != null) UnityEngine.Object.Destroy(gone.Root.gameObject);
                    rings.Remove(id);
                }
                return;
            }

            if (body == null)
            {
                // No body yet: hold the ring until it spawns.
                waiting[id] = new KeyValuePair<float, float>(Time.time + seconds, seconds);
                return;
            }

            // The end time is counted from now.
            Put(id, body, Time.time + seconds, seconds);
        }

        private void Put(ulong id, FirstPersonController body, float until, float length)
        {
            Ring ring;
            try
            {
                // Root reads as null once its GameObject is destroyed, for example together with
                // the body it hangs under; a fresh ring is then built.
                if (!rings.TryGetValue(id, out ring) || ring.Root == null)
                {
                    ring = Make(body.transform);
                    rings[id] = ring;
                }
                else if (ring.Root.parent != body.transform)
                {
                    ring.Root.SetParent(body.transform, false);
                }
            }
            catch (Exception e)
            {
                // Make throws when no shader is found; no ring is stored, and the material is
                // tried again on the next Put.
                Plugin.Log.LogWarning("Spawn protection rings: " + e.Message);
                return;
            }
            // A repeat Give resets both values, extending or shortening the protection.
            ring.Until = until;
            ring.Length = length;
            ring.Root.localPosition = Vector3.zero;
            ring.Root.gameObject.SetActive(true);
        }

        public bool Has(ulong id)
        {
            Ring ring;
            // Held entries whose body has not appeared do not count.
            return rings.TryGetValue(id, out ring) && ring.Root != null && Time.time < ring.Until;
        }

        public void Tick()
        {
            if (waiting.Count > 0)
            {
                waitingIds.Clear();
                waitingIds.AddRange(waiting.Keys);
                foreach (ulong id in waitingIds)
                {
                    KeyValuePair<float, float> w = waiting[id];
                    // Held protection that ran out before its body spawned is discarded. The ring
                    // keeps the original end time: given 3 s at t = 10 and found at t = 11, it
                    // lasts until t = 13 and starts at left ≈ 0.67.
                    if (Time.time >= w.Key) { waiting.Remove(id); continue; }
                    FirstPersonController body = Game.PlayerOf(id);
                    if (body == null) continue;
                    waiting.Remove(id);
                    Put(id, body, w.Key, w.Value);
                }
            }

            if (rings.Count == 0) return;
            List<ulong> gone = null;
            foreach (KeyValuePair<ulong, Ring> kv in rings)
            {
                Ring ring = kv.Value;
                if (ring.Root == null || Time.time >= ring.Until)
                {
                    if (ring.Root != null) UnityEngine.Object.Destroy(ring.Root.gameObject);
                    (gone ?? (gone = new List<ulong>())).Add(kv.Key);
                    continue;
                }

                // Pulse, and fade out over the last part of the protection.
                float left = (ring.Until - Time.time) / Mathf.Max(0.01f, ring.Length);
                // The pulse swings 0.4 to 1.0. The fade factor stays 1 while left is at least
                // 0.325 and drops to 0.35 at the end; at left = 0.1 it is 0.55.
                float fade = (0.7f + 0.3f * Mathf.Sin(Time.time * 12f)) * Mathf.Clamp01(left * 2f + 0.35f);
                Color c = UI.A(UI.Txt, fade);
                foreach (LineRenderer l in ring.Lines) { l.startColor = c; l.endColor = c; }
                // Turns 90 degrees a second around the body's up axis.
                ring.Root.localRotation = Quaternion.Euler(0f, Time.time * 90f, 0f);
            }
            if (gone != null) foreach (ulong id in gone) rings.Remove(id);
        }

        public void Clear()
        {
            // Destroys all live rings and discards held ones.
            foreach (Ring ring in rings.Values)
                if (ring.Root != null) UnityEngine.Object.Destroy(ring.Root.gameObject);
            rings.Clear();
            waiting.Clear();
        }

        /// <summary>The material shared by every ring.</summary>
        public static Material LineMaterial()
        {
            // Lets MakeMaterial's exception reach the caller when no shader exists.
            if (mat == null) MakeMaterial();
            return mat;
        }

        private static void MakeMaterial()
        {
            // Anything that paints a line flat and unlit does it. Which shader is
            // available depends on the build, so take the first one found.
            Shader shader = null;
            // The first name that Shader.Find resolves is used.
            foreach (string name in new[]
                     { "Sprites/Default", "UI/Default", "Unlit/Color",
                       "Legacy Shaders/Particles/Alpha Blended", "Standard" })
                if ((shader = Shader.Find(name)) != null) break;
            if (shader == null) throw new Exception("no shader for the rings");
            mat = new Material(shader) { color = UnityEngine.Color.white };
            // Kept across scene loads, like the rings' other shared objects.
            UnityEngine.Object.DontDestroyOnLoad(mat);
        }

        private static Ring Make(Transform body)
        {
            if (mat == null) MakeMaterial();

            GameObject root = new GameObject("ST_Shield");
            Transform rt = root.transform;
            rt.SetParent(body, false);

            LineRenderer[] lines = new LineRenderer[2];
            // Ring heights above the body's origin, 0.75 out from it.
            float[] heights = { 0.12f, 1.15f };
            const int seg = 40;
            const float radius = 0.75f;
            for (int r = 0; r < 2; r++)
            {
                GameObject go = new GameObject("ring");
                go.transform.SetParent(rt, false);
                LineRenderer lr = go.AddComponent<LineRenderer>();
                lr.sharedMaterial = mat;
                // Local points follow the body and the root's rotation.
                lr.useWorldSpace = false;
                lr.loop = true;
                lr.widthMultiplier = 0.09f;
                lr.shadowCastingMode = ShadowCastingMode.Off;
                lr.receiveShadows = false;
                lr.positionCount = seg;
                for (int i = 0; i < seg; i++)
                {
                    // Forty points 9 degrees apart; loop joins the last point back to the first.
                    float a = (i / (float)seg) * Mathf.PI * 2f;
                    lr.SetPosition(i, new Vector3(Mathf.Cos(a) * radius, heights[r],
                                                  Mathf.Sin(a) * radius));
                }
                lines[r] = lr;
            }
            // Until and Length start at 0; Put sets them straight away.
            return new Ring { Root = rt, Lines = lines };
        }
    }
}
