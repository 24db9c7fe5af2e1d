/*
 * Defines the gun game mode and builds its maps. Each Stage's Build lambda calls Built with one
 * map's layout, palette and skins. Built opens the arena and lets the layout draw through a
 * NuketownSink, which turns boxes, columns, ramps and signs into arena parts with shared
 * materials. It then merges those parts into one mesh per material before the arena is closed.
 * Roofed maps also have shadows turned off on every mesh renderer.
 */
using System;
using System.Collections.Generic;
using Cymerio.AimTrainer;
using TMPro;
using UnityEngine;

namespace Cymerio.Duels {
    // Gun game's own maps.

    internal static class GunGameMaps {
        /// <summary>
        /// Lays out positions in rows of eight, 2 units apart. For example, index 0 gives (-7, -3,
        /// 0), index 7 gives (7, -3, 0) and index 9 gives (-5, -3, 2).
        /// </summary>
        public static Vector3 Locker(int index) {
            return new Vector3(-7f + (index % 8) * 2f, -3f, (index / 8) * 2f);
        }

        /// <summary>
        /// Order matters: the arena is opened, the layout is drawn into the sink, parts are merged,
        /// then the extra volume and roof settings are added before End.
        /// </summary>
        private static void Built(Arena a, Action<IMapSink> layout, Color[][] palette, string[] skins, bool roofed = false) {
            a.Begin();
            var sink = new NuketownSink(a, palette, skins);
            // Every piece the layout draws passes through the sink, which records the pieces it
            // creates for merging.
            layout(sink);
            // Must run after the layout so that every recorded part is merged, and before the roof
            // loop so that the merged renderers get the shadow settings too.
            sink.Finish();
            // An invisible box just below the y of -3 that Locker uses. Its x of -9 to 9 and z of
            // -2 to 4 span the first two rows of locker positions.
            a.Invisible(new Vector3(-9f, -3.8f, -2f), new Vector3(9f, -3.6f, 4f));
            if (roofed) {
                a.Roofed = true;
                // The true includes inactive renderers, so disabled originals are changed as well.
                foreach (MeshRenderer m in a.Root.GetComponentsInChildren<MeshRenderer>(true)) {
                    m.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    m.receiveShadows = false;
                }
            }
            a.End(true);
        }

