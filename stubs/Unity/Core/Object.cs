// Stand-in for UnityEngine (Unity engine): Object (lifetime, == null on destroyed objects, Instantiate, Destroy, Find), HideFlags.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        DontUnloadUnusedAsset = 32,
        HideAndDontSave = 61
    }

    public class Object
    {
        static int nextId;
        // assets (not scene objects) kept weakly so that Resources.FindObjectsOfTypeAll can list them
        static readonly ConditionalWeakTable<Object, object> assets = new ConditionalWeakTable<Object, object>();

        internal int id;
        internal bool destroyed;
        string m_name = "";
        public HideFlags hideFlags;

        public Object()
        {
            id = ++nextId;
            if (!(this is GameObject) && !(this is Component)) assets.Add(this, null);
        }

        public virtual string name { get => m_name; set => m_name = value ?? ""; }
        public int GetInstanceID() => id;
        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override int GetHashCode() => id;
        public override bool Equals(object o) => o is Object other ? this == other : o == null && destroyed;

        static bool Gone(Object o) => (object)o == null || o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = Gone(a), bn = Gone(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Gone(o);

        internal static IEnumerable<Object> Assets() { foreach (var kv in assets) if (!kv.Key.destroyed) yield return kv.Key; }

        // ---- Destroy ----
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (Gone(obj)) return;
            Engine.ScheduleDestroy(obj, t);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            // Unity warns and leaves the object alone when it is neither a root GameObject nor on
            // one; here the whole root hierarchy above it is moved into the kept scene instead.
            go.transform.root.gameObject.sceneHandle = SceneManagement.SceneManager.DontDestroyHandle;
        }

        // ---- Find ----
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T), false).Cast<T>().ToArray();
        static Object[] FindObjectsOfType(Type type, bool includeInactive)
        {
            var list = new List<Object>();
            foreach (GameObject go in Engine.LiveObjects())
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (type.IsInstanceOfType(go)) list.Add(go);
                foreach (Component c in go.components)
                    if (type.IsInstanceOfType(c)) list.Add(c);
            }
            return list.ToArray();
        }

        // ---- Instantiate ----
        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, false, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, parent, false, position, rotation);

        static Object Clone(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (Gone(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                Object copy = (Object)original.MemberwiseClone();
                copy.id = ++nextId;
                foreach (FieldInfo f in Fields(copy.GetType())) f.SetValue(copy, Copy(f, f.GetValue(original), null, null));
                copy.name = original.name + "(Clone)";
                assets.Add(copy, null);
                return copy;
            }
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<(Component from, Component to)>();
            GameObject root = CopyTree(srcGo, map, pairs);
            root.name = srcGo.name + "(Clone)";
            foreach (var (from, to) in pairs)
                foreach (FieldInfo f in Fields(from.GetType())) f.SetValue(to, Copy(f, f.GetValue(from), f.GetValue(to), map));
            Transform rt = root.transform;
            if (parent != null) rt.SetParent(parent, worldStays);
            if (pos.HasValue) { rt.position = pos.Value; rt.rotation = rot.Value; }
            Engine.Woken(root);
            return (Object)map[original];
        }

        // a new GameObject per original, with new components of the same types (their fields are filled after)
        static GameObject CopyTree(GameObject src, Dictionary<object, object> map, List<(Component, Component)> pairs)
        {
            var go = new GameObject(src, null);
            map[src] = go;
            foreach (Component c in src.components)
            {
                Component copy = Engine.Create(go, c.GetType());
                go.components.Add(copy);
                map[c] = copy;
                pairs.Add((c, copy));
            }
            foreach (Transform child in src.transform.m_children)
            {
                GameObject cg = CopyTree(child.gameObject, map, pairs);
                cg.transform.m_parent = go.transform;
                go.transform.m_children.Add(cg.transform);
            }
            return go;
        }

        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
        static readonly HashSet<FieldInfo> engineFields = new HashSet<FieldInfo>(new[]
        {
            typeof(Object).GetField(nameof(id), BindingFlags.Instance | BindingFlags.NonPublic),
            typeof(Object).GetField(nameof(destroyed), BindingFlags.Instance | BindingFlags.NonPublic),
            typeof(Component).GetField(nameof(Component.m_go), BindingFlags.Instance | BindingFlags.NonPublic),
            typeof(Behaviour).GetField(nameof(Behaviour.awoken), BindingFlags.Instance | BindingFlags.NonPublic),
            typeof(Behaviour).GetField(nameof(Behaviour.started), BindingFlags.Instance | BindingFlags.NonPublic),
            typeof(Transform).GetField(nameof(Transform.m_parent), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
            typeof(Transform).GetField(nameof(Transform.m_children), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
        });

        // the fields a copy takes over: all but the engine's own bookkeeping
        static FieldInfo[] Fields(Type t)
        {
            if (fieldCache.TryGetValue(t, out FieldInfo[] fields)) return fields;
            var list = new List<FieldInfo>();
            // Private fields without SerializeField and fields marked NonSerialized are taken over
            // too, while Unity's Instantiate copies only serialized fields and leaves the rest as
            // the new object sets them.
            for (Type k = t; k != typeof(object); k = k.BaseType)
                list.AddRange(k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).Where(f => !engineFields.Contains(f)));
            return fieldCache[t] = list.ToArray();
        }

        // a field's value for the copy: references into the copied hierarchy point at their copies; arrays, lists and
        // other collections are copied; serializable classes are copied one level; what Unity would not carry over
        // (delegates, UnityEvent listeners, other objects of the mod) keeps the new object's own value
        static object Copy(FieldInfo f, object v, object fresh, Dictionary<object, object> map)
        {
            if (v == null || v is string || v.GetType().IsValueType) return v;
            object Map(object e) => e is Object o && map != null && map.TryGetValue(o, out object n) ? n : e;
            switch (v)
            {
                case Object _:
                    return Map(v);
                case Array a when a.Rank == 1:
                    var na = (Array)a.Clone();
                    // Array and list elements that are not Objects stay shared with the original,
                    // so a serializable class element is one instance in both; Unity's copy gets
                    // new instances.
                    for (int i = 0; i < na.Length; i++) na.SetValue(Map(na.GetValue(i)), i);
                    return na;
                case Delegate _:
                case Events.UnityEventBase _:
                    // When an asset is copied (map is null), the copy holds the very same delegate
                    // or UnityEvent as the original, so a listener added to one reaches the other;
                    // Unity gives the copy its own event.
                    return map == null ? v : fresh;
                case System.Collections.IList l when v.GetType().IsGenericType:
                    var nl = (System.Collections.IList)Activator.CreateInstance(v.GetType());
                    foreach (object e in l) nl.Add(Map(e));
                    return nl;
                case System.Collections.IEnumerable _ when v.GetType().Namespace?.StartsWith("System.Collections") == true:
                    // Unity serializes none of these collections, such as dictionaries, sets and
                    // queues, so its copy keeps the new object's own value, while here their
                    // contents are copied.
                    try { return Activator.CreateInstance(v.GetType(), v); }
                    catch (MissingMethodException) { return v; }
            }
            Type t = v.GetType();
            if (t.Assembly == typeof(Object).Assembly || (t.Attributes & TypeAttributes.Serializable) != 0 && t.Namespace?.StartsWith("System") != true)
                return CloneOne.Invoke(v, null);
            return map == null ? v : fresh;
        }
        static readonly MethodInfo CloneOne = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
    }
}
