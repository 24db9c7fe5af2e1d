/*
 * Builds the route trainer's menu page: a switch between the two pools, a scrolling list of that
 * pool's maps, and a side panel with one map's picture and route labels. One instance lists maps
 * that have routes in the pool, and the other (others set) lists maps with none, reached by a link
 * shown only to curators. Which picture shows is kept in the static picFor, shared by every
 * instance, the hover component and BuildSide, so Build picks it and ShowPic fills whichever side
 * panel was built last. Textures are cached in a static table, filled on demand by Picture or
 * ahead of time by Preload.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using System.Text;
using Cymerio.AimTrainer;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Cymerio.Routes
{
    /// <summary>The routes section of the plugin's own screens.</summary>
    sealed class RoutesPage : MenuPage
    {
        readonly bool others;

        public RoutesPage() {
        }

        public RoutesPage(bool others) {
            this.others = others;
        }

        public override string[] Path =>
            others ? new[] { "play", "route trainer", "other maps" }
                   : new[] { "play", "route trainer" };

        public override bool InSearch => false;
        public override bool HasSide => true;

        public override string Live() => RoutePool.Version.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Static, so both instances, Preload and ShowPic all read the same pool.
        /// </summary>
        public static string Pool = "2v2";

        public override void Build(PageUI ui) {
            ui.Crumb();
            // When ui.Reading is set, only the crumb is built and the pool is not asked for.
            if (ui.Reading) return;
            RoutePool.Ask();

            float x = 0;
            foreach (string p in new[] { "2v2", "1v1" }) {
                string pick = p;
                // Clearing picFor makes the rebuild choose a new picture for the newly picked
                // pool, since the old map may not be in it.
                Button b = UI.Btn(ui.Root, p, 20, () => { Pool = pick; picFor = null; ui.Rebuild(); },
                                  Pool == p);
                UI.At(b.transform as RectTransform, x, ui.Y, 120, 46);
                UI.Center(b);
                x += 126;
            }
            ui.Y += 56;
            // The message is chosen in order: still loading, then a failed fetch, then a pool that
            // has no maps.
            if (!RoutePool.Maps.TryGetValue(Pool, out var maps) || maps.Count == 0) {
                ui.Text(RoutePool.Loading ? "loading" : (RoutePool.Failed
                        ? "trainer-board.example can't be reached" : "no " + Pool + " map pool right now"),
                        20, UI.Dim, 16, ui.Y, 810, 30, TextAlignmentOptions.Left);
                return;
            }
            List<RoutePool.MapEntry> shown = new List<RoutePool.MapEntry>();
            foreach (RoutePool.MapEntry m in maps)
                if ((RoutePool.RoutesOn(Pool, m.Map).Count > 0) != others) shown.Add(m);
            // Sorted by the shown name, not the scene name, so the order matches what is read on
            // screen.
            shown.Sort((a, b) => string.CompareOrdinal(MapName(a.Map), MapName(b.Map)));
            if (shown.Count == 0) {
                ui.Text(others ? "every map has routes" : "no routes yet",
                        20, UI.Dim, 16, ui.Y, 810, 30, TextAlignmentOptions.Left);
                if (RoutePicks.Curator && !others) {
                    ui.Y += 40;
                    ui.Link("pick routes on other maps", null,
                            () => Child<RoutesPage>(new RoutesPage(true)), false);
                }
                return;
            }
            PageUI.ScrollList list = ui.List();
            ui.FillList(list, () => {
                foreach (RoutePool.MapEntry m in shown) {
                    RoutePool.MapEntry map = m;
                    int n = RoutePool.RoutesOn(Pool, map.Map).Count;
                    ui.Link(MapName(map.Map), n == 0 ? null : n.ToString(CultureInfo.InvariantCulture),
                            () => Child<RouteMapPage>(new RouteMapPage(Pool, map.Map)), RouteTrainer.Map == map.Map);
                    // The link just made is taken as the last child of ui.Root, and the hover is
                    // put on it so pointing at a row swaps the picture.
                    GameObject go = ui.Root.GetChild(ui.Root.childCount - 1).gameObject;
                    MapHover hov = go.AddComponent<MapHover>();
                    hov.Map = map.Map;
                }
                if (RoutePicks.Curator && !others) {
                    ui.Link("pick routes on other maps", null,
                            () => Child<RoutesPage>(new RoutesPage(true)), false);
                }
            });
            // Keeps the current picture if its map is still listed, else the trainer's current map
            // if listed, else the first row; shown is never empty here because of the return
            // above.
            if (picFor == null || !shown.Exists(m => m.Map == picFor)) {
                picFor = shown.Exists(m => m.Map == RouteTrainer.Map)
                         ? RouteTrainer.Map : shown[0].Map;
            }
            ShowPic(picFor);
        }

        // ---- the map's picture, beside the list --------------------------

        static readonly Dictionary<string, Texture2D> pics = new Dictionary<string, Texture2D>();

        internal sealed class MapHover : MonoBehaviour, UnityEngine.EventSystems.IPointerEnterHandler {
            public string Map;
            public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData e) {
                if (Map != picFor) RoutesPage.ShowPic(Map);
            }
        }

        /// <summary>
        /// A null from a missing sprite is cached too, so each map is looked up only once.
        /// </summary>
        public static Texture2D Picture(string map) {
            if (pics.TryGetValue(map, out Texture2D t)) return t;
            try { t = Resources.Load<Texture2D>("MapSprites/" + map); } catch { t = null; }
            pics[map] = t;
            return t;
        }

        /// <summary>
        /// Loads the pictures of the maps with routes in the current pool ahead
        /// of time, so a hover finds them already in the table.
        /// </summary>
        public static void Preload() {
            if (preloading) return;
            if (Plugin.I == null) return;
            if (!RoutePool.Maps.TryGetValue(Pool, out List<RoutePool.MapEntry> maps) || maps.Count == 0) return;
            preloading = true;
            // A copy is walked, so changes to the pool's list while the coroutine waits do not
            // disturb it.
            Plugin.I.StartCoroutine(PreloadAll(new List<RoutePool.MapEntry>(maps)));
        }

        static bool preloading;
        static System.Collections.IEnumerator PreloadAll(List<RoutePool.MapEntry> maps) {
            foreach (RoutePool.MapEntry m in maps) {
                if (pics.ContainsKey(m.Map)) continue;
                // Pool is read at each step, so a pool switch partway through changes which maps
                // are loaded.
                if (RoutePool.RoutesOn(Pool, m.Map).Count == 0) continue;
                ResourceRequest req = Resources.LoadAsync<Texture2D>("MapSprites/" + m.Map);
                yield return req;
                // Checked again because Picture may have loaded the same map while this one was
                // waiting; that earlier result is kept.
                if (!pics.ContainsKey(m.Map)) pics[m.Map] = req.asset as Texture2D;
            }
        }

        public override void BuildSide(PageUI ui) {
            pic = UI.Node("map picture", ui.Root).gameObject.AddComponent<RawImage>();
            pic.raycastTarget = false;
            pic.enabled = false;
            // A 16:9 placeholder, 324 wide by 182.25 tall, until ShowPic sizes it to a real
            // texture.
            UI.At(pic.rectTransform, 18, 18, 324, 324 * 9f / 16f);
            picName = ui.Text("", 22, UI.Txt, 18, 18 + 324 * 9f / 16f + 12, 324, 32, TextAlignmentOptions.Left);
            picInfo = ui.Text("", 17, UI.Dim, 18, 18 + 324 * 9f / 16f + 46, 324, 26, TextAlignmentOptions.Left);
            if (picFor != null) ShowPic(picFor);
        }

        static string picFor;
        static RawImage pic;
        static TextMeshProUGUI picName, picInfo;

        public static void ShowPic(string map) {
            picFor = map;
            if (pic == null) return;
            Texture2D t = Picture(map);
            pic.texture = t;
            pic.enabled = t != null;
            // Height follows the texture's shape: a 1920x1080 picture gives 324*1080/1920 =
            // 182.25; with no texture or zero width it falls back to 16:9.
            float w = 324, h = t != null && t.width > 0 ? w * t.height / t.width : w * 9 / 16f;
            UI.At(pic.rectTransform, 18, 18, w, h);
            if (picName != null) {
                picName.text = MapName(map);
                UI.At(picName.rectTransform, 18, 18 + h + 12, w, 32);
            }
            if (picInfo != null) {
                List<RoutePool.Route> rs = RoutePool.RoutesOn(Pool, map);
                StringBuilder sb = new StringBuilder();
                foreach (RoutePool.Route r in rs) {
                    if (sb.Length > 0) sb.Append('\n');
                    sb.Append(RouteMapPage.Label(r));
                }
                picInfo.text = sb.ToString();
                // The label box is 26 high per route, and at least one row when there are none.
                UI.At(picInfo.rectTransform, 18, 18 + h + 46, w, 26 * Mathf.Max(1, rs.Count));
            }
        }

        /// <summary>"MiningCo" -> "mining co".</summary>
        public static string MapName(string scene) {
            // An underscore becomes a space, and a capital after a lowercase letter starts a new
            // word: "MiningCo" gives "mining co", while "HQRoom" gives "hqroom" because capitals
            // in a row are not split.
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < scene.Length; i++) {
                char c = scene[i];
                if (c == '_') { sb.Append(' '); continue; }
                if (i > 0 && char.IsUpper(c) && char.IsLower(scene[i - 1])) sb.Append(' ');
                sb.Append(char.ToLowerInvariant(c));
            }
            return sb.ToString().Trim();
        }
    }
}