        /// <summary>
        /// One mode entry whose nine stages differ only in name, size tag, extent, spawns and which
        /// map's build data is passed to Built. TimeLimit 900 seconds is the fifteen minutes listed
        /// in the tags.
        /// </summary>
        public static readonly ModeDef Def = new ModeDef {
            Id = DuelMode.GunGame,
            Name = "gun game",
            GunGame = true,
            NormalHealth = true,
            TimeLimit = 900f,
            Desc = "every kill gives you the next gun. " +
                "the first kill with the golden impetus wins. " +
                "two assists count as a kill. " +
                "with melee demotion on, a stylus kill sends them back a gun.",
            Tags = new[] { "free for all", "up to 8 players", "5 weapon sets", "9 maps", "15 minutes" },
            MapSetting = () => Cfg.GunGameMap,
            Stages = new[] {
                new Stage {
                    // Foundry and subway are the stages built with roofed set to true.
                    Name = "nuketown",
                    Rec = "large",
                    Gun = GunKind.None,
                    NoTune = true,
                    ShowGun = true,
                    Half = new Vector3(40f, 10f, 33f),
                    Spawns = NuketownMap.Spawns,
                    Build = a => Built(a, NuketownMap.Build, NuketownMap.Palette, NuketownMap.Skins)
                },
                new Stage {
                    Name = "shipyard",
                    Rec = "large",
                    Gun = GunKind.None,
                    NoTune = true,
                    ShowGun = true,
                    Half = new Vector3(38f, 10f, 28f),
                    Spawns = ShipyardMap.Spawns,
                    Build = a => Built(a, ShipyardMap.Build, ShipyardMap.Palette, ShipyardMap.Skins)
                },
                new Stage {
                    Name = "plaza",
                    Rec = "medium",
                    Gun = GunKind.None,
                    NoTune = true,
                    ShowGun = true,
                    Half = new Vector3(30f, 10f, 30f),
                    Spawns = PlazaMap.Spawns,
                    Build = a => Built(a, PlazaMap.Build, PlazaMap.Palette, PlazaMap.Skins)
                },
                new Stage {
                    Name = "foundry",
                    Rec = "medium",
                    Gun = GunKind.None,
                    NoTune = true,
                    ShowGun = true,
                    Half = new Vector3(32f, 10f, 24f),
                    Spawns = FoundryMap.Spawns,
                    Build = a => Built(a, FoundryMap.Build, FoundryMap.Palette, FoundryMap.Skins, roofed: true)
                },
                new Stage {
                    Name = "rooftops",
                    Rec = "medium",
                    Gun = GunKind.None,
                    NoTune = true,
                    ShowGun = true,
                    Half = new Vector3(32f, 10f, 32f),
                    Spawns = RooftopsMap.Spawns,
                    Build = a => Built(a, RooftopsMap.Build, RooftopsMap.Palette, RooftopsMap.Skins)
                },
                new Stage {
                    Name = "temple",
                    Rec = "medium",
                    Gun = GunKind.None,
                    NoTune = true,
                    ShowGun = true,
                    Half = new Vector3(32f, 10f, 28f),
                    Spawns = TempleMap.Spawns,
                    Build = a => Built(a, TempleMap.Build, TempleMap.Palette, TempleMap.Skins)
                },
                new Stage {
                    Name = "subway",
                    Rec = "medium",
                    Gun = GunKind.None,
                    NoTune = true,
                    ShowGun = true,
                    Half = new Vector3(34f, 10f, 16f),
                    Spawns = SubwayMap.Spawns,
                    Build = a => Built(a, SubwayMap.Build, SubwayMap.Palette, SubwayMap.Skins, roofed: true)
                },
                new Stage {
                    Name = "outpost",
                    Rec = "large",
                    Gun = GunKind.None,
                    NoTune = true,
                    ShowGun = true,
                    Half = new Vector3(34f, 10f, 30f),
                    Spawns = OutpostMap.Spawns,
                    Build = a => Built(a, OutpostMap.Build, OutpostMap.Palette, OutpostMap.Skins)
                },
                new Stage {
                    Name = "lodge",
                    Rec = "medium",
                    Gun = GunKind.None,
                    NoTune = true,
                    ShowGun = true,
                    Half = new Vector3(32f, 10f, 32f),
                    Spawns = LodgeMap.Spawns,
                    Build = a => Built(a, LodgeMap.Build, LodgeMap.Palette, LodgeMap.Skins)
                }
            }
        };
    }

    /// <summary>
    /// Collects the parts a map layout creates, gives each one a pair of cached materials for its
    /// palette index, and on Finish merges them per index.
    /// </summary>
    internal sealed class NuketownSink : IMapSink {
        private readonly Arena a;
        /// <summary>
        /// Palette index to the mesh filters of parts that use it, filled by Add and cleared by
        /// Finish.
        /// </summary>
        private readonly Dictionary<int, List<MeshFilter>> byMat = new Dictionary<int, List<MeshFilter>>();
        private readonly Color[][] palette;
        private readonly string[] skins;
        // Materials outlive both the arena and the call that builds them, so they are kept per palette and
        // rebuilt when one has been destroyed.
        private static readonly Dictionary<Color[][], Material[][]> made = new Dictionary<Color[][], Material[][]>();

        /// <summary>
        /// The palette and skins arrays are kept by reference; the shared material cache is keyed
        /// by that same palette array.
        /// </summary>
        public NuketownSink(Arena arena, Color[][] colors, string[] textures) {
            a = arena;
            palette = colors;
            skins = textures;
        }

        /// <summary>
        /// Returns the two materials for palette index i, making them on first use or when either
        /// one has been destroyed. Index 0 is used for submesh 0 and index 1 for submesh 1.
        /// </summary>
        private Material[] Mat(int i) {
            Material[][] list;
            // The cache key is the array reference, so two palettes with equal colours but
            // different arrays get separate materials.
            if (!made.TryGetValue(palette, out list)) {
                list = made[palette] = new Material[palette.Length][];
            }
            Material[] m = list[i];
            // Rebuilds both materials of the pair together, even if only one was destroyed.
            if (m == null || m[0] == null || m[1] == null) {
                m = new Material[2];
                for (int k = 0; k < 2; k++) {
                    m[k] = Looks.Solid(palette[i][k]);
                    m[k].name = "ST_Map" + i + "_" + k;
                    // Skins are optional and may be shorter than the palette; indexes without a
                    // skin keep the plain colour.
                    if (skins != null && i < skins.Length) {
                        MapTex.Dress(m[k], skins[i], k, palette[i][k]);
                    }
                    // Keeps the materials loaded across arenas, since the static cache holds on to
                    // them.
                    m[k].hideFlags = HideFlags.DontUnloadUnusedAsset;
                }
                list[i] = m;
            }
            return m;
        }

