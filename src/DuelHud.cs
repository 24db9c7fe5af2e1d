/*
 * Draws a duel overlay from one DuelSession: a countdown, a top line and status line, your own
 * percent, the watched player, floating hit numbers, a winner banner, a lives panel, and, while
 * Tab is held or results are up, either a ranked board or a per-gun stats view. Build creates
 * every widget once into fixed pools, and UpdateIn, run each frame, only toggles them, refreshes
 * cheap text on timers and refills the board, stats and lives panel when the shared dirty flag is
 * set. Callers drive it through Show, Say, Results, HitNumber, Update and TickHitNumbers. Nothing
 * is built until Show(true), and most of the work returns early while the canvas is missing. When
 * UI.HudVersion moves on, the whole canvas is destroyed and built again so the theme colours baked
 * into labels are picked up.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Cymerio.Duels
{
    // The duel HUD: a countdown, a top line, your percent at the bottom, and a
    // board of the leading players that appears while you hold tab or once the
    // results are in. Drawn with the game's own font and that tab look.
    internal sealed class DuelHud
    {
        /// <summary>
        /// Width of every board row; Fill sizes the board panel itself to 862 so the 828-wide bars
        /// sit inside with a margin on each side.
        /// </summary>
        private const float W = 860f;
        private const float RowH = 44f;
        /// <summary>
        /// Distance from one row's top to the next; with RowH at 44 this leaves a 12 unit gap
        /// between bars.
        /// </summary>
        private const float RowStep = 56f;
        /// <summary>
        /// Y of the column headers inside the board, just under the title, which ends at 86; the
        /// rows start 34 below this.
        /// </summary>
        private const float BoardTop = 104f;
        /// <summary>
        /// Caps the board rows, the lives rows and the list Sorted returns by default; players past
        /// the eighth get no row.
        /// </summary>
        private const int MaxRows = 8;

        /// <summary>
        /// Every value shown is read from this session; the HUD keeps no game state of its own
        /// beyond what it last drew.
        /// </summary>
        private readonly DuelSession duel;

        private Canvas canvas;
        /// <summary>
        /// line is the short-lived centre message, top and status the two lines at the top, count
        /// the big countdown digit and pct your own knock percent at the bottom.
        /// </summary>
        private TextMeshProUGUI line, top, count, status, pct;
        /// <summary>
        /// Non-null while results are up: it keeps the board or stats open, becomes their title,
        /// blocks Recolor, and is only cleared by Show(false).
        /// </summary>
        private string results;
        /// <summary>
        /// Next time the top line, pills and status may be rewritten; throttles them to ten times a
        /// second.
        /// </summary>
        private float nextTop;
        private RectTransform board, rows;
        /// <summary>
        /// Time after which UpdateIn hides the centre message.
        /// </summary>
        private float lineUntil;
        /// <summary>
        /// Next time missing roster avatars are asked for again, once a second while the board is
        /// open.
        /// </summary>
        private float nextAvatarTry;
        private TextMeshProUGUI title, sub, watchers;

        // The winner banner.
        private RectTransform banner;
        private RawImage winnerPic;
        private TextMeshProUGUI winnerTag, winnerName;
        private ulong winnerId;
        private Texture2D winnerTex;
        /// <summary>
        /// Next time TryWinnerPic may run from UpdateIn; TryWinnerPic moves it a second ahead on
        /// every call.
        /// </summary>
        private float nextWinnerTry;

        private TextMeshProUGUI playersPill, limitPill, clock;
        private RectTransform clockBox;
        /// <summary>
        /// Set whenever something the board, stats or lives panel shows may have changed; UpdateIn
        /// refills them only while it is set and then clears it.
        /// </summary>
        private bool dirty = true;
        /// <summary>
        /// Avatar textures by player id, filled lazily by AvatarOf; the textures are destroyed and
        /// the map emptied by Show(false).
        /// </summary>
        private readonly Dictionary<ulong, Texture2D> avatars = new Dictionary<ulong, Texture2D>();
        /// <summary>
        /// Five column headings: the name column, then one over each of the four row cells.
        /// </summary>
        private readonly TextMeshProUGUI[] headers = new TextMeshProUGUI[5];
        private readonly Row[] boardRows = new Row[MaxRows];
        /// <summary>
        /// UI.HudVersion at the last Build; Recolor rebuilds when the two differ.
        /// </summary>
        private int hudVer = -1;
        /// <summary>
        /// Sentinel meaning the countdown label holds no current number, so the next tick always
        /// writes one.
        /// </summary>
        private int countShown = int.MinValue;

        // The player being looked at, with their percent or health.
        private TextMeshProUGUI watched;
        /// <summary>
        /// The watched player's id, number and state as last written; the label is only rewritten
        /// when one of them changes, and Recolor zeroes the id to force a rewrite.
        /// </summary>
        private ulong shownWatched;
        private int shownWatchedPct;
        private int shownWatchedState;

        /// <summary>
        /// One pooled board row; Bar and Highlight occupy the same spot, and Fill enables exactly
        /// one of them depending on whether the row is yours.
        /// </summary>
        private sealed class Row
        {
            public GameObject Root;
            public RectTransform Rt;
            public Image Highlight, Frame, Bar;
            public RawImage Avatar;
            public TextMeshProUGUI Place, Name;
            public readonly TextMeshProUGUI[] Cells = new TextMeshProUGUI[4];
        }

        // Everyone's lives sit in a panel in the top right, moved down below the
        // match feed whenever the two would overlap.
        private const int MaxPips = 5;
        /// <summary>
        /// Earliest time Recolor may rebuild again.
        /// </summary>
        private float nextRecolor;

        private RectTransform livesPanel;
        /// <summary>
        /// Pooled lives rows; FillLives shows at most this many and hides the rest.
        /// </summary>
        private readonly LifeRow[] lifeRows = new LifeRow[MaxRows];

        /// <summary>
        /// One lives line: name, the percent while in play, an "out" mark, and up to MaxPips life
        /// pips.
        /// </summary>
        private sealed class LifeRow
        {
            public GameObject Root;
            public TextMeshProUGUI Name, Pct, Out;
            public RectTransform Rt;
            public readonly Image[] Pips = new Image[MaxPips];
        }

        /// <summary>
        /// At most four team headings can appear in the lives panel; further teams are left out.
        /// </summary>
        private readonly TeamHead[] teamHeads = new TeamHead[4];

        private sealed class TeamHead
        {
            public GameObject Root;
            public RectTransform Rt;
            public TextMeshProUGUI Name, Left;
        }

        // How soon a new hit on the same victim has to come to add to the
        // number already shown, rather than start a new one.
        private const float HitMerge = 0.3f;
        /// <summary>
        /// Seconds a hit number stays up; TickHitNumbersIn turns its age into a 0 to 1 life by
        /// dividing by this.
        /// </summary>
        private const float HitLife = 0.85f;
        /// <summary>
        /// A fixed pool of sixteen numbers; when none can be merged, the oldest one is taken over.
        /// </summary>
        private readonly HitNum[] hitNums = new HitNum[16];

        public DuelHud(DuelSession duel)
        {
            this.duel = duel;
        }

        // A line the size of the subtitles, in the middle of the screen.
        public void Say(string text)
        {
            // Every public entry runs its work inside a Theme.Hud() scope that is disposed on
            // return, so whatever that scope sets up covers the whole call.
            using (Theme.Hud()) SayIn(text);
        }

        public void Show(bool on)
        {
            using (Theme.Hud()) ShowIn(on);
        }

        public void Results(string text, ulong winner, int team = 0)
        {
            // team above zero announces that team; otherwise winner 0 announces a draw and any
            // other id a single winner.
            using (Theme.Hud()) ResultsIn(text, winner, team);
        }

        public void Update()
        {
            using (Theme.Hud())
            {
                // Recolor runs first so a rebuilt canvas, left dirty, is refilled by UpdateIn in
                // the same frame.
                Recolor();
                UpdateIn();
            }
        }

        public void HitNumber(ulong victim, Vector3 at, float value)
        {
            using (Theme.Hud()) HitNumberIn(victim, at, value);
        }

        public void TickHitNumbers()
        {
            using (Theme.Hud()) TickHitNumbersIn();
        }

        // A knock number's colour, from white through yellow and orange to red
        // as it grows.
        public static Color KnockColor(float k)
        {
            // The colours pair with the stops in KnockAt by index: white at 0, yellow at 6, orange
            // at 12, red at 20 and dark red at 32.
            return DuelSession.Ramp(KnockStops, KnockAt, k);
        }

        private static readonly Color[] KnockStops =
        {
            Color.white, new Color(1f, 0.92f, 0.25f), new Color(1f, 0.55f, 0.12f),
            new Color(0.95f, 0.16f, 0.1f), new Color(0.6f, 0.04f, 0.04f),
        };
        /// <summary>
        /// Knock values at which each colour in KnockStops is reached.
        /// </summary>
        private static readonly float[] KnockAt = { 0f, 6f, 12f, 20f, 32f };

        private sealed class HitNum
        {
            public TextMeshProUGUI Text;
            public ulong Victim;
            public Vector3 At;
            public float Value, Side;
            /// <summary>
            /// Starts well in the past, so an unused number's life is far above 1 and
            /// TickHitNumbersIn keeps it hidden.
            /// </summary>
            public float Born = -10f;
        }

        // The HUD bakes the theme's colours into its text, so it is rebuilt
        // when the theme changes; not while results are up, and at most a few
        // times a second.
        private void Recolor()
        {
            // Nothing to rebuild before the first Build, or when the theme has not changed.
            if (canvas == null || hudVer == UI.HudVersion) return;
            // Rebuilding during results would run ClearWinner and lose the banner that only
            // ResultsIn fills, so it waits; the 0.15 s throttle stops a theme being dragged from
            // rebuilding every frame.
            if (results != null || Time.unscaledTime < nextRecolor) return;
            nextRecolor = Time.unscaledTime + 0.15f;

            // The rebuilt canvas keeps the old one's shown or hidden state.
            bool wasOn = canvas.gameObject.activeSelf;
            ClearWinner();
            UnityEngine.Object.Destroy(canvas.gameObject);
            canvas = null;
            // Build also replaces every pooled hit number, so any number in flight disappears with
            // the old canvas.
            Build();
            canvas.gameObject.SetActive(wasOn);
            // The new labels are empty, so each cached value is reset to force a full rewrite:
            // dirty for the boards, nextTop for the top line, countShown for the countdown and
            // shownWatched for the watched label.
            dirty = true;
            nextTop = 0f;
            countShown = int.MinValue;
            shownWatched = 0;
        }

        private void HitNumberIn(ulong victim, Vector3 at, float value)
        {
            // Numbers are dropped entirely before the HUD is built or while the HitNumbers setting
            // is off.
            if (canvas == null || !Cfg.HitNumbers.Value) return;
            float now = Time.unscaledTime;

            HitNum h = null;
            // A hit on the same victim within HitMerge of that victim's last hit adds to that
            // number; each merge moves Born forward, so a steady stream of hits keeps one number
            // growing.
            foreach (var n in hitNums)
                if (n != null && n.Victim == victim && now - n.Born < HitMerge)
                { h = n; break; }

            if (h != null)
            {
                h.Value += value;
                h.Born = now;
                h.At = at;
            }
            else
            {
                // Otherwise the entry with the smallest Born is reused; unused entries still hold
                // the initial -10, so they are taken before any live one.
                foreach (var n in hitNums)
                    if (h == null || n.Born < h.Born) h = n;
                h.Victim = victim;
                h.Value = value;
                h.Born = now;
                h.At = at;
                // Alternate sides so two out-of-sight victims close together do
                // not share one screen spot, and jitter the x a little so nothing
                // sits in a grid.
                hitSide = -hitSide;
                // Side ends up between 0.75 and 1 in size, its sign flipping on each new number;
                // TickHitNumbersIn multiplies it into the sideways drift.
                h.Side = hitSide * UnityEngine.Random.Range(0.75f, 1f);
            }

            // The text shows the running total rounded, and its colour follows KnockColor, so a
            // merged number turns warmer as it grows.
            SetText(h.Text, Mathf.RoundToInt(h.Value).ToString(CultureInfo.InvariantCulture));
            h.Text.color = KnockColor(h.Value);
        }

        /// <summary>
        /// Sign of the last new number's side; flipped before each use.
        /// </summary>
        private float hitSide = 1f;

        // Opens text in the plain text colour inside an otherwise coloured line.
        private static string WhiteTag =>
            "<color=#" + ColorUtility.ToHtmlStringRGB(UI.Txt) + ">";

        /// <summary>
        /// A muted text colour shared by the per-gun rows and the gun icons.
        /// </summary>
        private static Color GunTxt => UI.Mix(0.7f);

        // Each number eases up and out from where it hit, smaller the farther
        // away, and fades over its second half. Seen from the local camera, or
        // from the kill cam while that is up.
        private void TickHitNumbersIn()
        {
            // Numbers are not moved while the HUD is hidden; any left on screen stay as they were.
            if (canvas == null || !canvas.gameObject.activeSelf) return;

            Camera cam = null;
            var me = Game.LocalPlayer;
            if (me != null && me.playerCamera != null && me.playerCamera.enabled)
                cam = me.playerCamera;
            else
            {
                // Dead or spectating, the game's own killed-by camera is what is up.
                var kc = Game.KillCam;
                if (kc != null) cam = kc.GetComponent<Camera>();
            }

            float now = Time.unscaledTime;
            float scale = canvas.scaleFactor;
            foreach (var h in hitNums)
            {
                float life = (now - h.Born) / HitLife;
                // With no camera at all every number is hidden, but its age still runs, so it does
                // not return later.
                bool on = life >= 0f && life < 1f && cam != null;
                Vector3 sp = Vector3.zero;
                if (on)
                {
                    sp = cam.WorldToScreenPoint(h.At);
                    // A screen point with z at or below 0.1 lies at or behind the camera plane and
                    // would project wrongly, so such numbers are hidden.
                    on = sp.z > 0.1f;
                }
                if (h.Text.gameObject.activeSelf != on) h.Text.gameObject.SetActive(on);
                if (!on) continue;

                // Ease-out: rise goes 0 to 1 fast at first then slowly; at life 0.5 it is already
                // 0.75, so the number is 18+24=42 units to its side and 12+30=42 units above the
                // hit, each times the canvas scale factor to turn canvas units into pixels.
                float rise = 1f - (1f - life) * (1f - life);
                float x = sp.x + h.Side * (18f + 32f * rise) * scale;
                float y = sp.y + (12f + 40f * rise) * scale;
                h.Text.rectTransform.position = new Vector3(x, y, 0f);

                // 1 at 8 units from the camera or nearer, 0.72 at 60 or farther; at 34 units it is
                // 0.86.
                float distance = Mathf.Lerp(1f, 0.72f, Mathf.InverseLerp(8f, 60f, sp.z));
                // A short pop: during the first tenth of its life the number shrinks from 1.35
                // times its size down to 1.
                float pop = life < 0.1f ? Mathf.Lerp(1.35f, 1f, life / 0.1f) : 1f;
                h.Text.rectTransform.localScale = Vector3.one * (pop * distance);

                Color c = h.Text.color;
                // Full opacity for the first half, then linear fade; at life 0.75 alpha is 0.5.
                c.a = life < 0.5f ? 1f : 1f - (life - 0.5f) / 0.5f;
                h.Text.color = c;
            }
        }

        private void ShowIn(bool on)
        {
            // The first Show(true) builds the whole HUD; Show(false) before that builds nothing.
            if (on && canvas == null) Build();
            if (canvas != null) canvas.gameObject.SetActive(on);
            if (!on)
            {
                // Hiding ends the results view and frees every cached avatar texture; the next
                // Show starts with no results and fetches avatars again.
                results = null;
                ClearWinner();
                foreach (var t in avatars.Values)
                    if (t != null) UnityEngine.Object.Destroy(t);
                avatars.Clear();
            }
            dirty = true;
        }

        private void SayIn(string text)
        {
            // Messages before the first Build are dropped.
            if (line == null) return;
            line.text = text;
            line.gameObject.SetActive(true);
            // A new message replaces the old one and restarts its 2.5 s.
            lineUntil = Time.unscaledTime + 2.5f;
        }

        /// <summary>
        /// Callers use this after changing anything a board or lives line shows; those panels are
        /// only refilled while dirty is set.
        /// </summary>
        public void BoardChanged() { dirty = true; }

        private void ResultsIn(string text, ulong winner, int team = 0)
        {
            results = text;
            dirty = true;
            // Cleared before the build check, so the winner id and old picture are reset even when
            // there is no banner to show.
            ClearWinner();
            // results is already set, so the board still opens with the result as its title even
            // without a banner.
            if (banner == null) return;

            banner.gameObject.SetActive(true);
            winnerName.color = UI.Txt;
            if (team > 0)
            {
                var names = new List<string>();
                // Team members are listed in roster order; the tag says "your team wins" only when
                // you are on that team.
                foreach (var id in duel.Roster)
                    if (duel.TeamOf(id) == team) names.Add(Game.PlainName(id));
                SetText(winnerTag, duel.TeamOf(Net.Me) == team
                    ? "your team wins: " + string.Join(", ", names)
                    : string.Join(", ", names));
                SetText(winnerName, DuelSession.TeamName(team) + " team");
                winnerName.color = DuelSession.TeamColor(team);
            }
            else if (winner == 0)
            {
                SetText(winnerTag, "");
                // A draw has no tag, no picture and no winner id, so no picture is ever fetched.
                SetText(winnerName, "draw");
            }
            else
            {
                winnerId = winner;
                SetText(winnerTag, winner == Net.Me ? "you win" : "winner");
                SetText(winnerName, Game.NameOf(winner));
                // The picture may not be ready yet; UpdateIn retries once a second while results
                // are up.
                TryWinnerPic();
            }
            LayoutWinner();
        }

        private void TryWinnerPic()
        {
            // Set before the checks so every call, successful or not, delays the next retry by a
            // second.
            nextWinnerTry = Time.unscaledTime + 1f;
            if (winnerId == 0 || winnerTex != null) return;
            // The texture is owned here and destroyed by ClearWinner.
            winnerTex = UI.Avatar(winnerId, true);
            if (winnerTex == null) return;
            winnerPic.texture = winnerTex;
            LayoutWinner();
        }

        // Centered as a whole, so the picture only takes its width away from
        // the name when there is one; with no picture yet the name sits alone
        // in the middle instead of off to the side.
        private void LayoutWinner()
        {
            bool has = winnerTex != null;
            winnerPic.enabled = has;

            // The name is measured unwrapped and capped at 620, beyond which its ellipsis overflow
            // applies.
            float nameW = Mathf.Min(620f, winnerName.GetPreferredValues(winnerName.text, 2000f, 80f).x);
            float blockW = (has ? 116f + 26f : 0f) + nameW;
            // Example: a 300-wide name with a picture makes a 442-wide block starting at 279, so
            // the picture is at 279 and the text at 421; without a picture the name starts at 350.
            float x = (BannerW - blockW) * 0.5f;
            if (has)
            {
                UI.At(winnerPic.rectTransform, x, 12f, 116f, 116f);
                x += 142f;
            }
            // The tag line gets at least the name's width plus 40, and otherwise runs on to 20
            // short of the banner's right edge; at x 421 that is 559.
            UI.At(winnerTag.rectTransform, x, 14f, Mathf.Max(nameW + 40f, BannerW - x - 20f), 30f);
            UI.At(winnerName.rectTransform, x, 42f, nameW + 40f, 80f);
        }

        private void ClearWinner()
        {
            // Safe to call before Build: the widget checks skip what does not exist yet.
            winnerId = 0;
            if (winnerTex != null) UnityEngine.Object.Destroy(winnerTex);
            winnerTex = null;
            if (winnerPic != null) winnerPic.texture = null;
            if (banner != null) banner.gameObject.SetActive(false);
        }

        // One strip near the top of the screen, with a picture where there is
        // one and the name bigger than everything else.
        private const float BannerW = 1000f, BannerH = 140f;

        /// <summary>
        /// The detailed stats card and its inner panel, shown in place of the board in Smash mode
        /// when Cfg.SmashDetailed is on.
        /// </summary>
        private RectTransform stats;
        private RectTransform statsWin;
        private TextMeshProUGUI statsTitle, statsSub, statsWatchers;
        private TextMeshProUGUI totalLabel;
        private Image totalLine;
        /// <summary>
        /// One band for the total row and one per gun row; FillStats enables only the total band
        /// and every second gun band.
        /// </summary>
        private readonly Image[] bands = new Image[5];
        private readonly RawImage[] icons = new RawImage[4];
        /// <summary>
        /// Pooled player blocks; at most eight players appear in the stats view.
        /// </summary>
        private readonly StatBlock[] blocks = new StatBlock[8];
        private readonly TeamTitle[] teamTitles = new TeamTitle[4];

        /// <summary>
        /// Cells are indexed [row, column], row 0 being the total over all guns and rows 1 to 4 one
        /// gun each.
        /// </summary>
        private sealed class StatBlock
        {
            public RectTransform Root;
            public Image Frame;
            public RawImage Avatar;
            public TextMeshProUGUI Name, Info;
            public readonly TextMeshProUGUI[] Labels = new TextMeshProUGUI[4];
            public readonly TextMeshProUGUI[,] Cells = new TextMeshProUGUI[5, 4];
        }

        private sealed class TeamTitle
        {
            public TextMeshProUGUI Name;
        }

        /// <summary>
        /// Next time AvoidFeed may run, every quarter second while the lives panel is shown.
        /// </summary>
        private float nextFeedCheck;

        /// <summary>
        /// Makes an empty, centred label pinned to one anchor point of root, with the given box
        /// size and offset from that point.
        /// </summary>
        private static TextMeshProUGUI Centered(RectTransform root, float size, Color c,
            Vector2 anchor, Vector2 pos, Vector2 box)
        {
            var t = UI.Label(root, "", size, c, TextAlignmentOptions.Center, null);
            var rt = t.rectTransform;
            rt.anchorMin = rt.anchorMax = anchor;
            rt.sizeDelta = box;
            rt.anchoredPosition = pos;
            return t;
        }

        private void Build()
        {
            // Recorded first so Recolor treats this build as current.
            hudVer = UI.HudVersion;
            UI.Prepare();
            canvas = UI.MakeCanvas("ST_DuelHud", 450, null);
            // Without a GraphicRaycaster nothing on this canvas is hit by pointer raycasts, so the
            // HUD never takes clicks.
            UnityEngine.Object.Destroy(canvas.GetComponent<GraphicRaycaster>());
            var root = (RectTransform)canvas.transform;

            line = Centered(root, 24f, UI.Txt, new Vector2(0.5f, 0.5f), new Vector2(0f, -90f), new Vector2(900f, 40f));
            line.gameObject.SetActive(false);
            top = Centered(root, 22f, UI.Txt, new Vector2(0.5f, 1f), new Vector2(0f, -36f), new Vector2(900f, 36f));
            status = Centered(root, 18f, UI.A(UI.Txt, 0.6f), new Vector2(0.5f, 1f), new Vector2(0f, -66f), new Vector2(700f, 30f));
            // The countdown digit sits 140 units above the screen centre, above the centre message
            // at 90 below.
            count = Centered(root, 150f, UI.Txt, new Vector2(0.5f, 0.5f), new Vector2(0f, 140f), new Vector2(400f, 220f));

            pct = UI.Label(root, "", 64f, Color.white, TextAlignmentOptions.Center, UI.HudFont);
            var pr = pct.rectTransform;
            pr.anchorMin = pr.anchorMax = new Vector2(0.5f, 0f);
            pr.sizeDelta = new Vector2(400f, 90f);
            // Your own percent sits 80 units above the bottom centre, the watched label 88 units
            // higher.
            pr.anchoredPosition = new Vector2(0f, 80f);
            pct.gameObject.SetActive(false);

            watched = Centered(root, 28f, UI.Txt, new Vector2(0.5f, 0f), new Vector2(0f, 168f), new Vector2(700f, 40f));
            watched.gameObject.SetActive(false);

            for (int i = 0; i < hitNums.Length; i++)
            {
                var t = UI.Label(root, "", 28f, Color.white, TextAlignmentOptions.Center, UI.HudFont);
                // Anchored at the bottom left; TickHitNumbersIn sets each number's position
                // directly from screen points.
                t.rectTransform.anchorMin = t.rectTransform.anchorMax = Vector2.zero;
                t.rectTransform.sizeDelta = new Vector2(160f, 50f);
                t.enableWordWrapping = false;
                t.outlineWidth = 0.22f;
                t.outlineColor = new Color32(0, 0, 0, 220);
                // TextMeshPro draws the outline only when its material has the OUTLINE_ON keyword;
                // fontMaterial gives this label its own material instance.
                t.fontMaterial.EnableKeyword("OUTLINE_ON");
                t.gameObject.SetActive(false);
                hitNums[i] = new HitNum { Text = t };
            }
            count.gameObject.SetActive(false);

            banner = UI.Node("winner", root);
            banner.anchorMin = banner.anchorMax = new Vector2(0.5f, 1f);
            banner.pivot = new Vector2(0.5f, 1f);
            banner.sizeDelta = new Vector2(BannerW, BannerH);
            // Anchored and pivoted at the top centre, 96 units down, so it sits just under the top
            // line and status.
            banner.anchoredPosition = new Vector2(0f, -96f);
            var pic = new GameObject("pic", typeof(RectTransform));
            pic.transform.SetParent(banner, false);
            winnerPic = pic.AddComponent<RawImage>();
            winnerPic.raycastTarget = false;
            winnerTag = UI.Label(banner, "", 22f, UI.A(UI.Txt, 0.6f), TextAlignmentOptions.MidlineLeft, null);
            winnerName = UI.Label(banner, "", 64f, UI.Txt, TextAlignmentOptions.MidlineLeft, null);
            winnerName.enableWordWrapping = false;
            winnerName.overflowMode = TextOverflowModes.Ellipsis;
            banner.gameObject.SetActive(false);

            var glass = UI.Glass(root, 0.66f, null, true);
            board = glass.rectTransform;
            board.anchorMin = board.anchorMax = new Vector2(0.5f, 0.5f);
            var inner = UI.Panel(glass.transform, Color.clear, UI.Round);
            UI.Fill(inner.rectTransform, 1f);
            // Every board widget is parented to this inner panel; the outer glass is what Fill
            // resizes.
            rows = inner.rectTransform;

            sub = UI.Label(rows, "", 15f, UI.Dim, TextAlignmentOptions.MidlineLeft, null);
            sub.enableWordWrapping = false;
            UI.At(sub.rectTransform, 28f, 20f, 440f, 22f);
            title = UI.Label(rows, "", 32f, UI.Txt, TextAlignmentOptions.MidlineLeft, null);
            title.enableWordWrapping = false;
            UI.At(title.rectTransform, 28f, 44f, 440f, 42f);
            playersPill = UI.Pill(rows, "", 15f);
            limitPill = UI.Pill(rows, "", 15f);
            var box = UI.Panel(rows, UI.Tint(0.1f), UI.RoundSmall);
            UI.Edge(box, UI.Tint(0.28f), true);
            clockBox = box.rectTransform;
            clock = UI.Label(clockBox, "", 26f, UI.Txt, TextAlignmentOptions.Center, UI.HudFont);
            clock.enableWordWrapping = false;
            UI.Fill(clock.rectTransform, 0f);

            for (int m = 0; m < 5; m++)
            {
                // The name column's heading is left aligned like the names; the four cell headings
                // are centred over their cells.
                headers[m] = UI.Label(rows, "", 14f, UI.Dim,
                    m == 0 ? TextAlignmentOptions.MidlineLeft : TextAlignmentOptions.Center, null);
                headers[m].enableWordWrapping = false;
            }

            for (int n = 0; n < MaxRows; n++)
            {
                var row = new Row();
                var rt = UI.Node("row", rows);
                UI.At(rt, 0f, 0f, W, RowH);
                row.Root = rt.gameObject;
                row.Rt = rt;
                row.Bar = UI.Panel(rt, UI.RowBack, UI.RoundSmall);
                UI.At(row.Bar.rectTransform, 16f, 0f, 828f, RowH);
                // Highlight and Bar cover the same rectangle; Fill shows the highlight only on
                // your own row.
                row.Highlight = UI.Accent(rt);
                UI.At(row.Highlight.rectTransform, 16f, 0f, 828f, RowH);
                row.Place = UI.Label(rt, "", 17f, UI.Dim, TextAlignmentOptions.Center, null);
                UI.At(row.Place.rectTransform, 24f, 0f, 30f, RowH);
                // A frame stands where the avatar would be and is shown only while there is no
                // picture.
                row.Frame = UI.Panel(rt, UI.Tint(0.2f), UI.RoundSmall);
                UI.At(row.Frame.rectTransform, 62f, 6f, 32f, 32f);
                row.Avatar = UI.Node("avatar", rt).gameObject.AddComponent<RawImage>();
                row.Avatar.raycastTarget = false;
                UI.At(row.Avatar.rectTransform, 62f, 6f, 32f, 32f);
                row.Name = UI.Label(rt, "", 20f, UI.Txt, TextAlignmentOptions.MidlineLeft, null);
                row.Name.enableWordWrapping = false;
                UI.At(row.Name.rectTransform, 106f, 0f, 310f, RowH);
                for (int q = 0; q < 4; q++)
                {
                    // The first cell is larger and brighter, since it holds the ranking stat of
                    // each mode.
                    row.Cells[q] = UI.Label(rt, "", q == 0 ? 24f : 18f, q == 0 ? UI.Txt : UI.Mix(0.82f),
                        TextAlignmentOptions.Center, null);
                    row.Cells[q].enableWordWrapping = false;
                    UI.At(row.Cells[q].rectTransform, CellX[q], 0f, CellW[q], RowH);
                }
                boardRows[n] = row;
            }
            watchers = UI.Label(rows, "", 15f, UI.Dim, TextAlignmentOptions.MidlineLeft, null);
            board.gameObject.SetActive(false);

            BuildStats(root);

            var lives = UI.Glass(root, 0.4f, null, false);
            livesPanel = lives.rectTransform;
            livesPanel.anchorMin = livesPanel.anchorMax = new Vector2(1f, 1f);
            livesPanel.pivot = new Vector2(1f, 1f);
            // With pivot and anchor both at the top right, this puts the panel 24 units in from
            // the screen's top right corner.
            livesPanel.anchoredPosition = new Vector2(LivesTop, LivesTop);
            for (int r = 0; r < MaxRows; r++)
            {
                var row = new LifeRow();
                var rt = UI.Node("life", livesPanel);
                // Rows are stacked 30 apart from 10 down; FillLives places them again each time it
                // runs.
                UI.At(rt, 0f, 10f + r * 30f, 380f, 28f);
                row.Root = rt.gameObject;
                row.Rt = rt;
                row.Name = UI.Label(rt, "", 18f, UI.Txt, TextAlignmentOptions.MidlineLeft, null);
                UI.MainFont(row.Name);
                UI.At(row.Name.rectTransform, 14f, 0f, 170f, 28f);
                row.Name.enableWordWrapping = false;
                row.Name.overflowMode = TextOverflowModes.Ellipsis;
                row.Pct = UI.Label(rt, "", 18f, UI.Txt, TextAlignmentOptions.MidlineRight, UI.HudFont);
                UI.At(row.Pct.rectTransform, 184f, 0f, 70f, 28f);
                row.Out = UI.Label(rt, "out", 18f, UI.Mix(0.35f), TextAlignmentOptions.MidlineRight, null);
                UI.At(row.Out.rectTransform, 260f, 0f, 106f, 28f);
                for (int u = 0; u < MaxPips; u++)
                    row.Pips[u] = UI.Panel(rt, UI.Txt, UI.RoundSmall);
                lifeRows[r] = row;
            }
            for (int v = 0; v < teamHeads.Length; v++)
            {
                var head = new TeamHead();
                var rt = UI.Node("team", livesPanel);
                UI.At(rt, 0f, 0f, 380f, 26f);
                head.Root = rt.gameObject;
                head.Rt = rt;
                head.Name = UI.Label(rt, "", 17f, UI.Txt, TextAlignmentOptions.MidlineLeft, null);
                UI.MainFont(head.Name);
                UI.At(head.Name.rectTransform, 14f, 0f, 200f, 26f);
                head.Left = UI.Label(rt, "", 17f, UI.Txt, TextAlignmentOptions.MidlineRight, null);
                UI.At(head.Left.rectTransform, 200f, 0f, 166f, 26f);
                // Team headings stay hidden until FillLives needs them.
                head.Root.SetActive(false);
                teamHeads[v] = head;
            }
            livesPanel.gameObject.SetActive(false);
        }

        private void UpdateIn()
        {
            // Nothing ticks while the HUD is hidden, including the message timer.
            if (canvas == null || !canvas.gameObject.activeSelf) return;
            if (line.gameObject.activeSelf && Time.unscaledTime > lineUntil)
                line.gameObject.SetActive(false);

            var ci = CultureInfo.InvariantCulture;
            float left = duel.CountdownLeft;
            // The digit shows only while time is left, the duel is not over and Cover.Up is false;
            // each show or hide resets countShown so the label is rewritten.
            bool counting = left > 0f && !duel.Over && !Cover.Up;
            if (count.gameObject.activeSelf != counting)
            {
                count.gameObject.SetActive(counting);
                countShown = int.MinValue;
            }
            if (counting)
            {
                // Rounded up so the last partial second still reads 1: 2.3 s left shows 3, and 0.2
                // s shows 1.
                int n = Mathf.CeilToInt(left);
                if (n != countShown)
                {
                    countShown = n;
                    SetText(count, n.ToString(ci));
                }
            }

            if (Time.unscaledTime >= nextTop)
            {
                nextTop = Time.unscaledTime + 0.1f;
                SetText(top, duel.TopLine());
                // The pills and clock are laid out with the top line so the board's clock ticks
                // even when nothing else marks it dirty.
                if (board != null && board.gameObject.activeSelf) LayoutPills();
                string s = "";
                // The first matching case wins; State 2 is the state this file treats as out
                // throughout.
                if (duel.Spectating) s = "spectating";
                else if (duel.Mode.Smash && duel.LineOf(Net.Me).State == 2) s = "out of lives, spectating";
                else if (duel.SmashDown) s = "knocked out";
                else if (duel.Immune) s = "spawn immunity " + duel.ImmuneLeft.ToString("0.0", ci);
                SetText(status, s);
            }

            // Your own percent is shown only in Smash mode and only while you are playing, not
            // spectating.
            bool showPct = duel.Mode.Smash && !duel.Spectating;
            if (pct.gameObject.activeSelf != showPct) pct.gameObject.SetActive(showPct);
            if (showPct)
            {
                SetText(pct, duel.PctText);
                Color pc = DuelSession.PctColor(duel.LineOf(Net.Me).Pct);
                if (pct.color != pc) pct.color = pc;
            }

            ulong seen = duel.WatchedId;
            bool smash = duel.Mode.Smash;
            if (watched.gameObject.activeSelf != (seen != 0)) watched.gameObject.SetActive(seen != 0);
            // In Smash the number is the rounded knock percent, otherwise the health
            // duel.HealthShown reports; 0 when nobody is watched.
            int seenPct = seen != 0 ? (smash ? Mathf.RoundToInt(duel.LineOf(seen).Pct) : duel.HealthShown(seen)) : 0;
            int seenState = smash && seen != 0 ? duel.LineOf(seen).State : 0;
            // Rebuilding the rich text string each frame is avoided by comparing against the
            // values last drawn.
            if (seen != 0 && (seen != shownWatched || seenPct != shownWatchedPct || seenState != shownWatchedState))
            {
                var sl = duel.LineOf(seen);
                shownWatched = seen;
                shownWatchedPct = seenPct;
                shownWatchedState = seenState;
                Color nameColor = duel.TeamsOn ? DuelSession.TeamColor(duel.TeamOf(seen)) : UI.Txt;
                // In Smash only state 0 shows a percent; any other state shows a dash in the dim
                // colour.
                string value = !smash ? seenPct.ToString(ci) + " hp"
                    : seenState == 0 ? seenPct.ToString(ci) + "%" : "-";
                Color valueColor = !smash ? UI.Txt : seenState == 0 ? DuelSession.PctColor(sl.Pct) : UI.Dim;
                SetText(watched, "<color=#" + ColorUtility.ToHtmlStringRGB(nameColor) + ">" + duel.ShownName(seen)
                    + "</color>   <color=#" + ColorUtility.ToHtmlStringRGB(valueColor) + ">" + value + "</color>");
            }

            bool lives = duel.Mode.Smash;
            // The panel appears only in Smash mode; showing it marks dirty so its rows are filled
            // at once.
            if (livesPanel.gameObject.activeSelf != lives)
            {
                livesPanel.gameObject.SetActive(lives);
                dirty = true;
            }
            if (lives && Time.unscaledTime >= nextFeedCheck)
            {
                nextFeedCheck = Time.unscaledTime + 0.25f;
                AvoidFeed();
            }

            // Retries the winner picture while results are up and it is still missing.
            if (results != null && winnerId != 0 && winnerTex == null && Time.unscaledTime >= nextWinnerTry)
                TryWinnerPic();

            // && binds tighter than ||, so results alone keep the view open, and otherwise Tab
            // counts only while the shell is closed and no typing is going on.
            bool open = results != null || !Shell.IsOpen && !Game.Typing && UnityInput.Current.GetKey(KeyCode.Tab);
            // Exactly one of the board and the stats card can be open: the stats card in Smash
            // mode with the detailed setting, the board in every other case.
            bool detailed = duel.Mode.Smash && Cfg.SmashDetailed.Value;
            bool showStats = open && detailed;
            bool showBoard = open && !detailed;
            if (board.gameObject.activeSelf != showBoard)
            {
                board.gameObject.SetActive(showBoard);
                dirty = true;
            }
            if (stats.gameObject.activeSelf != showStats)
            {
                stats.gameObject.SetActive(showStats);
                dirty = true;
            }

            if (open && Time.unscaledTime >= nextAvatarTry)
            {
                nextAvatarTry = Time.unscaledTime + 1f;
                foreach (var id in duel.Roster)
                {
                    Texture2D have;
                    // Ids whose avatar is already cached are skipped; for the rest AvatarOf asks
                    // again, and any newly arrived picture marks dirty so it shows.
                    if (avatars.TryGetValue(id, out have) && have != null) continue;
                    if (AvatarOf(id) != null) dirty = true;
                }
            }

            if (dirty)
            {
                dirty = false;
                // The lives panel is refilled whenever dirty is set, even with the board closed;
                // the board or the stats card only while open.
                if (lives) FillLives();
                if (showStats) FillStats();
                else if (open) Fill();
            }
        }

        private static void SetText(TextMeshProUGUI t, string s)
        {
            // Assigning only when the text differs keeps unchanged labels from making TextMeshPro
            // regenerate their meshes every frame.
            if (t.text != s) t.text = s;
        }

        // The lives panel's corner offset; it moves lower while the match
        // feed's lines would cover it.
        private const float LivesTop = -24f;

        private void AvoidFeed()
        {
            // Starts from the resting corner, so the panel moves back up once the feed no longer
            // overlaps.
            float want = LivesTop;
            try
            {
                var logs = MatchLogs.Instance;
                Transform feed = logs != null ? logs.parentForChatLines : null;
                Canvas feedCanvas = feed != null ? feed.GetComponentInParent<Canvas>() : null;
                if (feedCanvas != null && feed.gameObject.activeInHierarchy)
                {
                    feedCanvas = feedCanvas.rootCanvas;
                    Camera cam = feedCanvas.renderMode == RenderMode.ScreenSpaceOverlay
                        ? null : feedCanvas.worldCamera;
                    float scale = canvas.scaleFactor;
                    Vector2 size = livesPanel.rect.size * scale;
                    // The panel's resting rectangle in screen pixels, y upward: 24 scaled units in
                    // from the top right, whatever its current position.
                    Rect own = new Rect(Screen.width - 24f * scale - size.x,
                        Screen.height - 24f * scale - size.y, size.x, size.y);
                    float lowest = float.MaxValue;
                    for (int i = 0; i < feed.childCount; i++)
                    {
                        Transform c = feed.GetChild(i);
                        if (!c.gameObject.activeInHierarchy) continue;
                        // Only active feed lines with text count; each line's text bounds are
                        // turned into a screen rectangle through its own canvas camera, or none
                        // for an overlay canvas.
                        TMP_Text tmp = c.GetComponentInChildren<TMP_Text>();
                        if (tmp == null || string.IsNullOrEmpty(tmp.text)) continue;
                        Bounds b = tmp.textBounds;
                        Vector2 a = RectTransformUtility.WorldToScreenPoint(cam,
                            tmp.transform.TransformPoint(b.min));
                        Vector2 z = RectTransformUtility.WorldToScreenPoint(cam,
                            tmp.transform.TransformPoint(b.max));
                        Rect r = Rect.MinMaxRect(Mathf.Min(a.x, z.x), Mathf.Min(a.y, z.y),
                            Mathf.Max(a.x, z.x), Mathf.Max(a.y, z.y));
                        // lowest ends as the lowest bottom edge of any line that overlaps the
                        // resting spot.
                        if (r.Overlaps(own)) lowest = Mathf.Min(lowest, r.yMin);
                    }
                    if (lowest < float.MaxValue)
                        want = -((Screen.height - lowest) / scale + 12f);
                }
            }
            catch { }
            // Moves only on a change of more than half a unit; x always stays at LivesTop.
            if (Mathf.Abs(livesPanel.anchoredPosition.y - want) > 0.5f)
                livesPanel.anchoredPosition = new Vector2(LivesTop, want);
        }

        // The roster best first: gun level, then lives or kills, then the rest.
        private List<ulong> Sorted(bool trim = true)
        {
            var list = new List<ulong>(duel.Roster);
            bool smash = duel.Mode.Smash;
            bool gg = duel.Mode.GunGame;
            // Order: in gun game, higher level first; then Smash compares lives, then kills, then
            // fewer deaths; other modes compare kills, then fewer deaths.
            list.Sort((a, b) =>
            {
                var la = duel.LineOf(a);
                var lb = duel.LineOf(b);
                if (gg && la.Level != lb.Level) return lb.Level.CompareTo(la.Level);
                int r = smash ? lb.Lives.CompareTo(la.Lives) : lb.Kills.CompareTo(la.Kills);
                if (r != 0) return r;
                r = smash ? lb.Kills.CompareTo(la.Kills) : la.Deaths.CompareTo(lb.Deaths);
                return r != 0 ? r : la.Deaths.CompareTo(lb.Deaths);
            });
            // Trimmed callers get the best eight; Fill asks for the full list so places still
            // count everyone.
            if (trim && list.Count > MaxRows) list.RemoveRange(MaxRows, list.Count - MaxRows);
            return list;
        }

        private void Fill()
        {
            // The full sorted list is kept for places, while only its first eight get rows.
            var all = Sorted(false);
            var shown = all.Count > MaxRows ? all.GetRange(0, MaxRows) : all;
            bool smash = duel.Mode.Smash;
            bool gg = duel.Mode.GunGame;
            var c = CultureInfo.InvariantCulture;

            SetText(title, results ?? duel.Mode.Name);
            SetText(sub, results != null ? duel.Mode.Name + ", " + duel.Stage.Name : duel.Stage.Name);
            LayoutPills();

            float y = BoardTop;
            // The first heading is blank since that column holds the names.
            string[] heads = gg ? new[] { "", "gun", "kills", "deaths", "accuracy" }
                : !smash ? new[] { "", "kills", "deaths", "k/d", "accuracy" }
                : new[] { "", "lives", "percent", "knockouts", "damage" };
            for (int i = 0; i < 5; i++)
            {
                SetText(headers[i], heads[i]);
                if (i == 0) UI.At(headers[i].rectTransform, 106f, y, 300f, 24f);
                else UI.At(headers[i].rectTransform, CellX[i - 1], y, CellW[i - 1], 24f);
            }
            y += 34f;

            for (int k = 0; k < MaxRows; k++)
            {
                var row = boardRows[k];
                bool on = k < shown.Count;
                if (row.Root.activeSelf != on) row.Root.SetActive(on);
                if (!on) continue;

                // y is already 34 below BoardTop, so row k starts at 138 plus 56 per row.
                UI.At(row.Rt, 0f, y + k * RowStep, W, RowH);
                ulong id = shown[k];
                var ln = duel.LineOf(id);
                bool mine = id == Net.Me;
                row.Highlight.enabled = mine;
                row.Bar.enabled = !mine;
                // Ties share a place, so two players level on kills both show 1 and the next shows
                // 3.
                SetText(row.Place, PlaceOf(all, k).ToString(c));

                var picture = AvatarOf(id);
                row.Avatar.texture = picture;
                row.Avatar.enabled = picture != null;
                row.Frame.enabled = picture == null;

                // Players out in Smash are greyed and lose their team colour.
                bool gone = smash && ln.State == 2;
                Color main = gone ? UI.Mix(0.45f) : UI.Txt;
                Color rest = gone ? UI.Mix(0.45f) : UI.Mix(0.82f);
                row.Name.color = duel.TeamsOn && !gone ? DuelSession.TeamColor(duel.TeamOf(id)) : main;
                SetText(row.Name, gg
                    ? duel.ShownName(id) + "  <size=80%><color=#" + ColorUtility.ToHtmlStringRGB(UI.Dim) + ">"
                        + GunGame.NameAt(ln.Level) + "</color></size>"
                    : duel.ShownName(id));
                row.Cells[0].color = main;
                for (int v = 1; v < 4; v++) row.Cells[v].color = rest;

                if (gg)
                {
                    // Levels count from 0, so level 0 reads as 1 out of GunGame.Count.
                    SetText(row.Cells[0], (ln.Level + 1).ToString(c) + "/" + GunGame.Count.ToString(c));
                    SetText(row.Cells[1], ln.Kills.ToString(c));
                    SetText(row.Cells[2], ln.Deaths.ToString(c));
                    SetText(row.Cells[3], ln.Shots > 0 ? PageUI.Pct((float)ln.Hits / ln.Shots) : "-");
                    // Players at GunGame.Last or beyond get a gold level.
                    if (ln.Level >= GunGame.Last) row.Cells[0].color = new Color(1f, 0.78f, 0.25f);
                }
                else if (smash)
                {
                    SetText(row.Cells[0], ln.State == 2 ? "out" : ln.Lives.ToString(c));
                    // Only state 0 shows a percent, coloured by PctColor.
                    SetText(row.Cells[1], ln.State == 0 ? Mathf.RoundToInt(ln.Pct).ToString(c) + "%" : "-");
                    if (ln.State == 0) row.Cells[1].color = DuelSession.PctColor(ln.Pct);
                    SetText(row.Cells[2], ln.Kills.ToString(c));
                    // The damage column sums every gun's dealt value, shortened like 1.2k.
                    SetText(row.Cells[3], Short(Mathf.RoundToInt(Dealt(ln))) + "%");
                }
                else
                {
                    SetText(row.Cells[0], ln.Kills.ToString(c));
                    SetText(row.Cells[1], ln.Deaths.ToString(c));
                    // With no deaths the ratio is the kill count itself: 7 kills and 0 deaths read
                    // 7.00, 7 and 2 read 3.50.
                    SetText(row.Cells[2], KD(ln).ToString("0.00", c));
                    SetText(row.Cells[3], ln.Shots > 0 ? PageUI.Pct((float)ln.Hits / ln.Shots) : "-");
                }
            }
            y += shown.Count * RowStep;

            string list = WatchList();
            watchers.gameObject.SetActive(list.Length > 0);
            if (list.Length > 0)
            {
                SetText(watchers, list);
                UI.At(watchers.rectTransform, 28f, y + 4f, 804f, 30f);
                y += 40f;
            }
            // Height is the last y plus 18; four rows with no watchers give 138+224+18 = 380.
            board.sizeDelta = new Vector2(862f, y + 18f);
        }

        private static float Dealt(DuelSession.Line line)
        {
            float sum = 0f;
            // Sums every entry in GunDealt.
            foreach (float d in line.GunDealt) sum += d;
            return sum;
        }

        private static float KD(DuelSession.Line line)
        {
            // Zero deaths would divide by zero, so kills alone are returned then.
            if (line.Deaths <= 0) return line.Kills;
            return (float)line.Kills / line.Deaths;
        }

        // What the board ranks by, so equal players share a place.
        private float Key(ulong id)
        {
            var ln = duel.LineOf(id);
            // Gun game folds level and kills into one number, so level 2 with 4 kills is 2004;
            // Smash ranks by lives only and other modes by kills only, so players differing only
            // in later sort keys still share a place.
            if (duel.Mode.GunGame) return ln.Level * 1000f + ln.Kills;
            if (duel.Mode.Smash) return ln.Lives;
            return ln.Kills;
        }

        private int PlaceOf(List<ulong> all, int index)
        {
            // Walks back while the player above has the same key: keys 5, 5, 3 give places 1, 1
            // and 3.
            int i = index;
            while (i > 0 && Key(all[i - 1]) == Key(all[index])) i--;
            return i + 1;
        }

        // The clock and the two pills, laid out from the right edge inward.
        private void LayoutPills()
        {
            // An empty clock text hides the clock box and frees its space for the pills.
            string time = duel.ClockText();
            bool hasClock = time.Length > 0;
            SetText(clock, time);
            if (clockBox.gameObject.activeSelf != hasClock) clockBox.gameObject.SetActive(hasClock);

            // Starts at the right edge of the row area and moves left: the 96-wide clock takes 736
            // to 832, then 10 units gap.
            float right = 832f;
            if (hasClock)
            {
                UI.At(clockBox, right - 96f, 30f, 96f, 52f);
                right -= 106f;
            }
            int players = duel.Roster.Count;
            // SetPill returns the pill's width; a zero width means no limit pill is placed and no
            // space is taken.
            float limitW = UI.SetPill(limitPill, duel.LimitText());
            if (limitW > 0f)
            {
                // Each pill's label sits inside a background parent, and the parent is what gets
                // placed.
                UI.At((RectTransform)limitPill.transform.parent, right - limitW, 41f, limitW, 30f);
                right -= limitW + 10f;
            }
            float playersW = UI.SetPill(playersPill, players == 1 ? "1 player" : players + " players");
            UI.At((RectTransform)playersPill.transform.parent, right - playersW, 41f, playersW, 30f);
        }

        private string WatchList()
        {
            var sb = new StringBuilder();
            foreach (var id in duel.Watchers)
                if (!duel.Roster.Contains(id))
                    sb.Append(sb.Length == 0 ? "spectating: " : ", ").Append(Game.NameOf(id));
            return sb.ToString();
        }

        private void FillLives()
        {
            float y = 10f;
            int r = 0;
            if (!duel.TeamsOn)
            {
                foreach (var h in teamHeads) if (h.Root.activeSelf) h.Root.SetActive(false);
                // Without teams, rows follow the best-first order, cut to eight.
                foreach (var id in Sorted())
                {
                    LifeLine(r++, id, y, false);
                    y += 30f;
                }
            }
            else
            {
                // With teams, each team gets a 26-high heading, then its players 30 apart, then 8
                // of gap; players on no team are not listed.
                int h = 0;
                foreach (int team in TeamOrder())
                {
                    if (h >= teamHeads.Length) break;
                    int lives = TeamLives(team);
                    var head = teamHeads[h++];
                    if (!head.Root.activeSelf) head.Root.SetActive(true);
                    UI.At(head.Rt, 0f, y, 380f, 26f);
                    head.Name.color = lives > 0 ? DuelSession.TeamColor(team) : UI.Mix(0.35f);
                    head.Left.color = lives > 0 ? UI.Txt : UI.Mix(0.35f);
                    SetText(head.Name, DuelSession.TeamName(team).ToUpperInvariant());
                    SetText(head.Left, lives > 0
                        ? lives.ToString(CultureInfo.InvariantCulture) + (lives == 1 ? " life" : " lives") : "out");
                    y += 26f;
                    foreach (var id in TeamPlayers(team))
                    {
                        if (r >= lifeRows.Length) break;
                        LifeLine(r++, id, y, true);
                        y += 30f;
                    }
                    y += 8f;
                }
                for (; h < teamHeads.Length; h++)
                    if (teamHeads[h].Root.activeSelf) teamHeads[h].Root.SetActive(false);
                // Removes the gap after the last team, so two teams of two end at y 190 and the
                // panel is 200 high.
                y -= 8f;
            }
            for (; r < lifeRows.Length; r++)
                if (lifeRows[r].Root.activeSelf) lifeRows[r].Root.SetActive(false);
            // The panel is 10 below the last row's top-plus-height.
            livesPanel.sizeDelta = new Vector2(380f, y + 10f);
        }

        private Texture2D AvatarOf(ulong id)
        {
            Texture2D t;
            // A cached texture is reused; a failed fetch caches nothing, so the next call tries
            // again.
            if (avatars.TryGetValue(id, out t) && t != null) return t;
            t = UI.Avatar(id, false);
            if (t != null) avatars[id] = t;
            return t;
        }

        private void LifeLine(int r, ulong id, float y, bool teams)
        {
            var row = lifeRows[r];
            if (!row.Root.activeSelf) row.Root.SetActive(true);
            UI.At(row.Rt, 0f, y, 380f, 28f);

            var line = duel.LineOf(id);
            // A player counts as out at State 2 or with no lives left.
            bool gone = line.State == 2 || line.Lives <= 0;
            // Out players are greyed, you are in full text colour and others slightly dimmer; with
            // teams, players still in take their team colour.
            Color c = gone ? UI.Mix(0.35f) : id == Net.Me ? UI.Txt : UI.Mix(0.8f);
            int team = teams ? duel.TeamOf(id) : 0;
            if (teams && !gone) c = DuelSession.TeamColor(team);

            UI.At(row.Name.rectTransform, 14f, 0f, 170f, 28f);
            row.Name.color = c;
            SetText(row.Name, duel.ShownName(id));
            row.Out.enabled = gone;
            // The percent is written only for players still in and in state 0; otherwise the cell
            // is blank.
            bool air = !gone && line.State == 0;
            SetText(row.Pct, air
                ? Mathf.RoundToInt(line.Pct).ToString(CultureInfo.InvariantCulture) + "%" : "");
            if (air) row.Pct.color = DuelSession.PctColor(line.Pct);

            // The pip count follows the mode's lives, at least 1 and at most MaxPips.
            int lives = Mathf.Clamp(duel.Mode.Lives, 1, MaxPips);
            for (int i = 0; i < MaxPips; i++)
            {
                bool on = !gone && i < lives;
                row.Pips[i].enabled = on;
                if (!on) continue;
                // Pips are right-aligned, 18 apart; with 3 lives they sit at 316, 334 and 352.
                UI.At(row.Pips[i].rectTransform, 352f - (lives - 1 - i) * 18f, 8f, 12f, 12f);
                // Lost lives are the leftmost pips: with 3 pips and 2 lives left, only the first
                // is empty; state 1 draws filled pips dimmer.
                bool filled = i >= lives - Mathf.Min(lives, line.Lives);
                row.Pips[i].color = !filled ? UI.Mix(0.2f)
                    : line.State == 1 ? UI.Mix(0.55f) : UI.Txt;
            }
        }

        private int TeamLives(int team)
        {
            int sum = 0;
            foreach (var id in duel.Roster)
                if (duel.TeamOf(id) == team) sum += Mathf.Max(0, duel.LineOf(id).Lives);
            return sum;
        }

        // Teams with the most lives first; on a tie your own, then by number.
        private List<int> TeamOrder()
        {
            var list = new List<int>();
            foreach (var id in duel.Roster)
            {
                int team = duel.TeamOf(id);
                // Only teams above 0 with at least one roster member are listed, each once.
                if (team > 0 && !list.Contains(team)) list.Add(team);
            }
            int mine = duel.TeamOf(Net.Me);
            list.Sort((a, b) =>
            {
                // TeamLives is recomputed inside each comparison.
                int r = TeamLives(b).CompareTo(TeamLives(a));
                if (r != 0) return r;
                if (a == mine) return -1;
                if (b == mine) return 1;
                return a.CompareTo(b);
            });
            return list;
        }

        private List<ulong> TeamPlayers(int team)
        {
            var list = new List<ulong>();
            foreach (var id in duel.Roster)
                if (duel.TeamOf(id) == team) list.Add(id);
            list.Sort((a, b) =>
            {
                var la = duel.LineOf(a);
                var lb = duel.LineOf(b);
                int r = lb.Lives.CompareTo(la.Lives);
                // More lives first, then lower percent first.
                return r != 0 ? r : la.Pct.CompareTo(lb.Pct);
            });
            return list;
        }

        private void FillStats()
        {
            var groups = Groups();
            int total = 0;
            foreach (var g in groups) total += g.Ids.Count;
            bool teams = duel.TeamsOn;

            // Two sides, two teams of up to four or two single players, are
            // shown face to face.
            bool duo = teams ? groups.Count == 2 && groups[0].Ids.Count <= 4 && groups[1].Ids.Count <= 4
                             : total == 2;
            // Your side goes on the left.
            List<ulong> left = null, right = null;
            if (duo)
            {
                if (teams)
                {
                    // Your team goes left when it is the second group; otherwise the first group
                    // is left, including when you are on neither.
                    int mine = groups[1].Team == duel.TeamOf(Net.Me) ? 1 : 0;
                    left = groups[mine].Ids;
                    right = groups[1 - mine].Ids;
                }
                else
                {
                    var ffa = groups[0].Ids;
                    // Without teams the single group holds both players in sorted order; you are
                    // moved left if you are second.
                    int mine = ffa.Count > 1 && ffa[1] == Net.Me ? 1 : 0;
                    left = new List<ulong> { ffa[mine] };
                    right = new List<ulong> { ffa[1 - mine] };
                }
            }
            int columns = duo ? Mathf.Max(left.Count, right.Count) : total;
            // Face to face with one player a side, or up to four players otherwise, use the wide
            // columns; the narrow set gives hits zero width, hiding it. Wide blocks are 344 wide,
            // narrow ones 190.
            float[] widths = (duo ? columns == 1 : total <= 4) ? WideW : NarrowW;
            float bw = 0f;
            foreach (float w in widths) bw += w;
            // Without teams there is no row for team names, so everything moves up 30: the total
            // row at 144 instead of 174, the gun rows from 186 instead of 216.
            float yTeam = 60f, yHead = yTeam + (teams ? 30f : 0f), yLabels = yHead + 58f;
            float yTotal = yLabels + 26f, yGuns = yTotal + 42f;
            string watchers = WatchList();
            // Four gun rows of 40, a 14 margin, and 34 more when there is a watcher line.
            float height = yGuns + 160f + 14f + (watchers.Length > 0 ? 34f : 0f);

            var slots = new List<KeyValuePair<ulong, float>>();
            var rightSide = new HashSet<ulong>();
            var headings = new List<KeyValuePair<int, Vector2>>();
            float wantW;
            // The x of the middle column, which holds the total label and the gun icons.
            float mid;
            if (duo)
            {
                // Example 1 against 1 with wide blocks: half is 344, the card is 48+688+150+24 =
                // 910 wide and mid is 380, so the left block spans 24 to 368, the middle 380 to
                // 530 and the right block 542 to 886.
                float half = columns * bw + (columns - 1) * 12f;
                float cardX = 48f, vsW = 150f, pad = 24f;
                wantW = cardX + half * 2 + vsW + pad;
                mid = pad + half + 12f;
                for (int i = 0; i < left.Count; i++)
                    slots.Add(new KeyValuePair<ulong, float>(left[i], mid - 12f - (i + 1) * bw - i * 12f));
                for (int i = 0; i < right.Count; i++)
                {
                    // Right players also start next to the middle and go outward; they are
                    // recorded so their blocks are mirrored.
                    slots.Add(new KeyValuePair<ulong, float>(right[i], mid + vsW + 12f + i * (bw + 12f)));
                    rightSide.Add(right[i]);
                }
                if (teams)
                {
                    // Each heading spans from the outer edge of its side's blocks to the inner
                    // one.
                    headings.Add(new KeyValuePair<int, Vector2>(duel.TeamOf(left[0]),
                        new Vector2(mid - 12f - left.Count * bw - (left.Count - 1) * 12f, mid - 12f)));
                    headings.Add(new KeyValuePair<int, Vector2>(duel.TeamOf(right[0]),
                        new Vector2(mid + vsW + 12f,
                            mid + vsW + 12f + right.Count * bw + (right.Count - 1) * 12f)));
                }
            }
            else
            {
                // Without a face to face layout the total label and icons take the left 150 units
                // and the blocks follow at 186.
                mid = 24f;
                // cardY holds the next block's x here.
                float cardY = 186f;
                for (int g = 0; g < groups.Count; g++)
                {
                    if (g > 0) cardY += 20f;
                    float start = cardY;
                    foreach (var id in groups[g].Ids)
                    {
                        slots.Add(new KeyValuePair<ulong, float>(id, cardY));
                        cardY += bw + 12f;
                    }
                    if (teams && groups[g].Team > 0)
                        headings.Add(new KeyValuePair<int, Vector2>(groups[g].Team, new Vector2(start, cardY - 12f)));
                }
                // Example five players without teams, narrow blocks: they start at 186, 388, 590,
                // 792 and 994, cardY ends at 1196 and the card is 1208 wide.
                wantW = cardY - 12f + 24f;
            }

            stats.sizeDelta = new Vector2(wantW + 2f, height + 2f);
            SetText(statsTitle, results ?? duel.Mode.Name);
            UI.At(statsTitle.rectTransform, 24f, 12f, wantW - 48f, 40f);
            SetText(statsSub, results != null ? duel.Mode.Name + "   " + duel.Stage.Name : duel.Stage.Name);
            UI.At(statsSub.rectTransform, wantW - 24f - 400f, 12f, 400f, 40f);

            for (int i = 0; i <= 4; i++)
            {
                // Band 0 shades the total row; of the gun bands only 2 and 4 show, shading the
                // second and fourth gun rows.
                bands[i].enabled = i == 0 || i % 2 == 0;
                float y = i == 0 ? yTotal : yGuns + (i - 1) * 40f;
                UI.At(bands[i].rectTransform, 12f, y + 2f, wantW - 24f,
                    (i == 0 ? 42f : 40f) - 4f);
            }
            // A 2-unit rule along the bottom of the total row.
            UI.At(totalLine.rectTransform, 12f, yTotal + 42f - 3f, wantW - 24f, 2f);
            UI.At(totalLabel.rectTransform, mid, yTotal, 150f, 42f);

            for (int i = 0; i < 4; i++)
            {
                Texture2D t = GunIcons.Of(i);
                icons[i].texture = t;
                icons[i].enabled = t != null;
                // Sized to the row's height, narrowed to fit the middle column.
                float ih = 26f;
                // Width follows the texture's aspect at 26 high; a 400 by 50 icon would be 208
                // wide, so it is cut to 134 with height 16.75, then centred in the 150-wide middle
                // column.
                float iw = t != null ? ih * t.width / t.height : ih;
                if (iw > 134f)
                {
                    ih *= 134f / iw;
                    iw = 134f;
                }
                UI.At(icons[i].rectTransform, mid + (150f - iw) * 0.5f,
                    yGuns + i * 40f + (40f - ih) * 0.5f, iw, ih);
            }

            for (int i = 0; i < teamTitles.Length; i++)
            {
                var t = teamTitles[i];
                bool on = i < headings.Count;
                if (t.Name.gameObject.activeSelf != on) t.Name.gameObject.SetActive(on);
                if (!on) continue;
                int team = headings[i].Key;
                Vector2 span = headings[i].Value;
                int lives = TeamLives(team);
                // A team with no lives left is greyed and reads "out".
                t.Name.color = lives > 0 ? DuelSession.TeamColor(team) : UI.Mix(0.35f);
                UI.At(t.Name.rectTransform, span.x, yTeam, span.y - span.x, 24f);
                SetText(t.Name, DuelSession.TeamName(team).ToUpperInvariant() + "   <size=15>"
                    + (lives > 0 ? WhiteTag + lives.ToString(CultureInfo.InvariantCulture)
                        + (lives == 1 ? " life" : " lives") + "</color>" : "out") + "</size>");
            }

            int b = 0;
            foreach (var slot in slots)
            {
                if (b >= blocks.Length) break;
                ulong id = slot.Key;
                // Numbers run by slot order and only without teams or pairing, so tied players
                // still get different ranks here, unlike the board's shared places.
                int rank = teams || duo ? 0 : b + 1;
                Block(blocks[b++], id, slot.Value, bw, widths, rightSide.Contains(id),
                    rank, yHead, yLabels, yTotal, yGuns, height);
            }
            // Blocks past the players present are hidden.
            for (; b < blocks.Length; b++)
                if (blocks[b].Root.gameObject.activeSelf) blocks[b].Root.gameObject.SetActive(false);

            statsWatchers.gameObject.SetActive(watchers.Length > 0);
            if (watchers.Length > 0)
            {
                SetText(statsWatchers, watchers);
                // Placed below the last gun row.
                UI.At(statsWatchers.rectTransform, 24f, yGuns + 160f + 8f, wantW - 48f, 28f);
            }
        }

        /// <summary>
        /// X and width of the board's four cells, in the same order as its headings.
        /// </summary>
        private static readonly float[] CellX = { 430f, 550f, 650f, 750f };
        private static readonly float[] CellW = { 110f, 90f, 90f, 90f };
        /// <summary>
        /// Stat column labels, in the same order as the values built in Block.
        /// </summary>
        private static readonly string[] StatHeads = { "hits", "acc", "dmg", "ko" };
        private static readonly float[] WideW = { 120f, 76f, 88f, 60f };
        private static readonly float[] NarrowW = { 0f, 66f, 76f, 48f };

        // Big numbers shortened to thousands.
        private static string Short(int n)
        {
            var c = CultureInfo.InvariantCulture;
            if (n < 1000) return n.ToString(c);
            // 1000 to 9999 keep one decimal, rounded down: 1234 gives 1.2k and 1000 gives 1k; from
            // 10000 only whole thousands, so 15678 gives 15k.
            if (n < 10000) return (Mathf.Floor(n / 100f) / 10f).ToString("0.#", c) + "k";
            return (n / 1000).ToString(c) + "k";
        }

        // One player's block: avatar, name and a line under it, the column
        // labels, then a total row and one row per gun. Mirrored for the right
        // side of a face to face pairing, so the names run toward the outside
        // there as well.
        private void Block(StatBlock bl, ulong id, float x, float bw, float[] cw,
            bool mirrored, int rank, float yHead, float yLabels, float yTotal, float yGuns, float height)
        {
            if (!bl.Root.gameObject.activeSelf) bl.Root.gameObject.SetActive(true);
            UI.At(bl.Root, x, 0f, bw, height);
            var c = CultureInfo.InvariantCulture;
            var line = duel.LineOf(id);
            // Only state 2 counts as out here; zero lives alone does not.
            bool gone = line.State == 2;

            var picture = AvatarOf(id);
            bl.Avatar.texture = picture;
            bl.Avatar.enabled = picture != null;
            bl.Frame.enabled = picture == null;
            // Mirrored blocks put the picture on the right edge and right-align the name and line,
            // which start at 0 instead of 48.
            float face = mirrored ? bw - 40f : 0f;
            float textX = mirrored ? 0f : 48f;
            UI.At(bl.Avatar.rectTransform, face, yHead + 6f, 40f, 40f);
            UI.At(bl.Frame.rectTransform, face, yHead + 6f, 40f, 40f);
            var align = mirrored ? TextAlignmentOptions.MidlineRight : TextAlignmentOptions.MidlineLeft;
            bl.Name.alignment = bl.Info.alignment = align;
            UI.At(bl.Name.rectTransform, textX, yHead + 2f, bw - 48f, 28f);
            UI.At(bl.Info.rectTransform, textX, yHead + 28f, bw - 48f, 22f);
            bl.Name.color = duel.TeamsOn && !gone ? DuelSession.TeamColor(duel.TeamOf(id))
                : gone ? UI.Mix(0.4f) : UI.Txt;
            SetText(bl.Name, duel.ShownName(id));
            // Percent follows in its ramp colour only for state 0; rank, when given, goes first.
            string info = gone ? "out" : line.Lives.ToString(c) + (line.Lives == 1 ? " life" : " lives");
            if (rank > 0) info = "#" + rank.ToString(c) + "   " + info;
            if (line.State == 0)
                info += "   <color=#" + ColorUtility.ToHtmlStringRGB(DuelSession.PctColor(line.Pct)) + ">"
                    + Mathf.RoundToInt(line.Pct).ToString(c) + "%</color>";
            SetText(bl.Info, info);

            // Where each stat column sits, in the block's own reading direction.
            var pos = new float[4];
            float gx = 0f;
            // Reading direction: unmirrored wide columns sit at 0, 120, 196 and 284; mirrored the
            // order flips, putting ko at 0, dmg at 60, acc at 148 and hits at 224.
            for (int o = 0; o < 4; o++)
            {
                int idx = mirrored ? 3 - o : o;
                pos[idx] = gx;
                gx += cw[idx];
            }

            for (int i = 0; i < 4; i++)
            {
                // A zero-width column hides its label and all its cells.
                bool on = cw[i] > 0f;
                bl.Labels[i].gameObject.SetActive(on);
                if (!on) continue;
                UI.At(bl.Labels[i].rectTransform, pos[i], yLabels, cw[i], 26f);
            }
            for (int i = -1; i < 4; i++)
            {
                // Row -1 is all four guns together; rows 0-3 are one gun each.
                // Same four columns either way, so nothing shifts.
                int bullets, hits, knocks;
                float dealt;
                if (i < 0)
                {
                    // The total row's knock column takes Kills rather than summing GunKos.
                    bullets = hits = 0; dealt = 0f; knocks = line.Kills;
                    for (int g = 0; g < 4; g++)
                    {
                        bullets += line.GunShots[g];
                        hits += line.GunHits[g];
                        dealt += line.GunDealt[g];
                    }
                }
                else
                {
                    bullets = line.GunShots[i];
                    hits = line.GunHits[i];
                    knocks = line.GunKos[i];
                    dealt = line.GunDealt[i];
                }
                float rowY = i < 0 ? yTotal : yGuns + i * 40f, fh = i < 0 ? 42f : 40f;
                // Example 40 hits from 120 bullets: "40/120", then 33%, then damage shortened with
                // a percent sign, then knocks; no bullets gives a dash for accuracy.
                string[] values =
                {
                    Short(hits) + "/" + Short(bullets),
                    bullets > 0 ? Mathf.RoundToInt(100f * hits / bullets)
                        .ToString(c) + "%" : "-",
                    Short(Mathf.RoundToInt(dealt)) + "%",
                    knocks.ToString(c),
                };
                // Rows with nothing shot, dealt or knocked are greyed, the total row a little less
                // than a gun row.
                bool none = bullets == 0 && dealt <= 0f && knocks == 0;
                for (int k = 0; k < 4; k++)
                {
                    // Row -1 maps to cell row 0, the bold total row.
                    var cell = bl.Cells[i + 1, k];
                    bool on = cw[k] > 0f;
                    if (cell.gameObject.activeSelf != on) cell.gameObject.SetActive(on);
                    if (!on) continue;
                    UI.At(cell.rectTransform, pos[k], rowY, cw[k], fh);
                    SetText(cell, values[k]);
                    cell.color = none ? UI.Mix(i == -1 ? 0.45f : 0.3f)
                        : (i == -1 ? UI.Txt : GunTxt);
                }
            }
        }

        private void BuildStats(RectTransform root)
        {
            // Centred on screen like the board; FillStats sets its size each time.
            var card = UI.Glass(root, 0.66f, null, true);
            stats = card.rectTransform;
            stats.anchorMin = stats.anchorMax = new Vector2(0.5f, 0.5f);
            var panel = UI.Panel(card.transform, Color.clear, UI.Round);
            UI.Fill(panel.rectTransform, 1f);
            statsWin = panel.rectTransform;

            statsTitle = UI.Label(statsWin, "", 30f, UI.Txt, TextAlignmentOptions.MidlineLeft, null);
            statsSub = UI.Label(statsWin, "", 18f, UI.Dim, TextAlignmentOptions.MidlineRight, null);

            // The bands first, so the rows draw over them.
            for (int i = 0; i <= 4; i++)
                bands[i] = UI.Panel(statsWin, i == 0 ? UI.Tint(0.12f) : UI.Tint(0.04f), UI.RoundSmall);
            // The rule under the total row, placed by FillStats.
            totalLine = UI.Panel(statsWin, UI.A(UI.Txt, 0.5f), null);
            totalLabel = UI.Label(statsWin, "<b>TOTAL</b>", 18f, UI.Txt, TextAlignmentOptions.Center, null);

            for (int i = 0; i < 4; i++)
            {
                var img = UI.Node("gun", statsWin).gameObject.AddComponent<RawImage>();
                img.raycastTarget = false;
                // Icons take the muted gun text colour, matching the per-gun rows.
                img.color = GunTxt;
                icons[i] = img;
            }

            // Each block builds its avatar, name, line, four labels and 5 by 4 cells once;
            // FillStats only places and fills them.
            for (int b = 0; b < blocks.Length; b++)
            {
                var bl = new StatBlock();
                bl.Root = UI.Node("player", statsWin);
                bl.Frame = UI.Panel(bl.Root, UI.Tint(0.2f), UI.RoundSmall);
                bl.Avatar = UI.Node("avatar", bl.Root).gameObject.AddComponent<RawImage>();
                bl.Avatar.raycastTarget = false;
                bl.Name = UI.Label(bl.Root, "", 20f, UI.Txt, TextAlignmentOptions.MidlineLeft, null);
                bl.Name.enableWordWrapping = false;
                bl.Name.overflowMode = TextOverflowModes.Ellipsis;
                bl.Info = UI.Label(bl.Root, "", 15f, UI.Dim, TextAlignmentOptions.MidlineLeft, null);
                bl.Info.enableWordWrapping = false;
                for (int i = 0; i < 4; i++)
                {
                    bl.Labels[i] = UI.Label(bl.Root, StatHeads[i], 14f, UI.Dim,
                        TextAlignmentOptions.Center, null);
                }
                for (int row = 0; row <= 4; row++)
                    for (int i = 0; i < 4; i++)
                    {
                        var cell = UI.Label(bl.Root, "", row == 0 ? 23f : 17f, UI.Txt,
                            TextAlignmentOptions.Center, null);
                        // Only the total row is bold and larger.
                        if (row == 0) cell.fontStyle = FontStyles.Bold;
                        cell.enableWordWrapping = false;
                        // Shrinks a little to fit a long number, never grows
                        // past its own size.
                        cell.fontSizeMax = cell.fontSize;
                        cell.fontSizeMin = cell.fontSize * 0.7f;
                        cell.enableAutoSizing = true;
                        bl.Cells[row, i] = cell;
                    }
                // Blocks stay hidden until FillStats places them.
                bl.Root.gameObject.SetActive(false);
                blocks[b] = bl;
            }

            for (int i = 0; i < teamTitles.Length; i++)
            {
                var t = new TeamTitle { Name = UI.Label(statsWin, "", 18f, UI.Txt, TextAlignmentOptions.MidlineLeft, null) };
                t.Name.enableWordWrapping = false;
                t.Name.gameObject.SetActive(false);
                teamTitles[i] = t;
            }
            statsWatchers = UI.Label(statsWin, "", 16f, UI.Dim, TextAlignmentOptions.MidlineLeft, null);
            // The card starts hidden; UpdateIn shows it when the detailed view is wanted.
            stats.gameObject.SetActive(false);
        }

        // The players in groups: one per team in team order, then those
        // without a team; without teams, one group of everyone.
        private List<Group> Groups()
        {
            var list = new List<Group>();
            if (duel.TeamsOn)
            {
                foreach (int team in TeamOrder())
                {
                    var g = new Group { Team = team };
                    g.Ids.AddRange(TeamPlayers(team));
                    // Teams that end with no players are dropped.
                    if (g.Ids.Count > 0) list.Add(g);
                }
                var floaters = new Group();
                // Floaters come from the trimmed best-first list, so floaters outside its first
                // eight are left out.
                foreach (var id in Sorted())
                    if (duel.TeamOf(id) == 0) floaters.Ids.Add(id);
                if (floaters.Ids.Count > 0) list.Add(floaters);
            }
            else
            {
                var all = new Group();
                all.Ids.AddRange(Sorted());
                list.Add(all);
            }
            return list;
        }

        private sealed class Group
        {
            /// <summary>
            /// 0 for the floaters group and the single group used without teams; FillStats draws no
            /// heading for those.
            /// </summary>
            public int Team;
            public readonly List<ulong> Ids = new List<ulong>();
        }
    }
}
