/*
 * Builds a menu page for one map of the route trainer. The main area shows spawn buttons, the
 * routes from the selected spawn with the player's best time, and, for curators whose map has
 * info, a list of weapons to add. The side shows the map picture and up to ten leaderboard rows
 * for one route. The chosen spawn and the hovered route are kept per map in static dictionaries,
 * so they outlive page objects and rebuilds. Hover components write the hovered key and rebuild
 * only the side, while clicks on spawns, curation rows and leaderboard rows rebuild the page.
 */
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using DG.Tweening;
using HarmonyLib;
using FishNet.Connection;
using FishNet.Object;

namespace Cymerio.Routes
{
    // ModMenu: a page under PLAY ▸ ROUTE TRAINER for one map.
    internal sealed class RouteMapPage : MenuPage
    {
        private readonly string pool, map;
        /// <summary>
        /// Map name to the spawn index the user clicked. It is keyed by map alone, so both pools on
        /// one map share the choice.
        /// </summary>
        private static readonly Dictionary<string, int> picked = new Dictionary<string, int>();
        /// <summary>
        /// Map name to the "spawn|weapon" key of the last route row the cursor entered. Only
        /// RouteHover writes it.
        /// </summary>
        private static readonly Dictionary<string, string> hovered = new Dictionary<string, string>();

        public RouteMapPage(string pool, string map) { this.pool = pool; this.map = map; }

        public override string[] Path { get { return new[] { "play", "route trainer", RoutesPage.MapName(map) }; } }
        public override bool InSearch { get { return false; } }
        public override bool HasSide { get { return true; } }

        public override string Live()
        {
            // Joins the route-board and pool versions, the posting line, the running spawn and
            // weapon, whether map info exists, and the pick count into one string.
            return RouteBoards.Version + "|" + RoutePool.Version + "|" + RoutePost.Line + "|" + RouteTrainer.Spawn + RouteTrainer.Weapon + "|" + (RouteMaps.Get(map) != null) + "|" + RoutePicks.All().Count;
        }

        /// <summary>
        /// Spawns are stored from zero and shown from one, so Spawn 0 with no label reads "spawn 1
        /// to " plus the pretty weapon name.
        /// </summary>
        public static string Label(RoutePool.Route r) { return r.Label ?? ("spawn " + (r.Spawn + 1) + " to " + RouteTrainer.Pretty(r.Weapon)); }

        private int Selected(List<int> spawns)
        {
            int got;
            // The preference order is the clicked spawn, then the spawn the trainer is running on
            // this map, then the lowest spawn. For example, with spawns {0,2} and a stale pick of
            // 1 while nothing runs here, the result is 0. An empty list gives -1.
            if (picked.TryGetValue(map, out got) && spawns.Contains(got)) return got;
            if (RouteTrainer.Map == map && spawns.Contains(RouteTrainer.Spawn)) return RouteTrainer.Spawn;
            return spawns.Count > 0 ? spawns[0] : -1;
        }

