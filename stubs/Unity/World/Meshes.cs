// Stand-in for UnityEngine (Unity engine): Mesh, CombineInstance, MeshFilter, GameObject.CreatePrimitive, Transform's matrices, Rigidbody as data.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Vector3[] verts = new Vector3[0];
        private Vector3[] norms = new Vector3[0];
        private Vector2[] uvs = new Vector2[0];
        private readonly List<int[]> subs = new List<int[]> { new int[0] };
        private Bounds box;
        // bumped by every change of shape, so that mesh colliders know to place their triangles anew
        internal int version;
        internal Vector3[] Verts => verts;
        internal List<int[]> Subs => subs;

        public IndexFormat indexFormat { get; set; }
        /// <summary>
        /// Always true here; in Unity a mesh imported without Read/Write enabled is not readable.
        /// </summary>
        public bool isReadable => true;
        public Bounds bounds => box;

        public Vector3[] vertices
        {
            get => (Vector3[])verts.Clone();
            set
            {
                verts = (Vector3[])value.Clone();
                version++;
                RecalculateBounds();
            }
        }

        public Vector2[] uv { get => (Vector2[])uvs.Clone(); set => uvs = (Vector2[])value.Clone(); }

        public int subMeshCount
        {
            get => subs.Count;
            set
            {
                version++;
                while (subs.Count < value) subs.Add(new int[0]);
                if (value >= 1 && subs.Count > value) subs.RemoveRange(value, subs.Count - value);
            }
        }

        // every submesh's triangles, one after the other
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (int[] s in subs) all.AddRange(s);
                return all.ToArray();
            }
            set
            {
                subs.Clear();
                subs.Add(Checked(value));
                version++;
            }
        }

        public void SetTriangles(int[] triangles, int submesh)
        {
            if (submesh >= subs.Count) subMeshCount = submesh + 1;
            subs[submesh] = Checked(triangles);
            version++;
        }

        public int[] GetTriangles(int submesh) => (int[])subs[submesh].Clone();

        private int[] Checked(int[] t)
        {
            // Bad indices throw here, where Unity logs an error and leaves the triangles as they
            // were.
            if (t.Length % 3 != 0) throw new ArgumentException("Mesh: triangle indices must come in threes");
            foreach (int i in t)
                if (i < 0 || i >= verts.Length) throw new ArgumentException("Mesh.triangles is out of bounds: some indices are referencing out of bounds vertices");
            return (int[])t.Clone();
        }

        public void RecalculateBounds()
        {
            if (verts.Length == 0)
            {
                box = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }
            Vector3 lo = verts[0], hi = verts[0];
            foreach (Vector3 v in verts)
            {
                lo = Vector3.Min(lo, v);
                hi = Vector3.Max(hi, v);
            }
            box = new Bounds((lo + hi) * 0.5f, hi - lo);
        }

        // each vertex gets the area-weighted sum of the faces that use it
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            foreach (int[] s in subs)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    Vector3 f = Vector3.Cross(verts[s[i + 1]] - verts[s[i]], verts[s[i + 2]] - verts[s[i]]);
                    n[s[i]] += f;
                    n[s[i + 1]] += f;
                    n[s[i + 2]] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            norms = n;
        }

        // the instances' submeshes moved by their matrices, joined into one submesh or kept one apiece
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices)
        {
            var v = new List<Vector3>();
            var u = new List<Vector2>();
            var parts = new List<int[]>();
            foreach (CombineInstance ci in combine)
            {
                if (ci.mesh == null) continue;
                Mesh m = ci.mesh;
                int at = v.Count;
                foreach (Vector3 p in m.verts) v.Add(useMatrices ? ci.transform.MultiplyPoint3x4(p) : p);
                for (int i = 0; i < m.verts.Length; i++) u.Add(i < m.uvs.Length ? m.uvs[i] : Vector2.zero);
                // Without merging, every submesh of each instance is copied and subMeshIndex is
                // ignored; Unity takes only the subMeshIndex submesh of each instance in both
                // modes.
                IEnumerable<int[]> take = mergeSubMeshes ? new[] { ci.subMeshIndex < m.subs.Count ? m.subs[ci.subMeshIndex] : new int[0] } : m.subs;
                foreach (int[] s in take)
                {
                    var t = new int[s.Length];
                    for (int i = 0; i < s.Length; i++) t[i] = s[i] + at;
                    parts.Add(t);
                }
            }
            verts = v.ToArray();
            uvs = u.ToArray();
            subs.Clear();
            if (mergeSubMeshes)
            {
                var all = new List<int>();
                foreach (int[] t in parts) all.AddRange(t);
                subs.Add(all.ToArray());
            }
            else subs.AddRange(parts);
            if (subs.Count == 0) subs.Add(new int[0]);
            version++;
            RecalculateNormals();
            RecalculateBounds();
        }

        // a box mesh from lo to hi, the stand-in shape of every primitive
        internal static Mesh Box(Vector3 lo, Vector3 hi, string name)
        {
            var m = new Mesh { name = name };
            var v = new Vector3[8];
            for (int i = 0; i < 8; i++) v[i] = new Vector3((i & 1) == 0 ? lo.x : hi.x, (i & 2) == 0 ? lo.y : hi.y, (i & 4) == 0 ? lo.z : hi.z);
            m.vertices = v;
            m.triangles = new[] { 0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6, 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3, 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5 };
            m.RecalculateNormals();
            return m;
        }
    }

    public struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public int subMeshIndex { get; set; }
        public Matrix4x4 transform { get; set; }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed partial class GameObject
    {
        // the primitive with its mesh (a box of the primitive's size), a MeshRenderer and its collider
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            Vector3 h = type switch
            {
                PrimitiveType.Capsule => new Vector3(0.5f, 1f, 0.5f),
                PrimitiveType.Cylinder => new Vector3(0.5f, 1f, 0.5f),
                PrimitiveType.Plane => new Vector3(5f, 0f, 5f),
                PrimitiveType.Quad => new Vector3(0.5f, 0.5f, 0f),
                _ => new Vector3(0.5f, 0.5f, 0.5f)
            };
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Box(-h, h, type.ToString());
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            // Unlike Unity, every primitive's mesh is a box, and a Cylinder gets a MeshCollider
            // here where Unity gives it a CapsuleCollider.
            if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else if (type == PrimitiveType.Capsule) go.AddComponent<CapsuleCollider>();
            else if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
            else go.AddComponent<MeshCollider>().sharedMesh = go.GetComponent<MeshFilter>().sharedMesh;
            return go;
        }
    }

    public partial class Transform
    {
        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 own = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return m_parent != null ? m_parent.localToWorldMatrix * own : own;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
    }

    /// <summary>
    /// Only stores velocities; nothing moves the body or applies gravity, unlike Unity's physics.
    /// </summary>
    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
    }
}
