/*
 * Two menu pages for the aim trainer. SinglePlayerPage lists scenarios, filtered by a group button
 * and a benchmark toggle whose state lives in static fields, and each row opens a ScenarioPage.
 * ScenarioPage.Build shows the title, the play and site buttons, the last result and a graph of
 * recent scores. BuildSide draws the site board in either top or friends mode inside a scroller
 * whose offset is kept across rebuilds. BoardRow records the opened row and its visible height,
 * and BuildOver uses them to place a player card; BuildOver draws nothing unless BoardRow set that
 * row during the same build.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Cymerio.AimTrainer {
    /// <summary>The single player submenu: the scenario list, filtered by group or benchmark.</summary>
    internal sealed class SinglePlayerPage : MenuPage {
        /// <summary>
        /// Static, so the chosen group survives ui.Rebuild and leaving the page; a group button is
        /// highlighted when its value equals this field.
        /// </summary>
        static string filter;     // null = every group
        /// <summary>
        /// When true, Shown keeps only ids listed in Scenarios.Benchmark.
        /// </summary>
        static bool benchOnly;

        public override string[] Path => new[] { "play", "aim trainer" };
        public override bool InSearch => false;

        /// <summary>
        /// Builds a new list on every call. Build calls it once per group button for the counts and
        /// once more to fill the list.
        /// </summary>
        static List<ScenarioDef> Shown(string group) {
            var list = new List<ScenarioDef>();
            foreach (var d in Scenarios.All) {
                if (group != null && d.Group != group) continue;
                if (benchOnly && !Scenarios.Benchmark.Contains(d.Id)) continue;
                list.Add(d);
            }
            // Alphabetical, then tack the later maps on at the end.
            list.Sort((a, b) => {
                int la = Scenarios.Last.Contains(a.Id) ? 1 : 0, lb = Scenarios.Last.Contains(b.Id) ? 1 : 0;
                // Scenarios in Scenarios.Last get key 1 and sort after the rest, whatever their
                // titles: a Last scenario titled "a" against an ordinary "b" gives 1 - 0 = 1, so
                // "a" comes second. List.Sort is not stable, so equal titles with the same key may
                // come in either order.
                return la != lb ? la - lb : string.Compare(a.Title, b.Title, StringComparison.OrdinalIgnoreCase);
            });
            return list;
        }

        public override void Build(PageUI ui) {
            ui.Crumb();
            // When ui.Reading is set, only the crumb is built: no buttons and no list.
            if (ui.Reading) return;

            var groups = new string[Scenarios.Groups.Length + 1];
            // Slot 0 is the "all" button; null makes Shown skip the group test.
            groups[0] = null;
            for (int i = 0; i < Scenarios.Groups.Length; i++) groups[i + 1] = Scenarios.Groups[i];
            // The row is 640 wide, split evenly with 8 between buttons. With 3 groups there are 4
            // buttons, so gw = (640 - 32) / 4 = 152, and x ends at 640, where the benchmark button
            // starts.
            float gw = (640f - 8f * groups.Length) / groups.Length, x = 0f;
            foreach (var g in groups) {
                var pick = g;
                // Shown applies benchOnly, so each count is the number that button would list
                // under the current toggle.
                int n = Shown(g).Count;
                var b = UI.Btn(ui.Root, (g ?? "all") + "  " + n, 20, () => { filter = pick; ui.Rebuild(); }, filter == g);
                UI.At(b.transform as RectTransform, x, ui.Y, gw, 46);
                UI.Center(b);
                x += gw + 8f;
            }

            // Benchmark toggle on the same row as the groups. The box gets a dot
            // in it when it's on.
            var bench = UI.Btn(ui.Root, "benchmark", 20, () => { benchOnly = !benchOnly; ui.Rebuild(); }, false);
            UI.At(bench.transform as RectTransform, x, ui.Y, 170, 46);
            var t = bench.GetComponentInChildren<TextMeshProUGUI>();
            // The 44 left margin clears the 20-wide box placed 14 in from the left.
            if (t != null) { t.alignment = TextAlignmentOptions.MidlineLeft; t.margin = new Vector4(44f, 0f, 8f, 0f); }
            var box = UI.Panel(bench.transform, UI.Tint(0.06f), UI.RoundSmall);
            UI.Edge(box, UI.Tint(benchOnly ? 0.9f : 0.45f), true);
            var boxRT = box.rectTransform;
            boxRT.anchorMin = boxRT.anchorMax = new Vector2(0f, 0.5f);
            boxRT.pivot = new Vector2(0f, 0.5f);
            boxRT.sizeDelta = new Vector2(20f, 20f);
            boxRT.anchoredPosition = new Vector2(14f, 0f);
            // The 10x10 dot is created, centred in the box, only while the toggle is on.
            if (benchOnly) {
                var dot = UI.Panel(box.transform, UI.Txt, UI.RoundSmall);
                var dotRT = dot.rectTransform;
                dotRT.pivot = new Vector2(0.5f, 0.5f);
                dotRT.anchorMin = dotRT.anchorMax = new Vector2(0.5f, 0.5f);
                dotRT.sizeDelta = new Vector2(10f, 10f);
                dotRT.anchoredPosition = Vector2.zero;
            }
            // 46 for the button row plus a 10 gap.
            ui.Y += 56f;

            var list = ui.List();
            ui.FillList(list, () => {
                foreach (var d in Shown(filter)) {
                    // Copied so each row's callback opens its own scenario.
                    var id = d.Id;
                    ScenarioRow(ui, d, () => Child<ScenarioPage>(new ScenarioPage(id)));
                }
            });
        }

        /// <summary>
        /// Public and static so other pages can reuse the same row. A negative High means there is
        /// no record yet. The last argument marks the row whose id matches Cfg.Scenario.
        /// </summary>
        public static void ScenarioRow(PageUI ui, ScenarioDef d, Func<MenuPage> open) {
            var rec = Records.Get(d.Id);
            ui.Link(d.Title, rec.High >= 0 ? "best " + ArenaFeature.Fmt(rec.High) : "not played yet",
                open, d.Id == Cfg.Scenario.Value);
        }
    }

    /// <summary>One scenario: what's scored, play, its leaderboard straight from the site,
    /// and your own recent runs.</summary>
    internal sealed class ScenarioPage : MenuPage {
        /// <summary>
        /// Fixed for the lifetime of this page instance.
        /// </summary>
        readonly ScenarioId id;

        public ScenarioPage(ScenarioId id) { this.id = id; }
        public override bool InSearch => false;
        public override bool HasSide => true;

        static bool friendsOnly;          // the cymerio.com board, filtered to steam friends
        static ulong opened;              // the row whose card is open, 0 for none
        static float scrolled;            // kept across rebuilds
        /// <summary>
        /// scrollFor and scrollFriends record which board and mode the saved offset belongs to.
        /// </summary>
        static ScenarioId scrollFor;
        static bool scrollFriends;

        /// <summary>
        /// Steam ids drawn by the latest BuildSide. Live counts the avatars loaded among them.
        /// </summary>
        readonly List<ulong> shown = new List<ulong>();
        /// <summary>
        /// Set by BoardRow when it draws the opened row. openedY is that row's top relative to the
        /// visible list, after subtracting the scroll.
        /// </summary>
        Boards.Row openedRow;
        float openedY;

        // Rebuilt only when the data changes, not every frame like a refreshing list.
        public override string Live() {
            int haveFaces = 0;
            foreach (var s in shown) if (Social.Friends.HasFace(s)) haveFaces++;
            return Boards.Version + "|" + haveFaces;
        }

        // The site's board beside how you did, so the numbers you just printed and the ones
        // other people set are looked at together.
        public override void BuildSide(PageUI ui) {
            ui.Text("leaderboard", 22, UI.Txt, 18, 16f, 180, 34f, TextAlignmentOptions.MidlineLeft);

            // Two buttons, not a dropdown: this is a toggle.
            var fr = UI.Btn(ui.Root, "friends", 16, () => { friendsOnly = true; ui.Rebuild(); }, friendsOnly);
            // "top" sits to the left at 188 and "friends" at 258. Each sets the mode and rebuilds,
            // and the active one is flagged as selected.
            UI.At(fr.transform as RectTransform, 258, 18, 84, 30); UI.Center(fr);
            var top = UI.Btn(ui.Root, "top", 16, () => { friendsOnly = false; ui.Rebuild(); }, !friendsOnly);
            UI.At(top.transform as RectTransform, 188, 18, 64, 30); UI.Center(top);
            // A 1-pixel divider across the 360-wide side at y 64.
            UI.At(UI.Panel(ui.Root, UI.Tint(0.15f)).rectTransform, 0, 64f, 360, 1f);

            // Cleared first so Live and BuildOver only see the rows of this build.
            shown.Clear();
            openedRow = null;
            var b = Boards.Get(id);
            string status = null;
            // A status is picked only when the board has no rows. Loading is checked before
            // failure, and failure before "no runs".
            if (b.Rows.Count == 0)
                status = b.Loading ? "loading" : b.Failed ? "cymerio.com can't be reached" : "no runs on this leaderboard yet";

            ulong me = Net.Me;
            var rows = new List<Boards.Row>();
            Boards.Row mine = null;
            // The first row carrying your Steam id, if any.
            foreach (var r in b.Rows) if (r.Steam == me) { mine = r; break; }

            bool pinned = false;
            if (friendsOnly) {
                // Your own row is kept in the friends view so you can compare, and nothing is
                // pinned in this mode.
                foreach (var r in b.Rows) if (r.Steam == me || Social.Friends.IsFriend(r.Steam)) rows.Add(r);
                // Only reached when the board has rows and none of them belong to you or a friend.
                if (status == null && rows.Count == 0)
                    status = "none of your friends are on this leaderboard";
            } else {
                // The top 20 rows of the board
                for (int i = 0; i < b.Rows.Count && i < 20; i++) rows.Add(b.Rows[i]);
                // Your own row, pinned above them
                pinned = mine != null;
            }
            // The status text replaces the list, and no scroller is built.
            if (status != null) { ui.Text(status, 16, UI.Mix(0.5f), 18, 84f, 324, 30f, TextAlignmentOptions.MidlineLeft); return; }

            const float rowH = 50f, moreH = 74f;
            float total = 0f;
            // Each row is 50 plus a 4 gap, and the pinned row adds 64 (50 plus its 14 separator).
            // 20 rows with a pinned row give 20 * 54 + 64 = 1144, against a view of 680 - 76 - 14
            // = 590.
            foreach (var r in rows) total += rowH + 4f;
            if (pinned) total += 64f;
            float top2 = 76f, viewH = 680f - top2 - 14f;

            // The saved offset is reused only for the same scenario and mode; any change starts at
            // the top.
            if (scrollFor != id || scrollFriends != friendsOnly) {
                scrollFor = id; scrollFriends = friendsOnly;
                scrolled = 0f;
            }
            var list = ui.Scroller(18, top2, 330, viewH, total, scrolled, v => scrolled = v);

            // The scrollbar takes the right edge when the list needs scrolling, rows are laid out inside it.
            float y = 0f, w = 324 - (total > viewH ? 10f : 0f);
            if (pinned) { y = BoardRow(ui, list, mine, y, w, rowH, moreH, me); UI.At(UI.Panel(list, UI.Tint(0.12f)).rectTransform, 0, y + 5f, w, 1); y += 14f; }
            foreach (var r in rows) { y = BoardRow(ui, list, r, y, w, rowH, moreH, me); y += 4f; }
            // When your own run isn't on the board, say so instead of ending without a word.
            if (!friendsOnly && !pinned && b.Total > 0 && y + 30 < viewH)
                UI.At(UI.Label(list, "you're not on this leaderboard yet", 15, UI.Mix(0.45f), TextAlignmentOptions.MidlineLeft).rectTransform, 4, y + 6, w, 24);
        }

        // One board row: rank, face, name over accuracy, and the score on the right.
        // Clicking it opens that player's card.
        float BoardRow(PageUI ui, RectTransform list, Boards.Row r, float y, float w, float rowH, float moreH, ulong me) {
            // Space on the right kept for the score, which is drawn at w - 84 with a width of 72.
            const float textRight = 74f;
            bool open = r.Steam == opened;
            // Your row and the open one are accented.
            UI.At((r.Steam == me || open ? UI.Accent(list) : UI.Panel(list, UI.MenuRow, UI.RoundSmall)).rectTransform, 0, y, w, rowH);
            // Clicking the open row closes it by setting opened to 0; clicking any other row opens
            // that row's card.
            var hit = UI.Btn(list, null, 16, () => { opened = open ? 0UL : r.Steam; ui.Rebuild(); }, false);
            UI.At(hit.transform as RectTransform, 0, y, w, rowH);
            // Invariant culture keeps the rank digits the same in every locale.
            var rank = UI.Label(list, "#" + r.Rank.ToString(CultureInfo.InvariantCulture), 16, UI.Mix(0.6f), TextAlignmentOptions.MidlineLeft);
            rank.enableWordWrapping = false; rank.raycastTarget = false;
            UI.At(rank.rectTransform, 10, y, 46, rowH);

            // Recorded even when no avatar is loaded yet, so Live sees when it arrives.
            shown.Add(r.Steam);
            var face = Social.Friends.Face(r.Steam);
            if (face != null) {
                var fi = UI.Node("face", list).gameObject.AddComponent<RawImage>();
                fi.texture = face; fi.raycastTarget = false;
                UI.At(fi.rectTransform, 56, y + 8, 34, 34);
            } else {
                UI.At(UI.Panel(list, UI.Tint(0.1f), UI.RoundSmall).rectTransform, 56, y + 8, 34, 34);
            }
            // Name and accuracy stop short of the score, the number the board is sorted by.
            var name = UI.Label(list, UI.Readable(r.Name), 17, UI.Txt, TextAlignmentOptions.MidlineLeft);
            // Rich text is off, so tags in a player name show as plain characters; long names end
            // with an ellipsis.
            name.richText = false; name.enableWordWrapping = false; name.overflowMode = TextOverflowModes.Ellipsis;
            name.raycastTarget = false;
            UI.At(name.rectTransform, 100, y + 4, w - 100 - textRight, 24);
            var acc = UI.Label(list, PageUI.Pct(r.Acc) + " accuracy", 13, UI.Dim, TextAlignmentOptions.MidlineLeft);
            acc.enableWordWrapping = false; acc.raycastTarget = false; UI.Secondary(acc);
            UI.At(acc.rectTransform, 100, y + 26, w - 100 - textRight, 18);
            var score = UI.Label(list, ArenaFeature.Fmt(r.Score), 18, UI.Txt, TextAlignmentOptions.MidlineRight);
            score.enableWordWrapping = false; score.raycastTarget = false;
            UI.At(score.rectTransform, w - 84f, y, 72f, rowH);

            // Only the first match is kept; when your open row is both pinned and in the list, the
            // card lines up with the pinned copy.
            if (open && openedRow == null) { openedRow = r; openedY = y - scrolled; }
            return y + rowH;
        }

        // A card over the page for the opened row: face, name, rank, a grid of stats
        // and a button to the player's profile.
        public override void BuildOver(PageUI ui) {
            var r = openedRow;
            // No card when nothing is open or the opened row wasn't drawn in this build.
            if (r == null) return;
            // A full-screen button behind the card. A click outside the card closes it.
            var dim = UI.Btn(ui.Root, null, 16, () => { opened = 0; ui.Rebuild(); }, false);
            // Fully transparent, with its hover and pressed colours set to the normal one, so it
            // never shows a reaction.
            dim.targetGraphic.color = new Color(0, 0, 0, 0);
            var c = dim.colors; c.highlightedColor = c.normalColor; c.pressedColor = c.normalColor;
            UI.SetColors(dim, c);
            UI.Fill(dim.transform as RectTransform);
            // The card's top lines up with the opened row: 76 is the list's top offset. It is
            // clamped to 12..386, so the 282-tall card ends by 668. An openedY of 500 gives 568,
            // clamped to 386.
            float w = 390f, x = 688f, y = Mathf.Clamp(76f + openedY - 8f, 12f, 386f);
            var card = UI.Glass(ui.Root, 0.66f);
            // Drawn after the dim button and catching clicks, so clicks on the card don't close
            // it.
            card.raycastTarget = true;
            UI.At(card.rectTransform, x, y, w, 282);

            var pad = card.rectTransform;
            // Tries the call with true first and falls back to the plain one.
            var face = Social.Friends.Face(r.Steam, true) ?? Social.Friends.Face(r.Steam);
            if (face != null) {
                var fi = UI.Node("face", pad).gameObject.AddComponent<RawImage>();
                fi.texture = face; fi.raycastTarget = false;
                UI.At(fi.rectTransform, 18, 18, 52, 52);
            } else {
                UI.At(UI.Panel(pad, UI.Tint(0.1f), UI.RoundSmall).rectTransform, 18, 18, 52, 52);
            }
            var nm = UI.Label(pad, UI.Readable(r.Name), 22, UI.Txt, TextAlignmentOptions.MidlineLeft);
            nm.richText = false; nm.enableWordWrapping = false; nm.overflowMode = TextOverflowModes.Ellipsis;
            UI.At(nm.rectTransform, 82, 18, 250, 30);
            // The total is raised to at least the rank, so the card never reads "#25 of 20".
            var rank = UI.Label(pad, "#" + r.Rank.ToString(CultureInfo.InvariantCulture) + " of " + Mathf.Max(Boards.Get(id).Total, r.Rank).ToString(CultureInfo.InvariantCulture), 15, UI.Dim, TextAlignmentOptions.MidlineLeft);
            UI.Secondary(rank);
            UI.At(rank.rectTransform, 82, 48, 290, 22);
            var xb = UI.Btn(pad, "x", 18, () => { opened = 0; ui.Rebuild(); }, false);
            UI.At(xb.transform as RectTransform, 346, 12, 32, 32); UI.Center(xb);

            var d = Scenarios.Get(id);
            var killBased = d.Kind == ScoreKind.Kills || d.Kind == ScoreKind.Clear;
            var stats = new KeyValuePair<string, string>[] {
                new KeyValuePair<string, string>("score", ArenaFeature.Fmt(r.Score)),
                new KeyValuePair<string, string>("accuracy", PageUI.Pct(r.Acc)),
                killBased ? new KeyValuePair<string, string>("kills", r.Kills.ToString(CultureInfo.InvariantCulture))
                          : new KeyValuePair<string, string>("place", "#" + r.Rank.ToString(CultureInfo.InvariantCulture)),
                new KeyValuePair<string, string>("set", Boards.Ago(r.At)),
                new KeyValuePair<string, string>("cm/360", r.Cm > 0 ? r.Cm.ToString("0.#", CultureInfo.InvariantCulture) : "-"),
                new KeyValuePair<string, string>("runs", r.Plays.ToString(CultureInfo.InvariantCulture)),
            };
            // Three columns: cw = (390 - 36 - 16) / 3, about 112.7. The six stats make two rows
            // starting at 86 and 152, which end at 210, above the button at 228.
            const float gap = 8f, cw = (390f - 36f - gap * 2f) / 3f, ch = 58f;
            for (int i = 0; i < stats.Length; i++) {
                float gx = 18 + (i % 3) * (cw + gap), gy = 86 + (i / 3) * (ch + gap);
                UI.At(UI.Panel(pad, UI.MenuRow, UI.RoundSmall).rectTransform, gx, gy, cw, ch);
                var sv = UI.Stat(pad, stats[i].Key, gx + 12, gy + 6, cw - 20, 17, TextAlignmentOptions.TopLeft);
                sv.overflowMode = TextOverflowModes.Ellipsis;
                SetStatText(sv, stats[i].Value);
                // Long values shrink to as little as 60% of the set font size.
                sv.enableAutoSizing = true; sv.fontSizeMax = sv.fontSize; sv.fontSizeMin = sv.fontSize * 0.6f;
            }
            var steam = r.Steam;
            // Closes the card before showing the profile as a child page.
            var prof = UI.Btn(pad, "open profile", 16, () => { opened = 0; ui.Show(Child<Social.ProfilePage>(new Social.ProfilePage(steam))); }, false);
            UI.At(prof.transform as RectTransform, 18, 228, 354, 36); UI.Center(prof);

            // A white panel with the blur's alpha-only material over the whole card.
            var burn = UI.Panel(pad, Color.white, UI.Round);
            burn.material = Blur.AlphaOnly();
            UI.Fill(burn.rectTransform);
        }

        static void SetStatText(TextMeshProUGUI t, string v) => TrainerPages.SetStatText(t, v);

        public override string[] Path => new[] { "play", "aim trainer" };

        public override void Build(PageUI ui) {
            var d = Scenarios.Get(id);
            ui.Crumb();

            // Header and play share a row, so the button doesn't strand a third of the
            // page away from the thing it plays.
            float rowY = ui.Y;
            ui.Text(d.Title, 34, UI.Txt, 0, rowY, 590, 44, TextAlignmentOptions.MidlineLeft);
            // Does nothing while Trainer.I is null.
            var play = UI.Btn(ui.Root, "play", 24, () => { if (Trainer.I != null) Trainer.I.RequestStart(d.Id); }, true);
            UI.At(play.transform as RectTransform, 620, rowY + 4, 190, 54);
            var site = UI.Btn(ui.Root, "cymerio.com", 18, () => Application.OpenURL(Leaderboard.BoardUrl(d.Id)), false);
            UI.At(site.transform as RectTransform, 620, rowY + 64, 190, 40);
            UI.Center(site);

            // The scoring tags sit under the title.
            ui.Tags(Scenarios.Scoring(d), 0, rowY + 56);
            // Moves past the 44-tall title and the tags row below it.
            rowY += 56 + 62;

            // Your last result, then the graph of your recent runs. One row, two panels.
            var rec = Records.Get(d.Id);
            var res = Trainer.I != null ? Trainer.I.LastResult : null;
            // A result from another scenario is not shown here.
            if (res != null && res.Id == d.Id) {
                const float rw = 810, rh = 74;
                var row = UI.Accent(ui.Root);
                UI.At(row.rectTransform, 0, rowY, rw, rh);
                SetStatText(UI.Stat(row.transform, "score", 20, 10, 160, 28, TextAlignmentOptions.MidlineLeft), ArenaFeature.Fmt(res.Score));
                float rx = 190;
                SetStatText(UI.Stat(row.transform, "accuracy", rx, 10, 110, 22, TextAlignmentOptions.MidlineLeft), PageUI.Pct(res.Acc)); rx += 120;
                if (d.Kind == ScoreKind.Kills || d.Kind == ScoreKind.Clear) {
                    SetStatText(UI.Stat(row.transform, "kills", rx, 10, 90, 22, TextAlignmentOptions.MidlineLeft), res.Kills.ToString()); rx += 100;
                }
                if (Scenarios.Headshots(d)) {
                    SetStatText(UI.Stat(row.transform, "headshots", rx, 10, 110, 22, TextAlignmentOptions.MidlineLeft), PageUI.Pct(res.HeadRate));
                }

                // Checked in order: new best, first run (no earlier high), tied, then the
                // shortfall. A previous high of 1200 and a score of 1150 give Fmt(50) + " under
                // best".
                string verdict = res.NewHigh ? "new best" : res.PrevHigh < 0 ? "first run" :
                    res.Score >= res.PrevHigh ? "tied your best" : ArenaFeature.Fmt(res.PrevHigh - res.Score) + " under best";
                var v = UI.Label(row.transform, verdict, 20, res.NewHigh ? UI.Txt : UI.Dim, TextAlignmentOptions.MidlineRight);
                v.enableWordWrapping = false;
                if (!res.NewHigh) UI.Secondary(v);
                UI.At(v.rectTransform, 550, 6, 240, rh - 12);
                rowY += rh + 12f;

                var line = Cymerio.AimTrainer.Leaderboard.LineFor(d.Id);
                if (line != null) {
                    // Drawn 10 above rowY, inside the gap left under the result row.
                    ui.Text(line, 15, UI.Dim, 0, rowY - 10, 600, 24, TextAlignmentOptions.MidlineLeft);
                    rowY += 20;
                }
            }

            // The graph fills down to 560 but is never shorter than 120. With rowY at 200 it is
            // 360 tall.
            float panelH = Mathf.Max(120, 560 - rowY);
            var graph = UI.Panel(ui.Root, UI.Tint(0.05f), UI.RoundSmall);
            UI.At(graph.rectTransform, 0, rowY, 810, panelH);

            if (rec.Scores.Count == 0) {
                var none = UI.Label(graph.transform, "your last 10 runs show up here", 18, UI.Mix(0.4f), TextAlignmentOptions.Center);
                UI.Fill(none.rectTransform);
                return;
            }

            // The page owns the graph texture.
            var tex = ui.Own(UI.Graph(rec.Scores, rec.High, 690, (int)panelH - 40, out var best, out var pts));
            var gi = UI.Node("graph", graph.transform).gameObject.AddComponent<RawImage>();
            gi.texture = tex; gi.raycastTarget = true;
            var labels = new string[pts.Length];
            for (int i = 0; i < pts.Length; i++) {
                // Timestamps match scores by index; a missing or zero time is labelled "earlier
                // run".
                long at = i < rec.At.Count ? rec.At[i] : 0;
                string when = at > 0 ? DateTimeOffset.FromUnixTimeSeconds(at).LocalDateTime.ToString("yyyy-MM-dd  HH:mm", System.Globalization.CultureInfo.InvariantCulture) : "earlier run";
                // A smaller dimmed date line, then the formatted score.
                labels[i] = "<size=80%><color=#" + ColorUtility.ToHtmlStringRGB(UI.Dim) + ">" + when + "</color></size>\n" + ArenaFeature.Fmt(rec.Scores[i]);
            }
            // A ring anchored at the image's bottom-left and hidden at first; GraphHover receives
            // it together with the points and labels.
            var marker = UI.Panel(gi.transform, UI.Txt, UI.RoundRing);
            marker.rectTransform.anchorMin = marker.rectTransform.anchorMax = Vector2.zero;
            marker.rectTransform.sizeDelta = new Vector2(20, 20);
            marker.gameObject.SetActive(false);
            var hover = gi.gameObject.AddComponent<GraphHover>();
            hover.Points = pts; hover.Labels = labels; hover.Marker = marker.rectTransform;
            UI.At(gi.rectTransform, 20, 20, 690, panelH - 40);

            // best is negative when there is no high to mark. The label's y turns best into a
            // top-down position and centres the 22-tall label on it: with panelH 360 and best 100,
            // 20 + 320 - 100 - 11 = 229.
            if (best >= 0) UI.At(UI.Label(graph.transform, "best " + ArenaFeature.Fmt(rec.High), 15, UI.Mix(0.6f), TextAlignmentOptions.MidlineLeft).rectTransform, 714, 20 + (panelH - 40) - best - 11, 90, 22);
        }
    }
}
