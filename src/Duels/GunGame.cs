/*
 * Holds the weapon ladders for gun game and the materials that turn a weapon gold. The static
 * constructor builds five named sets and makes the first one the active ladder. Picked chooses a
 * set from the configured name, and Resolve turns it into an "id=shown" string, leaving out
 * weapons the game can't find. Load installs such a string as the active ladder, and Count, Last,
 * NameAt and Prefab read from it. Gild is separate from the ladder and swaps a weapon's renderer
 * materials for cached gold copies.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Cymerio.Duels {
    // Gun game: everyone fights with the same guns, one kill at a time. A kill takes you to the next gun; the
    // last kill takes the golden impetus and ends the match.
    internal static class GunGame {
        /// <summary>
        /// Builds every set in order, with the first one ("classic") at index 0, which Picked and
        /// Load both fall back to. It also fills the active ladder from that set, so NameAt and
        /// Prefab work before Load is ever called.
        /// </summary>
        static GunGame() {
            GunSet[] s = new GunSet[5];
            int i = 0;

            GunSet s0 = new GunSet();
            s0.Name = "classic";
            s0.Desc = "a bit of everything";
            // Each row is one rung: column 0 is the key looked up in the spawner's weapon
            // dictionary, and column 1 is the shown name used as a fallback lookup and as the
            // display text. Every set ends on Impetus, the rung that Resolve keeps
            // unconditionally.
            s0.Guns = new string[,] {
                {"Kusma", "kusma"}, {"Silenzzio", "silenzzio"}, {"SmithCarbine", "smith carbine"}, {"Yangtse", "yangtse"},
                {"FG42", "FG42"}, {"M2000", "M2000"}, {"SawedOff", "sawed off"}, {"Havoc", "havoc"},
                {"Shotgun", "shotgun"}, {"Kanye", "kanye"}, {"Revolver", "revolver"}, {"Webley", "webley"},
                {"Gust", "gust"}, {"Flamberge", "flamberge"}, {"SMG", "smg"}, {"Minigun", "minigun"},
                {"QCW05", "QCW05"}, {"BeamLoad", "beam load"}, {"HandCanon", "hand canon"}, {"Glock", "glock"},
                {"Gun", "pistol"}, {"AK-K", "ak"}, {"AR15", "ar"}, {"AAA12", "AAA12"},
                {"Mac10", "mac10"}, {"HK_G11", "HK_G11"}, {"Katana", "katana"}, {"Warden", "warden"},
                {"Keso", "keso"}, {"Elephant", "elephant"}, {"Bayshore", "bayshore"}, {"Impetus", "golden impetus"}
            };
            s[i++] = s0;

            GunSet s1 = new GunSet();
            s1.Name = "sharpshooter";
            s1.Desc = "rifles, revolvers and one shot guns";
            s1.Guns = new string[,] {
                {"Kusma", "kusma"}, {"Silenzzio", "silenzzio"}, {"Glock", "glock"}, {"Gun", "pistol"},
                {"Crisis", "crisis"}, {"FG42", "FG42"}, {"Webley", "webley"}, {"Revolver", "revolver"},
                {"Bender", "bender"}, {"DF_Torrent", "torrent"}, {"Keso", "keso"}, {"QCW05", "QCW05"},
                {"HK_G11", "HK_G11"}, {"Yangtse", "yangtse"}, {"GlaiveGun", "glaive gun"}, {"Gust", "gust"},
                {"SmithCarbine", "smith carbine"}, {"BeamLoad", "beam load"}, {"Kanye", "kanye"}, {"M2000", "M2000"},
                {"Elephant", "elephant"}, {"HandCanon", "hand canon"}, {"Bayshore", "bayshore"}, {"Impetus", "golden impetus"}
            };
            s[i++] = s1;

            GunSet s2 = new GunSet();
            s2.Name = "spray and pray";
            s2.Desc = "full autos and bursts";
            s2.Guns = new string[,] {
                {"Minigun", "minigun"}, {"Warden", "warden"}, {"AK-K", "ak"}, {"AR15", "ar"}, {"Dispenser", "dispenser"},
                {"Hill_H15", "hill H15"}, {"Gamma", "gamma"}, {"GammaGen2", "gamma gen 2"}, {"AAA12", "AAA12"},
                {"Kanye", "kanye"}, {"SMG", "smg"}, {"Mac10", "mac10"}, {"QCW05", "QCW05"}, {"Bukanee", "bukanee"},
                {"Keso", "keso"}, {"Silenzzio", "silenzzio"}, {"Yangtse", "yangtse"}, {"HK_G11", "HK_G11"},
                {"GlaiveGun", "glaive gun"}, {"DF_Torrent", "torrent"}, {"Crisis", "crisis"}, {"Glock", "glock"},
                {"Phoenix", "phoenix"}, {"Impetus", "golden impetus"}
            };
            s[i++] = s2;

            GunSet s3 = new GunSet();
            s3.Name = "heavy";
            s3.Desc = "shotguns, launchers and explosives";
            s3.Guns = new string[,] {
                {"Minigun", "minigun"}, {"Kanye", "kanye"}, {"AAA12", "AAA12"}, {"HK_Caws", "HK caws"},
                {"Mortini", "mortini"}, {"Tromblonj", "tromblonj"}, {"Serac", "serac"}, {"Shotgun", "shotgun"},
                {"Havoc", "havoc"}, {"SawedOff", "sawed off"}, {"FG42", "FG42"}, {"Gust", "gust"}, {"SmithCarbine", "smith carbine"},
                {"M2000", "M2000"}, {"DualLauncher", "dual launcher"}, {"RocketLauncher", "rocket launcher"}, {"Prophet", "prophet"},
                {"BlankState", "blank state"}, {"Elephant", "elephant"}, {"HandCanon", "hand canon"}, {"BeamLoad", "beam load"}, {"Oklahoma", "oklahoma"},
                {"Bayshore", "bayshore"}, {"Impetus", "golden impetus"}
            };
            s[i++] = s3;

            GunSet s4 = new GunSet();
            s4.Name = "comp";
            s4.Desc = "the guns of the community's competitive playlists";
            s4.Guns = new string[,] {
                {"AR15", "ar"}, {"AK-K", "ak"}, {"SMG", "smg"}, {"Dispenser", "dispenser"}, {"Warden", "warden"},
                {"Mac10", "mac10"}, {"HK_G11", "HK_G11"}, {"Yangtse", "yangtse"}, {"Silenzzio", "silenzzio"},
                {"Kusma", "kusma"}, {"Havoc", "havoc"}, {"Shotgun", "shotgun"}, {"SawedOff", "sawed off"},
                {"FG42", "FG42"}, {"SmithCarbine", "smith carbine"}, {"M2000", "M2000"}, {"Elephant", "elephant"},
                {"Kanye", "kanye"}, {"Webley", "webley"}, {"Revolver", "revolver"}, {"Gun", "pistol"},
                {"Glock", "glock"}, {"Flamberge", "flamberge"}, {"Impetus", "golden impetus"}
            };
            s[i++] = s4;

            // From here on, Sets is read-only. Sets[0] is the default whenever a name doesn't
            // match or a loaded ladder is too short.
            Sets = s;
            ids = Column(Sets[0].Guns, 0);
            names = Column(Sets[0].Guns, 1);
        }

        /// <summary>
        /// Id and shown name for the stylus, looked up the same way as a ladder rung.
        /// </summary>
        public const string KnifeId = "Stylus";
        public const string KnifeName = "stylus";

        /// <summary>
        /// Size of the active ladder, not of any set. With the classic set's 32 rows, Count is 32
        /// and Last is 31.
        /// </summary>
        public static int Count { get { return names.Length; } }
        public static int Last { get { return Count - 1; } }

        /// <summary>
        /// Returns "" for a null weapon, a missing ItemBehaviour or a null weaponName, so callers
        /// can compare strings without null checks.
        /// </summary>
        private static string NameOf(Weapon w) {
            if (w == null) {
                return "";
            }
            ItemBehaviour item = w.GetComponent<ItemBehaviour>();
            return item != null && item.weaponName != null ? item.weaponName : "";
        }

        /// <summary>
        /// Case-insensitive match on the item's weaponName against "Impetus", the id on every set's
        /// last rung.
        /// </summary>
        public static bool IsImpetus(Weapon w) {
            return string.Equals(NameOf(w), "Impetus", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Both the type test and the name test must pass; another DualLauncher with a different
        /// weaponName returns false.
        /// </summary>
        public static bool IsRocketLauncher(Weapon w) {
            return w is DualLauncher && string.Equals(NameOf(w), "rocket launcher", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Levels past either end are clamped. With 32 rungs, level 40 gives rung 31 and level -3
        /// gives rung 0.
        /// </summary>
        public static string NameAt(int level) {
            return names[Mathf.Clamp(level, 0, Last)];
        }
        /// <summary>
        /// Clamped like NameAt, then resolved through Find, which tries the id first and then the
        /// shown name. It can return null if neither lookup finds a prefab.
        /// </summary>
        public static GameObject Prefab(int level) {
            level = Mathf.Clamp(level, 0, Last);
            return Find(ids[level], names[level]);
        }

        // Marks a weapon that has already been gilded.
        private sealed class Gilded : MonoBehaviour {}

        internal sealed class GunSet {
            public string Name;
            public string Desc;
            /// <summary>
            /// Two columns per row, [i, 0] is the id and [i, 1] is the shown name, as read by
            /// Column, Resolve and Find.
            /// </summary>
            public string[,] Guns;
        }

        /// <summary>
        /// Cache of gold copies keyed by source material, shared by every call to Gild, so each
        /// source material is copied at most once while its copy still exists.
        /// </summary>
        private static readonly Dictionary<Material, Material> gold = new Dictionary<Material, Material>();
        private static readonly Color Gold = new Color(1f, 0.77f, 0.24f);
        /// <summary>
        /// Every name in this list that a shader has is set, not just the first match.
        /// </summary>
        private static readonly string[] ColorProps = { "_Color", "_BaseColor", "_MainColor", "_TintColor" };
        /// <summary>
        /// Textures are only whitened after a colour was painted (see Tint).
        /// </summary>
        private static readonly string[] TexProps = { "_MainTex", "_BaseMap" };

        /// <summary>
        /// Does nothing for null. A second call on the same object returns early because of the
        /// Gilded marker added below.
        /// </summary>
        public static void Gild(GameObject go) {
            if (go == null || go.GetComponent<Gilded>() != null) {
                return;
            }
            // The marker is added before the materials change, so even a partly gilded object is
            // never processed twice.
            go.AddComponent<Gilded>();
            // The true includes inactive children, so parts that are switched on later are gold
            // too.
            Renderer[] all = go.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < all.Length; i++) {
                Renderer mr = all[i];
                // Particles, lines, trails and sprites keep their own look.
                if (mr is ParticleSystemRenderer || mr is LineRenderer || mr is TrailRenderer || mr is SpriteRenderer) {
                    continue;
                }
                // sharedMaterials hands back an array. Slots are swapped in that array and written
                // back only if something changed, so null slots stay as they were.
                Material[] mats = mr.sharedMaterials;
                bool changed = false;
                for (int s = 0; s < mats.Length; s++) {
                    if (mats[s] == null) {
                        continue;
                    }
                    // Renderers with the same source material end up sharing one gold copy through
                    // GoldOf's cache.
                    mats[s] = GoldOf(mats[s]);
                    changed = true;
                }
                if (changed) {
                    mr.sharedMaterials = mats;
                }
            }
        }

        /// <summary>
        /// Returns the cached copy unless Unity has destroyed it, in which case the m != null test
        /// fails and a new copy replaces it.
        /// </summary>
        private static Material GoldOf(Material src) {
            Material m;
            if (gold.TryGetValue(src, out m) && m != null) {
                return m;
            }
            // A copy, so the source material and any other object using it keep their own look.
            m = new Material(src);
            m.name = src.name + " (gold)";
            // Keeps the copy from being unloaded as unused while it is still only referenced by
            // the cache.
            m.hideFlags = HideFlags.DontUnloadUnusedAsset;
            // Tint the colour and drop the texture, so the surface reads gold.
            if (!Tint(m)) {
                // No colour slot on this shader: fall back to the standard one and tint that.
                Shader sh = Shader.Find("Standard");
                // If "Standard" isn't found, the copy keeps its own shader and stays untinted, but
                // it still gets the metal settings below.
                if (sh != null) {
                    m.shader = sh;
                    Tint(m);
                }
            }
            // Each property is set only if the shader has it, so one material can get any mix of
            // these depending on the shader.
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0.85f);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.72f);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.72f);
            if (m.HasProperty("_EmissionColor")) {
                m.EnableKeyword("_EMISSION");
                // Color times float scales all four channels, so the emission is (0.2, 0.154,
                // 0.048) with alpha 0.2.
                m.SetColor("_EmissionColor", Gold * 0.2f);
            }
            // Written after all changes, so the cache only ever holds finished copies.
            gold[src] = m;
            return m;
        }

        // True when the shader had a colour slot to paint.
        private static bool Tint(Material m) {
            // Paints every colour property the shader has.
            bool painted = false;
            for (int i = 0; i < ColorProps.Length; i++) {
                if (m.HasProperty(ColorProps[i])) {
                    m.SetColor(ColorProps[i], Gold);
                    painted = true;
                }
            }
            // When nothing was painted, textures are left alone so that the caller's fallback
            // shader starts from the original.
            if (!painted) {
                return false;
            }
            // A white texture leaves the tint unmodulated, so the surface shows the gold colour
            // itself.
            for (int i = 0; i < TexProps.Length; i++) {
                if (m.HasProperty(TexProps[i])) {
                    m.SetTexture(TexProps[i], Texture2D.whiteTexture);
                }
            }
            return true;
        }

        public static readonly GunSet[] Sets;
        /// <summary>
        /// Matches Cfg.GunGameGuns.Value against the set names ignoring case. An unknown or empty
        /// name gives the classic set.
        /// </summary>
        public static GunSet Picked() {
            string want = Cfg.GunGameGuns.Value;
            for (int i = 0; i < Sets.Length; i++) {
                if (string.Equals(Sets[i].Name, want, StringComparison.OrdinalIgnoreCase)) {
                    return Sets[i];
                }
            }
            return Sets[0];
        }

        /// <summary>
        /// Copies one column of a two-column table into a new array, one entry per row.
        /// </summary>
        private static string[] Column(string[,] a, int c) {
            string[] o = new string[a.GetLength(0)];
            for (int i = 0; i < o.Length; i++) {
                o[i] = a[i, c];
            }
            return o;
        }

        /// <summary>
        /// Output looks like "AR15=ar;Impetus=golden impetus", which Load parses. Order is kept and
        /// missing weapons are dropped with a warning.
        /// </summary>
        public static string Resolve(GunSet set) {
            List<string> ids = new List<string>();
            int end = set.Guns.GetLength(0);
            for (int i = 0; i < end; i++) {
                string id = set.Guns[i, 0];
                string shown = set.Guns[i, 1];
                // The last row is kept without a lookup, so the ladder always ends on its final
                // weapon even if nothing before it exists.
                if (i != end - 1 && Find(id, shown) == null) {
                    Plugin.Log.LogWarning("Gun game: no " + shown + " (" + id + ") in this version of the game, left out of " + set.Name);
                    continue;
                }
                ids.Add(id + "=" + shown);
            }
            // With nothing found but the last row, the string has one entry, and Load then falls
            // back to the classic set.
            return string.Join(";", ids.ToArray());
        }

        /// <summary>
        /// The active ladder: ids and names always have the same length and are replaced together
        /// by Load or the static constructor.
        /// </summary>
        private static string[] ids;
        private static string[] names;

        /// <summary>
        /// Parses Resolve's format, splitting each part at its first '='. Null or empty input leads
        /// to the classic fallback below.
        /// </summary>
        public static void Load(string s) {
            List<string> ids = new List<string>();
            List<string> shown = new List<string>();
            if (!string.IsNullOrEmpty(s)) {
                string[] parts = s.Split(';');
                for (int i = 0; i < parts.Length; i++) {
                    int cut = parts[i].IndexOf('=');
                    // Parts with no '=', with '=' first (empty id) or with '=' last (empty name)
                    // are skipped. For example "=ar" and "AR15=" both count for nothing.
                    if (cut <= 0 || cut == parts[i].Length - 1) {
                        continue;
                    }
                    ids.Add(parts[i].Substring(0, cut));
                    shown.Add(parts[i].Substring(cut + 1));
                }
            }
            // A ladder of fewer than two rungs isn't used; the classic set is installed instead.
            // GunGame.ids names the field, because the local list has the same name.
            if (shown.Count < 2) {
                GunGame.ids = Column(Sets[0].Guns, 0);
                names = Column(Sets[0].Guns, 1);
                return;
            }
            GunGame.ids = ids.ToArray();
            names = shown.ToArray();
        }

        /// <summary>
        /// Tries the spawner's dictionary by id first and then the game's own lookup by shown name.
        /// It can return null.
        /// </summary>
        private static GameObject Find(string id, string shown) {
            try {
                // Fills the spawner's weapon dictionary before the lookup. Any exception is
                // swallowed so that the name fallback still runs.
                SpawnerManager.PopulateAllWeapons();
            } catch (Exception) {
            }
            try {
                // A missing dictionary, a missing key or a destroyed prefab all drop through to
                // the lookup by shown name.
                var dict = SpawnerManager.NameToWeaponDict;
                GameObject o;
                if (dict != null && dict.TryGetValue(id, out o) && o != null) {
                    return o;
                }
            } catch (Exception) {
            }
            return Game.FindWeapon(shown);
        }
        /// <summary>
        /// Resolved through Find just like a ladder rung.
        /// </summary>
        public static GameObject KnifePrefab() {
            return Find(KnifeId, KnifeName);
        }

        /// <summary>
        /// Spaces are removed and case ignored, so "Rocket Launcher", "rocketlauncher" and "Dual
        /// Launcher" all match.
        /// </summary>
        public static bool IsLimited(Weapon w) {
            string n = NameOf(w).Replace(" ", "").ToLowerInvariant();
            return n == "rocketlauncher" || n == "duallauncher" || n == "prophet";
        }
    }
}
