// Stand-in for UnityEngine (Unity engine): AudioClip (samples kept), AudioSource (notes what would play), AudioListener,
// Animator (parameters kept), RuntimeAnimatorController, AnimationCurve, Keyframe, HumanBodyBones; nothing sounds, nothing animates.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        private float[] data;

        public int samples { get; private set; }
        private int channels, frequency;
        public float length => frequency > 0 ? samples / (float)frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("AudioClip.Create: length, channels and frequency must be above zero");
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            int at = offsetSamples * channels;
            if (at < 0 || at >= this.data.Length) return false;
            Array.Copy(data, 0, this.data, at, Math.Min(data.Length, this.data.Length - at));
            return true;
        }
    }

    /// <summary>
    /// Unity's enum also has Custom.
    /// </summary>
    public enum AudioRolloffMode { Logarithmic, Linear }

    public sealed class AudioSource : Behaviour
    {
        // what would have sounded, in order: the clip's name and the volume it went at (read by tests)
        internal static readonly List<KeyValuePair<string, float>> Played = new List<KeyValuePair<string, float>>();
        private double until = -1;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool mute { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public int priority { get; set; } = 128;
        public bool ignoreListenerPause { get; set; }
        public bool bypassReverbZones { get; set; }

        // playing while its clip (or the last one-shot) has time left in game time, or for good when looping
        public bool isPlaying => until >= 0 && isActiveAndEnabled && Time.timeAsDouble < until;

        public void Play()
        {
            if (clip == null || !isActiveAndEnabled) return;
            Note(clip, volume);
            // The end time is counted in Time.timeAsDouble, which follows the time scale, while
            // Unity's audio keeps playing whatever the time scale is.
            until = loop ? double.PositiveInfinity : Time.timeAsDouble + clip.length;
        }

        public void Stop() => until = -1;

        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            if (clip == null || !isActiveAndEnabled) return;
            Note(clip, volume * volumeScale);
            until = Math.Max(until, Time.timeAsDouble + clip.length);
        }

        private void Note(AudioClip c, float v)
        {
            if (!mute) Played.Add(new KeyValuePair<string, float>(c.name, v));
        }
    }

    public sealed class AudioListener : Behaviour { }

    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    /// <summary>
    /// Only AlwaysAnimate is defined here, while Unity also offers modes that cull animation when
    /// the object is not visible.
    /// </summary>
    public enum AnimatorCullingMode { AlwaysAnimate }
    /// <summary>
    /// Only two of Unity's many bones are defined here.
    /// </summary>
    public enum HumanBodyBones { Hips = 0, RightHand = 18 }

    public sealed class AnimatorControllerParameter
    {
        public string name { get; set; }
        public AnimatorControllerParameterType type { get; set; }
    }

    // the parameters an animator controller declares; a stand-in that makes one names them
    public class RuntimeAnimatorController : Object
    {
        internal readonly List<AnimatorControllerParameter> declared = new List<AnimatorControllerParameter>();

        internal RuntimeAnimatorController(params (string name, AnimatorControllerParameterType type)[] parameters)
        {
            foreach (var p in parameters) declared.Add(new AnimatorControllerParameter { name = p.name, type = p.type });
        }
    }

    public sealed class Animator : Behaviour
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        // the rig's bones, set by whoever builds a humanoid
        internal readonly Dictionary<HumanBodyBones, Transform> bones = new Dictionary<HumanBodyBones, Transform>();

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public float speed { get; set; } = 1f;
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        /// <summary>
        /// This is true once any bone is registered, while Unity's value depends on whether the
        /// assigned avatar is humanoid.
        /// </summary>
        public bool isHuman => bones.Count > 0;

        public AnimatorControllerParameter[] parameters => runtimeAnimatorController != null
            ? runtimeAnimatorController.declared.ToArray() : new AnimatorControllerParameter[0];

        public Transform GetBoneTransform(HumanBodyBones bone) => bones.TryGetValue(bone, out Transform t) ? t : null;

        // a parameter the controller does not declare is warned about and left alone, as Unity does
        private bool Has(string name, AnimatorControllerParameterType type)
        {
            foreach (AnimatorControllerParameter p in parameters)
                if (p.name == name && p.type == type) return true;
            Debug.LogWarning("Parameter '" + name + "' does not exist.");
            return false;
        }

        public void SetBool(string name, bool value) { if (Has(name, AnimatorControllerParameterType.Bool)) values[name] = value; }
        public bool GetBool(string name) => Has(name, AnimatorControllerParameterType.Bool) && values.TryGetValue(name, out object v) && (bool)v;
        /// <summary>
        /// Only the Bool, Float and Trigger setters and GetBool exist here, while Unity also has
        /// SetInteger, GetFloat, GetInteger and ResetTrigger.
        /// </summary>
        public void SetFloat(string name, float value) { if (Has(name, AnimatorControllerParameterType.Float)) values[name] = value; }
        public void SetTrigger(string name) { if (Has(name, AnimatorControllerParameterType.Trigger)) values[name] = true; }

        // back to the controller's first state: every parameter at its default
        public void Rebind() => values.Clear();

        // Steps the state machine by deltaTime; there is none, the parameters only are kept.
        public void Update(float deltaTime)
        {
        }
    }

    public struct Keyframe
    {
        public float time { get; set; }
        public float value { get; set; }

        public Keyframe(float time, float value)
        {
            this.time = time;
            this.value = value;
        }
    }

    /// <summary>
    /// Only the keys are kept, while Unity's AnimationCurve can also evaluate the curve at a given
    /// time.
    /// </summary>
    public class AnimationCurve
    {
        private Keyframe[] k;

        public AnimationCurve(params Keyframe[] keys) { k = (Keyframe[])keys.Clone(); }

        public Keyframe[] keys { get => (Keyframe[])k.Clone(); set => k = (Keyframe[])value.Clone(); }
    }
}
