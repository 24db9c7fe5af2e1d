// Stand-in for the Unity engine's player loop: object registry, MonoBehaviour messages, activation, destruction, the frame (EngineLoop), Time.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    internal static class Engine
    {
        /// <summary>
        /// Only these messages are sent in this stub; Unity also sends FixedUpdate, OnGUI,
        /// collision and other messages, none of which ever run here.
        /// </summary>
        internal enum Msg { Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy, OnApplicationQuit }

        static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<(Object obj, float at)> doomed = new List<(Object, float)>();
        static readonly Dictionary<Type, MethodInfo[]> msgCache = new Dictionary<Type, MethodInfo[]>();
        static readonly Dictionary<Type, int> orderCache = new Dictionary<Type, int>();
        [ThreadStatic] internal static GameObject pending;

        internal static void Register(GameObject go) => objects.Add(go);
        internal static IEnumerable<GameObject> LiveObjects() => objects.Where(g => !g.destroyed).ToArray();
        internal static IEnumerable<MonoBehaviour> LiveBehaviours() => behaviours.Where(b => !b.destroyed).ToArray();
        internal static int RootIndex(Transform t) => objects.Where(g => !g.destroyed && g.transform.m_parent == null).ToList().IndexOf(t.gameObject);

        // ---- messages ----
        static MethodInfo[] Methods(Type t)
        {
            if (msgCache.TryGetValue(t, out MethodInfo[] ms)) return ms;
            ms = new MethodInfo[Enum.GetValues(typeof(Msg)).Length];
            foreach (Msg m in Enum.GetValues(typeof(Msg))) ms[(int)m] = Find(t, m.ToString(), 0);
            return msgCache[t] = ms;
        }
        static MethodInfo Find(Type t, string name, int args)
        {
            for (Type k = t; k != null && k != typeof(MonoBehaviour); k = k.BaseType)
                foreach (MethodInfo mi in k.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (mi.Name == name && mi.GetParameters().Length == args && !mi.IsGenericMethod) return mi;
            return null;
        }
        internal static void Call(MonoBehaviour mb, Msg m)
        {
            MethodInfo mi = Methods(mb.GetType())[(int)m];
            if (mi == null) return;
            object r = Invoke(mb, mi, null);
            if (r is System.Collections.IEnumerator e && !mb.destroyed) mb.StartCoroutine(e);
        }
        static object Invoke(MonoBehaviour mb, MethodInfo mi, object[] args)
        {
            try { return mi.Invoke(mb, args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            return null;
        }
        static int Order(MonoBehaviour mb)
        {
            Type t = mb.GetType();
            if (!orderCache.TryGetValue(t, out int o))
                orderCache[t] = o = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            return o;
        }

        // ---- components ----
        internal static Component NewComponent(GameObject go, Type t)
        {
            if (t == null || t.IsAbstract || !typeof(Component).IsAssignableFrom(t))
            {
                Debug.LogError("AddComponent asking for invalid type " + t);
                return null;
            }
            if (typeof(Transform).IsAssignableFrom(t))
            {
                Transform old = go.transform;
                if (old != null && (old.GetType() != typeof(Transform) || t == typeof(Transform))) return null;
                var nt = (Transform)Create(go, t);
                if (old == null) go.components.Insert(0, nt);
                else
                {
                    nt.TakeOver(old);
                    go.components[0] = nt;
                    old.destroyed = true;
                }
                nt.Added();
                return nt;
            }
            Component c = Create(go, t);
            go.components.Add(c);
            c.Added();
            if (c is MonoBehaviour mb)
            {
                behaviours.Add(mb);
                if (go.activeInHierarchy) Awaken(mb);
            }
            return c;
        }
        internal static Component Create(GameObject go, Type t)
        {
            GameObject was = pending;
            pending = go;
            try
            {
                var c = (Component)Activator.CreateInstance(t, true);
                c.m_go = go;
                return c;
            }
            catch (TargetInvocationException e) { throw e.InnerException ?? e; }
            finally { pending = was; }
        }
        static void Awaken(MonoBehaviour mb)
        {
            if (mb.awoken) return;
            mb.awoken = true;
            Call(mb, Msg.Awake);
            if (!mb.destroyed && mb.m_enabled && mb.m_go.activeInHierarchy) Call(mb, Msg.OnEnable);
        }

        static List<GameObject> Tree(GameObject go)
        {
            var list = new List<GameObject>();
            void Walk(Transform t) { list.Add(t.gameObject); foreach (Transform c in t.m_children) Walk(c); }
            Walk(go.transform);
            return list;
        }

        // a copy made by Instantiate joins the loop
        internal static void Woken(GameObject root)
        {
            List<GameObject> tree = Tree(root);
            foreach (GameObject g in tree) foreach (Component c in g.components) if (c is MonoBehaviour mb) behaviours.Add(mb);
            foreach (GameObject g in tree)
                if (g.activeInHierarchy)
                    foreach (Component c in g.components.ToArray()) if (c is MonoBehaviour mb && !mb.destroyed) Awaken(mb);
        }

        // runs a change of activation and sends OnEnable/OnDisable where activeInHierarchy flipped
        internal static void ActiveChange(GameObject go, Action change)
        {
            List<GameObject> tree = Tree(go);
            bool[] before = tree.Select(g => g.activeInHierarchy).ToArray();
            change();
            for (int i = 0; i < tree.Count; i++)
            {
                GameObject g = tree[i];
                bool now = g.activeInHierarchy;
                if (now == before[i]) continue;
                foreach (Component c in g.components.ToArray())
                {
                    if (!(c is MonoBehaviour mb) || mb.destroyed) continue;
                    if (now)
                    {
                        if (!mb.awoken) Awaken(mb);
                        else if (mb.m_enabled) Call(mb, Msg.OnEnable);
                    }
                    else
                    {
                        if (mb.awoken && mb.m_enabled) Call(mb, Msg.OnDisable);
                        Coroutines.StopAll(mb);
                    }
                }
            }
        }

        // ---- destruction ----
        internal static void ScheduleDestroy(Object obj, float t)
        {
            if (doomed.Any(d => ReferenceEquals(d.obj, obj))) return;
            doomed.Add((obj, Time.time + t));
        }

        // a Destroy(obj) that falls due at this frame's end
        internal static bool Doomed(Object o) => doomed.Any(d => ReferenceEquals(d.obj, o) && d.at <= Time.time);

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            if (obj is GameObject go)
            {
                List<GameObject> tree = Tree(go);
                bool[] active = tree.Select(g => g.activeInHierarchy).ToArray();
                for (int i = 0; i < tree.Count; i++)
                    if (active[i])
                        foreach (Component c in tree[i].components.ToArray())
                            if (c is MonoBehaviour mb && mb.awoken && mb.m_enabled && !mb.destroyed) Call(mb, Msg.OnDisable);
                foreach (GameObject g in tree)
                    foreach (Component c in g.components.ToArray())
                        if (c is MonoBehaviour mb && mb.awoken && !mb.destroyed) Call(mb, Msg.OnDestroy);
                go.transform.m_parent?.m_children.Remove(go.transform);
                foreach (GameObject g in tree)
                {
                    g.destroyed = true;
                    foreach (Component c in g.components)
                    {
                        c.destroyed = true;
                        if (c is MonoBehaviour mb) Coroutines.StopAll(mb);
                    }
                }
            }
            else if (obj is Component c)
            {
                if (c is Transform)
                {
                    Debug.LogError("Can't destroy Transform component of '" + c.name + "'.");
                    return;
                }
                if (c is MonoBehaviour mb)
                {
                    if (mb.awoken && mb.m_enabled && mb.m_go.activeInHierarchy) Call(mb, Msg.OnDisable);
                    if (mb.awoken) Call(mb, Msg.OnDestroy);
                    Coroutines.StopAll(mb);
                }
                c.m_go.components.Remove(c);
                c.destroyed = true;
            }
            else obj.destroyed = true;
        }

        static void DestroyDue()
        {
            var due = doomed.Where(d => d.at <= Time.time).ToList();
            doomed.RemoveAll(d => d.at <= Time.time);
            foreach (var d in due) DestroyNow(d.obj);
            objects.RemoveAll(g => g.destroyed);
            behaviours.RemoveAll(b => b.destroyed);
        }

        // ---- scenes ----
        internal static void UnloadScene(int handle)
        {
            foreach (GameObject g in objects.ToArray())
                if (!g.destroyed && g.transform.m_parent == null && g.sceneHandle == handle) DestroyNow(g);
        }

        // ---- the frame ----
        internal static void Frame()
        {
            Time.Advance();
            Input.BeginFrame();
            SceneManager.RunPending();

            // Start before the first Update; objects made by a Start get theirs in the same pass
            for (bool again = true; again;)
            {
                again = false;
                foreach (MonoBehaviour mb in Sorted())
                    if (!mb.started && mb.awoken && mb.isActiveAndEnabled)
                    {
                        mb.started = true;
                        again = true;
                        Call(mb, Msg.Start);
                    }
            }
            MonoBehaviour[] list = Sorted();
            foreach (MonoBehaviour mb in list) if (mb.started && mb.isActiveAndEnabled) Call(mb, Msg.Update);
            Coroutines.Resume(false);
            foreach (MonoBehaviour mb in list) if (mb.started && mb.isActiveAndEnabled) Call(mb, Msg.LateUpdate);
            Application.BeforeRender();
            // each enabled camera that draws to the screen hands its picture through its behaviours' OnRenderImage
            foreach (GameObject go in LiveObjects())
                if (go.components.Any(c => c is Camera cam && cam.isActiveAndEnabled && cam.targetTexture == null))
                    foreach (MonoBehaviour mb in go.components.OfType<MonoBehaviour>().ToArray())
                        if (mb.isActiveAndEnabled && Find(mb.GetType(), "OnRenderImage", 2) is MethodInfo mi)
                        {
                            // The source is a screen-sized temporary texture rather than the
                            // picture the camera rendered, which Unity passes, and the destination
                            // is released without reaching the screen.
                            var src = RenderTexture.GetTemporary(Screen.width, Screen.height, 24, RenderTextureFormat.ARGB32);
                            var dst = RenderTexture.GetTemporary(Screen.width, Screen.height, 24, RenderTextureFormat.ARGB32);
                            Invoke(mb, mi, new object[] { src, dst });
                            RenderTexture.ReleaseTemporary(src);
                            RenderTexture.ReleaseTemporary(dst);
                        }
            Coroutines.Resume(true);
            // Due destroys run after the render callbacks and the end-of-frame coroutines; Unity
            // finishes delayed destruction after the Update loop but before rendering.
            DestroyDue();
        }

        static MonoBehaviour[] Sorted() =>
            behaviours.Where(b => !b.destroyed).Select((b, i) => (b, i)).OrderBy(p => Order(p.b)).ThenBy(p => p.i).Select(p => p.b).ToArray();

        internal static void Quit()
        {
            foreach (MonoBehaviour mb in LiveBehaviours()) if (mb.awoken) Call(mb, Msg.OnApplicationQuit);
        }

        internal static void Reset()
        {
            foreach (GameObject g in objects.ToArray()) if (!g.destroyed && g.transform.m_parent == null) DestroyNow(g);
            objects.Clear();
            behaviours.Clear();
            doomed.Clear();
            Coroutines.Clear();
            SceneManager.Clear();
        }
    }

    // The host's handle on the loop: the example and the tests drive frames and input through it.
    public static class EngineLoop
    {
        public static void Frame() => Engine.Frame();
        public static void Frames(int n) { for (int i = 0; i < n; i++) Engine.Frame(); }
        public static void Wait(float seconds)
        {
            float end = Time.unscaledTime + seconds - 1e-4f;
            do Engine.Frame(); while (Time.unscaledTime < end);
        }
        public static void Press(KeyCode k) => Input.Press(k);
        public static void Hold(KeyCode k) => Input.Hold(k);
        public static void Release(KeyCode k) => Input.Release(k);
        public static Vector3 MousePos { get => Input.mousePosition; set => Input.mousePosition = value; }
        public static void Quit() => Engine.Quit();
        public static void Reset() => Engine.Reset();
    }

    public static class Time
    {
        /// <summary>
        /// Every frame advances time by this fixed step, whatever wall time has passed; Unity
        /// measures the real time between frames, so deltaTime varies there.
        /// </summary>
        internal const float Step = 1f / 60f;
        static double t, ut;
        public static float time => (float)t;
        internal static double timeAsDouble => t;
        public static float deltaTime { get; private set; }
        public static float unscaledTime => (float)ut;
        public static double unscaledTimeAsDouble => ut;
        public static float unscaledDeltaTime { get; private set; }
        /// <summary>
        /// Follows the same fixed-step clock as unscaledTime here, not the wall clock Unity
        /// reports, so slow or idle frames make no difference.
        /// </summary>
        public static float realtimeSinceStartup => (float)ut;
        public static double realtimeSinceStartupAsDouble => ut;
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;

        internal static void Advance()
        {
            frameCount++;
            unscaledDeltaTime = Step;
            deltaTime = Step * timeScale;
            t += deltaTime;
            ut += Step;
        }
    }
}
