// Stand-in for UnityEngine.SceneManagement (Unity engine): Scene, SceneManager.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public struct Scene : IEquatable<Scene>
    {
        readonly int m_handle;
        internal Scene(int handle) { m_handle = handle; }
        public int handle => m_handle;
        public string name => SceneManager.NameOf(m_handle);
        /// <summary>
        /// Unity's Scene.IsValid is public, but here it is internal, so outside code cannot call
        /// it.
        /// </summary>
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
        static readonly List<string> queue = new List<string>();

        public static event UnityAction<Scene, Scene> activeSceneChanged;

        // the game stand-in fills a scene that is being loaded (by name); the new scene is active while it runs
        internal static Action<Scene> Builder;

        internal static int ActiveHandle => active;
        internal static string NameOf(int h) => names.TryGetValue(h, out string n) ? n : null;

        public static Scene GetActiveScene() => new Scene(active);
        /// <summary>
        /// Unity's SetActiveScene is public, but here it is internal, so outside code cannot switch
        /// the active scene.
        /// </summary>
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
        public static void LoadScene(string name) => queue.Add(name);

        internal static void RunPending()
        {
            var now = queue.ToList();
            queue.Clear();
            foreach (string name in now) LoadNow(name);
        }

        // loads a scene at once: every other scene but DontDestroyOnLoad is unloaded, the game stand-in fills the new one
        internal static Scene LoadNow(string name)
        {
            foreach (int h in names.Keys.Where(k => k > 0).ToList())
            {
                Engine.UnloadScene(h);
                names.Remove(h);
            }
            Scene s = CreateScene(name);
            active = s.handle;
            Builder?.Invoke(s);
            active = 0;
            SetActiveScene(s);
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