        public override void Build(PageUI ui)
        {
            ui.Crumb();
            // Beyond the crumb, nothing else is built while ui.Reading is true.
            if (ui.Reading) return;
            RoutePool.Ask();

            var routes = RoutePool.RoutesOn(pool, map);
            var info = RouteMaps.Get(map);
            var curate = RoutePicks.Curator && info != null;

            var spawns = new List<int>();
            // Curators get every spawn the map has, including ones with no routes yet, so routes
            // can be added there. 1v1 uses the separate Spawns1 count. Everyone else sees only
            // spawns that have routes.
            if (curate)
            {
                int count = pool == "1v1" ? info.Spawns1 : info.Spawns;
                for (int i = 0; i < count; i++) spawns.Add(i);
            }
            else foreach (var r in routes) if (!spawns.Contains(r.Spawn)) spawns.Add(r.Spawn);
            spawns.Sort();

            // The page stops here when there is no spawn, so Selected never returns -1 below.
            if (spawns.Count == 0) { ui.Text(RoutePool.Loading ? "loading" : "no routes yet", 20f, UI.Dim, 16f, ui.Y, 810f, 30f); return; }
            int sel = Selected(spawns);

            int cols = Mathf.Min(spawns.Count, 12);
            // Spawns past the twelfth get no button. The width shares 810 minus the 6-unit gaps
            // and is capped at 120. With 12 columns, (810-66)/12 = 62. With 3 columns, 266 is
            // capped to 120.
            float width = Mathf.Min(120f, (810f - 6f * (cols - 1)) / cols);
            float x = 0f;
            for (int i = 0; i < cols; i++)
            {
                int spawn = spawns[i];
                // Each button captures its own spawn copy and stores it in picked before
                // rebuilding.
                var b = UI.Btn(ui.Root, "spawn " + (spawn + 1), 20f, () => { picked[map] = spawn; ui.Rebuild(); }, sel == spawn);
                UI.At((RectTransform)b.transform, x, ui.Y, width, 46f); UI.Center(b);
                x += width + 6f;
            }
            ui.Y += 56f;

            var board = RouteBoards.GetMap(pool, map);
            // A copy is sorted, leaving the list returned by RoutesOn in its own order.
            routes = new List<RoutePool.Route>(routes);
            routes.Sort((a, b) => string.Compare(a.Label ?? RouteTrainer.SortKey(a.Weapon), b.Label ?? RouteTrainer.SortKey(b.Weapon), StringComparison.OrdinalIgnoreCase));
            foreach (var route in routes)
            {
                if (route.Spawn != sel) continue;
                int mine = RouteRecords.Best(pool, map, route.Spawn, route.Weapon);
                int synced;
                // The lower of the local record and the synced board time wins, and a negative
                // local value means none. A local -1 with a synced 5400 gives 5400. A local 5000
                // with a synced 5400 keeps 5000.
                if (board.Mine.TryGetValue(route.Spawn + "|" + route.Weapon, out synced) && (mine < 0 || synced < mine)) mine = synced;
                // The time appears only when mine is positive. The row is marked when it is the
                // route the trainer is running.
                var row = ui.Row(route.Label ?? RouteTrainer.Pretty(route.Weapon), mine > 0 ? RouteTrainer.Secs(mine) : null, () => RouteTrainer.Go(route), RouteTrainer.Map == map && RouteTrainer.Spawn == route.Spawn && RouteTrainer.Weapon == route.Weapon);
                // Hovering a route shows its board on the right.
                var hover = row.gameObject.AddComponent<RouteHover>();
                // The key uses the same "spawn|weapon" form as hovered and board.Mine.
                hover.Map = map; hover.Key = route.Spawn + "|" + route.Weapon; hover.Ui = ui;
            }

            if (curate) Curate(ui, info, sel);
        }

        private void Curate(PageUI ui, RouteMaps.Info info, int sel)
        {
            ui.Header("add routes", null);
            var weapons = RouteTrainer.Weapons(RoutePool.Find(pool, map), info.Items);
            weapons.Sort((a, b) => string.Compare(RouteTrainer.SortKey(a), RouteTrainer.SortKey(b), StringComparison.OrdinalIgnoreCase));
            foreach (var wep in weapons)
            {
                var wp = wep;
                // A weapon already among the released picks for this spawn counts as selected and
                // cannot be toggled by the row's click.
                bool site = RoutePool.Picked.Exists(q => q.Pool == pool && q.Map == map && q.Spawn == sel && q.Weapon == wp);
                bool mine = site || RoutePicks.Has(pool, map, sel, wp);
                // Only weapons outside the release toggle the user's own pick. Clicking a released
                // weapon does nothing.
                ui.Row(RouteTrainer.Pretty(wp), site ? "in the release" : (mine ? "added" : null), () => { if (!site) { RoutePicks.Toggle(pool, map, sel, wp); ui.Rebuild(); } }, mine);
            }
        }

