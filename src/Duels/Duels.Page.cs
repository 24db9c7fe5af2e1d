/*
 * Turns one multiplayer mode into a menu page that is rebuilt from scratch whenever a setting
 * changes. Build lays out a header band with the mode's name, its description and a start, end or
 * leave button, then the pickers for that mode. Each picker writes straight to a config entry and
 * calls ui.Rebuild, so the page always redraws from the stored values. Players then lists up to
 * eight connected clients in one or two columns, and lets the host pick players or set teams.
 * Avatar textures live in static caches that every page and rebuild shares.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using ComputerysModdingUtilities;
using FishNet;

namespace Cymerio.Duels
{
    // One registered multiplayer mode as a menu page: its roster, the mode's settings, and the big button. The host
    // can start a match here; everyone else sees the roster.
    sealed class DuelPage : MenuPage
    {
        readonly ModeDef mode;
        public DuelPage(ModeDef mode) { this.mode = mode; }
        /// <summary>
        /// Places the page under play, then multiplayer, then the mode's name.
        /// </summary>
        public override string[] Path { get { return new[] { "play", "multiplayer", mode.Name }; } }
        public override bool InSearch { get { return false; } }

        /// <summary>
        /// RowStep is 4 more than RowH, which leaves a gap between stacked rows.
        /// </summary>
        const float RowH = 36f, RowStep = 40f, AvatarSize = 28f;
        /// <summary>
        /// Keyed by Steam id and static, so a texture loaded once is reused across rebuilds and
        /// across every mode's page.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<ulong, Texture2D> faces = new System.Collections.Generic.Dictionary<ulong, Texture2D>();
        static readonly System.Collections.Generic.Dictionary<ulong, float> faceRetry = new System.Collections.Generic.Dictionary<ulong, float>();
        /// <summary>
        /// Returns the cached texture if it is still alive, because a destroyed Unity texture
        /// compares equal to null. Otherwise it asks UI.Avatar at most once every 2 unscaled
        /// seconds per id and returns null in between. A paused timeScale does not delay these
        /// retries.
        /// </summary>
        static Texture2D Face(ulong id)
        {
            Texture2D t;
            if (faces.TryGetValue(id, out t) && t != null) return t;
            float retry;
            if (faceRetry.TryGetValue(id, out retry) && Time.unscaledTime < retry) return null;
            faceRetry[id] = Time.unscaledTime + 2f;
            t = UI.Avatar(id, false);
            if (t != null) faces[id] = t;
            return t;
        }

        public override void Build(PageUI ui)
        {
            DuelSession duel = DuelSession.I;
            ui.Crumb();
            float top = ui.Y;
            // Besides a FishNet server, a player sitting offline in the main menu also counts as
            // host, so a lone player can set a match up.
            bool host = FishNet.InstanceFinder.IsServer || (Game.InMainMenu && FishNet.InstanceFinder.IsOffline);
            bool mine = DuelSession.Active && duel.Mode == mode;
            if (host && duel != null) duel.Hello();

            // Name, explanation and the big button share the top band.
            ui.Text(mode.Name, 34f, UI.Txt, 0f, top, 590f, 44f, TextAlignmentOptions.MidlineLeft);
            string desc = mode.Desc;
            // The band grows with the explanation, up to 72 units.
            TMP_Text descLabel = ui.Text(desc, 18f, UI.Mix(0.6f), 0f, top + 48f, 590f, 72f, TextAlignmentOptions.TopLeft);
            descLabel.characterSpacing = 0f;
            // The label's preferred height at the 590 width, capped at 72. A description that
            // wants 40 units moves the next band down by 56 + 40 = 96.
            float descHeight = Mathf.Min(72f, descLabel.GetPreferredValues(desc, 590f, 0f).y);
            if (mine)
            {
                Component b = UI.Btn(ui.Root, duel.IsHost ? "end" : "leave", 24f, () => { duel.LeaveSelf(); ui.Rebuild(); });
                UI.At(b.transform as RectTransform, 620f, top + 4f, 190f, 54f);
                b.gameObject.AddComponent<TipArea>().Text = duel.IsHost ? "end the match for everyone, all players go back to the CYMERIO box" : "leave the match and go back to the CYMERIO box, the others keep playing";
            }
            else
            {
                string why;
                // The start button appears only for a host, with no match running, and only when
                // CanHost reports it may start. Otherwise the band's right side stays empty.
                if (host && !DuelSession.Active && DuelSession.CanHost(out why))
                    UI.At(UI.Btn(ui.Root, "start", 24f, () => { duel.HostStart(mode.Id); }).transform as RectTransform, 620f, top + 4f, 190f, 54f);
            }
            top += 56f + descHeight;
            ui.Tags(mode.Tags, 0f, top);
            ui.Y = top + 48f;

            if (mode.Rounds)                                              // stage picker before the round picker
            {
                if (mode.Stages.Length > 1)
                {
                    System.Collections.Generic.List<string> eventNames = new System.Collections.Generic.List<string> { "random" };
                    foreach (Stage s in mode.Stages) eventNames.Add(s.Name);
                    // A stored event that, once passed through Renamed, matches no stage name is
                    // shown as random.
                    string cur = Vamp1v1Maps.Renamed(Cfg.Event.Value);
                    if (!eventNames.Contains(cur)) cur = "random";
                    ui.Pick("events", cur, step => { Cfg.Event.Value = ArenaFeature.Step(eventNames, cur, step); ui.Rebuild(); }, null);
                }
                ConfigEntry<int> setting = mode.RoundsSetting();          // expressed as rounds, 5 steps
                int lo = mode.Beam ? 5 : 10, hi = mode.Beam ? 20 : 30;
                // Rounds in steps of 5. A stored 17 becomes 15 and is then clamped to 5..20 for
                // beam modes or 10..30 for the others.
                int rounds = Mathf.Clamp((setting.Value / 5) * 5, lo, hi);
                ui.Pick("first to", rounds + " rounds", step => { setting.Value = Wrap(rounds + step * 5, lo, hi); ui.Rebuild(); }, null);
            }
            // Modes without rounds that let the host pick the map.
            else if (mode.PickMap)
            {
                System.Collections.Generic.List<string> mapNames = new System.Collections.Generic.List<string>();
                foreach (Stage s in mode.Stages) mapNames.Add(s.Name);
                // PickedStage returns an index into Stages, and the label shows that stage's Label
                // while the picker steps by Name.
                Stage picked = mode.Stages[mode.PickedStage()];
                ui.Pick("map", picked.Label, step => { mode.MapSetting().Value = ArenaFeature.Step(mapNames, picked.Name, step); ui.Rebuild(); }, null);
            }
            if (mode.GunGame)
            {
                GunGame.GunSet set = GunGame.Picked();
                System.Collections.Generic.List<string> setNames = new System.Collections.Generic.List<string>();
                foreach (GunGame.GunSet s in GunGame.Sets) setNames.Add(s.Name);
                ui.Pick("guns", set.Name, step => { Cfg.GunGameGuns.Value = ArenaFeature.Step(setNames, set.Name, step); ui.Rebuild(); }, null);
                ui.Pick("melee demotion", Cfg.GunGameDemotion.Value ? "on" : "off", _ => { Cfg.GunGameDemotion.Value = !Cfg.GunGameDemotion.Value; ui.Rebuild(); }, null);
            }
            if (mode.Smash)
            {
                ui.Pick("mode", Cfg.SmashTeams.Value ? "teams" : "free for all", _ => { Cfg.SmashTeams.Value = !Cfg.SmashTeams.Value; ui.Rebuild(); }, null);
            }
            if (mode.Instagib)
            {
                bool bounce = Cfg.InstagibBounce.Value;
                ui.Pick("mode", bounce ? "bounce" : "normal", _ => { Cfg.InstagibBounce.Value = !Cfg.InstagibBounce.Value; ui.Rebuild(); },
                    bounce ? "right click fires a rocket that only launches you. shoot it at your feet or a wall to fly." : null);
                // Any positive minute value is clamped to 5..30, and 0 or less means no limit.
                int minutes = Cfg.InstagibMinutes.Value > 0 ? Mathf.Clamp(Cfg.InstagibMinutes.Value, 5, 30) : 0;
                int frags = Mathf.Clamp(Cfg.InstagibFrags.Value, 20, 50);
                // A minute count that is not in TimeSteps, such as 7, starts from index 1. A +1
                // step then stores 15.
                int at = Array.IndexOf(TimeSteps, minutes); if (at < 0) at = 1;
                // Steps cycle through the array in both directions. From the no-limit entry at
                // index 6, +1 gives (6 + 1 + 7) % 7 = 0, which is 5 minutes.
                ui.Pick("time limit", minutes == 0 ? "∞" : minutes + " minutes", step => { Cfg.InstagibMinutes.Value = TimeSteps[(at + step + TimeSteps.Length) % TimeSteps.Length]; ui.Rebuild(); }, null);
                ui.Pick("frag limit", frags + " frags", step => { Cfg.InstagibFrags.Value = Wrap(frags + step * 10, 20, 50); ui.Rebuild(); }, null);
            }
            Players(ui, duel, host);
        }

        /// <summary>
        /// The order runs 5 to 30 minutes, then 0, which the page shows as ∞ for no time limit.
        /// </summary>
        static readonly int[] TimeSteps = { 5, 10, 15, 20, 25, 30, 0 };
        /// <summary>
        /// Out-of-range values jump to the opposite end rather than carrying the excess. With
        /// 20..50, 45 + 10 = 55 becomes 20, and 20 - 10 becomes 50.
        /// </summary>
        static int Wrap(int v, int lo, int hi) { return v > hi ? lo : (v < lo ? hi : v); }

        // Who is here, with the mode's own word for how they are taking part, and, when the host is building a match,
        // the way the host picks: who plays and, for spectator modes, who watches, or the teams.
        void Players(PageUI ui, DuelSession duel, bool host)
        {
            // Picking and team setting are both offered only to a host while no match is running
            // and a session exists.
            bool pick = mode.Spectators && host && !DuelSession.Active && duel != null;
            bool teams = mode.Smash && Cfg.SmashTeams.Value && host && !DuelSession.Active && duel != null;
            ui.Header(pick ? "players: click to pick" : teams ? "players: click to set teams" : "players", null);
            System.Collections.Generic.List<ulong> playing = new System.Collections.Generic.List<ulong>(), watching = new System.Collections.Generic.List<ulong>();
            // Only a host building a match fills these lists. For everyone else they stay empty,
            // and the state text relies on that.
            if (host && duel != null && !DuelSession.Active) duel.Split(mode, playing, watching);
            // A copy, so dropping rows past eight leaves Game.Clients untouched.
            List<ClientInstance> here = new List<ClientInstance>(Game.Clients);
            // At most eight rows: four rows a column, two columns if there are more than four.
            if (here.Count > 8) here.RemoveRange(8, here.Count - 8);
            // With more than four players, each column is 399 wide and the second starts at x 411.
            // Player 5 (i = 5) lands in the second column, one row down at y0 + 40.
            bool two = here.Count > 4;
            float w = two ? 399f : 810f;
            float y0 = ui.Y;
            for (int i = 0; i < here.Count; i++)
            {
                ulong id = here[i].PlayerSteamID;
                bool me = id == Net.Me;
                // During a match, the state comes from the roster and the watchers. A non-host
                // only sees "you" against their own row. A host sees team names, spectators,
                // readiness, or why a client cannot take part.
                string state = DuelSession.Active
                    ? (duel.Roster.Contains(id) ? (id == Net.Me ? "you, playing" : "playing")
                       : !duel.Watchers.Contains(id) ? "not in it"
                       : id == Net.Me ? "you, spectating" : "spectating")
                      : !host ? (id == Net.Me ? "you" : "")
                      : duel == null ? "no cymerio"
                      : (playing.Contains(id) && teams) ? (id == Net.Me ? "you, " : "") + DuelSession.TeamName(duel.TeamPick(id))
                      : !playing.Contains(id) ? (watching.Contains(id) ? (id == Net.Me ? "you, spectates" : "spectates") : (duel.OtherVersion(id) ? "other cymerio version" : "no cymerio"))
                      : !mode.Spectators ? (id == Net.Me ? "you" : "ready") : (id == Net.Me ? "you, plays" : "plays");
                float cx = two && i >= 4 ? w + 12f : 0f;
                float y = y0 + (two ? i % 4 : i) * RowStep;
                if (me) UI.At(UI.Accent(ui.Root).rectTransform, cx, y, w, RowH);
                ulong who = id;
                UnityEngine.Events.UnityAction tap = null;
                if (pick && (playing.Contains(id) || watching.Contains(id))) tap = () => { duel.TogglePick(who); ui.Rebuild(); };
                // Assigned after the pick tap, so in team mode a team click wins over a pick
                // click.
                if (teams && playing.Contains(id)) tap = () => { duel.CycleTeam(who); ui.Rebuild(); };
                bool inTeam = teams && playing.Contains(id);
                // Player name, team-coloured in team picking, inset to leave room for the avatar.
                Button nameRow = UI.Btn(ui.Root, inTeam ? Game.PlainName(id) : Game.NameOf(id), 20f, tap, false);
                UI.At(nameRow.transform as RectTransform, cx, y, w, RowH);
                TextMeshProUGUI nameLabel = nameRow.GetComponentInChildren<TextMeshProUGUI>();
                // The left margin of 48 clears the avatar, which spans x 10 to 38.
                if (nameLabel != null) nameLabel.margin = new Vector4(48f, 0, 16f, 0);
                RawImage avatar = UI.Node("avatar", nameRow.transform).gameObject.AddComponent<RawImage>();
                avatar.raycastTarget = false;
                UI.At(avatar.rectTransform, 10f, 4f, AvatarSize, AvatarSize);
                Texture2D face = Face(id);
                if (face != null) avatar.texture = face;
                else avatar.color = UI.Tint(0.14f);
                if (inTeam && nameLabel != null) nameLabel.color = DuelSession.TeamColor(duel.TeamPick(id));
                // Any state containing "play" (playing, plays) is drawn in full text colour.
                // Spectating, ready and the rest are dimmed.
                TextMeshProUGUI stateLabel = UI.Label(nameRow.transform, state, 16f, state.Contains("play") ? UI.Txt : UI.Mix(0.55f), TextAlignmentOptions.MidlineRight);
                if (teams && playing.Contains(id)) stateLabel.color = DuelSession.TeamColor(duel.TeamPick(id));
                UI.Fill(stateLabel.rectTransform, 0f);
                stateLabel.margin = new Vector4(0f, 0f, 16f, 0f);
            }
            // In two columns the block is at most four rows tall, so ui.Y moves down only past the
            // taller column.
            int rows = two ? Mathf.Min(4, here.Count) : here.Count;
            ui.Y = y0 + rows * RowStep;
        }
    }
}
