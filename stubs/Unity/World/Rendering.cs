// Stand-in for UnityEngine (Unity engine): Renderer, MeshRenderer, SkinnedMeshRenderer, LineRenderer, TrailRenderer, SpriteRenderer,
// ParticleSystem(+Renderer), Gradient, Light, RenderSettings, UnityEngine.Rendering and .Rendering.PostProcessing; what is set is kept, nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Keeps rendering state without drawing anything. Renderer holds one material array that the
    /// shared accessors copy in and out of. On first read, material and materials replace entries
    /// with renamed copies, so later shared reads return those copies. ParticleSystem tracks only a
    /// playing flag and a particle count. Each of its module structs writes through to the one
    /// Settings object the system owns, so a module that is fetched, changed and dropped still
    /// changes the system.
    /// </summary>
    public class Renderer : Component
    {
        private bool on = true;
        private Material[] mats = new Material[0];

        public bool enabled { get => on; set => on = value; }
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }

        public Material sharedMaterial
        {
            get => mats.Length > 0 ? mats[0] : null;
            set
            {
                if (mats.Length == 0) mats = new Material[1];
                mats[0] = value;
            }
        }

        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set => mats = (Material[])(value ?? new Material[0]).Clone(); }

        public void GetSharedMaterials(List<Material> m)
        {
            m.Clear();
            m.AddRange(mats);
        }

        // the renderer's own copies, made the first time they are asked for, as Unity names them
        public Material material
        {
            get => Own(0);
            set => sharedMaterial = value;
        }

        public Material[] materials
        {
            get
            {
                for (int i = 0; i < mats.Length; i++) Own(i);
                return (Material[])mats.Clone();
            }
            set => sharedMaterials = value;
        }

        private Material Own(int i)
        {
            if (i >= mats.Length || mats[i] == null) return null;
            if (!mats[i].name.EndsWith(" (Instance)", StringComparison.Ordinal))
                mats[i] = new Material(mats[i]) { name = mats[i].name + " (Instance)" };
            return mats[i];
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones { get; set; } = new Transform[0];
    }

    public sealed class SpriteRenderer : Renderer { }

    public class TrailRenderer : Renderer
    {
        // drops the trail left so far: there is none to drop
        public void Clear()
        {
        }
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] points = new Vector3[0];

        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve(new Keyframe(0f, 1f));
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int numCapVertices { get; set; }

        public int positionCount
        {
            get => points.Length;
            set => Array.Resize(ref points, Math.Max(0, value));
        }

        public void SetPosition(int index, Vector3 position) => points[index] = position;

        public void SetPositions(Vector3[] positions)
        {
            for (int i = 0; i < points.Length && i < positions.Length; i++) points[i] = positions[i];
        }
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemRenderMode { Billboard }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
    }

    // Particles as a count: emitted ones are counted until cleared; none move, none are drawn.
    public sealed class ParticleSystem : Component
    {
        private bool playing;
        private int count;
        private readonly Settings set = new Settings();

        internal sealed class Settings
        {
            public bool loop = true, playOnAwake = true, emission = true, shape = true, colour, size;
            public ParticleSystemSimulationSpace space;
            public int maxParticles = 1000;
            public float gravity;
            public MinMaxGradient colourCurve;
            public MinMaxCurve sizeCurve;
        }

        internal override void Added()
        {
            // Playing starts as soon as the system is added, whatever playOnAwake holds; in Unity
            // a system with playOnAwake off waits for Play.
            if (GetComponent<ParticleSystemRenderer>() == null) gameObject.AddComponent<ParticleSystemRenderer>();
            playing = true;
        }

        public bool isPlaying => playing;
        public MainModule main => new MainModule(set);
        public EmissionModule emission => new EmissionModule(set);
        public ShapeModule shape => new ShapeModule(set);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(set);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(set);

        public void Play() => playing = true;

        /// <summary>
        /// withChildren is ignored here and in Clear, whereas Unity also stops or clears child
        /// systems.
        /// </summary>
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            playing = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) count = 0;
        }

        public void Clear(bool withChildren = true) => count = 0;
        /// <summary>
        /// The EmitParams are dropped and only the count rises, capped at maxParticles: 990 plus 30
        /// gives 1000, and a negative n adds nothing.
        /// </summary>
        public void Emit(EmitParams emitParams, int n) => count = Math.Min(set.maxParticles, count + Math.Max(0, n));

        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startSize { get; set; }
            public float startLifetime { get; set; }
            public Color32 startColor { get; set; }
        }

        public struct MinMaxCurve
        {
            internal float constant;
            internal AnimationCurve curve;

            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
                constant = multiplier;
                this.curve = curve;
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant, null);
        }

        public struct MinMaxGradient
        {
            internal Gradient gradient;
            public static implicit operator MinMaxGradient(Gradient g) => new MinMaxGradient { gradient = g };
        }

        public struct MainModule
        {
            private readonly Settings s;
            internal MainModule(Settings s) { this.s = s; }
            public bool loop { get => s.loop; set => s.loop = value; }
            public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.space; set => s.space = value; }
            public int maxParticles { get => s.maxParticles; set => s.maxParticles = value; }
            /// <summary>
            /// Only the constant is kept, so a curve set here reads back without it, whereas Unity
            /// keeps the curve.
            /// </summary>
            public MinMaxCurve gravityModifier { get => s.gravity; set => s.gravity = value.constant; }
        }

        public struct EmissionModule
        {
            private readonly Settings s;
            internal EmissionModule(Settings s) { this.s = s; }
            public bool enabled { get => s.emission; set => s.emission = value; }
        }

        public struct ShapeModule
        {
            private readonly Settings s;
            internal ShapeModule(Settings s) { this.s = s; }
            public bool enabled { get => s.shape; set => s.shape = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly Settings s;
            internal ColorOverLifetimeModule(Settings s) { this.s = s; }
            public bool enabled { get => s.colour; set => s.colour = value; }
            public MinMaxGradient color { get => s.colourCurve; set => s.colourCurve = value; }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly Settings s;
            internal SizeOverLifetimeModule(Settings s) { this.s = s; }
            public bool enabled { get => s.size; set => s.size = value; }
            public MinMaxCurve size { get => s.sizeCurve; set => s.sizeCurve = value; }
        }
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        internal GradientColorKey[] colorKeys = new GradientColorKey[0];
        internal GradientAlphaKey[] alphaKeys = new GradientAlphaKey[0];

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = (GradientColorKey[])colorKeys.Clone();
            this.alphaKeys = (GradientAlphaKey[])alphaKeys.Clone();
        }
    }

    // named from UnityEngine, as src/vision/blur.cs names it
    [Flags]
    public enum ColorWriteMask { Alpha = 1, Blue = 2, Green = 4, Red = 8, All = 15 }

    public enum LightType { Spot, Directional, Point }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
    }

    public static class RenderSettings
    {
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static Color ambientLight { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static float ambientIntensity { get; set; } = 1f;
        public static SphericalHarmonicsL2 ambientProbe { get; set; }
        public static Material skybox { get; set; }
        public static bool fog { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum IndexFormat { UInt16, UInt32 }
    public enum AmbientMode { Skybox = 0, Flat = 3 }

    // nine coefficients a colour channel
    public struct SphericalHarmonicsL2
    {
        private float[] c;

        private float this[int rgb, int coefficient]
        {
            get => c == null ? 0f : c[rgb * 9 + coefficient];
            set
            {
                c = c == null ? new float[27] : (float[])c.Clone();
                c[rgb * 9 + coefficient] = value;
            }
        }

        public void AddAmbientLight(Color color)
        {
            this[0, 0] += color.r;
            this[1, 0] += color.g;
            this[2, 0] += color.b;
        }
    }
}

namespace UnityEngine.Rendering.PostProcessing
{
    public sealed class PostProcessVolume : Behaviour { }
    public sealed class PostProcessLayer : Behaviour { }
}