        /// <summary>
        /// Registers the part for merging under its palette index. Finish later reads the
        /// MeshFilter from this list.
        /// </summary>
        private void Add(MeshRenderer mr, int mat) {
            mr.sharedMaterials = Mat(mat);
            List<MeshFilter> list;
            if (!byMat.TryGetValue(mat, out list)) {
                list = byMat[mat] = new List<MeshFilter>();
            }
            list.Add(mr.GetComponent<MeshFilter>());
        }

        /// <summary>
        /// Centre is the midpoint and size is the full extent, so min (0,0,0) and max (2,1,4) give
        /// centre (1,0.5,2) and size (2,1,4).
        /// </summary>
        public void Box(Vector3 min, Vector3 max, int mat) {
            Add(a.Part((min + max) * 0.5f, Quaternion.identity, max - min), mat);
        }

        /// <summary>
        /// The apothem runs to the middle of a side. Corners sit at the circumradius, apothem /
        /// cos(22.5°), so apothem 4 gives about 4.33.
        /// </summary>
        public void Octagon(Vector3 center, float apothem, float y0, float y1, int mat) {
            float circum = apothem / Mathf.Cos(Mathf.PI / 8f);
            Vector2[] ring = new Vector2[8];
            for (int i = 0; i < 8; i++) {
                // Starting at 22.5° and stepping 45° puts the flat sides facing the x and z axes.
                float ang = (22.5f + 45f * i) * Mathf.Deg2Rad;
                ring[i] = new Vector2(center.x + circum * Mathf.Cos(ang), center.z + circum * Mathf.Sin(ang));
            }
            Add(a.Column(ring, y0, y1), mat);
        }

        /// <summary>
        /// Like Box, but turned around the vertical axis by yaw degrees about its centre.
        /// </summary>
        public void Turned(Vector3 center, float yaw, Vector3 size, int mat) {
            Add(a.Part(center, Quaternion.Euler(0f, yaw, 0f), size), mat);
        }

        // Lies along its own axis.
        public void Tilt(Vector3 from, Vector3 to, float width, float thick, int mat) {
            // The length of the piece is the distance between the two points, and its z axis
            // points from from to to.
            Vector3 run = to - from;
            float len = run.magnitude;
            // Runs shorter than 0.01 are dropped, since LookRotation needs a direction.
            if (len < 0.01f) {
                return;
            }
            Quaternion rot = Quaternion.LookRotation(run / len, Vector3.up);
            // Shifts the centre down by half the thickness along the tilted up axis, so the top
            // face lies on the line from from to to.
            Vector3 c = (from + to) * 0.5f - rot * Vector3.up * (thick * 0.5f);
            Add(a.Part(c, rot, new Vector3(width, thick, len)), mat);
        }

        /// <summary>
        /// The triangle at x0, with a base from z0 to z1 at y0 and an apex at apexZ and y1, is
        /// extruded to x1. It gets only the second material of the pair and isn't added to byMat,
        /// so Finish never merges it.
        /// </summary>
        public void Gable(float x0, float x1, float z0, float z1, float apexZ, float y0, float y1, int mat) {
            MeshRenderer mr = a.Prism(new Vector3(x0, y0, z0), new Vector3(x0, y0, z1), new Vector3(x0, y1, apexZ), new Vector3(x1 - x0, 0f, 0f));
            mr.sharedMaterials = new[] { Mat(mat)[1] };
        }

        /// <summary>
        /// The 0.3 is passed to Arena.HiddenRamp as a fixed fourth argument, with nothing drawn for
        /// it in the sink.
        /// </summary>
        public void Slope(Vector3 from, Vector3 to, float width) {
            a.HiddenRamp(from, to, width, 0.3f);
        }
        public void Invisible(Vector3 min, Vector3 max) {
            a.Invisible(min, max);
        }

