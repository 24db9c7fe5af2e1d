/*
 * Builds a room out of boxes, ramps, columns and meshes under one Root object at a spot beside
 * everything that has a collider. A build runs Begin, then any of the part makers, then End: parts
 * are placed in Root-local coordinates, register their colliders in owned and widen Extent, and
 * End merges the plain box and shaped parts into one mesh whose submesh 0 takes the Floor material
 * and submesh 1 the Wall. A static list of live arenas lets Tick drop rooms whose Root went with a
 * scene change and lets look and sky changes reach them. Meshes made here are tracked and
 * destroyed on Begin and Destroy.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Cymerio
{
    /// <summary>
    /// A room the mod builds for itself at a free spot of the map: boxes, ramps and the rest, in arena-local
    /// coordinates around the site. The floor and wall look goes on every part, the top of a part is floor.
    /// </summary>
    internal sealed class Arena
    {
        /// <summary>
        /// A part that Mover made: its transform, its local position when built, its collider and
        /// its offset from Home as a function of time.
        /// </summary>
        internal sealed class MovingPart
        {
            public Transform T;
            public Vector3 Home;
            public Collider C;
            public Func<double, Vector3> At;
        }

        /// <summary>
        /// Each arena from construction until Destroy; Tick, LookChanged and SkyChanged walk it.
        /// </summary>
        private static readonly List<Arena> live = new List<Arena>();
        private static readonly Color Dark = new Color(0.09f, 0.09f, 0.1f);
        /// <summary>
        /// Made once by DarkMat and shared by every room.
        /// </summary>
        private static Material darkMat;

        private readonly Vector3 site;
        private readonly int layer;
        private readonly string ground;
        private bool roofed;
        /// <summary>
        /// Every object Made created, destroyed by the next Begin or along with Root.
        /// </summary>
        private readonly List<GameObject> built = new List<GameObject>();
        /// <summary>
        /// Renderers that SetMaterials repaints with the floor and wall pair.
        /// </summary>
        private readonly List<Renderer> looks = new List<Renderer>();
        /// <summary>
        /// Parts added since Begin that End may merge; End empties it.
        /// </summary>
        private readonly List<Renderer> fresh = new List<Renderer>();
        /// <summary>
        /// This room's colliders, so Ground and Owns can tell them from the map's.
        /// </summary>
        private readonly HashSet<Collider> owned = new HashSet<Collider>();
        private readonly List<Mesh> meshes = new List<Mesh>();

        public GameObject Root { get; private set; }
        public Material Floor { get; private set; }
        public Material Wall { get; private set; }
        public Bounds Extent { get; private set; }
        /// <summary>
        /// Extent is default until the first part grows it; this flag tells an empty build from one
        /// sitting at the origin.
        /// </summary>
        public bool HasExtent { get; private set; }
        public readonly List<MovingPart> Movers = new List<MovingPart>();

        /// <summary>Sets the room indoors (flat light, the sun off) while it stands.</summary>
        public bool Roofed
        {
            get { return roofed; }
            // Indoors.Set gets this arena with the flag; Destroy turns it off again.
            set { roofed = value; Indoors.Set(this, value); }
        }

        /// <summary>A room at site; its parts take the layer and tag of the ground the player stood on.</summary>
        public Arena(Vector3 site, int layer, string ground)
        {
            this.site = site;
            this.layer = layer;
            // Made puts this tag on every part, so a missing one becomes Unity's default tag.
            this.ground = string.IsNullOrEmpty(ground) ? "Untagged" : ground;
            MakeRoot();
            live.Add(this);
        }

        private void MakeRoot()
        {
            Root = new GameObject("ST_Arena");
            Root.transform.position = site;
        }

        // ------------------------------------------------------------ statics

        /// <summary>A spot beside everything that has a collider (the map, the box, other rooms), with room for half on each side.</summary>
        public static Vector3 FindSpace(Vector3 half)
        {
            bool any = false;
            Bounds map = default;
            List<Bounds> all = new List<Bounds>();
            foreach (Collider c in UnityEngine.Object.FindObjectsOfType<Collider>())
            {
                if (c == null) continue;
                Bounds b = c.bounds;
                // map grows to hold every collider's bounds, and all keeps each one for the
                // overlap test below.
                all.Add(b);
                if (!any) { map = b; any = true; }
                else map.Encapsulate(b);
            }
            // With no collider at all the room goes at the world origin.
            if (!any) return new Vector3(0f, 0f, 0f);
            // Starts so the box's near side is 50 m past the map's +x side: map max.x 200 and
            // half.x 30 give a centre at x 280.
            Vector3 at = new Vector3(map.max.x + half.x + 50f, map.center.y, map.center.z);
            for (int tries = 0; tries < 20; tries++)
            {
                Bounds want = new Bounds(at, half * 2f);
                bool clear = true;
                foreach (Bounds b in all) if (b.Intersects(want)) { clear = false; break; }
                if (clear) break;
                // Steps one full width along +x; after twenty blocked tries the last spot is
                // returned unchecked.
                at.x += half.x * 2f;
            }
            return at;
        }

        /// <summary>The layer and tag of what the player stands on, so the game treats the room as ground.</summary>
        public static void GroundStyle(FirstPersonController p, out int layer, out string ground)
        {
            layer = 0;
            ground = "Untagged";
            if (p == null) return;
            // Casts from half a metre above the player's position down 5 m on every layer,
            // skipping triggers.
            foreach (RaycastHit h in Physics.RaycastAll(p.transform.position + Vector3.up * 0.5f, Vector3.down, 5f, ~0, QueryTriggerInteraction.Ignore))
            {
                // Skips the player's own colliders and anything on layer 11; the first other hit
                // sets both layer and tag.
                if (h.collider == null || h.collider.transform.root == p.transform.root || h.collider.gameObject.layer == 11) continue;
                layer = h.collider.gameObject.layer;
                ground = h.collider.gameObject.tag;
                return;
            }
        }

        /// <summary>Once a frame: drops rooms a scene change took away, and keeps the arms still in a room.</summary>
        public static void Tick()
        {
            // Runs backwards because Destroy removes the arena from live.
            for (int i = live.Count - 1; i >= 0; i--)
                if (live[i].Root == null) live[i].Destroy();
            NoSway.Tick(live.Count > 0);
        }

        /// <summary>The floor or wall look changed in the menu: repaint the rooms that stand.</summary>
        public static void LookChanged()
        {
            // Rooms with no Floor yet are left alone.
            foreach (Arena a in live) if (a.Floor != null) a.ApplyLook();
        }

        public static void SkyChanged()
        {
            if (live.Count > 0) Skies.Apply(Cfg.Sky.Value);
        }

        // ------------------------------------------------------------ building

        /// <summary>Clears the last build; what others hung on the root stays.</summary>
        public void Begin()
        {
            // A Root destroyed by a scene change is made anew; otherwise it is shown again and
            // keeps any children others added.
            if (Root == null) MakeRoot(); else Root.SetActive(true);
            foreach (GameObject go in built) if (go != null) UnityEngine.Object.Destroy(go);
            // Destroy only takes effect at the end of the frame, so the old colliders are switched
            // off now and nothing later in this frame collides or casts against them.
            foreach (Collider c in owned) if (c != null) c.enabled = false;
            built.Clear();
            looks.Clear();
            fresh.Clear();
            owned.Clear();
            Movers.Clear();
            FreeMeshes();
            HasExtent = false;
            Extent = default;
        }

        /// <summary>Merges the parts into one mesh (their colliders stay), leaving out the outer faces unless asked for.</summary>
        public void End(bool outerSides)
        {
            List<CombineInstance> top = new List<CombineInstance>(), rest = new List<CombineInstance>();
            // Each part goes through world space back into Root space, so the merged object can
            // sit at local zero under Root.
            Matrix4x4 back = Root.transform.worldToLocalMatrix;
            foreach (Renderer r in fresh)
            {
                MeshFilter mf = r != null ? r.GetComponent<MeshFilter>() : null;
                if (mf == null || mf.sharedMesh == null || !r.enabled) continue;   // a part its caller merged itself
                Matrix4x4 m = back * r.transform.localToWorldMatrix;
                top.Add(new CombineInstance { mesh = mf.sharedMesh, subMeshIndex = 0, transform = m });
                rest.Add(new CombineInstance { mesh = mf.sharedMesh, subMeshIndex = 1, transform = m });
            }
            // With one part or none nothing is merged, and that part keeps its own renderer.
            if (top.Count > 1)
            {
                Mesh a = new Mesh(), b = new Mesh(), merged = Keep(new Mesh { name = "ST_ArenaMerged" });
                // The first pass folds every top face into one submesh and every other face into
                // another; the last pass, with submeshes kept apart, stacks them as submesh 0 and
                // 1, matching the Floor and Wall slots.
                a.CombineMeshes(top.ToArray(), true, true);
                b.CombineMeshes(rest.ToArray(), true, true);
                merged.CombineMeshes(new[] { new CombineInstance { mesh = a, transform = Matrix4x4.identity },
                                             new CombineInstance { mesh = b, transform = Matrix4x4.identity } }, false, false);
                UnityEngine.Object.Destroy(a);
                UnityEngine.Object.Destroy(b);
                // Extent is in Root space too, so the merged mesh is tested against it directly.
                if (!outerSides) Inward(merged);
                GameObject go = Made("ST_ArenaMerged", Vector3.zero, Quaternion.identity);
                go.AddComponent<MeshFilter>().sharedMesh = merged;
                looks.Add(go.AddComponent<MeshRenderer>());
                // The parts stay with their colliders but no longer draw or take looks; only the
                // merged renderer does.
                foreach (Renderer r in fresh) if (r != null && r.enabled) { r.enabled = false; looks.Remove(r); }
            }
            fresh.Clear();
            if (Floor != null) SetMaterials(Floor, Wall);
        }

        // Drops the faces that lie on the outside of the extent, looking out.
        private void Inward(Mesh m)
        {
            Vector3[] v = m.vertices;
            Bounds e = Extent;
            // A triangle goes when its normal is within about 26 degrees of +x, -x, +z, -z or -y
            // and its centre lies within 1 cm of that side of Extent. Example: Room's right wall
            // spans halfW to halfW + 1, the room's outermost x, so its +x face is dropped while
            // its inner face stays. Tops are never dropped.
            for (int s = 0; s < m.subMeshCount; s++)
            {
                List<int> keep = new List<int>();
                int[] t = m.GetTriangles(s);
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    Vector3 a = v[t[i]], b = v[t[i + 1]], c = v[t[i + 2]];
                    Vector3 n = Vector3.Cross(b - a, c - a).normalized, mid = (a + b + c) / 3f;
                    bool outside = (n.x > 0.9f && mid.x >= e.max.x - 0.01f) || (n.x < -0.9f && mid.x <= e.min.x + 0.01f)
                        || (n.z > 0.9f && mid.z >= e.max.z - 0.01f) || (n.z < -0.9f && mid.z <= e.min.z + 0.01f)
                        || (n.y < -0.9f && mid.y <= e.min.y + 0.01f);
                    if (!outside) { keep.Add(t[i]); keep.Add(t[i + 1]); keep.Add(t[i + 2]); }
                }
                // The vertices stay; only the index lists shrink.
                m.SetTriangles(keep.ToArray(), s);
            }
        }

        /// <summary>A floor from -halfW to halfW and -back to front with walls of wallH around it.</summary>
        public void Room(float halfW, float back, float front, float wallH)
        {
            // A floor slab 1 m thick with its top at y 0. The front and back walls reach 1 m past
            // each side to close the corners; with halfW 5 and back 10 the back wall spans x
            // -6..6, z -11..-10. Every wall starts at y -1, level with the slab's bottom.
            Box(new Vector3(-halfW, -1f, -back), new Vector3(halfW, 0f, front));
            Box(new Vector3(-halfW - 1f, -1f, -back - 1f), new Vector3(halfW + 1f, wallH, -back));
            Box(new Vector3(-halfW - 1f, -1f, front), new Vector3(halfW + 1f, wallH, front + 1f));
            Box(new Vector3(-halfW - 1f, -1f, -back), new Vector3(-halfW, wallH, front));
            Box(new Vector3(halfW, -1f, -back), new Vector3(halfW + 1f, wallH, front));
        }

        public void Box(Vector3 min, Vector3 max)
        {
            // The centre is the midpoint and the size max - min, made positive in Solid, so the
            // two corners may come in either order.
            Part((min + max) * 0.5f, Quaternion.identity, max - min);
        }

        public void DarkBox(Vector3 min, Vector3 max)
        {
            // A solid box left out of looks and fresh, so it is neither merged nor repainted and
            // keeps the dark material on both submeshes.
            MeshRenderer r = Solid("ST_Dark", (min + max) * 0.5f, Quaternion.identity, max - min, true);
            r.sharedMaterials = new[] { DarkMat(), DarkMat() };
        }

        /// <summary>A flat part that keeps the material its caller gives it.</summary>
        public Renderer Plate(Vector3 min, Vector3 max)
        {
            // Has a collider but is in neither looks nor fresh.
            return Solid("ST_Plate", (min + max) * 0.5f, Quaternion.identity, max - min, true);
        }

        /// <summary>A box with the wall look and nothing to bump into.</summary>
        public GameObject Panel(Vector3 min, Vector3 max)
        {
            // No collider; in looks so it is repainted, but not in fresh, so End leaves it
            // separate.
            MeshRenderer r = Solid("ST_Panel", (min + max) * 0.5f, Quaternion.identity, max - min, false);
            looks.Add(r);
            if (Floor != null) r.sharedMaterials = new[] { Floor, Wall };
            return r.gameObject;
        }

        /// <summary>A picture on a quad facing -z, centred on center.</summary>
        public void Sign(Vector3 center, Vector2 size, Texture tex)
        {
            // No collider and no Grow, so a sign does not widen Extent.
            GameObject go = Made("ST_Sign", center, Quaternion.identity);
            Mesh m = Keep(new Mesh { name = "ST_Sign" });
            float x = size.x * 0.5f, y = size.y * 0.5f;
            m.vertices = new[] { new Vector3(-x, -y, 0f), new Vector3(x, -y, 0f), new Vector3(x, y, 0f), new Vector3(-x, y, 0f) };
            m.uv = new[] { new Vector2(1f, 0f), new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
            m.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            m.RecalculateNormals();
            m.RecalculateBounds();
            go.AddComponent<MeshFilter>().sharedMesh = m;
            Material mat = Looks.Solid(Color.white);
            mat.mainTexture = tex;
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
        }

        /// <summary>Ground from x0..x1, z0..z1 in cells of cell metres, its height from height(x, z).</summary>
        public void Terrain(float x0, float x1, float z0, float z1, float cell, Func<float, float, float> height)
        {
            // Cells are rounded up to whole counts, at least one, and spread evenly: x0 0, x1 10
            // and cell 3 give nx = 4 and a spacing of 2.5 m.
            int nx = Mathf.Max(1, Mathf.CeilToInt((x1 - x0) / cell)), nz = Mathf.Max(1, Mathf.CeilToInt((z1 - z0) / cell));
            Vector3[] v = new Vector3[(nx + 1) * (nz + 1)];
            Vector2[] uv = new Vector2[v.Length];
            for (int j = 0; j <= nz; j++)
                for (int i = 0; i <= nx; i++)
                {
                    float x = Mathf.Lerp(x0, x1, (float)i / nx), z = Mathf.Lerp(z0, z1, (float)j / nz);
                    // Rows run along x with nx + 1 points each, one row per z step.
                    v[j * (nx + 1) + i] = new Vector3(x, height(x, z), z);
                    uv[j * (nx + 1) + i] = new Vector2(x, z);
                }
            int[] t = new int[nx * nz * 6];
            for (int j = 0, k = 0; j < nz; j++)
                for (int i = 0; i < nx; i++, k += 6)
                {
                    int a = j * (nx + 1) + i;
                    // Two triangles per cell from its corner a, the point one row up in z (a + nx
                    // + 1) and the ones on their +x side.
                    t[k] = a; t[k + 1] = a + nx + 1; t[k + 2] = a + 1;
                    t[k + 3] = a + 1; t[k + 4] = a + nx + 1; t[k + 5] = a + nx + 2;
                }
            Mesh m = Keep(new Mesh { name = "ST_Terrain" });
            m.vertices = v;
            m.uv = uv;
            m.subMeshCount = 2;
            m.SetTriangles(t, 0);
            // Every triangle sits in submesh 0, so the ground draws only with the Floor material.
            m.SetTriangles(new int[0], 1);
            m.RecalculateNormals();
            m.RecalculateBounds();
            // Not convex, so the collider follows dips and hills.
            Shaped("ST_Terrain", m, false);
        }

        public void DarkColumn(Vector3 center, float radius, float y0, float y1, int sides)
        {
            Vector2[] ring = new Vector2[sides];
            for (int i = 0; i < sides; i++)
            {
                float a = i * Mathf.PI * 2f / sides;
                // The minus on sin sets the ring's direction; Column fixes the winding either way.
                ring[i] = new Vector2(center.x + radius * Mathf.Cos(a), center.z - radius * Mathf.Sin(a));
            }
            MeshRenderer r = Column(ring, y0, y1);
            // Out of looks and fresh, so it keeps the dark material and is not merged.
            looks.Remove(r);
            fresh.Remove(r);
            r.sharedMaterials = new[] { DarkMat(), DarkMat() };
        }

        /// <summary>A ramp whose walking surface runs from from to to.</summary>
        public void Ramp(Vector3 from, Vector3 to, float width, float thick)
        {
            Quaternion rot;
            Vector3 c, size;
            // A ramp whose ends lie under 1 cm apart is left out.
            if (Tilt(from, to, width, thick, out c, out rot, out size)) Part(c, rot, size);
        }

        /// <summary>A ramp with nothing drawn, under stairs so they walk like a slope.</summary>
        public void HiddenRamp(Vector3 from, Vector3 to, float width, float thick)
        {
            Quaternion rot;
            Vector3 c, size;
            // Only a box collider, which still widens Extent and counts for Ground.
            if (Tilt(from, to, width, thick, out c, out rot, out size)) Collide("ST_HiddenRamp", c, rot, size);
        }

        private static bool Tilt(Vector3 from, Vector3 to, float width, float thick, out Vector3 c, out Quaternion rot, out Vector3 size)
        {
            Vector3 run = to - from;
            float len = run.magnitude;
            rot = len < 0.01f ? Quaternion.identity : Quaternion.LookRotation(run / len, Vector3.up);
            // Moved down by half the thickness along the ramp's own up, so the top face passes
            // through from and to: thick 0.4 puts the centre 0.2 below that line.
            c = (from + to) * 0.5f - rot * Vector3.up * (thick * 0.5f);
            size = new Vector3(width, thick, len);
            return len >= 0.01f;
        }

        /// <summary>A wall nobody sees.</summary>
        public void Invisible(Vector3 min, Vector3 max)
        {
            Collide("ST_Invisible", (min + max) * 0.5f, Quaternion.identity, max - min);
        }

        /// <summary>A solid box part with the floor look on its top and the wall look on the rest.</summary>
        public MeshRenderer Part(Vector3 center, Quaternion rot, Vector3 size)
        {
            // With a collider; goes in looks and fresh, so End may merge it.
            MeshRenderer r = Solid("ST_Part", center, rot, size, true);
            looks.Add(r);
            fresh.Add(r);
            // Before the first look there is nothing to put on; ApplyLook or End does it later.
            if (Floor != null) r.sharedMaterials = new[] { Floor, Wall };
            return r;
        }

        /// <summary>An upright prism over a ring of (x, z) points: top, then the sides.</summary>
        public MeshRenderer Column(Vector2[] ring, float y0, float y1)
        {
            int n = ring.Length;
            List<Vector3> v = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<int> top = new List<int>(), sides = new List<int>();
            // The first n vertices are the top ring at y1, its uv in x and z.
            for (int i = 0; i < n; i++) { v.Add(new Vector3(ring[i].x, y1, ring[i].y)); uv.Add(ring[i]); }
            // A fan from the first point, which covers the ring when it is convex.
            for (int i = 1; i + 1 < n; i++) { top.Add(0); top.Add(i + 1); top.Add(i); }
            float around = 0f;
            for (int i = 0; i < n; i++)
            {
                Vector2 a = ring[i], b = ring[(i + 1) % n];
                float len = (b - a).magnitude;
                int k = v.Count;
                v.Add(new Vector3(a.x, y0, a.y)); v.Add(new Vector3(b.x, y0, b.y));
                v.Add(new Vector3(b.x, y1, b.y)); v.Add(new Vector3(a.x, y1, a.y));
                uv.Add(new Vector2(around, y0)); uv.Add(new Vector2(around + len, y0));
                uv.Add(new Vector2(around + len, y1)); uv.Add(new Vector2(around, y1));
                around += len;
                // Four vertices of its own per side, so each side gets its own normals; uv runs in
                // metres around the ring and up.
                sides.Add(k); sides.Add(k + 1); sides.Add(k + 2); sides.Add(k); sides.Add(k + 2); sides.Add(k + 3);
            }
            // the ring may run either way round: the top faces up and the sides out
            if (n > 2 && Vector3.Cross(v[2] - v[0], v[1] - v[0]).y < 0f) top.Reverse();
            // The centre of the top ring, used to tell which way the sides face.
            Vector3 mid = Vector3.zero;
            for (int i = 0; i < n; i++) mid += v[i];
            mid /= n;
            Vector3 s0 = v[n], s1 = v[n + 1], s2 = v[n + 2];
            // If the first side's cross product points toward the centre, all sides are turned.
            // Reversing the whole list also reverses each triple, since triples start at multiples
            // of three, so every triangle flips.
            if (Vector3.Dot(Vector3.Cross(s1 - s0, s2 - s0), (s0 + s1) * 0.5f - new Vector3(mid.x, s0.y, mid.z)) < 0f) sides.Reverse();
            Mesh m = Keep(new Mesh { name = "ST_Column" });
            m.vertices = v.ToArray();
            m.uv = uv.ToArray();
            m.subMeshCount = 2;
            m.SetTriangles(top.ToArray(), 0);
            m.SetTriangles(sides.ToArray(), 1);
            m.RecalculateNormals();
            m.RecalculateBounds();
            return Shaped("ST_Column", m, true);
        }

        /// <summary>The triangle a, b, c pushed out along extrude, drawn with one material.</summary>
        public MeshRenderer Prism(Vector3 a, Vector3 b, Vector3 c, Vector3 extrude)
        {
            // Points 0 to 2 are the triangle, 3 to 5 the same pushed along extrude.
            Vector3[] p = { a, b, c, a + extrude, b + extrude, c + extrude };
            List<Vector3> v = new List<Vector3>();
            List<int> t = new List<int>();
            // The two ends and three quads; each quad becomes two triangles sharing its first
            // corner.
            int[][] faces = { new[] { 0, 2, 1 }, new[] { 3, 4, 5 }, new[] { 0, 1, 4, 3 }, new[] { 1, 2, 5, 4 }, new[] { 2, 0, 3, 5 } };
            foreach (int[] f in faces)
            {
                int k = v.Count;
                foreach (int i in f) v.Add(p[i]);
                t.Add(k); t.Add(k + 1); t.Add(k + 2);
                if (f.Length == 4) { t.Add(k); t.Add(k + 2); t.Add(k + 3); }
            }
            Vector3 n = Vector3.Cross(b - a, c - a);
            // Turned when extrude goes against the normal of a, b, c; reversing the flat list
            // flips every triangle, so the faces point out.
            if (Vector3.Dot(n, extrude) < 0f) t.Reverse();
            Mesh m = Keep(new Mesh { name = "ST_Prism" });
            m.vertices = v.ToArray();
            m.triangles = t.ToArray();
            m.RecalculateNormals();
            m.RecalculateBounds();
            MeshRenderer r = Shaped("ST_Prism", m, true);
            // One submesh and out of looks and fresh: the caller sets its material and End leaves
            // it alone.
            looks.Remove(r);
            fresh.Remove(r);
            return r;
        }

        /// <summary>The arena destroys this mesh with itself.</summary>
        public void Own(Mesh m)
        {
            meshes.Add(m);
        }

        private Mesh Keep(Mesh m)
        {
            meshes.Add(m);
            return m;
        }

        /// <summary>A box that moves to Home + at(time); whoever runs the match moves it.</summary>
        public void Mover(Vector3 min, Vector3 max, Func<double, Vector3> at)
        {
            // Built as a Part but taken out of fresh, so it stays an object of its own that can
            // move, still with the floor and wall look.
            MeshRenderer r = Part((min + max) * 0.5f, Quaternion.identity, max - min);
            fresh.Remove(r);
            Movers.Add(new MovingPart { T = r.transform, Home = r.transform.localPosition, C = r.GetComponent<Collider>(), At = at });
        }

        // ------------------------------------------------------------ where

        public Vector3 World(Vector3 local)
        {
            // Without Root the site serves as origin, with no rotation.
            return Root != null ? Root.transform.TransformPoint(local) : site + local;
        }

        public Vector3 Local(Vector3 world)
        {
            return Root != null ? Root.transform.InverseTransformPoint(world) : world - site;
        }

        /// <summary>The top of the room at local (x, z), in the world.</summary>
        public Vector3 Ground(float x, float z)
        {
            // Casts from 1 m above the highest part, or from y 50 before anything is built, down
            // to 100 m below local y 0.
            float top = HasExtent ? Extent.max.y + 1f : 50f;
            Vector3 from = World(new Vector3(x, top, z));
            float best = float.MaxValue;
            Vector3 at = World(new Vector3(x, 0f, z));
            foreach (RaycastHit h in Physics.RaycastAll(from, Vector3.down, top + 100f, ~0, QueryTriggerInteraction.Ignore))
                if (Owns(h.collider) && h.distance < best) { best = h.distance; at = h.point; }
            return at;
        }

        public bool Owns(Collider c)
        {
            return c != null && owned.Contains(c);
        }

        // ------------------------------------------------------------ look

        /// <summary>Makes the floor and wall materials from the settings and puts them on.</summary>
        public void ApplyLook()
        {
            Material f = Floor, w = Wall;
            // The new materials go on before the old are freed, and only the ones replaced are
            // freed.
            SetMaterials(Looks.Make(Cfg.Floor), Looks.Make(Cfg.Wall));
            if (f != null && f != Floor) Looks.Free(f);
            if (w != null && w != Wall) Looks.Free(w);
        }

        public void SetMaterials(Material floor, Material wall)
        {
            Floor = floor;
            Wall = wall;
            // Slot 0 draws submesh 0, the tops, with floor; slot 1 the rest with wall.
            foreach (Renderer r in looks) if (r != null) r.sharedMaterials = new[] { floor, wall };
        }

        public void Destroy()
        {
            live.Remove(this);
            // Through the setter, so Indoors is told the room is gone.
            if (roofed) Roofed = false;
            Looks.Free(Floor);
            Looks.Free(Wall);
            Floor = Wall = null;
            FreeMeshes();
            // Root takes every child with it, including ones others hung on it.
            if (Root != null) UnityEngine.Object.Destroy(Root);
            Root = null;
            Movers.Clear();
            owned.Clear();
        }

        // ------------------------------------------------------------ parts

        private void FreeMeshes()
        {
            foreach (Mesh m in meshes) if (m != null) UnityEngine.Object.Destroy(m);
            meshes.Clear();
        }

        private GameObject Made(string name, Vector3 center, Quaternion rot)
        {
            GameObject go = new GameObject(name);
            // The layer and tag given at construction, so the game takes the parts as the ground
            // the player stood on.
            go.layer = layer;
            go.tag = ground;
            // false keeps center and rot local to Root.
            go.transform.SetParent(Root.transform, false);
            go.transform.localPosition = center;
            go.transform.localRotation = rot;
            built.Add(go);
            return go;
        }

        private void Grow(Vector3 center, Quaternion rot, Vector3 size)
        {
            Vector3 h = size * 0.5f;
            for (int i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i pick the sign on x, y and z; the corners are rotated first,
                // so a tilted ramp widens Extent by its true corners.
                Vector3 corner = center + rot * new Vector3((i & 1) != 0 ? h.x : -h.x, (i & 2) != 0 ? h.y : -h.y, (i & 4) != 0 ? h.z : -h.z);
                if (!HasExtent) { Extent = new Bounds(corner, Vector3.zero); HasExtent = true; }
                else { Bounds e = Extent; e.Encapsulate(corner); Extent = e; }
            }
        }

        private void Collide(string name, Vector3 center, Quaternion rot, Vector3 size)
        {
            GameObject go = Made(name, center, rot);
            BoxCollider bc = go.AddComponent<BoxCollider>();
            // Made positive so a min and max given in either order still give a box.
            bc.size = new Vector3(Mathf.Abs(size.x), Mathf.Abs(size.y), Mathf.Abs(size.z));
            owned.Add(bc);
            Grow(center, rot, size);
        }

        private MeshRenderer Solid(string name, Vector3 center, Quaternion rot, Vector3 size, bool solid)
        {
            size = new Vector3(Mathf.Abs(size.x), Mathf.Abs(size.y), Mathf.Abs(size.z));
            GameObject go = Made(name, center, rot);
            go.AddComponent<MeshFilter>().sharedMesh = Keep(BoxMesh(size));
            if (solid)
            {
                BoxCollider bc = go.AddComponent<BoxCollider>();
                bc.size = size;
                owned.Add(bc);
            }
            Grow(center, rot, size);
            return go.AddComponent<MeshRenderer>();
        }

        // A mesh already in arena coordinates, with a collider of its own shape.
        private MeshRenderer Shaped(string name, Mesh m, bool convex)
        {
            GameObject go = Made(name, Vector3.zero, Quaternion.identity);
            go.AddComponent<MeshFilter>().sharedMesh = m;
            MeshCollider mc = go.AddComponent<MeshCollider>();
            mc.convex = convex;
            mc.sharedMesh = m;
            owned.Add(mc);
            Bounds b = m.bounds;
            // The mesh bounds are already in Root space, so they grow Extent unrotated.
            Grow(b.center, Quaternion.identity, b.size);
            MeshRenderer r = go.AddComponent<MeshRenderer>();
            looks.Add(r);
            fresh.Add(r);
            if (Floor != null) r.sharedMaterials = new[] { Floor, Wall };
            return r;
        }

        // Six faces, the top one its own submesh; the uv runs in metres so the look's scale holds on every part.
        private static Mesh BoxMesh(Vector3 size)
        {
            Vector3 h = size * 0.5f;
            // n is each face's normal and u its first in-plane axis; w = n × u is the second.
            Vector3[] n = { Vector3.up, Vector3.down, Vector3.right, Vector3.left, Vector3.forward, Vector3.back };
            Vector3[] u = { Vector3.right, Vector3.right, Vector3.forward, Vector3.back, Vector3.left, Vector3.right };
            Vector3[] v = new Vector3[24];
            Vector2[] uv = new Vector2[24];
            int[] top = new int[6], rest = new int[30];
            for (int f = 0; f < 6; f++)
            {
                Vector3 w = Vector3.Cross(n[f], u[f]);
                for (int c = 0; c < 4; c++)
                {
                    // Corners go (-,-), (+,-), (+,+), (-,+) in u and w, so 0-1-2 and 0-2-3 cover
                    // the face.
                    float su = (c == 1 || c == 2) ? 1f : -1f, sv = c >= 2 ? 1f : -1f;
                    Vector3 p = Vector3.Scale(n[f] + u[f] * su + w * sv, h);
                    v[f * 4 + c] = p;
                    uv[f * 4 + c] = new Vector2(Vector3.Dot(p, u[f]), Vector3.Dot(p, w));
                }
                int[] into = f == 0 ? top : rest;
                // The top face fills submesh 0; the other five take six indices each at (f - 1) *
                // 6, filling all 30.
                int at = f == 0 ? 0 : (f - 1) * 6;
                int k = f * 4;
                into[at] = k; into[at + 1] = k + 1; into[at + 2] = k + 2;
                into[at + 3] = k; into[at + 4] = k + 2; into[at + 5] = k + 3;
            }
            Mesh m = new Mesh { name = "ST_Box" };
            m.vertices = v;
            m.uv = uv;
            m.subMeshCount = 2;
            m.SetTriangles(top, 0);
            m.SetTriangles(rest, 1);
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        private static Material DarkMat()
        {
            // Kept across scene loads, so every room in every scene shares one.
            if (darkMat == null) { darkMat = Looks.Solid(Dark); UnityEngine.Object.DontDestroyOnLoad(darkMat); }
            return darkMat;
        }
    }
}
