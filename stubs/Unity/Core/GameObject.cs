// Stand-in for UnityEngine (Unity engine): GameObject, PrimitiveType (CreatePrimitive is with the world stand-in).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool m_active = true;
        internal int sceneHandle;
        /// <summary>
        /// Any int is accepted here; Unity only allows layers 0 to 31 and logs an error for others.
        /// </summary>
        public int layer;
        string m_tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            sceneHandle = SceneManagement.SceneManager.ActiveHandle;
            Type tt = components.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
            Engine.Register(this);
            Engine.NewComponent(this, tt);
            foreach (Type t in components) if (t != tt) AddComponent(t);
        }

        // a bare copy for Instantiate: same settings, no components yet
        internal GameObject(GameObject src, object _)
        {
            name = src.name;
            m_active = src.m_active;
            layer = src.layer;
            m_tag = src.m_tag;
            hideFlags = src.hideFlags;
            sceneHandle = SceneManagement.SceneManager.ActiveHandle;
            Engine.Register(this);
        }

        public Transform transform => components.Count > 0 ? components[0] as Transform : null;
        public GameObject gameObject => this;
        /// <summary>
        /// Any string is stored here; Unity raises an error when the tag is not defined in its tag
        /// manager.
        /// </summary>
        public string tag { get => m_tag; set => m_tag = value; }
        public bool CompareTag(string t) => m_tag == t;
        public bool activeSelf => m_active;
        public bool activeInHierarchy
        {
            get
            {
                if (destroyed) return false;
                for (Transform t = transform; t != null; t = t.m_parent) if (!t.gameObject.m_active) return false;
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (m_active == value || destroyed) return;
            Engine.ActiveChange(this, () => m_active = value);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type t) => Engine.NewComponent(this, t);

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        internal Component GetComponent(Type t)
        {
            foreach (Component c in components) if (t.IsInstanceOfType(c) && !c.destroyed) return c;
            return null;
        }
        public T[] GetComponents<T>() => components.Where(c => c is T && !c.destroyed).Cast<T>().ToArray();

        IEnumerable<Component> Below(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            foreach (Component c in components) if (!c.destroyed) yield return c;
            foreach (Transform ch in transform.m_children.ToArray())
                foreach (Component c in ch.gameObject.Below(includeInactive)) yield return c;
        }
        IEnumerable<Component> Above(bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t.m_parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                foreach (Component c in t.gameObject.components) if (!c.destroyed) yield return c;
            }
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => Below(includeInactive).OfType<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Below(includeInactive).OfType<T>().ToArray();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) { result.Clear(); result.AddRange(Below(includeInactive).OfType<T>()); }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => Above(includeInactive).OfType<T>().FirstOrDefault();
        public T[] GetComponentsInParent<T>(bool includeInactive) => Above(includeInactive).OfType<T>().ToArray();

        // ---- statics ----
        public static GameObject Find(string name)
        {
            bool rootOnly = name.StartsWith("/");
            string[] path = name.TrimStart('/').Split('/');
            foreach (GameObject go in Engine.LiveObjects())
            {
                if (!go.activeInHierarchy || go.name != path[path.Length - 1]) continue;
                Transform t = go.transform;
                bool ok = true;
                for (int i = path.Length - 2; i >= 0 && ok; i--)
                {
                    t = t.m_parent;
                    ok = t != null && t.name == path[i];
                }
                if (ok && (!rootOnly || t.m_parent == null)) return go;
            }
            return null;
        }
        public static GameObject FindGameObjectWithTag(string tag) => FindGameObjectsWithTag(tag).FirstOrDefault();
        /// <summary>
        /// An undefined tag just matches nothing here, where Unity throws.
        /// </summary>
        public static GameObject[] FindGameObjectsWithTag(string tag) => Engine.LiveObjects().Where(g => g.m_tag == tag && g.activeInHierarchy).ToArray();
    }
}
