// Stand-in for UnityEngine (Unity engine): Collider, BoxCollider, SphereCollider, CapsuleCollider, MeshCollider (by its mesh's triangles), CharacterController, CollisionFlags.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    public class Collider : Component
    {
        // every collider made (AddComponent and Instantiate construct them); the destroyed ones are dropped as they are met
        internal static readonly List<Collider> Made = new List<Collider>();
        private bool on = true;

        public Collider() { Made.Add(this); }

        public bool enabled { get => on; set => on = value; }
        public bool isTrigger { get; set; }

        public Bounds bounds => Shape(out Solid s) ? s.Aabb() : new Bounds(transform.position, Vector3.zero);

        internal bool Shape(out Solid s) => ShapeAt(transform.position, transform.rotation, out s);

        // the solid with the transform's scale, put at the given place
        internal virtual bool ShapeAt(Vector3 pos, Quaternion rot, out Solid s)
        {
            s = default;
            return false;
        }

        internal Vector3 Place(Vector3 local, Vector3 pos, Quaternion rot) => pos + rot * Vector3.Scale(local, transform.lossyScale);

        // a capsule along a local axis: radius grows with the larger of the other two scales, the length with its own
        internal Solid Pill(Vector3 center, float radius, float height, int axis, Vector3 pos, Quaternion rot)
        {
            Vector3 sc = Solid.Abs(transform.lossyScale);
            float r = radius * Math.Max(sc[(axis + 1) % 3], sc[(axis + 2) % 3]);
            float half = Math.Max(0f, height * sc[axis] * 0.5f - r);
            Vector3 c = Place(center, pos, rot), d = Vector3.zero;
            d[axis] = 1f;
            d = rot * d;
            return Solid.Pill(c - d * half, c + d * half, r);
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        internal override bool ShapeAt(Vector3 pos, Quaternion rot, out Solid s)
        {
            s = Solid.Cube(Place(center, pos, rot), rot, Vector3.Scale(size * 0.5f, transform.lossyScale));
            return true;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;

        internal override bool ShapeAt(Vector3 pos, Quaternion rot, out Solid s)
        {
            Vector3 sc = Solid.Abs(transform.lossyScale);
            Vector3 c = Place(center, pos, rot);
            s = Solid.Pill(c, c, radius * Math.Max(sc.x, Math.Max(sc.y, sc.z)));
            return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
        public int direction = 1;

        internal override bool ShapeAt(Vector3 pos, Quaternion rot, out Solid s)
        {
            s = Pill(center, radius, height, direction, pos, rot);
            return true;
        }
    }

    // a mesh collider, convex or not, stands as its mesh's triangles, placed anew when the mesh or the place changes
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        public bool convex;
        private Tris tris;
        private (Mesh, int, Vector3, Quaternion, Vector3) placed;

        internal override bool ShapeAt(Vector3 pos, Quaternion rot, out Solid s)
        {
            s = default;
            if (sharedMesh == null) return false;
            var now = (sharedMesh, sharedMesh.version, pos, rot, transform.lossyScale);
            if (tris == null || !now.Equals(placed))
            {
                tris = new Tris(sharedMesh.Verts, sharedMesh.Subs, Matrix4x4.TRS(pos, rot, transform.lossyScale));
                placed = now;
            }
            s = Solid.Mesh(tris);
            return true;
        }
    }

    public class CharacterController : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
        private const float slopeLimit = 45f;
        public float stepOffset = 0.3f;
        private const float skinWidth = 0.08f;
        public Vector3 velocity { get; private set; }
        public bool isGrounded { get; private set; }

        internal override bool ShapeAt(Vector3 pos, Quaternion rot, out Solid s)
        {
            s = Pill(center, radius, height, 1, pos, Quaternion.identity);
            return true;
        }

        // what the controller runs into: solid colliders that are not its own parts nor ignored with it
        private bool Passes(Collider c) => c == this || c.isTrigger || c.transform.IsChildOf(transform) || Physics.Ignoring(this, c);

        // the capsule grown by skinWidth swept along motion: the nearest thing it meets, a touch it moves into included
        private bool Cast(Vector3 motion, out float t, out Vector3 n)
        {
            t = 0f;
            n = Vector3.zero;
            float len = motion.magnitude;
            if (len < 1e-7f || !Shape(out Solid me)) return false;
            var hits = Physics.CapsuleSweep(me.A, me.B, me.Rad + skinWidth, motion, len, ~0, QueryTriggerInteraction.Ignore, Passes);
            bool any = false;
            foreach (RaycastHit h in hits)
            {
                if (any && h.distance >= t) continue;
                t = h.distance;
                n = h.normal;
                any = true;
            }
            return any;
        }

        // pushed out of whatever it stands in
        private void Recover()
        {
            for (int pass = 0; pass < 3; pass++)
            {
                if (!Shape(out Solid me)) return;
                bool moved = false;
                foreach (Collider c in Physics.Live(~0, QueryTriggerInteraction.Ignore))
                {
                    if (Passes(c) || !c.Shape(out Solid s) || !s.Aabb().Intersects(me.Aabb())) continue;
                    if (!s.PushOut(me.A, me.B, me.Rad, out Vector3 dir, out float depth)) continue;
                    transform.position += dir * (depth + 0.001f);
                    moved = true;
                    break;
                }
                if (!moved) return;
            }
        }

        // Moves by motion, keeping skinWidth off what it meets and sliding along it; climbs steps up to stepOffset.
        public CollisionFlags Move(Vector3 motion)
        {
            Vector3 start = transform.position;
            CollisionFlags flags = CollisionFlags.None;
            if (enabled && gameObject.activeInHierarchy)
            {
                Recover();
                float walkable = Mathf.Cos(slopeLimit * Mathf.Deg2Rad);
                Vector3 left = motion;
                for (int i = 0; i < 5 && left.sqrMagnitude > 1e-12f; i++)
                {
                    if (!Cast(left, out float t, out Vector3 n))
                    {
                        transform.position += left;
                        break;
                    }
                    float len = left.magnitude;
                    Vector3 dir = left / len;
                    float go = Math.Max(0f, Math.Min(len, t - 1e-3f));
                    transform.position += dir * go;
                    left = dir * (len - go);
                    flags |= n.y > 0.3f ? CollisionFlags.Below : n.y < -0.3f ? CollisionFlags.Above : CollisionFlags.Sides;
                    if (n.y >= -0.3f && n.y < walkable && Step(ref left, walkable)) continue;
                    // too steep to walk up: a wall
                    if (n.y > 0f && n.y < walkable && left.y >= 0f)
                    {
                        n.y = 0f;
                        n = n.normalized;
                    }
                    left -= n * Math.Min(0f, Vector3.Dot(left, n));
                }
            }
            isGrounded = (flags & CollisionFlags.Below) != 0;
            float dt = Time.deltaTime;
            velocity = dt > 0f ? (transform.position - start) / dt : Vector3.zero;
            return flags;
        }

        // up by the step, on along the level, down onto something walkable; nothing changes when that fails
        private bool Step(ref Vector3 left, float walkable)
        {
            var flat = new Vector3(left.x, 0f, left.z);
            if (stepOffset <= 0f || flat.sqrMagnitude < 1e-10f) return false;
            Vector3 was = transform.position;
            float up = Cast(Vector3.up * stepOffset, out float t, out _) ? Math.Max(0f, t - 1e-3f) : stepOffset;
            transform.position += Vector3.up * up;
            float len = flat.magnitude;
            float ahead = Math.Min(len, Cast(flat, out t, out _) ? Math.Max(0f, t - 1e-3f) : len);
            if (ahead > 1e-4f)
            {
                transform.position += flat / len * ahead;
                if (Cast(Vector3.down * up, out float down, out Vector3 n) && n.y >= walkable)
                {
                    transform.position += Vector3.down * Math.Max(0f, down - 1e-3f);
                    left = flat / len * (len - ahead) + new Vector3(0f, Math.Min(0f, left.y), 0f);
                    return true;
                }
            }
            transform.position = was;
            return false;
        }
    }
}