        public override void BuildSide(PageUI ui)
        {
            float y = 18f;
            var pic = RoutesPage.Picture(map);
            if (pic != null)
            {
                var img = UI.Node("map picture", ui.Root).gameObject.AddComponent<RawImage>();
                img.texture = pic;
                img.raycastTarget = false;
                // The picture is scaled to 324 wide, keeping its aspect: a 1024×512 image becomes
                // 162 high. Max(1, width) guards a zero width.
                float h = 324f * pic.height / Mathf.Max(1, pic.width);   // always 324 wide
                UI.At(img.rectTransform, 18f, y, 324f, h);
                y += h + 14f;
            }

            // The route being shown: whatever the cursor is over, falling back to where it is running.
            var routes = RoutePool.RoutesOn(pool, map);
            var spawns = new List<int>();
            // Spawns here come only from existing routes, as in the non-curator case of Build.
            foreach (var r in routes) if (!spawns.Contains(r.Spawn)) spawns.Add(r.Spawn);
            spawns.Sort();
            int sel = Selected(spawns);

            RoutePool.Route shown = null;
            string over;
            hovered.TryGetValue(map, out over);
            RoutePool.Route first = null, running = null, hovering = null;
            foreach (var r in routes)
            {
                if (r.Spawn != sel) continue;
                if (first == null) first = r;
                if (over != null && r.Spawn + "|" + r.Weapon == over) hovering = r;
                if (RouteTrainer.Map == map && r.Spawn == RouteTrainer.Spawn && r.Weapon == RouteTrainer.Weapon) running = r;
            }
            // Priority is the hovered route, then the running one, then the first route of the
            // selected spawn in RoutesOn order.
            shown = hovering ?? running ?? first;

            ui.Text("leaderboard", 22f, UI.Txt, 18f, y, 200f, 34f);
            y += 40f;
            if (shown == null) { ui.Text("no routes yet", 17f, UI.Dim, 18f, y, 324f, 30f); return; }
            ui.Text(Label(shown), 17f, UI.Dim, 18f, y, 324f, 26f);
            y += 32f;

            var list = RouteBoards.Get(pool, map, shown.Spawn, shown.Weapon);
            if (list.Rows.Count == 0)
            {
                // An empty board shows its state: loading, unreachable, or simply without times.
                ui.Text(list.Loading ? "loading" : (list.Failed ? "cymerio.com can't be reached" : "no times yet"), 17f, UI.Dim, 18f, y, 324f, 30f);
                return;
            }
            ulong me = Net.Me;
            // The player id of the run currently chosen as this route's ghost; its row gets an
            // accent and a "ghost" tag.
            ulong ghost = Ghosts.Other(pool, map, shown.Spawn, shown.Weapon);
            // Names are truncated with an ellipsis so they never overflow the row.
            for (int i = 0; i < list.Rows.Count && i < 10; i++)
            {
                var row = list.Rows[i];
                bool isMe = row.Steam == me, shadow = row.Steam == ghost;
                var col = isMe ? UI.Txt : UI.Mix(0.75f);
                var podium = PageUI.Podium(i + 1);
                if (shadow) UI.At(UI.Accent(ui.Root).rectTransform, 10f, y + 2f, 340f, 36f);
                // The whole row is clickable; a click picks that run as the ghost.
                var hit = UI.Panel(ui.Root, new Color(1, 1, 1, .001f), UI.RoundSmall);
                UI.At(hit.rectTransform, 10f, y + 2f, 340f, 36f);
                hit.raycastTarget = true;
                ulong who = row.Steam;
                // Per-row copies so each click handler picks its own player and route.
                var rt = shown;

                var btn = hit.gameObject.AddComponent<Button>();
                btn.targetGraphic = hit;
                btn.transition = Selectable.Transition.ColorTint;
                var tint = btn.colors; tint.normalColor = Color.white; tint.highlightedColor = new Color(1, 1, 1, 60f);
                tint.pressedColor = new Color(1, 1, 1, 90f); tint.selectedColor = Color.white; tint.colorMultiplier = 1f;
                btn.colors = tint;
                // Picking a row sets that player's run as the ghost for this route, then rebuilds
                // so the accent moves.
                btn.onClick.AddListener(() => { Ghosts.Pick(pool, map, rt.Spawn, rt.Weapon, who); ui.Rebuild(); });

                // Texts have raycastTarget off so clicks pass to the panel beneath.
                ui.Text("#" + (i + 1), 16f, podium ?? UI.Mix(0.5f), 18f, y, 40f, 40f).raycastTarget = false;
                var name = ui.Text(row.Name + (shadow ? "  <size=13><color=#" + ColorUtility.ToHtmlStringRGB(UI.Dim) + ">ghost</color></size>" : ""), 17f, col, 62f, y, 200f, 40f);
                name.enableWordWrapping = false; name.overflowMode = TextOverflowModes.Ellipsis; name.richText = true;
                name.raycastTarget = false;
                ui.Text(RouteTrainer.Secs(row.Ms), 17f, col, 262f, y, 80f, 40f, TextAlignmentOptions.Right).raycastTarget = false;
                y += 40f;
            }
        }

        // Each row calls this when the mouse arrives; the side shows that route's board.
        internal sealed class RouteHover : MonoBehaviour, IPointerEnterHandler
        {
            public string Map, Key;
            public PageUI Ui;
            public void OnPointerEnter(PointerEventData e)
            {
                string previous;
                // Entering the row already hovered does nothing, so moving within one row does not
                // rebuild the side again.
                if (hovered.TryGetValue(Map, out previous) && previous == Key) return;
                hovered[Map] = Key;
                Ui.RebuildSide();
            }
        }
    }
}
