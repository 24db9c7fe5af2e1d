// Stand-in for UnityEngine.SceneManagement (Unity engine): Scene, SceneManager, LoadSceneMode.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene : IEquatable<Scene>
    {
        readonly int m_handle;
        internal Scene(int handle) { m_handle = handle; }
        public int handle => m_handle;
        public string name => SceneManager.NameOf(m_handle);
        internal bool IsValid() => m_handle != 0 && SceneManager.NameOf(m_handle) != null;
        public static bool operator ==(Scene a, Scene b) => a.m_handle == b.m_handle;
        public static bool operator !=(Scene a, Scene b) => a.m_handle != b.m_handle;
        public bool Equals(Scene o) => m_handle == o.m_handle;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => m_handle;
    }

    public static class SceneManager
    {
        internal const int DontDestroyHandle = -1;
        static readonly Dictionary<int, string> names = new Dictionary<int, string> { { DontDestroyHandle, "DontDestroyOnLoad" } };
        static int nextHandle = 1;
        static int active;
        static readonly List<(string name, LoadSceneMode mode)> queue = new List<(string, LoadSceneMode)>();

        public static event UnityAction<Scene, Scene> activeSceneChanged;
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        // the game stand-in fills a scene that is being loaded (by name) before sceneLoaded is sent
        internal static Action<Scene> Builder;

        internal static int ActiveHandle => active;
        internal static string NameOf(int h) => names.TryGetValue(h, out string n) ? n : null;

        public static Scene GetActiveScene() => new Scene(active);
        internal static bool SetActiveScene(Scene s)
        {
            if (!s.IsValid() || s.handle == DontDestroyHandle) return false;
            if (s.handle == active) return true;
            var was = new Scene(active);
            active = s.handle;
            activeSceneChanged?.Invoke(was, s);
            return true;
        }
        internal static Scene CreateScene(string name)
        {
            int h = nextHandle++;
            names[h] = name;
            return new Scene(h);
        }

        // loads happen at the start of the next frame, as in Unity
        public static void LoadScene(string name) => LoadScene(name, LoadSceneMode.Single);
        public static void LoadScene(string name, LoadSceneMode mode) => queue.Add((name, mode));

        internal static void RunPending()
        {
            var now = queue.ToList();
            queue.Clear();
            foreach (var q in now) LoadNow(q.name, q.mode);
        }

        // loads a scene at once: a single load unloads every other scene (not DontDestroyOnLoad)
        internal static Scene LoadNow(string name, LoadSceneMode mode = LoadSceneMode.Single)
        {
            if (mode == LoadSceneMode.Single)
                foreach (int h in names.Keys.Where(k => k > 0).ToList())
                {
                    Engine.UnloadScene(h);
                    names.Remove(h);
                }
            Scene s = CreateScene(name);
            int keep = active;
            active = s.handle;
            Builder?.Invoke(s);
            active = keep;
            if (mode == LoadSceneMode.Single || active == 0) SetActiveScene(s);
            sceneLoaded?.Invoke(s, mode);
            return s;
        }

        internal static void Clear()
        {
            names.Clear();
            names[DontDestroyHandle] = "DontDestroyOnLoad";
            queue.Clear();
            active = 0;
        }
    }
}
