/*
 * Builds the menu's settings pages and its live search list, slides the menu window when a side
 * strip opens, backs a hex colour text box, and moves beta data aside once per season. The
 * settings root lists the general page first, then each feature's own settings links. The search
 * page keeps its list and UI so typing refills the rows without a rebuild. The fresh-start step
 * writes a marker file only after every move succeeds, so it runs again until it completes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using Cymerio.Routes;
using UnityEngine;

namespace Cymerio
{
    // The settings page: the general settings first, then the settings each feature offers.
    sealed class SettingsPage : MenuPage
    {
        public override string[] Path => new[] { "settings" };

        public override void Build(PageUI ui)
        {
            ui.Crumb();
            // A new general page is created each time the link is clicked, not when the menu is
            // built.
            ui.Link("general", "menu key, restart key, scoreboard.example", () => Child<GeneralSettingsPage>(new GeneralSettingsPage()));
            foreach (var f in Features.All)
            {
                IEnumerable<SettingsLink> links;
                // A feature whose settings throw is logged and skipped, so the other features
                // still get their links.
                try { links = f.Settings(); }
                catch (Exception e) { Plugin.Log.LogError(f.Name + " settings failed: " + e); continue; }
                // Each link's page is created only when that link is clicked.
                foreach (var link in links) { var l = link; ui.Link(l.Label, l.Info, () => Child(l.Page())); }
            }
        }
    }

    // The keys and the sharing toggles.
    sealed class GeneralSettingsPage : MenuPage
    {
        public override string[] Path => new[] { "settings", "general" };

        public override void Build(PageUI ui)
        {
            ui.Crumb();
            ui.Header("keys");
            ui.Key("menu key", "opens this menu", CoreConfig.MenuKey);
            ui.Key("restart key", "restarts the aim trainer scenario or the route", Cfg.RestartKey);

            ui.Header("scoreboard.example");
            // The config value is written before the sync is told, so the request carries the new
            // choice.
            ui.Toggle("share my aim scores", "off hides your scores on scoreboard.example, on again brings them back", Cfg.ShareScores.Value, v => { Cfg.ShareScores.Value = v; ShareSync.Changed(); });
            ui.Toggle("share my route times", "off hides your times on scoreboard.example, on again brings them back", RouteTrainer.ShareTimes.Value, v => { RouteTrainer.ShareTimes.Value = v; ShareSync.Changed(); });
        }
    }

    // The menu's search: lists what matches the query, and is refilled as the query changes
    // without rebuilding the page.
    sealed class SearchPage : MenuPage
    {
        /// <summary>
        /// Kept from Build so Refill can redraw the list in place whenever the query changes.
        /// </summary>
        PageUI ui;
        PageUI.ScrollList list;

        public override string[] Path => new[] { "search" };
        public override bool InSearch => false;

        public override void Build(PageUI ui)
        {
            this.ui = ui;
            ui.Crumb();
            list = ui.List();
            Refill();
        }

        public void Refill()
        {
            // Refill can be called before Build or after the list is gone; it then does nothing.
            if (ui == null || list == null || list.Content == null || Shell.I == null) return;
            ui.FillList(list, () =>
            {
                string q = Shell.I.Query.Trim();
                // Advancing ui.Y by one step keeps the hint the same height as a result row.
                if (q.Length == 0) { ui.Text("type a scenario, a mode or a setting", 18, UI.Dim, PageUI.Pad, ui.Y + 8, PageUI.CW, 30); ui.Y += PageUI.Step; return; }
                var hits = Shell.I.Find(q);
                if (hits.Count == 0) { ui.Text("nothing matches that", 18, UI.Dim, PageUI.Pad, ui.Y + 8, PageUI.CW, 30); ui.Y += PageUI.Step; return; }
                // Only the first forty matches are listed.
                int n = 0;
                foreach (var h in hits)
                {
                    // The counter rises before the test, so the 41st match stops the loop and
                    // exactly 40 rows show.
                    if (++n > 40) break;
                    var hit = h;
                    ui.Row(hit.Label, hit.Where, () => ui.Show(hit.Open()), false);
                }
            });
        }
    }

    // The page moves instead of a blind cutting in.
    sealed class SideSlide : MonoBehaviour
    {
        public RectTransform Window;
        public RectTransform Side;
        public float From, To;
        public Func<Vector2> Spot;
        public Action<float> Set;
        /// <summary>
        /// Progress from 0 to 1 over Duration seconds of unscaled time, so a paused game still
        /// animates.
        /// </summary>
        float t;
        CanvasGroup fade;
        const float Duration = 0.2f;
        const float Tuck = 40f;

        void Start()
        {
            // The side strip slides in from behind the window's right edge and fades in with it.
            if (Side != null) fade = Side.gameObject.AddComponent<CanvasGroup>();
            // Applies the start position before the first frame draws, so the window never shows
            // at its old spot.
            Step(0);
        }
        void Update() => Step(Time.unscaledDeltaTime);

        void Step(float dt)
        {
            t = Mathf.Min(1f, t + dt / Duration);
            // A cubic ease-out: after 0.1 s, t = 0.5 and e = 1 − 0.125 = 0.875, so most of the
            // move happens early.
            float e = 1f - (1f - t) * (1f - t) * (1f - t);
            float x = Mathf.Lerp(From, To, e);
            Set(x);
            // The window is offset left from Spot by the current slide amount.
            if (Window != null) Window.anchoredPosition = new Vector2(Spot().x - x, Window.anchoredPosition.y);
            if (Side != null)
            {
                // At e = 0 the strip sits at 1090 − 40 = 1050 and reaches 1090 when the slide
                // finishes.
                Side.anchoredPosition = new Vector2(1090f - Tuck * (1f - e), Side.anchoredPosition.y);
                if (fade != null) fade.alpha = e;
            }
            if (t >= 1f)
            {
                // At the end only the final positions remain; the fade group and this component
                // are removed.
                if (fade != null) Destroy(fade);
                Destroy(this);
            }
        }
    }

    // A box that only takes hex digits, and keeps the last good colour while what is written
    // is not a colour yet.
    static class HexBox
    {
        public static Action<string> Make(Transform parent, float x, float y, float w, float h, float size, Color start, Action<Color> set)
        {
            // good holds the last valid colour as six lowercase digits and is restored when an
            // edit is left unfinished.
            string good = ColorUtility.ToHtmlStringRGB(start).ToLowerInvariant();
            // Declared first so the Left handler can refer to the box it belongs to.
            TextBox box = null;
            box = TextBox.Make(parent, x, y, w, h, new TextBox.Options
            {
                Text = good, Prefix = "#", Limit = 6, Size = size,
                Filter = c => Uri.IsHexDigit(c) ? char.ToLowerInvariant(c) : '\0',
                // A colour applies as it is typed, once six digits make one.
                Changed = v =>
                {
                    // "ff00" is ignored; "ff0000" applies red once, and retyping the same digits
                    // does not apply it again.
                    if (v.Length != 6 || v == good || !ColorUtility.TryParseHtmlString("#" + v, out Color c)) return;
                    good = v;
                    set(c);
                },
                Left = v => { if (v.Length != 6) box.SetTextWithoutNotify(good); }
            });
            return hex =>
            {
                // An outside colour update is ignored while the user is typing, so it does not
                // overwrite the edit.
                if (box == null || box.isFocused || hex == null) return;
                good = hex;
                box.SetTextWithoutNotify(hex);
            };
        }
    }

    // On the first start of the public season the beta's scores, routes and ghosts are moved
    // into a folder of their own.
    static class FreshStart
    {
        const string Season = "public";

        public static void Run()
        {
            try
            {
                string dir = BepInEx.Paths.ConfigPath;
                string note = Path.Combine(dir, "brarafen.straftat.cymerio.season");
                // The marker file records the season already handled; when it matches, nothing is
                // moved.
                if (File.Exists(note) && File.ReadAllText(note).Trim() == Season) return;

                string keep = Path.Combine(dir, "brarafen.straftat.cymerio.beta");
                foreach (string name in new[] { ".aimtrainer.stats.txt", ".aimtrainer.stats.txt.edited", ".aimtrainer.stats.txt.old", ".aimtrainer.time.txt", ".routes.txt" })
                {
                    string from = Path.Combine(dir, "brarafen.straftat.cymerio" + name);
                    if (!File.Exists(from)) continue;
                    // The beta folder is created only when there is a file to move.
                    Directory.CreateDirectory(keep);
                    string to = Path.Combine(keep, "brarafen.straftat.cymerio" + name);
                    // An older copy in the beta folder is replaced, because File.Move fails when
                    // the target exists.
                    if (File.Exists(to)) File.Delete(to);
                    File.Move(from, to);
                }
                string ghosts = Path.Combine(dir, "brarafen.straftat.cymerio.ghosts");
                if (Directory.Exists(ghosts))
                {
                    Directory.CreateDirectory(keep);
                    string to = Path.Combine(keep, "brarafen.straftat.cymerio.ghosts");
                    // A ghost folder already in the beta folder is deleted with its contents so
                    // the move can succeed.
                    if (Directory.Exists(to)) Directory.Delete(to, true);
                    Directory.Move(ghosts, to);
                }
                // If any step throws, the marker is not written and the next start retries; files
                // already moved stay in the beta folder.
                File.WriteAllText(note, Season);
                Plugin.Log.LogInfo("Fresh start: your beta scores are kept in " + keep);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Fresh start: " + e.Message); }
        }
    }
}
