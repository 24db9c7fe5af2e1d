/*
 * Runs the mod's in-game menu window. A configurable key or the menu's own controls open it, and
 * opening builds a fresh canvas holding a draggable glass window, a header with profile card,
 * search box and close button, a tab column, feature action buttons, the current page, and
 * optionally a side panel, an overlay and a tooltip. Every page change or refresh tears the whole
 * canvas down and builds it again through Build. Each frame, Update polls the avatar, runs
 * deferred rebuilds, checks the page's live state, keeps the Escape guard current and reads keys.
 * Close remembers the page for the next reopen, restores the game's pause flag, saves settings and
 * notifies every feature.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Cymerio
{
    /// <summary>
    /// The front door to every module.  While it's showing it keeps the cursor free.  Tabs down
    /// the left hold sibling modules; each page inside drills down and can link deeper the same way.
    /// </summary>
    internal sealed class Shell : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake; OnDestroy clears it only while it still points at this instance, so
        /// destroying an older instance never wipes a newer one.
        /// </summary>
        public static Shell I;
        /// <summary>
        /// False whenever no instance exists, so callers need no null check.
        /// </summary>
        public static bool IsOpen => I != null && I.open;

        // The window's size, in canvas units.
        public const float W = 1080f, H = 680f;

        /// <summary>
        /// Set by Open and cleared by Close; Rebuild, LateUpdate and the live check do nothing
        /// while it is false.
        /// </summary>
        bool open;
        Canvas canvas;
        /// <summary>
        /// The page on display; Build dereferences it, so Open always assigns it before the first
        /// build.
        /// </summary>
        MenuPage page;
        /// <summary>
        /// Filled lazily by the Tabs property and then kept for the life of this component.
        /// </summary>
        List<MenuTab> tabs;
        Texture2D avatar;
        string steamName;
        /// <summary>
        /// Earliest unscaled time for the next avatar lookup; both lookup methods push it one
        /// second ahead.
        /// </summary>
        float avatarRetry;
        float avatarGiveUp;                 // stop polling once the user clearly isn't logged in
        /// <summary>
        /// The PauseManager pause flag as it was when the menu opened from closed; Close writes it
        /// back.
        /// </summary>
        bool pauseBefore;
        bool rebuildOnRelease;              // rebuild once the mouse button is up
        /// <summary>
        /// Textures registered through Own, destroyed and forgotten at every Teardown.
        /// </summary>
        readonly List<Texture2D> owned = new List<Texture2D>();
        public ConfigEntry<KeyboardShortcut> Rebinding { get; private set; }   // non-null while waiting for a key
        /// <summary>
        /// Frame count at the moment HandleKeys last stored a captured key.
        /// </summary>
        public int ReboundFrame { get; private set; }

        MenuPage lastPage;                  // where a plain reopen resumes
        /// <summary>
        /// The page's Live() string at the last build or check; while it is null no change can be
        /// detected.
        /// </summary>
        string liveShown;
        /// <summary>
        /// Unscaled time before which CheckLive does nothing, keeping the check to about twice a
        /// second.
        /// </summary>
        float liveNext;
        /// <summary>
        /// Every KeyCode value, read once on the first rebind and then reused.
        /// </summary>
        static KeyCode[] allKeys;
        /// <summary>
        /// Cached search index; Open clears it when the menu opens from closed, so each opening
        /// reads the pages afresh.
        /// </summary>
        List<SearchHit> index;
        string query = "";

        // Escape guard, read by anything else that's listening for it.  The key event that CLOSES
        // the menu arrives in the same frame, and a handler that runs after us would pop its own
        // menu right behind it.
        public static bool SwallowEscape
        {
            // Returns true for the frame Escape closed the menu and the frame after, whatever the
            // key's state; after that it follows the live key. Example: closed on frame 100, so
            // frames 100 and 101 return true, and from frame 102 it is true only while Escape is
            // still down.
            get
            {
                if (!escapeHeld) return false;
                if (Time.frameCount - escapeFrame <= 1) return true;
                // Stand down once the key is up.  Reading the live keyboard costs one lookup a
                // frame and cannot miss.
                bool held;
                // BepInEx's input wrapper is tried first; Unity's legacy Input is used if it
                // throws.
                try { held = BepInEx.UnityInput.Current.GetKey(KeyCode.Escape); }
                catch { held = Input.GetKey(KeyCode.Escape); }
                // Clearing the flag makes later reads return false at once without touching the
                // keyboard.
                if (!held) escapeHeld = false;
                return held;
            }
        }
        /// <summary>
        /// Starts far enough in the past that the frame-difference test can't pass before the first
        /// close.
        /// </summary>
        static int escapeFrame = -10;
        static bool escapeHeld;

        /// <summary>
        /// Registers the scene hook that OnDestroy removes again.
        /// </summary>
        void Awake()
        {
            I = this;
            SceneManager.activeSceneChanged += OnSceneChanged;
        }

        void OnDestroy()
        {
            SceneManager.activeSceneChanged -= OnSceneChanged;
            if (I == this) I = null;
        }

        /// <summary>
        /// Any change of active scene closes the menu as not done by the user, so features see
        /// OnMenuClosed(false).
        /// </summary>
        void OnSceneChanged(Scene from, Scene to)
        {
            Close(false);
        }

        void Update()
        {
            // The avatar is retried only while open, still missing, past the retry time and inside
            // the 20-second window that Open starts.
            if (open && avatar == null && Time.unscaledTime > avatarRetry && Time.unscaledTime < avatarGiveUp)
                TryAvatar();
            // The deferred rebuild waits for the left button to be up, so controls being pressed
            // or dragged aren't destroyed in the middle of the gesture.
            if (rebuildOnRelease && !Input.GetMouseButton(0))
            {
                rebuildOnRelease = false;
                Rebuild();
            }
            if (open) CheckLive();
            // Keep the escape guard polled so it stands down once the key is up.
            if (escapeHeld) _ = SwallowEscape;
            HandleKeys();
        }

        // Where the window sits, from CoreConfig.MenuSpot (canvas units from the centre).
        static Vector2? spot;
        /// <summary>
        /// Parses the saved "x,y" text once into the static cache. Anything other than exactly two
        /// parts gives the centre (0,0), and a part that fails to parse becomes 0 on its own.
        /// Example: "120,-40" gives (120,-40).
        /// </summary>
        static Vector2 Spot()
        {
            if (spot == null)
            {
                Vector2 p = Vector2.zero;
                string[] a = (CoreConfig.MenuSpot.Value ?? "").Split(',');
                if (a.Length == 2)
                {
                    float.TryParse(a[0], NumberStyles.Float, CultureInfo.InvariantCulture, out p.x);
                    float.TryParse(a[1], NumberStyles.Float, CultureInfo.InvariantCulture, out p.y);
                }
                spot = p;
            }
            return spot.Value;
        }
        /// <summary>
        /// Keeps the exact value in the cache but stores whole units. Example: (120.6,-40.2) is
        /// saved as "121,-40".
        /// </summary>
        static void SaveSpot(Vector2 p)
        {
            spot = p;
            CoreConfig.MenuSpot.Value = Mathf.RoundToInt(p.x).ToString(CultureInfo.InvariantCulture) + "," + Mathf.RoundToInt(p.y).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Limits the window's offset from the canvas centre. Example: on a 1920x1080 screen sw =
        /// 1080 × 1920 / 1080 = 1920 and mx = (1920 − 1080) / 2 = 420, so x may run from −420 to
        /// 420, or only to 50 while the side panel shows (420 − 10 − 360). y is always held within
        /// ±200, and Max(1, height) avoids dividing by zero.
        /// </summary>
        static Vector2 ClampSpot(Vector2 p)
        {
            float sw = W * Screen.width / Mathf.Max(1f, Screen.height);   // the canvas's width on screen
            float mx = Mathf.Max(0f, (sw - W) / 2f);                      // how far off either edge it may go
            float my = Mathf.Max(0f, 200f);

            // Room for the side panel when it's showing: its gap and the panel ride to the right of
            // the menu.
            float right = sideShown ? Mathf.Max(-mx, mx - SideGap - SideW) : mx;
            return new Vector2(Mathf.Clamp(p.x, -mx, right), Mathf.Clamp(p.y, -my, my));
        }

        // ----- the side panel: a second glass that belongs to the page --------------------

        // A column to the right of the menu, as tall as it.
        public const float SideW = 360f;
        // The gap between the menu's edge and the panel.
        public const float SideGap = 10f;
        /// <summary>
        /// Set by every Build from the current page's HasSide; ClampSpot reads it, so Build assigns
        /// it before positioning the window.
        /// </summary>
        static bool sideShown;

        // How far the window is currently slid left; it eases toward Shift.
        static float shift;
        static bool sideWasShown;                        // to tell "it just opened" from "still open"

        static float Shift => 0f;

        /// <summary>
        /// Walks up from the last page past any search results to the page they were opened from.
        /// With no such page it falls back to the root of the tab labelled "profile", and returns
        /// null when that tab doesn't exist either, in which case Open uses the first tab.
        /// </summary>
        MenuPage Resume()
        {
            MenuPage p = lastPage;
            while (p is SearchPage) p = p.Parent;
            if (p != null) return p;
            foreach (MenuTab tab in Tabs)
                if (tab.Label == "profile") return RootOf(tab);
            return null;
        }

        /// <summary>
        /// Does nothing when no tab is labelled "profile".
        /// </summary>
        void OpenProfile()
        {
            foreach (MenuTab tab in Tabs)
            {
                if (tab.Label == "profile")
                {
                    Show(RootOf(tab));
                    return;
                }
            }
        }

        // A page can report a short state string; when it changes, the page is rebuilt.
        void CheckLive()
        {
            // Skipped while no page is shown, before the throttle time, and while the left button
            // is held, so a page isn't replaced under a click.
            if (page == null || Time.unscaledTime < liveNext || Input.GetMouseButton(0)) return;
            liveNext = Time.unscaledTime + 0.5f;
            string now;
            try { now = page.Live(); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Live page check failed: " + e.Message);
                now = null;
            }
            // A rebuild needs two non-null readings that differ. Example: "3 waiting" followed by
            // "4 waiting" rebuilds. A null reading, including one from an exception, is stored and
            // the comparison starts over. The return is there because Build has already recorded
            // the new value.
            if (now != null && liveShown != null && now != liveShown)
            {
                Rebuild();
                return;
            }
            liveShown = now;
        }

        /// <summary>
        /// Update performs the rebuild the first frame the left button is up, which can be this
        /// same frame.
        /// </summary>
        public void RebuildWhenReleased()
        {
            rebuildOnRelease = true;
        }

        /// <summary>
        /// Runs after every script's Update and keeps the cursor unlocked and visible for as long
        /// as the menu is open.
        /// </summary>
        void LateUpdate()
        {
            if (!open) return;
            if (Cursor.lockState != CursorLockMode.None) Cursor.lockState = CursorLockMode.None;
            if (!Cursor.visible) Cursor.visible = true;
        }

        /// <summary>
        /// The same wrapper-then-legacy fallback as the Escape guard, for a single key press.
        /// </summary>
        public static bool KeyDown(KeyCode k)
        {
            try { return BepInEx.UnityInput.Current.GetKeyDown(k); }
            catch { return Input.GetKeyDown(k); }
        }

        void HandleKeys()
        {
            // While a binding is being captured, every other key action is suspended. Escape
            // cancels the capture and leaves the old binding in place.
            if (Rebinding != null)
            {
                if (KeyDown(KeyCode.Escape))
                {
                    Rebinding = null;
                    Rebuild();
                    return;
                }
                if (allKeys == null) allKeys = (KeyCode[])Enum.GetValues(typeof(KeyCode));
                foreach (KeyCode k in allKeys)
                {
                    // Escape is skipped because it cancels the capture and can't be bound.
                    if (k == KeyCode.None || k == KeyCode.Escape) continue;
                    // Keyboard keys only: no mouse buttons, no joystick buttons.
                    if ((k < KeyCode.Mouse0 || k > KeyCode.Mouse6) && k < KeyCode.JoystickButton0 && KeyDown(k))
                    {
                        // The new binding is that single key with no modifiers.
                        Rebinding.Value = new KeyboardShortcut(k);
                        Rebinding = null;
                        ReboundFrame = Time.frameCount;
                        Rebuild();
                        return;
                    }
                }
                return;
            }
            // Escape closes the menu only when nothing is being typed in the game or in a menu
            // text box this frame or the last. The guard is set before Close so that other
            // listeners reading SwallowEscape this frame ignore the same press.
            if (open && KeyDown(KeyCode.Escape) && !Game.Typing && Time.frameCount - TextBox.LastTypingFrame > 1)
            {
                escapeFrame = Time.frameCount;
                escapeHeld = true;
                Close(true);
                return;
            }
            // The menu key toggles. Opening prefers a page a feature asks for, then the resumed
            // page. Closing this way doesn't set the Escape guard.
            if (KeyDown(CoreConfig.MenuKey.Value.MainKey) && !Game.Typing)
            {
                if (open)
                {
                    Close(true);
                    return;
                }
                Open(StartPage() ?? Resume());
            }
        }

        /// <summary>
        /// The rebuild lets pages that read Rebinding show the waiting state.
        /// </summary>
        public void StartRebind(ConfigEntry<KeyboardShortcut> entry)
        {
            Rebinding = entry;
            Rebuild();
        }

        /// <summary>
        /// Collects each feature's tabs, logging and skipping a feature that throws, then always
        /// appends the settings tab, so the list is never empty.
        /// </summary>
        List<MenuTab> Tabs
        {
            get
            {
                if (tabs != null) return tabs;
                tabs = new List<MenuTab>();
                foreach (Feature f in Features.All)
                {
                    try { tabs.AddRange(f.Tabs()); }
                    catch (Exception e) { Plugin.Log.LogError(f.Name + " tabs failed: " + e); }
                }
                tabs.Add(new MenuTab("settings", () => new SettingsPage(), 100));

                // Stable sort by order, keeping registration order among equals.
                var sorted = new List<KeyValuePair<int, MenuTab>>();
                // Sort key = order × 1000 + position. Example: order 100 at position 3 gives
                // 100003, so equal orders keep registration order while there are fewer than 1000
                // tabs.
                for (int i = 0; i < tabs.Count; i++)
                    sorted.Add(new KeyValuePair<int, MenuTab>(tabs[i].Order * 1000 + i, tabs[i]));
                sorted.Sort((a, b) => a.Key.CompareTo(b.Key));
                tabs.Clear();
                foreach (var kv in sorted) tabs.Add(kv.Value);
                return tabs;
            }
        }

        /// <summary>
        /// Creates a new root page on every call, tagged with its tab and with no parent.
        /// </summary>
        static MenuPage RootOf(MenuTab tab)
        {
            MenuPage p = tab.Root();
            p.Tab = tab;
            p.Parent = null;
            return p;
        }

        public void Open(MenuPage target = null)
        {
            // When Ban.Stop() returns true nothing opens and no state changes.
            if (Ban.Stop()) return;
            bool wasOpen = open;
            open = true;
            // Search state resets only on a fresh opening; calling Open while already open just
            // switches the page.
            if (!wasOpen)
            {
                index = null;
                query = "";
            }
            // Tabs[0] always exists because the settings tab is always added.
            page = target ?? RootOf(Tabs[0]);
            // Build and search read the page's tab, so a page passed in without one is given the
            // first tab.
            if (page.Tab == null) page.Tab = Tabs[0];
            if (!wasOpen)
            {
                PauseManager pm = PauseManager.Instance;
                pauseBefore = pm != null && pm.pause;
                // Gives the avatar lookups 20 seconds from this opening before they stop.
                avatarGiveUp = Time.unscaledTime + 20f;
                UI.Prepare();
                UI.EnsureEventSystem();
                Announcer.Welcome();
                foreach (Feature f in Features.All)
                {
                    try { f.OnMenuOpened(); }
                    catch (Exception e) { Plugin.Log.LogError(f.Name + " menu open failed: " + e); }
                }
            }
            Build();
        }

        /// <summary>
        /// A null target is ignored. Moving to any page other than search results empties the
        /// query, so the search box comes back blank.
        /// </summary>
        public void Show(MenuPage target)
        {
            if (target == null) return;
            if (!(target is SearchPage)) query = "";
            page = target;
            Rebuild();
        }

        public string Query => query;

        /// <summary>
        /// On a results page the results are refilled in place without a rebuild. From any other
        /// page a blank query does nothing; otherwise a results page is pushed with the current
        /// page as its parent, so going back returns to it.
        /// </summary>
        void OnSearch(string q)
        {
            query = q;
            if (page is SearchPage results)
            {
                results.Refill();
                return;
            }
            if (q.Trim().Length == 0) return;
            page = new SearchPage { Tab = page != null ? page.Tab : null, Parent = page };
            Rebuild();
        }

        // Everything the search box can find: tabs, scenarios, modes, and every page and setting
        // reachable from a tab, read by building each page once off screen.
        public List<SearchHit> SearchIndex()
        {
            if (index != null) return index;
            index = new List<SearchHit>();
            var seen = new HashSet<string>();

            // Text after a label's first newline is kept only for matching. Example:
            // "Sensitivity\nmouse speed" in place "settings" with extra "setting" gives Label
            // "Sensitivity" and Hay "sensitivity settings mouse speed setting". Empty labels, and
            // a repeat of the same label and place, are dropped.
            void Add(string label, string place, string extra, Func<MenuPage> open)
            {
                string more = null;
                int nl = label.IndexOf('\n');
                if (nl >= 0)
                {
                    more = label.Substring(nl + 1);
                    label = label.Substring(0, nl);
                }
                if (string.IsNullOrEmpty(label) || !seen.Add(label + "|" + place)) return;
                index.Add(new SearchHit
                {
                    Label = label,
                    Where = place,
                    Open = open,
                    Hay = (label + " " + place + " " + more + " " + extra).ToLowerInvariant()
                });
            }

            MenuTab TabNamed(string label)
            {
                foreach (MenuTab t in Tabs)
                    if (t.Label == label) return t;
                return null;
            }

            // Tabs are listed first with an empty place, so they lead the index order.
            foreach (MenuTab t in Tabs)
            {
                MenuTab tab = t;
                Add(tab.Label, "", "", () => RootOf(tab));
            }
            foreach (AimTrainer.ScenarioDef s in AimTrainer.Scenarios.All)
            {
                AimTrainer.ScenarioId id = s.Id;
                Add(s.Title, "aim trainer, " + s.Group,
                    AimTrainer.Scenarios.WeaponName(s.Gun) + (s.Dual ? " dual double" : "") + " aim trainer scenario",
                    () => AimTrainer.TrainerPages.ScenarioPageFor(id));
            }
            // Modes are indexed only when a "play" tab exists; opening one rebuilds the chain play
            // root, multiplayer page, duel page, so its Parent links lead back up.
            MenuTab play = TabNamed("play");
            if (play != null)
            {
                foreach (Duels.ModeDef m in Duels.ModeDef.All)
                {
                    Duels.ModeDef def = m;
                    Add(def.Name, "multiplayer", string.Join(" ", def.Tags ?? new string[0]) + " mode",
                        () => Child(Child(RootOf(play), new MultiplayerPage()), new Duels.DuelPage(def)));
                }
            }

            // An inactive holder keeps the pages built for reading from ever showing. The finally
            // block destroys it, and with it everything built under it, even if indexing throws.
            var reader = new GameObject("ST_SearchRead");
            reader.SetActive(false);
            try
            {
                RectTransform scratch = reader.AddComponent<RectTransform>();
                var visited = new HashSet<string>();

                // Builds a page off screen, records its labels and follows its links. Reading
                // stops below depth 6, at pages not marked InSearch together with everything they
                // link to, and at any path already visited, which also stops link cycles.
                void Read(Func<MenuPage> make, int depth)
                {
                    MenuPage p;
                    try { p = make(); }
                    catch (Exception e)
                    {
                        Plugin.Log.LogWarning("Search couldn't open a page: " + e.Message);
                        return;
                    }
                    if (p == null || !p.InSearch || depth > 6) return;
                    string[] path = p.Path;
                    string at = string.Join(" / ", path);
                    if (!visited.Add(at)) return;
                    // Roots are already indexed as tabs, so only deeper pages are added, each
                    // placed under its parent path.
                    if (path.Length > 1)
                        Add(path[path.Length - 1], string.Join(" / ", path, 0, path.Length - 1), "", make);
                    // The Recorded and Links lists make the PageUI collect setting labels and link
                    // targets during the build.
                    var ui = new PageUI(this, scratch, p) { Recorded = new List<string>(), Links = new List<Func<MenuPage>>() };
                    try { p.Build(ui); }
                    catch (Exception e)
                    {
                        Plugin.Log.LogWarning("Search couldn't read " + at + ": " + e.Message);
                        return;
                    }
                    // Links are followed before this page's own labels are added, and that decides
                    // the index order among them.
                    foreach (Func<MenuPage> link in ui.Links) Read(link, depth + 1);
                    foreach (string label in ui.Recorded) Add(label, at, "setting", make);
                }

                foreach (MenuTab t in Tabs)
                {
                    MenuTab tab = t;
                    Read(() => RootOf(tab), 0);
                }
            }
            finally
            {
                Destroy(reader);
            }
            return index;
        }

        // Every word must appear; labels that start with the query come first, then ones that
        // contain it, then the rest, each in index order.
        public List<SearchHit> Find(string q)
        {
            var found = new List<SearchHit>();
            string[] words = (q ?? "").ToLowerInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return found;
            string whole = string.Join(" ", words);
            var ranked = new List<KeyValuePair<int, SearchHit>>();
            int n = 0;
            foreach (SearchHit hit in SearchIndex())
            {
                bool all = true;
                foreach (string w in words)
                {
                    if (!hit.Hay.Contains(w))
                    {
                        all = false;
                        break;
                    }
                }
                if (!all) continue;
                string label = hit.Label.ToLowerInvariant();
                int rank = label.StartsWith(whole, StringComparison.Ordinal) ? 0 : label.Contains(whole) ? 1 : 2;
                // Key = rank × 10000 + running count, so hits of equal rank stay in index order
                // while there are fewer than 10000 matches.
                ranked.Add(new KeyValuePair<int, SearchHit>(rank * 10000 + n++, hit));
            }
            ranked.Sort((a, b) => a.Key.CompareTo(b.Key));
            foreach (var kv in ranked) found.Add(kv.Value);
            return found;
        }

        /// <summary>
        /// Does nothing while closed, so callers may request it at any time.
        /// </summary>
        public void Rebuild()
        {
            if (open) Build();
        }

        public void Close(bool byUser)
        {
            // Closing twice has no further effect.
            if (!open) return;
            open = false;
            // Remembered for Resume the next time the menu key opens the menu.
            lastPage = page;
            Rebinding = null;
            // Cleared so the side panel slides in again the next time it is shown.
            sideWasShown = false;
            Teardown();
            Blur.DrawMenu(null);
            PauseManager pm = PauseManager.Instance;
            if (pm != null) pm.pause = pauseBefore;
            // Settings are saved on every close; a failure is logged and the close carries on.
            try { Plugin.Settings.Save(); }
            catch (Exception e) { Plugin.Log.LogWarning("Could not save settings: " + e.Message); }
            foreach (Feature f in Features.All)
            {
                try { f.OnMenuClosed(byUser); }
                catch (Exception e) { Plugin.Log.LogError(f.Name + " menu close failed: " + e); }
            }
        }

        // Textures made for one build, destroyed with it.
        public Texture2D Own(Texture2D t)
        {
            if (t != null) owned.Add(t);
            return t;
        }

        /// <summary>
        /// Destroying the canvas GameObject removes every control of the last build in one step.
        /// </summary>
        void Teardown()
        {
            foreach (Texture2D t in owned)
                if (t != null) Destroy(t);
            owned.Clear();
            if (canvas != null) Destroy(canvas.gameObject);
            canvas = null;
        }

        /// <summary>
        /// The name is kept even when no texture arrives yet. A new texture triggers a rebuild
        /// deferred until the mouse is up, because this runs from Update while the window is live.
        /// </summary>
        void TryAvatar()
        {
            avatarRetry = Time.unscaledTime + 1f;
            Texture2D tex = UI.Avatar(out string who);
            if (!string.IsNullOrEmpty(who)) steamName = who;
            if (tex != null)
            {
                avatar = tex;
                RebuildWhenReleased();
            }
        }

        /// <summary>
        /// Teardown comes first so only one menu canvas ever exists, and sideShown is set before
        /// ClampSpot depends on it.
        /// </summary>
        void Build()
        {
            Teardown();
            sideShown = page != null && page.HasSide;
            canvas = UI.MakeCanvas("ST_Menu", 32000, Blur.MenuCamera());
            Blur.DrawMenu(canvas);
            // This lookup triggers no rebuild, since the build is already in progress.
            if (avatar == null && Time.unscaledTime > avatarRetry) TryAvatarQuiet();
            var root = (RectTransform)canvas.transform;

            // Catches clicks around the window so the game doesn't get them.
            var catcher = UI.Panel(root, new Color(0f, 0f, 0f, 0f), null);
            UI.Fill(catcher.rectTransform, 0f);
            catcher.raycastTarget = true;

            var glass = UI.Glass(root, UI.MenuGlassAlpha, null, true);
            RectTransform win = glass.rectTransform;
            win.anchorMin = win.anchorMax = new Vector2(0.5f, 0.5f);
            win.sizeDelta = new Vector2(W, H);
            win.anchoredPosition = ClampSpot(Spot()) - new Vector2(shift, 0f);
            glass.raycastTarget = true;

            // The header strip drags the window.
            var header = UI.Panel(win, new Color(0f, 0f, 0f, 0f), null);
            header.raycastTarget = true;
            UI.At(header.rectTransform, 0f, 0f, W, 72f);
            var drag = header.gameObject.AddComponent<WindowDrag>();
            drag.Window = win;
            // Dragging is clamped with the same rule as placement. Moving only updates the cached
            // spot; Moved also writes it to the config.
            drag.Clamp = p => ClampSpot(p + new Vector2(shift, 0f)) - new Vector2(shift, 0f);
            drag.Moving = p => { spot = p + new Vector2(shift, 0f); };
            drag.Moved = p => { SaveSpot(p + new Vector2(shift, 0f)); };
            drag.Center = new Vector2(-Shift, 0f);

            // Profile card: avatar, version and name, one button to the profile page.
            Image accent = page.Tab != null && !page.Tab.InNav ? UI.Accent(win) : null;
            Button profile = UI.Btn(win, null, 20f, OpenProfile, false);
            if (avatar != null)
            {
                var pic = UI.Node("avatar", win).gameObject.AddComponent<RawImage>();
                pic.texture = avatar;
                pic.raycastTarget = false;
                UI.At(pic.rectTransform, 20f, 14f, 44f, 44f);
            }
            else
            {
                UI.At(UI.Panel(win, UI.Tint(0.2f), UI.RoundSmall).rectTransform, 20f, 14f, 44f, 44f);
            }
            var version = UI.Label(win, "cymerio 2.0.7", 14f, UI.Dim, TextAlignmentOptions.Left, null);
            UI.At(version.rectTransform, 76f, 12f, 400f, 20f);
            var who = UI.Label(win, string.IsNullOrEmpty(steamName) ? "player" : steamName, 24f, UI.Txt, TextAlignmentOptions.Left, null);
            who.enableWordWrapping = false;
            who.overflowMode = TextOverflowModes.Overflow;
            UI.At(who.rectTransform, 76f, 28f, 540f, 40f);
            // The card fits the wider of the name and version text, at most 540. Example: text 200
            // wide gives cardW = 76 + 200 + 14 − 12 = 278; the floor is 140.
            float textW = Mathf.Min(540f, Mathf.Max(who.GetPreferredValues(who.text).x, version.GetPreferredValues(version.text).x));
            float cardW = Mathf.Max(140f, 76f + textW + 14f - 12f);
            UI.At((RectTransform)profile.transform, 12f, 8f, cardW, 56f);
            if (accent != null) UI.At(accent.rectTransform, 12f, 8f, cardW, 56f);

            // The website button, only while the card leaves room for it.
            if (12f + cardW + 12f <= 536f)
            {
                Button site = UI.Btn(win, "website", 17f, () => Application.OpenURL("https://mod-homepage.example"), false);
                Image fill = site.GetComponent<Image>();
                fill.color = FieldStyle.Fill;
                site.transition = Selectable.Transition.None;
                Image edge = UI.Edge(fill, FieldStyle.EdgeIdle, true);
                edge.raycastTarget = false;
                var hover = site.gameObject.AddComponent<EventTrigger>();
                var enter = new EventTrigger.Entry { eventID = EventTriggerType.PointerEnter };
                // With the button's own transition switched off, hovering just swaps the edge
                // colour.
                enter.callback.AddListener(_ => { edge.color = FieldStyle.EdgeTyping; });
                var exit = new EventTrigger.Entry { eventID = EventTriggerType.PointerExit };
                exit.callback.AddListener(_ => { edge.color = FieldStyle.EdgeIdle; });
                hover.triggers.Add(enter);
                hover.triggers.Add(exit);
                UI.At((RectTransform)site.transform, 536f, 17f, 116f, 38f);
                UI.Center(site);
                foreach (TextMeshProUGUI t in site.GetComponentsInChildren<TextMeshProUGUI>(true))
                    t.color = UI.Mix(0.7f);
            }

            // Seeded with the current query so a rebuild keeps the typed text; each change goes to
            // OnSearch.
            TextBox.Make(win, 660f, 17f, 340f, 38f, new TextBox.Options
            {
                Text = query,
                Icon = true,
                Placeholder = "search",
                Limit = 30,
                Key = "menu search",
                Changed = OnSearch
            });

            Button close = UI.Btn(win, "x", 20f, () => Close(true), false);
            UI.At((RectTransform)close.transform, 1016f, 16f, 40f, 40f);
            UI.Center(close);

            UI.At(UI.Panel(win, UI.Tint(0.15f), null).rectTransform, 0f, 72f, W, 1f);
            UI.At(UI.Panel(win, UI.Tint(0.15f), null).rectTransform, 210f, 73f, 1f, 607f);

            // Tabs down the left.
            float y = 92f;
            foreach (MenuTab t in Tabs)
            {
                MenuTab tab = t;
                if (!tab.InNav) continue;
                // The highlight is drawn first so the tab button sits on top of it.
                if (tab == page.Tab) UI.At(UI.Accent(win).rectTransform, 14f, y, 182f, 44f);
                UI.At((RectTransform)UI.Btn(win, tab.Label, 22f, () => Show(RootOf(tab)), false).transform, 14f, y, 182f, 44f);
                y += 50f;
            }

            // Feature actions stack up from the bottom of the same column.
            float ay = 614f;
            foreach (Feature f in Features.All)
            {
                IEnumerable<MenuAction> actions;
                try { actions = f.Actions(); }
                catch (Exception e)
                {
                    Plugin.Log.LogError(f.Name + " actions failed: " + e);
                    continue;
                }
                foreach (MenuAction a in actions)
                {
                    MenuAction act = a;
                    Button b = UI.Btn(win, act.Label, 22f, () => act.Run(), act.Filled);
                    UI.At((RectTransform)b.transform, 14f, ay, 182f, 44f);
                    UI.LeftAlign(b);
                    if (act.Tip != null) b.gameObject.AddComponent<TipArea>().Text = act.Tip;
                    ay -= 50f;
                }
            }

            // The page itself.
            RectTransform content = UI.Node("content", win);
            UI.At(content, 240f, 88f, 830f, PageUI.ContentH);
            // The mask clips page content to the content area.
            content.gameObject.AddComponent<RectMask2D>();
            RectTransform body = UI.Node("page", content);
            UI.At(body, 0f, 0f, PageUI.CW, PageUI.ContentH);
            var ui = new PageUI(this, body, page);
            try
            {
                // The live state is recorded only after a successful build; a failing page shows a
                // notice in its place.
                page.Build(ui);
                liveShown = page.Live();
                liveNext = Time.unscaledTime + 0.5f;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Menu page failed: " + e);
                UI.At(UI.Label(body, "this page failed to load, check the log", 18f, UI.Mix(0.6f),
                    TextAlignmentOptions.Left, null).rectTransform, 0f, 60f, PageUI.CW, 30f);
            }
            // ui.Y is where the page stopped laying out; 8 units of padding are added, and the
            // body is never shorter than the visible area.
            float tall = Mathf.Max(PageUI.ContentH, ui.Y + 8f);
            body.sizeDelta = new Vector2(PageUI.CW, tall);
            if (tall > 572.5f)
            {
                // The transparent image lets the scroll view receive pointer events over empty
                // space.
                content.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
                var scroll = content.gameObject.AddComponent<ScrollRect>();
                scroll.content = body;
                scroll.viewport = content;
                scroll.horizontal = false;
                scroll.vertical = true;
                scroll.movementType = ScrollRect.MovementType.Clamped;
                scroll.inertia = false;
                content.gameObject.AddComponent<SmoothWheel>().Init(scroll);

                RectTransform track = UI.Node("scroll bar", content);
                UI.At(track, 815f, 0f, 6f, PageUI.ContentH);
                RectTransform area = UI.Node("handle area", track);
                UI.Fill(area, 0f);
                var handle = UI.Panel(area, UI.Tint(0.35f), UI.RoundSmall);
                handle.raycastTarget = true;
                UI.Fill(handle.rectTransform, 0f);
                var bar = track.gameObject.AddComponent<Scrollbar>();
                bar.handleRect = handle.rectTransform;
                bar.targetGraphic = handle;
                bar.direction = Scrollbar.Direction.BottomToTop;
                scroll.verticalScrollbar = bar;
                scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;

                // Rebuilding the same page object restores its scroll offset, clamped to the new
                // height.
                if (scrolledPage == page)
                    body.anchoredPosition = new Vector2(0f, Mathf.Clamp(scrolledTo, 0f, tall - PageUI.ContentH));
                Canvas.ForceUpdateCanvases();
                // Converts the offset to the scroll view's 0..1 range, where 1 is the top.
                // Example: an offset of 0 gives 1, and the largest offset gives 0.
                scroll.verticalNormalizedPosition = 1f - Mathf.Clamp01(body.anchoredPosition.y / Mathf.Max(1f, tall - PageUI.ContentH));
                MenuPage shownPage = page;
                // The page is captured so a later scroll is recorded against the page it was built
                // for.
                scroll.onValueChanged.AddListener(_ =>
                {
                    scrolledPage = shownPage;
                    scrolledTo = body.anchoredPosition.y;
                });
            }
            // A different page object, including a fresh root from a tab button, starts at the
            // top.
            if (scrolledPage != page)
            {
                scrolledPage = page;
                scrolledTo = 0f;
            }

            RectTransform side = sideShown ? BuildSide(win) : null;
            // True only for the first build that shows a side panel since it was hidden or the
            // menu opened.
            bool sideOpening = sideShown && !sideWasShown;
            sideWasShown = sideShown;
            if (sideOpening || !Mathf.Approximately(shift, Shift))
            {
                var slide = win.gameObject.AddComponent<SideSlide>();
                slide.Window = win;
                slide.Side = side;
                slide.From = shift;
                slide.To = Shift;
                slide.Spot = () => ClampSpot(Spot());
                slide.Set = v => { shift = v; };
            }

            var plate = UI.Panel(win, Color.white, UI.Round);
            plate.material = Blur.AlphaOnly();
            UI.Fill(plate.rectTransform, 0f);

            // Built after the content and sized to also cover the side panel, so overlay elements
            // draw above both.
            RectTransform over = UI.Node("over", win);
            UI.At(over, 0f, 0f, W + (sideShown ? SideGap + SideW : 0f), H);
            try { page.BuildOver(new PageUI(this, over, page)); }
            catch (Exception e) { Plugin.Log.LogError("Menu overlay failed: " + e); }

            // Built last so the tooltip draws over everything else.
            BuildTip(root);
        }

        /// <summary>
        /// Clears and refills only the side column, leaving the window and main page untouched. It
        /// does nothing unless open and the current page still has a side panel.
        /// </summary>
        public void RebuildSide()
        {
            // Rebuild the panel only, where the window already is.
            if (!open || sideRoot == null || page == null || !page.HasSide) return;
            for (int i = sideRoot.childCount - 1; i >= 0; i--) Destroy(sideRoot.GetChild(i).gameObject);
            try { page.BuildSide(new PageUI(this, sideRoot, page)); }
            catch (Exception e) { Plugin.Log.LogError("Menu side panel failed: " + e); }
        }

        RectTransform sideRoot;   // where the open page's right-hand column is being built
        /// <summary>
        /// Placed just past the window's right edge, separated by SideGap. sideRoot is stored so
        /// RebuildSide can refill it later.
        /// </summary>
        RectTransform BuildSide(RectTransform win)
        {
            // Anchored to the window, not the canvas: it has to move with it.
            var panel = UI.Glass(win, UI.MenuGlassAlpha, null, true);
            panel.raycastTarget = true;
            UI.At(panel.rectTransform, W + SideGap, 0f, SideW, H);
            var root = UI.Node("side", panel.rectTransform);
            UI.Fill(root, 0f);
            sideRoot = root;
            try { page.BuildSide(new PageUI(this, root, page)); }
            catch (Exception e)
            {
                Plugin.Log.LogError("Menu side panel failed: " + e);
                UI.At(UI.Label(root, "this panel failed to load", 16f, UI.Mix(0.6f),
                    TextAlignmentOptions.Left, null).rectTransform, 20f, 20f, SideW - 40f, 30f);
            }
            // The same cut as the main glass.
            var plateS = UI.Panel(panel.transform, Color.white, UI.Round);
            plateS.material = Blur.AlphaOnly();
            UI.Fill(plateS.rectTransform, 0f);
            return panel.rectTransform;
        }

        // ----- tooltips ----------------------------------------------------------------------

        RectTransform tipRoot;
        TextMeshProUGUI tipText;
        RectTransform canvasRoot;

        /// <summary>
        /// The pivot sits at the top-left and the anchor at the canvas centre, so MoveTip positions
        /// its corner from the centre. It stays hidden until ShowTip.
        /// </summary>
        void BuildTip(RectTransform root)
        {
            canvasRoot = root;
            var bg = UI.Panel(root, UI.A(UI.Mix(0.16f), 0.95f), UI.RoundSmall);
            tipRoot = bg.rectTransform;
            tipRoot.anchorMin = tipRoot.anchorMax = new Vector2(0.5f, 0.5f);
            tipRoot.pivot = new Vector2(0f, 1f);
            tipText = UI.Label(bg.transform, "", 16f, UI.Txt, TextAlignmentOptions.Left, null);
            tipText.enableWordWrapping = false;
            UI.Fill(tipText.rectTransform, 0f);
            tipText.margin = new Vector4(12f, 0f, 12f, 0f);
            bg.gameObject.SetActive(false);
        }

        /// <summary>
        /// Sized from the text with 12 units of padding per side and a minimum height of 32.
        /// Example: text 100x20 gives a 124x34 tip. It is moved to the top of its siblings.
        /// </summary>
        public void ShowTip(string text, Vector2 screen)
        {
            if (tipRoot == null) return;
            tipText.text = text;
            Vector2 size = tipText.GetPreferredValues(text);
            tipRoot.sizeDelta = new Vector2(size.x + 24f, Mathf.Max(32f, size.y + 14f));
            tipRoot.gameObject.SetActive(true);
            tipRoot.SetAsLastSibling();
            MoveTip(screen);
        }

        /// <summary>
        /// The tip sits 18 units right of and 22 below the pointer. Its x is capped to keep its
        /// right edge 8 units inside the canvas: with half-width 960 and width 124, x stops at 828.
        /// </summary>
        public void MoveTip(Vector2 screen)
        {
            if (tipRoot == null || !tipRoot.gameObject.activeSelf) return;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRoot, screen, UI.CamOf(canvasRoot), out Vector2 local)) return;
            Vector2 half = canvasRoot.rect.size * 0.5f;
            float x = Mathf.Min(local.x + 18f, half.x - tipRoot.sizeDelta.x - 8f);   // keep it off the right edge
            tipRoot.anchoredPosition = new Vector2(x, local.y - 22f);
        }

        public void HideTip()
        {
            if (tipRoot != null) tipRoot.gameObject.SetActive(false);
        }

        /// <summary>
        /// Used during Build; unlike TryAvatar it never requests a rebuild.
        /// </summary>
        void TryAvatarQuiet()
        {
            avatar = UI.Avatar(out string who);
            if (!string.IsNullOrEmpty(who)) steamName = who;
            avatarRetry = Time.unscaledTime + 1f;
        }

        // The first feature that asks to open on a page of its own gets it.
        static MenuPage StartPage()
        {
            foreach (Feature f in Features.All)
            {
                try
                {
                    MenuPage p = f.OpenOn();
                    if (p != null) return p;
                }
                catch (Exception e) { Plugin.Log.LogError(f.Name + " start page failed: " + e); }
            }
            return null;
        }

        // The last page's scroll position, so rebuilding the same page keeps it.
        MenuPage scrolledPage;
        float scrolledTo;

        /// <summary>
        /// The child inherits its parent's tab so the tab column keeps its highlight.
        /// </summary>
        internal static MenuPage Child(MenuPage parent, MenuPage child)
        {
            child.Parent = parent;
            child.Tab = parent.Tab;
            return child;
        }

        /// <summary>
        /// Hay is the lowercased text Find matches against; Where is the path shown beside the
        /// label; Open creates a fresh page for the hit.
        /// </summary>
        public sealed class SearchHit
        {
            public string Label;
            public string Where;
            public string Hay;
            public Func<MenuPage> Open;
        }
    }
}