        public void Sign(Vector3 at, float yaw, string text, float size, Color color, Vector2 box) {
            GameObject go = new GameObject("ST_Sign");
            go.transform.SetParent(a.Root.transform, false);
            go.transform.localPosition = at;
            // Turned a half turn more than yaw.
            go.transform.localRotation = Quaternion.Euler(0f, yaw + 180f, 0f);
            TextMeshPro tmp = go.AddComponent<TextMeshPro>();
            if (UI.Font != null) {
                tmp.font = UI.Font;
            }
            tmp.fontStyle = UI.Style;
            tmp.text = text;
            // Size is scaled by ten, so a size of 1.5 gives font size 15.
            tmp.fontSize = size * 10f;
            tmp.color = color;
            tmp.alignment = TextAlignmentOptions.Center;
            tmp.enableWordWrapping = false;
            tmp.rectTransform.sizeDelta = box;
        }

        // Merges every part of a material into one mesh, placed relative to the arena root.
        public void Finish() {
            // Merged meshes are built in the root's local space and parented to it, so they follow
            // the arena root.
            Transform local = a.Root.transform;
            foreach (var kv in byMat) {
                List<CombineInstance> keep = new List<CombineInstance>();
                List<CombineInstance> trim = new List<CombineInstance>();
                // Parts destroyed since Add, or parts without a mesh, are skipped.
                foreach (MeshFilter mf in kv.Value) {
                    if (mf == null || mf.sharedMesh == null) {
                        continue;
                    }
                    // Brings each part from its own space into root space, whatever parenting lies
                    // between them.
                    Matrix4x4 m = local.worldToLocalMatrix * mf.transform.localToWorldMatrix;
                    keep.Add(new CombineInstance { mesh = mf.sharedMesh, subMeshIndex = 0, transform = m });
                    // Each part is expected to have two submeshes; the first goes to keep and the
                    // second to trim, matching the two materials from Mat.
                    trim.Add(new CombineInstance { mesh = mf.sharedMesh, subMeshIndex = 1, transform = m });
                }
                if (keep.Count == 0) {
                    continue;
                }
                // Submesh 0 of every part becomes one mesh and submesh 1 another. Combining those
                // two without merging gives a mesh whose submesh 0 and 1 line up with the material
                // pair.
                Mesh keepMesh = new Mesh(), trimMesh = new Mesh();
                Mesh combined = new Mesh { name = "ST_MapMerged" };
                try {
                    // 32-bit indices let one merged mesh go past 65535 vertices.
                    combined.indexFormat = keepMesh.indexFormat = trimMesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                    keepMesh.CombineMeshes(keep.ToArray(), true, true);
                    trimMesh.CombineMeshes(trim.ToArray(), true, true);
                    combined.CombineMeshes(new[] { new CombineInstance { mesh = keepMesh, transform = Matrix4x4.identity },
                                                   new CombineInstance { mesh = trimMesh, transform = Matrix4x4.identity } }, false, false);
                } catch (Exception ex) {
                    // When a merge fails, the combined mesh is destroyed and the loop moves on;
                    // that index's original parts stay enabled and still draw the map.
                    Plugin.Log.LogWarning("Map merge failed: " + ex.Message);
                    UnityEngine.Object.Destroy(combined);
                    continue;
                } finally {
                    // The two intermediate meshes are destroyed on both the success and failure
                    // paths, since only combined is kept.
                    UnityEngine.Object.Destroy(keepMesh);
                    UnityEngine.Object.Destroy(trimMesh);
                }
                // The combined mesh is passed to the arena's Own method.
                a.Own(combined);
                GameObject o = new GameObject("ST_MapMerged");
                o.transform.SetParent(local, false);
                o.AddComponent<MeshFilter>().sharedMesh = combined;
                o.AddComponent<MeshRenderer>().sharedMaterials = Mat(kv.Key);
                // Originals are disabled, not destroyed, so their GameObjects and anything else
                // attached to them remain.
                foreach (MeshFilter mf in kv.Value) {
                    MeshRenderer mr = mf != null ? mf.GetComponent<MeshRenderer>() : null;
                    if (mr != null) {
                        mr.enabled = false;
                    }
                }
            }
            // Cleared so that a second Finish call doesn't merge the same parts again.
            byMat.Clear();
        }
    }
}
