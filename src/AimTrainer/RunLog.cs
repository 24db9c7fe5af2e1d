/*
 * Records one training run and turns it into a single JSON string when the run ends, with helpers
 * that sign or hash text. Begin clears every accumulator and switches recording on. After that,
 * MouseLook adds mouse deltas and Frame runs once per engine frame: it splits the view's movement
 * into mouse and other movement and writes one record per 20 ms bucket into the frame log. Shot,
 * Kill, Acquire, Pause and Spawn append lettered events only while recording is on. Finish
 * switches recording off and writes clock totals, look settings, BepInEx plugins and the
 * RunLogCode sections on Harmony hooks, loaded assemblies and outside code. RunLogCode shares its
 * file-hash cache between the Warm background job and Finish, and guards it with a lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.LowLevel;

namespace Cymerio.AimTrainer
{
    /// <summary>
    /// Remembers how one run went, so that a person reading it can judge it.
    /// It is written once, when a run ends: the things that were shot at, and how the view
    /// and the clocks moved.
    /// </summary>
    internal static class RunLog
    {
        public static string Ticket;

        /// <summary>
        /// Gates every recorder below. Begin sets it, and Stop and Finish clear it. Calls made
        /// while it is false are dropped without a trace.
        /// </summary>
        public static bool On { get; private set; }

        // The lowest the view stayed. Zoom's need is judged on this, not on the end of the
        // run: a view that dipped and came back still was not allowed to.
        public static float MinFov { get; private set; }

        /// <summary>
        /// Event log: each entry is a letter, comma-separated integers and a closing ';'. Frame
        /// log: one entry per bucket. Both builders are created only by Begin, so Finish needs
        /// Begin to have run first.
        /// </summary>
        private static StringBuilder ev;
        private static StringBuilder fr;

        // Mouse look summed since the last frame.
        private static float mouseYaw, mousePitch;
        /// <summary>
        /// Deltas add up across any number of calls until the next Frame consumes them and sets
        /// them back to zero.
        /// </summary>
        public static void MouseLook(float yaw, float pitch)
        {
            if (!On) return;
            mouseYaw += yaw;
            mousePitch += pitch;
        }

        /// <summary>
        /// The previous frame's view. haveLast stays false until the first Frame, so that frame
        /// adds no movement and only stores the starting angles.
        /// </summary>
        private static float lastYaw, lastPitch;
        private static bool haveLast;

        // The measures are collected every frame into the bucket of the moment they are in.
        private const float Bucket = 0.02f;
        /// <summary>
        /// Time at which the current bucket is flushed. It starts at 0.02 and is then reset to the
        /// flushing frame's time plus 0.02, so buckets follow frame times rather than a fixed grid.
        /// </summary>
        private static float bucketEnd;
        private static float bMouseYaw, bMousePitch, bOtherYaw, bOtherPitch;
        /// <summary>
        /// bFired is set by Shot, and bOnTarget is ORed in by each frame; both are cleared when the
        /// bucket is flushed.
        /// </summary>
        private static bool bFired, bOnTarget;

        // Every frame's own length, unscaled and as the game's clock moved inside it.
        private static double realSum, gameSum;
        private static int frames;
        private static float worstFrame;
        /// <summary>
        /// Lowest and highest Time.timeScale seen in the run; Begin seeds both from the scale
        /// current at that moment.
        /// </summary>
        private static float minScale = 1f, maxScale = 1f;
        private static int shots;

        // When the crosshair last came onto its target; -1 while it is off.
        private static float onTargetSince = -1f;

        /// <summary>
        /// Starts far in the past, so the first shot of a run at any t above -9.75 counts as coming
        /// after a gap.
        /// </summary>
        private static float lastShot = -10f;

        public static void Begin()
        {
            On = true;
            ev = new StringBuilder(4096);
            fr = new StringBuilder(32768);
            mouseYaw = mousePitch = 0f;
            haveLast = false;
            bucketEnd = Bucket;
            bMouseYaw = bMousePitch = bOtherYaw = bOtherPitch = 0f;
            bFired = bOnTarget = false;
            // Sums from an earlier run would otherwise leak into this run's "when" output.
            for (int i = 0; i < when.Length; i++) when[i] = 0;
            FrameSpots.Clear();
            onTargetSince = -1f;
            lastShot = -10f;
            realSum = gameSum = 0;
            frames = 0;
            worstFrame = 0f;
            minScale = maxScale = Time.timeScale;
            // Sentinel above any real FOV, so the first frame's defaultFOV replaces it.
            MinFov = 999f;
            shots = 0;
        }

        public static void Stop() { On = false; }

        // One Frame() per engine frame, everything resampled onto Bucket.
        public static void Frame(FirstPersonController p, float t, bool onTarget)
        {
            // A missing player skips the whole frame, so neither the clocks nor the bucket
            // advance.
            if (!On || p == null) return;
            // The view's lowest point so far: what zoom is judged on. Taken here rather than
            // at the end, so a view that dipped and came back still fails.
            if (p.defaultFOV < MinFov) MinFov = p.defaultFOV;

            // What the frame did, from the player's own transform. Yaw through DeltaAngle absorbs 360.
            float yaw = p.transform.eulerAngles.y;
            float pitch = p.rotationX;
            if (haveLast)
            {
                // DeltaAngle takes the short way round: going from 359 to 1 gives 2, not -358.
                // Pitch is a plain difference of rotationX.
                float dy = Mathf.DeltaAngle(lastYaw, yaw);
                float dp = pitch - lastPitch;
                bMouseYaw += mouseYaw;
                bMousePitch += mousePitch;
                // Other movement is whatever the view did beyond the mouse. Example: the view
                // turned 3.0 degrees while the mouse supplied 2.5, so 0.5 goes to the other-yaw
                // sum.
                bOtherYaw += dy - mouseYaw;
                bOtherPitch += dp - mousePitch;
            }
            haveLast = true;
            lastYaw = yaw;
            lastPitch = pitch;
            // Mouse deltas belong to this frame only; clearing them keeps them from being counted
            // again next frame.
            mouseYaw = mousePitch = 0f;

            // Keeps the first moment of an unbroken on-target stretch; any frame off target resets
            // it to -1.
            if (onTarget) { if (onTargetSince < 0f) onTargetSince = t; }
            else onTargetSince = -1f;
            bOnTarget |= onTarget;

            // Unscaled and scaled frame times are summed separately, so Finish can compare them
            // with the reported duration.
            realSum += Time.unscaledDeltaTime;
            gameSum += Time.deltaTime;
            frames++;
            worstFrame = Mathf.Max(worstFrame, Time.unscaledDeltaTime);
            minScale = Mathf.Min(minScale, Time.timeScale);
            maxScale = Mathf.Max(maxScale, Time.timeScale);

            // Flush record: time in ms, then mouse yaw and pitch and other yaw and pitch in
            // hundredths of a degree, then fired and on-target glued together as two digits, then
            // the When index. Example: t=0.5234 with 1.237 degrees of mouse yaw writes 523 and
            // 124.
            if (t >= bucketEnd)
            {
                fr.Append(Ms(t)).Append(',')
                    .Append(C(bMouseYaw)).Append(',').Append(C(bMousePitch)).Append(',')
                    .Append(C(bOtherYaw)).Append(',').Append(C(bOtherPitch)).Append(',')
                    .Append(bFired ? 1 : 0).Append(bOnTarget ? 1 : 0).Append(',').Append(When()).Append(';');
                // Only buckets without a shot add their FrameSpots values to "when".
                // FrameSpots.Bucket must have at least as many entries as "when".
                if (!bFired) for (int i = 0; i < when.Length; i++) when[i] += FrameSpots.Bucket[i];
                for (int i = 0; i < FrameSpots.Bucket.Length; i++) FrameSpots.Bucket[i] = 0;
                bOtherYaw = bOtherPitch = bMouseYaw = bMousePitch = 0f;
                bFired = bOnTarget = false;
                // The next bucket is measured from this frame, so a slow frame stretches only the
                // bucket that contains it.
                bucketEnd = t + Bucket;
            }
        }

        /// <summary>
        /// Writes an "s" event: time ms, result, counts 0/1, ms held on target (-1 if off target),
        /// error in tenths, gap flag and view in tenths. Example: on target since 1.20 and a shot
        /// at 1.45 gives held=250; err 0.37 gives 4.
        /// </summary>
        public static void Shot(float t, int result, bool counts, float err, float view)
        {
            if (!On) return;
            shots++;
            bFired = true;
            int held = onTargetSince >= 0f ? Ms(t - onTargetSince) : -1;
            // The gap flag is 1 when more than 0.25 s has passed since the previous shot, whether
            // or not that shot counted.
            int gap = (t - lastShot > .25f) ? 1 : 0;
            lastShot = t;
            ev.Append("s,").Append(Ms(t)).Append(',').Append(result).Append(',').Append(counts ? 1 : 0).Append(',')
                .Append(held).Append(',').Append(Mathf.RoundToInt(err * 10)).Append(',').Append(gap).Append(',')
                // -1 when unknown.
                .Append(view < 0 ? -1 : Mathf.RoundToInt(view * 10)).Append(';');
        }

        /// <summary>
        /// Writes "k,time ms,head 0/1,alive ms;".
        /// </summary>
        public static void Kill(float t, bool head, float alive)
        {
            if (On) ev.Append("k,").Append(Ms(t)).Append(',').Append(head ? 1 : 0).Append(',')
                // How long between spawning and dying.
                .Append(Ms(alive)).Append(';');
        }

        /// <summary>
        /// Writes "a,time ms,took ms,angle in tenths;". For example, angle 12.34 is stored as 123.
        /// </summary>
        public static void Acquire(float t, float took, float angle)
        {
            if (On) ev.Append("a,").Append(Ms(t)).Append(',').Append(Ms(took)).Append(',')
                .Append(Mathf.RoundToInt(angle * 10)).Append(';');
        }

        /// <summary>
        /// Writes "p,time ms,paused ms;".
        /// </summary>
        public static void Pause(float t, float seconds)
        {
            if (!On) return;
            ev.Append("p,").Append(Ms(t)).Append(',').Append(Ms(seconds)).Append(';');
        }

        /// <summary>
        /// Writes "b,time ms,in sight 0/1;".
        /// </summary>
        public static void Spawn(float t, bool inSight)
        {
            if (On) ev.Append("b,").Append(Ms(t)).Append(',').Append(inSight ? 1 : 0).Append(';');
        }

        // Summed frame spots of every bucket in which nothing was fired.
        private static readonly double[] when = new double[4];

        /// <summary>
        /// Picks the largest spot; the strict comparison lets the earliest index win ties. It
        /// returns that index plus one if the value reaches 0.5, otherwise 0. Example:
        /// {0.1,0.7,0.2,0} gives 2, while {0.3,0.3,0.2,0.2} gives 0.
        /// </summary>
        private static int When()
        {
            float[] b = FrameSpots.Bucket;
            int k = 0;
            for (int i = 1; i < b.Length; i++) if (b[i] > b[k]) k = i;
            return b[k] >= 0.5f ? k + 1 : 0;
        }

        /// <summary>
        /// Keys are written in a fixed order. Every number uses the invariant culture, so decimals
        /// always use '.' whatever the machine's locale.
        /// </summary>
        public static string Finish(FirstPersonController p, float duration, float recordBefore)
        {
            On = false;
            CultureInfo inv = CultureInfo.InvariantCulture;
            // The capacity covers both logs plus room for the header fields, so the builder rarely
            // has to grow.
            StringBuilder json = new StringBuilder(ev.Length + fr.Length + 1024);
            json.Append("{\"v\":1");
            json.Append(",\"dur\":").Append(duration.ToString("0.###", inv));
            // Unity's own unscaled clock, accumulated per frame.
            json.Append(",\"real\":").Append(realSum.ToString("0.###", inv));
            // The game's scaled clock, accumulated per frame.
            json.Append(",\"game\":").Append(gameSum.ToString("0.###", inv));
            json.Append(",\"frames\":").Append(frames);
            json.Append(",\"worst\":").Append(worstFrame.ToString("0.####", inv));
            json.Append(",\"scale\":[").Append(minScale.ToString("0.###", inv)).Append(',')
                .Append(maxScale.ToString("0.###", inv)).Append(']');
            json.Append(",\"shots\":").Append(shots);
            json.Append(",\"before\":").Append(recordBefore.ToString("0.##", inv));
            // Look speeds and FOV fields are left out entirely when no player is passed.
            if (p != null)
            {
                json.Append(",\"look\":[").Append(p.lookSpeedX.ToString("0.####", inv)).Append(',')
                    .Append(p.lookSpeedY.ToString("0.####", inv)).Append(',')
                    .Append(p.lookSpeedAim.ToString("0.####", inv)).Append(',')
                    .Append(p.lookSpeedAimNoScope.ToString("0.####", inv)).Append(']');
                // Zoom's need, said at its end and from its lowest point.
                float fov = p.playerCamera != null ? p.playerCamera.fieldOfView : 0f;
                json.Append(",\"fov\":").Append(fov.ToString("0.##", inv));
                // Taking the minimum with the current defaultFOV gives a real value even if no
                // Frame ran and MinFov is still 999.
                json.Append(",\"bfov\":").Append(Mathf.Min(MinFov, p.defaultFOV).ToString("0.##", inv));
            }
            json.Append(",\"mods\":[");
            bool first = true;
            try
            {
                // Each plugin is written as "id@version", with "?" when metadata is missing. An
                // exception stops the listing, but the array is still closed below.
                foreach (KeyValuePair<string, PluginInfo> kv in Chainloader.PluginInfos)
                {
                    if (!first) json.Append(',');
                    first = false;
                    Str(json, kv.Key + "@" + (kv.Value != null && kv.Value.Metadata != null ? kv.Value.Metadata.Version.ToString() : "?"));
                }
            }
            catch { }
            json.Append(']');
            // Each RunLogCode section writes its own leading comma and key, and is handed Str so
            // its strings are escaped the same way.
            RunLogCode.AppendHooks(json, Str);
            RunLogCode.AppendCode(json, Str);
            json.Append(",\"when\":[");
            // Sums are written with at most one decimal, for example 12.36 becomes "12.4".
            for (int i = 0; i < when.Length; i++) json.Append(i > 0 ? "," : "").Append(when[i].ToString("0.#", inv));
            json.Append(']');
            RunLogCode.AppendOutside(json, Str);
            // Both logs are embedded as escaped JSON strings, not as structured arrays.
            json.Append(",\"ev\":"); Str(json, ev.ToString());
            json.Append(",\"fr\":"); Str(json, fr.ToString());
            json.Append('}');
            return json.ToString();
        }

        // HMAC-SHA256 of the text, keyed by the build's key and the token, lowercase hex.
        public static string Sign(string token, string what)
        {
            // The HMAC key is the UTF-8 bytes of Key() with the token appended. Any change to
            // either one changes every signature.
            using (HMACSHA256 h = new HMACSHA256(Encoding.UTF8.GetBytes(Key() + token))) return Hex(h.ComputeHash(Encoding.UTF8.GetBytes(what)));
        }

        // SHA-256 of the UTF-8 text, lowercase hex.
        public static string Sha(string s) { using (SHA256 h = SHA256.Create()) return Hex(h.ComputeHash(Encoding.UTF8.GetBytes(s))); }

        // The key is assembled from fragments so no single string sits in the source.
        private static string Key()
        {
            // Fragments are joined from last to first, and each is followed by the digit i*7%5;
            // for example, index 6 gives 42%5=2.
            string[] f = { "KEY_PART_1", "KEY_PART_2", "KEY_PART_3", "KEY_PART_4", "KEY_PART_5", "KEY_PART_6", "KEY_PART_7" };
            StringBuilder sb = new StringBuilder();
            for (int i = f.Length - 1; i >= 0; i--) sb.Append(f[i]).Append(i * 7 % 5);
            return sb.ToString();
        }

        /// <summary>
        /// Two lowercase hex digits per byte, for example 0x0A becomes "0a".
        /// </summary>
        private static string Hex(byte[] b)
        {
            StringBuilder sb = new StringBuilder(b.Length * 2);
            foreach (byte c in b) sb.Append(c.ToString("x2"));
            return sb.ToString();
        }

        /// <summary>
        /// Seconds to rounded milliseconds, for example 0.0126 becomes 13. C turns degrees into
        /// hundredths, for example 1.234 becomes 123.
        /// </summary>
        private static int Ms(float s) { return Mathf.RoundToInt(s * 1000f); }
        private static int C(float deg) { return Mathf.RoundToInt(deg * 100f); }

        private static void Str(StringBuilder sb, string s)
        {
            sb.Append('"');
            s = s ?? "";
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '"' || c == '\\') { sb.Append('\\').Append(c); continue; }
                if (c < 32) { sb.Append("\\u").Append(((int)c).ToString("x4")); continue; }
                sb.Append(c);
            }
            sb.Append('"');
        }
    }

    /// <summary>
    /// What code was loaded and hooked while a run went on: Harmony patches on aiming
    /// types by other owners, every loaded assembly with a fingerprint of its file, and
    /// assemblies from outside the game and BepInEx with what of them was running.
    /// </summary>
    internal static class RunLogCode
    {
        /// <summary>
        /// Caps on the number of entries in the hooks and code arrays.
        /// </summary>
        private const int MaxHooks = 60;
        private const int MaxCode = 60;
        /// <summary>
        /// Lets Warm run only once per process.
        /// </summary>
        private static bool warmed;

        // Types whose patched methods are reported, matched by name along the base types.
        private static readonly string[] AimTypes = new string[] { "FirstPersonController", "Weapon", "Gun", "Shotgun",
            "Minigun", "ChargeGun", "BeamGun", "LargeRaycastGun", "Crosshair", "Camera", "Physics", "Input", "Transform",
            "PlayerPickup", "Settings" };

        // Every patched method on an aiming type, with the owners of its patches other than this mod.
        public static void AppendHooks(StringBuilder sb, Action<StringBuilder, string> str)
        {
            // Writes at most MaxHooks entries of the form "Type.Method:ownerA|ownerB". Owners are
            // sorted ordinally, and methods patched only by this mod's own owner id are skipped.
            // An exception adds "?ExceptionName" and the array is still closed.
            sb.Append(",\"hooks\":[");
            int n = 0;
            try
            {
                foreach (MethodBase method in Harmony.GetAllPatchedMethods())
                {
                    if (n >= MaxHooks) break;
                    Type type = method != null ? method.DeclaringType : null;
                    if (type == null || !IsAimType(type)) continue;
                    Patches info = Harmony.GetPatchInfo(method);
                    if (info == null) continue;
                    SortedSet<string> owners = new SortedSet<string>(StringComparer.Ordinal);
                    Add(owners, info.Prefixes);
                    Add(owners, info.Postfixes);
                    Add(owners, info.Transpilers);
                    Add(owners, info.Finalizers);
                    owners.Remove("brarafen.straftat.cymerio");
                    if (owners.Count == 0) continue;
                    if (n++ > 0) sb.Append(',');
                    str(sb, type.Name + "." + method.Name + ":" + string.Join("|", owners));
                }
            }
            catch (Exception e)
            {
                if (n++ > 0) sb.Append(',');
                str(sb, "?" + e.GetType().Name);
            }
            sb.Append(']');
        }

        /// <summary>
        /// Matches on simple names along the base chain, so any type named, say, "Camera" in any
        /// namespace counts, and so does anything derived from one.
        /// </summary>
        private static bool IsAimType(Type t)
        {
            for (Type x = t; x != null && x != typeof(object); x = x.BaseType)
                if (Array.IndexOf(AimTypes, x.Name) >= 0) return true;
            return false;
        }

        private static void Add(SortedSet<string> owners, IEnumerable<Patch> patches)
        {
            // Null lists and patches with empty owners are skipped.
            if (patches == null) return;
            foreach (Patch patch in patches)
                if (patch != null && !string.IsNullOrEmpty(patch.owner)) owners.Add(patch.owner);
        }

        // Hashes every loaded assembly's file in the background, so the end of a run finds them ready.
        public static void Warm()
        {
            // Paths are gathered on the caller's thread and hashed on the thread pool. Each path
            // is checked before hashing and again afterwards, so the lock is never held while a
            // file is read and an entry already added by Fingerprint is kept.
            if (warmed) return;
            warmed = true;
            List<string> paths = new List<string>();
            try
            {
                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    try
                    {
                        if (!asm.IsDynamic && !string.IsNullOrEmpty(asm.Location)) paths.Add(asm.Location);
                    }
                    catch { }
                }
            }
            catch { return; }
            ThreadPool.QueueUserWorkItem(_ =>
            {
                foreach (string path in paths)
                {
                    lock (prints)
                    {
                        if (prints.ContainsKey(path)) continue;
                    }
                    string hash = Hash(path);
                    lock (prints)
                    {
                        if (!prints.ContainsKey(path)) prints[path] = hash;
                    }
                }
            });
        }

        public static void AppendCode(StringBuilder sb, Action<StringBuilder, string> str)
        {
            sb.Append(",\"code\":[");
            // Records the length after '[' so that, on an exception, a comma is added only if Code
            // already wrote entries.
            int n = sb.Length;
            try { Code(sb, str); }
            catch (Exception e) { if (sb.Length > n) sb.Append(','); str(sb, "?" + e.GetType().Name); }
            sb.Append(']');
        }

        // Every loaded assembly outside the game's Managed folder and BepInEx's core, by where
        // its file lies, with its version and fingerprint; generated assemblies are only counted.
        private static void Code(StringBuilder sb, Action<StringBuilder, string> str)
        {
            // Roots are normalised the same way as file paths, so prefix checks compare
            // forward-slash paths without a trailing slash.
            string managed = Norm(Paths.ManagedPath);
            string core = Norm(Paths.BepInExAssemblyDirectory);
            string plugins = Norm(Paths.PluginPath);
            string patchers = Norm(Paths.PatcherPluginPath);
            string game = Norm(Paths.GameRootPath);
            int written = 0;
            int generated = 0;
            List<string> lines = new List<string>();
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                string name;
                try { name = asm.GetName().Name; }
                catch { continue; }
                if (name == null) continue;
                bool dynamic = false;
                string location = "";
                try
                {
                    dynamic = asm.IsDynamic;
                    if (!dynamic) location = asm.Location ?? "";
                }
                catch { }
                // Dynamic assemblies and the listed generated names are only counted; they have no
                // file to fingerprint.
                if (dynamic || name.StartsWith("DMD", StringComparison.Ordinal)
                    || name.StartsWith("HarmonySharedState", StringComparison.Ordinal)
                    || (name.StartsWith("MonoMod.", StringComparison.Ordinal) && location.Length == 0))
                {
                    generated++;
                    continue;
                }
                string file = Norm(location);
                string from;
                if (file.Length == 0) from = "nofile";
                else
                {
                    // Files under Managed or BepInEx core are left out completely. Plugins and
                    // patchers are checked before the game root, so a file inside both gets the
                    // more specific label.
                    if (file.StartsWith(managed, StringComparison.OrdinalIgnoreCase) || file.StartsWith(core, StringComparison.OrdinalIgnoreCase)) continue;
                    // Example: "C:\Game\BepInEx\plugins\Foo\Foo.dll" becomes "plugins/Foo/Foo.dll"
                    // when the plugin root is "C:\Game\BepInEx\plugins".
                    if (file.StartsWith(plugins, StringComparison.OrdinalIgnoreCase))
                        from = "plugins/" + file.Substring(plugins.Length).TrimStart('/');
                    else if (file.StartsWith(patchers, StringComparison.OrdinalIgnoreCase))
                        from = "patchers/" + file.Substring(patchers.Length).TrimStart('/');
                    else if (file.StartsWith(game, StringComparison.OrdinalIgnoreCase))
                        from = "game/" + file.Substring(game.Length).TrimStart('/');
                    else
                    {
                        // Framework assemblies outside the known roots are skipped; other files
                        // keep only their file name.
                        if (IsSystem(name)) continue;
                        from = "elsewhere/" + Path.GetFileName(file);
                    }
                }
                string version = "?";
                try { version = asm.GetName().Version.ToString(); }
                catch { }
                lines.Add(name + "@" + version + " " + from + " " + Fingerprint(location));
            }
            // Sorting keeps the order stable between runs before the MaxCode cap drops the tail.
            lines.Sort(StringComparer.Ordinal);
            foreach (string line in lines)
            {
                if (written >= MaxCode) break;
                if (written++ > 0) sb.Append(',');
                str(sb, line);
            }
            // The generated-assembly count is always the last item, so the array is never empty.
            if (written > 0) sb.Append(',');
            str(sb, "made on the fly: " + generated.ToString());
        }

        // A signature per distinct file of every assembly, so the verdict can say which
        // exact files were running.
        private static readonly Dictionary<string, string> prints =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Per-assembly findings: the number of types, up to 60 type names, up to 20 frame
        /// callbacks, and instance counts per behaviour type.
        /// </summary>
        private sealed class Found
        {
            public string Name, From;
            public int Classes;
            public readonly List<string> Names = new List<string>();
            public readonly List<string> Frame = new List<string>();
            public readonly Dictionary<string, int> Running = new Dictionary<string, int>();
        }

        /// <summary>
        /// On an exception, "?ExceptionName" is written after whatever objects were already
        /// written, and the array is closed.
        /// </summary>
        public static void AppendOutside(StringBuilder sb, Action<StringBuilder, string> str)
        {
            sb.Append(",\"outside\":[");
            try { Outside(sb, str); }
            catch (Exception e) { str(sb, "?" + e.GetType().Name); }
            sb.Append(']');
        }

        // Assemblies from outside the game and BepInEx: their classes, which of their
        // behaviours exist, and which of their methods the frame loop and cameras call.
        private static void Outside(StringBuilder sb, Action<StringBuilder, string> str)
        {
            // Unlike Code, the game root is not excluded here, so only the Managed, core, plugin
            // and patcher roots and system names are filtered out.
            string managed = Norm(Paths.ManagedPath);
            string core = Norm(Paths.BepInExAssemblyDirectory);
            string plugins = Norm(Paths.PluginPath);
            string patchers = Norm(Paths.PatcherPluginPath);
            Dictionary<Assembly, Found> found = new Dictionary<Assembly, Found>();

            // Goes through every target of a multicast delegate and records "by: Type.Method" when
            // the method's assembly is among the found ones, up to 20 per assembly.
            void Called(Delegate callback, string by)
            {
                if (callback == null) return;
                foreach (Delegate d in callback.GetInvocationList())
                {
                    MethodInfo method = d.Method;
                    Found owner;
                    if (method != null && method.DeclaringType != null
                        && found.TryGetValue(method.DeclaringType.Assembly, out owner) && owner.Frame.Count < 20)
                        owner.Frame.Add(by + ": " + method.DeclaringType.FullName + "." + method.Name);
                }
            }

            // Builds slash-separated paths: a top-level system A gives "A", and its child B gives
            // "A/B". A nested system with no type shows as "?".
            void Walk(PlayerLoopSystem system, string path)
            {
                string here = path.Length == 0
                    ? (system.type != null ? system.type.Name : "")
                    : path + "/" + (system.type != null ? system.type.Name : "?");
                Called(system.updateDelegate, "frame loop " + here);
                if (system.subSystemList != null)
                    foreach (PlayerLoopSystem sub in system.subSystemList) Walk(sub, here);
            }

            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                // Collection stops after ten outside assemblies; later ones are not reported.
                if (found.Count >= 10) break;
                string name;
                try { name = asm.GetName().Name; }
                catch { continue; }
                if (name == null) continue;
                bool dynamic = false;
                string location = "";
                try
                {
                    dynamic = asm.IsDynamic;
                    if (!dynamic) location = asm.Location ?? "";
                }
                catch { }
                if (dynamic || name.StartsWith("DMD", StringComparison.Ordinal)
                    || name.StartsWith("HarmonySharedState", StringComparison.Ordinal)
                    || name.StartsWith("HarmonyDTFAssembly", StringComparison.Ordinal)) continue;
                if (name.StartsWith("MonoMod.", StringComparison.Ordinal) && location.Length == 0) continue;
                string file = Norm(location);
                string from;
                if (file.Length == 0) from = "nofile";
                else
                {
                    if (file.StartsWith(managed, StringComparison.OrdinalIgnoreCase) || file.StartsWith(core, StringComparison.OrdinalIgnoreCase)
                        || file.StartsWith(plugins, StringComparison.OrdinalIgnoreCase) || file.StartsWith(patchers, StringComparison.OrdinalIgnoreCase)
                        || IsSystem(name)) continue;
                    from = "elsewhere/" + Path.GetFileName(file);
                }
                Found entry = new Found { Name = name, From = from };
                Type[] types;
                // When some types fail to load, the ones that did load are still used; failed
                // slots are null and skipped below.
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types; }
                catch { types = new Type[0]; }
                foreach (Type t in types)
                {
                    // Type names containing '<' are neither counted nor listed.
                    if (t == null || t.Name.IndexOf('<') >= 0) continue;
                    entry.Classes++;
                    if (entry.Names.Count < 60) entry.Names.Add(t.FullName);
                }
                found[asm] = entry;
            }
            // With nothing outside found, the array stays empty and no objects are scanned.
            if (found.Count == 0) return;

            // Counts instances per type among all loaded MonoBehaviours, including inactive ones,
            // grouped by their assembly.
            foreach (MonoBehaviour behaviour in Resources.FindObjectsOfTypeAll<MonoBehaviour>())
            {
                if (behaviour == null) continue;
                Type type = behaviour.GetType();
                Found owner;
                if (found.TryGetValue(type.Assembly, out owner))
                {
                    int count;
                    owner.Running.TryGetValue(type.FullName, out count);
                    owner.Running[type.FullName] = count + 1;
                }
            }
            // Failures while walking the frame loop or reading camera callbacks are ignored, so
            // the assembly lists are still written.
            try { Walk(PlayerLoop.GetCurrentPlayerLoop(), ""); }
            catch { }
            try
            {
                Called(Camera.onPreCull, "camera before culling");
                Called(Camera.onPreRender, "camera before drawing");
                Called(Camera.onPostRender, "camera after drawing");
            }
            catch { }

            bool first = true;
            foreach (Found entry in found.Values)
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append("{\"name\":");
                str(sb, entry.Name);
                sb.Append(",\"from\":");
                str(sb, entry.From);
                sb.Append(",\"classes\":").Append(entry.Classes);
                sb.Append(",\"names\":[");
                List(sb, str, entry.Names);
                sb.Append("],\"running\":[");
                List<string> running = new List<string>();
                // Each entry reads like "Namespace.Type x3".
                foreach (KeyValuePair<string, int> kv in entry.Running) running.Add(kv.Key + " x" + kv.Value.ToString());
                List(sb, str, running);
                sb.Append("],\"frame\":[");
                List(sb, str, entry.Frame);
                sb.Append("]}");
            }
        }

        /// <summary>
        /// Writes items separated by commas, without brackets; the caller writes those.
        /// </summary>
        private static void List(StringBuilder sb, Action<StringBuilder, string> str, List<string> items)
        {
            for (int i = 0; i < items.Count; i++)
            {
                if (i > 0) sb.Append(',');
                str(sb, items[i]);
            }
        }

        /// <summary>
        /// Matches by prefix, so any name starting with "System", "Mono." or "Microsoft." counts,
        /// as do mscorlib and netstandard.
        /// </summary>
        private static bool IsSystem(string name)
        {
            return name == "mscorlib" || name == "netstandard"
                || name.StartsWith("System", StringComparison.Ordinal)
                || name.StartsWith("Mono.", StringComparison.Ordinal)
                || name.StartsWith("Microsoft.", StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns "-" for an empty path and otherwise uses the cache; a miss hashes the file on
        /// the calling thread and stores the result.
        /// </summary>
        private static string Fingerprint(string path)
        {
            if (string.IsNullOrEmpty(path)) return "-";
            string hash;
            lock (prints)
            {
                if (prints.TryGetValue(path, out hash)) return hash;
            }
            hash = Hash(path);
            lock (prints)
            {
                prints[path] = hash;
            }
            return hash;
        }

        // SHA-256 of one file, its first 16 hex.
        private static string Hash(string path)
        {
            // Gives "-" for a missing file or any read or hash error. Otherwise it returns the
            // first 8 digest bytes as 16 hex characters.
            try
            {
                if (!File.Exists(path)) return "-";
                using (SHA256 sha = SHA256.Create())
                using (FileStream stream = File.OpenRead(path))
                {
                    byte[] digest = sha.ComputeHash(stream);
                    StringBuilder sb = new StringBuilder(16);
                    for (int i = 0; i < 8; i++) sb.Append(digest[i].ToString("x2"));
                    return sb.ToString();
                }
            }
            catch { return "-"; }
        }

        /// <summary>
        /// Turns backslashes into slashes and trims trailing slashes, for example "C:\Game\"
        /// becomes "C:/Game". Null or empty gives "".
        /// </summary>
        private static string Norm(string p)
        {
            return string.IsNullOrEmpty(p) ? "" : p.Replace('\\', '/').TrimEnd('/');
        }
    }

    internal static class TrainerPages
    {
        public static void SetStatText(TMPro.TextMeshProUGUI t, string v) { t.text = v; }
        /// <summary>
        /// Builds the page chain Play, then Single Player, then Scenario, all on the arena Play
        /// tab, so going back from the scenario page passes through single player to play.
        /// </summary>
        public static MenuPage ScenarioPageFor(ScenarioId id)
        {
            Scenarios.Get(id);
            MenuTab tab = ArenaFeature.PlayTab;
            MenuPage play = new PlayPage { Tab = tab };
            MenuPage single = new SinglePlayerPage { Tab = tab, Parent = play };
            return new ScenarioPage(id) { Tab = tab, Parent = single };
        }
    }
}
