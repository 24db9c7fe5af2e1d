/*
 * Keeps score and combat bookkeeping for a running duel. On the host, the damage, kill and
 * health-removal hooks return true for hits the session leaves alone. For member hits they record
 * damage dealt and last attackers, and route lethal ones into Frag. Frag updates Board lines, then
 * ends the match at the kill limit, starts the next round, or respawns the victim at a spawn away
 * from opponents. Clients count their own shots and hits, adjust weapon audio and outlines, and
 * apply the host's stage and match-over messages. All of this shares roster, Board, lastHit,
 * fragAt, immuneUntil and graceUntil.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx;
using DG.Tweening;
using FishNet;
using FishNet.Managing;
using HarmonyLib;
using Cymerio.AimTrainer;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Cymerio.Duels
{
    internal sealed partial class DuelSession : MonoBehaviour
    {
        /// <summary>
        /// Finds each weapon at most once, through the tended set, and only if a member holds it or
        /// it lies unheld inside arena space. Rescans every 0.5 s for the first 10 s after the
        /// start and every 3 s after that. Turning outlines on or off clears the old outlines when
        /// switching off and resets the scan timer, so the next call rescans at once.
        /// </summary>
        private void TendOthers()
        {
            bool want = Cfg.Outlines.Value || TeamsOn;
            if (want != lastOutline) { lastOutline = want; if (!want) ClearOutlines(); nextScan = 0f; }
            if (UnityEngine.Time.time < nextScan) return;
            nextScan = UnityEngine.Time.time + (UnityEngine.Time.time - startedAt < 10f ? 0.5f : 3f);
            foreach (Weapon w in UnityEngine.Object.FindObjectsOfType<Weapon>())
            {
                if (tended.Contains(w)) continue;
                PlayerHealth ph = HolderOf(w);
                if (ph != null ? !IsMember(ph) : !InArenaSpace(w.transform.position)) continue;
                tended.Add(w);
                Gear.SetVolume(w);
                Gear.Bloodless(w);
                MuteIfEnemy(w);
                if (Mode.GunGame && GunGame.IsImpetus(w)) GunGame.Gild(w.gameObject);
            }
            if (!want) return;
            // Outlines every member except the local player, in their team colour when teams are
            // on and in the enemy colour otherwise. The outlined set keeps each body from being
            // outlined twice.
            foreach (PlayerPickup pp in UnityEngine.Object.FindObjectsOfType<PlayerPickup>())
            {
                PlayerSetup setup = pp.GetComponent<PlayerSetup>();
                if (setup == null || outlined.Contains(setup)) continue;
                PlayerHealth ph = pp.GetComponent<PlayerHealth>();
                if (!IsMember(ph) || Game.SteamOf(ph) == Net.Me) continue;
                Bodies.Outline(setup, true, false, TeamsOn ? TeamOutline(TeamOf(Game.SteamOf(ph))) : OutlineHandler.EnemyColor);
                outlined.Add(setup);
            }
        }

        private void ClearOutlines()
        {
            // Destroyed players compare equal to null in Unity, so they are skipped rather than
            // touched.
            foreach (PlayerSetup s in outlined) if (s != null) Bodies.Outline(s, false, true);
            outlined.Clear();
        }

        /// <summary>
        /// Any muted weapon source is unmuted first. Only in vampire mode, and only for weapons not
        /// owned locally, is the volume scaled by EnemyShotVolume. The 0.001 tolerance avoids
        /// rewriting an unchanged volume on every pass.
        /// </summary>
        public void MuteIfEnemy(Weapon w)
        {
            if (w == null || !Active) return;
            AudioSource src = w.audio != null ? w.audio : w.GetComponent<AudioSource>();
            if (src == null) return;
            if (src.mute) src.mute = false;
            if (Mode.Vamp <= 0f) return;
            if (Mine(w)) return;
            float want = Gear.GunVolumeNow() * EnemyShotVolume;
            if (Mathf.Abs(src.volume - want) > 0.001f) src.volume = want;
        }

        public void NoteImpact(Weapon w)
        {
            if (Active && gear.Holds(w)) ownImpactFrame = UnityEngine.Time.frameCount;
        }

        /// <summary>
        /// Example: an own impact at frame 100 keeps this false through frame 102 and true from
        /// frame 103, so only impacts well apart from the player's own are muted.
        /// </summary>
        public bool MuteImpactNow => Active && Mode.Vamp > 0f && UnityEngine.Time.frameCount - ownImpactFrame > 2;

        public void OnShot(Weapon w, Vector3 origin, Vector3 dir)
        {
            // Applies poses before the guard below bails out, but only for the local player's own
            // guns while an arena exists.
            if (arena != null && gear.Holds(w)) ApplyPoses();
            if (arena == null || !gear.Holds(w)) return;
            // Firing during spawn immunity gives it up at once, and the host is told so it can
            // drop the shield. Smash mode keeps its immunity.
            if (!Mode.Smash && UnityEngine.Time.time < myImmuneUntil)
            {
                myImmuneUntil = 0f;
                Net.Send(host, "unshield");
            }
            // A shotgun fires several rays in one frame. Rays from the same gun in the same frame
            // after the first count as pellets: they add no shot, and at most one of them can add
            // a hit.
            bool pellet = w is Shotgun && w == pelletGun && pelletFrame == UnityEngine.Time.frameCount;
            int gun = Mode.Smash ? GunIndex(GunTags.KindOf(w)) : -1;
            if (!pellet)
            {
                pelletGun = w;
                pelletFrame = UnityEngine.Time.frameCount;
                pelletHit = false;
                shots++;
                if (gun >= 0) gunShots[gun]++;
            }
            // Only a ray that reaches the hitbox layer of another member, not the shooter's own
            // body, counts as a hit.
            if (!Physics.Raycast(origin, dir, out RaycastHit hit, float.PositiveInfinity, w.playerLayer)) return;
            if (hit.transform.gameObject.layer != HitboxLayer) return;
            PlayerHealth ph = hit.transform.GetComponentInParent<PlayerHealth>();
            if (ph == null || !IsMember(ph) || ph.gameObject == w.rootObject) return;
            if (pellet && pelletHit) return;
            pelletHit = true;
            hits++;
            if (gun >= 0) gunHits[gun]++;
        }

        private static GameObject Arms(PlayerHealth ph)
        {
            // Any missing link in this chain throws, and the catch turns that into null.
            try { return ph.controller.playerPickupScript.fpArms.gameObject; }
            catch { return null; }
        }

        /// <summary>
        /// Returns false for non-members, and otherwise unhides the player and returns true.
        /// </summary>
        public bool Spare(PlayerHealth ph) { if (!IsMember(ph)) return false; Unhide(ph); return true; }

        public bool IsMember(PlayerHealth ph)
        {
            // Bots and players outside the roster never count, and nobody counts while the session
            // is inactive.
            if (!Active || ph == null || Game.IsBot(ph)) return false;
            return roster.Contains(Game.SteamOf(ph));
        }

        public bool IsWatcher(PlayerHealth ph)
        {
            if (!Active || ph == null || Game.IsBot(ph)) return false;
            ulong id = Game.SteamOf(ph);
            // A watcher is a spectator who is not also on the roster.
            return specs.Contains(id) && !roster.Contains(id);
        }

        private static void Feed(string line)
        {
            PauseManager pm = PauseManager.Instance;
            if (pm == null) return;
            // OwnFeedLine is raised only while WriteLog runs. The finally block lowers it even
            // when writing throws.
            try { OwnFeedLine = true; pm.WriteLog(line); }
            catch (Exception ex) { Plugin.Log.LogWarning("Kill feed: " + ex.Message); }
            finally { OwnFeedLine = false; }
        }

        private string FeedName(ulong id, bool victim)
        {
            // With teams on, the name uses the team colour and the plain name. Otherwise it takes
            // the pause manager's self or enemy colour, or white when no pause manager exists.
            if (TeamsOn) return "<b><color=#" + ColorUtility.ToHtmlStringRGB(TeamColor(TeamOf(id))) + ">" + Game.PlainName(id) + "</color></b>";
            PauseManager pm = PauseManager.Instance;
            string hex = pm == null ? "ffffff" : (victim ? pm.selfNameLogColor : pm.enemyNameLogColor);
            return "<b><color=#" + hex + ">" + Game.NameOf(id) + "</color></b>";
        }

        public bool ShooterKill(Weapon w, PlayerHealth victim)
        {
            // Watchers are never killed (false), non-members are left to the game (true), and
            // every member path ends in false.
            if (IsWatcher(victim)) return false;
            if (!IsMember(victim)) return true;
            Unhide(victim);
            if (Mode.Smash) return false;
            if (shields.Has(Game.SteamOf(victim))) return false;
            MethodInfo gd = null;
            // The GiveDamage lookup is cached per weapon type, including a null result, so
            // reflection runs once per type. Without a method or weapon, RemoveHealth is used
            // instead.
            if (w != null && !giveDamage.TryGetValue(w.GetType(), out gd))
            {
                gd = AccessTools.Method(w.GetType(), "GiveDamage", new Type[] { typeof(float), typeof(PlayerHealth), typeof(string) });
                giveDamage[w.GetType()] = gd;
            }
            try
            {
                if (gd != null) gd.Invoke(w, new object[] { 999f, victim, "Body_Col" });
                else victim.RemoveHealth(999f);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Duel kill failed: " + ex.Message); }
            return false;
        }

        /// <summary>
        /// Scoring runs only on a host that is also the FishNet server.
        /// </summary>
        private bool Running => IsHost && InstanceFinder.IsServer;

        private ulong Member(PlayerHealth ph)
        {
            // 0 stands for "no member" throughout scoring: for bots, non-roster players and a null
            // health component.
            if (ph == null || Game.IsBot(ph)) return 0;
            ulong id = Game.SteamOf(ph);
            return roster.Contains(id) ? id : 0;
        }

        private bool JustFragged(ulong id)
        {
            // Suppresses new frags while the match is over, during the round grace period, during
            // spawn immunity, and for 0.4 s after a frag. This stops several hits in one moment
            // from fragging the same player twice.
            if (Over || UnityEngine.Time.time < graceUntil) return true;
            if (immuneUntil.TryGetValue(id, out float until) && UnityEngine.Time.time < until) return true;
            return fragAt.TryGetValue(id, out float at) && UnityEngine.Time.time - at < 0.4f;
        }

        // A lethal hit on a former member shortly after the end: restore their health instead
        private bool AfterEnd(PlayerHealth victim, float damage)
        {
            // Applies only on the server and within 2 s of endedAt. A hit that would bring a
            // player from the last roster to zero health instead resets them to normalHealth, and
            // the caller then refuses the hit.
            if (!InstanceFinder.IsServer || UnityEngine.Time.time - endedAt > 2f) return false;
            if (victim == null || Game.IsBot(victim)) return false;
            if (!lastRoster.Contains(Game.SteamOf(victim))) return false;
            if (victim.sync___get_value_health() - damage > 0f) return false;
            victim.sync___set_value_health(normalHealth, true);
            return true;
        }

        public bool HostDamage(Weapon w, float damage, PlayerHealth victim)
        {
            // Off the scoring host, a non-server client refuses damage to members while active.
            // Anything else only goes through the post-end guard.
            if (!Running) return Active && !InstanceFinder.IsServer && IsMember(victim) ? false : !AfterEnd(victim, damage);
            if (IsWatcher(victim)) return false;
            ulong id = Member(victim);
            if (id == 0) return true;
            if (Mode.Smash || JustFragged(id)) return false;

            PlayerHealth killer = w != null && w.rootObject != null ? w.rootObject.GetComponent<PlayerHealth>() : null;
            ulong kid = Member(killer);
            float was = victim.sync___get_value_health();

            // In one-shot mode, any hit from another member frags the victim regardless of damage.
            if (Mode.OneShot && kid != 0 && kid != id)
            {
                Frag(id, kid);
                return false;
            }
            // In gun game, a hit with the final-level weapon frags the victim outright.
            if (Mode.GunGame && kid != 0 && kid != id && GunGame.IsImpetus(w) && LevelOf(kid) >= GunGame.Last)
            {
                ggKillWeapon = w;
                Frag(id, kid);
                return false;
            }
            if (kid != 0 && kid != id)
            {
                // Damage is capped at the victim's remaining health. Example: 30 health and 50
                // damage gives 30 dealt, which in vampire mode heals the killer by 30 × Vamp,
                // capped at FullHealth.
                float dealt = Mathf.Clamp(damage, 0f, Mathf.Max(0f, was));
                if (Mode.Vamp > 0f) killer.sync___set_value_health(Mathf.Min(FullHealth, killer.sync___get_value_health() + dealt * Mode.Vamp), true);
                // Remembers the attacker and the time, so later environmental damage or a fall can
                // credit them.
                lastHit[id] = new KeyValuePair<ulong, float>(kid, UnityEngine.Time.time);
                NoteDealt(id, kid, dealt);
            }
            // Non-lethal hits go on to the game's normal handling. A lethal hit frags the victim,
            // with kid 0 when no member caused it.
            if (was - damage > 0f) return true;

            ggKillWeapon = w;
            Frag(id, kid);
            return false;
        }

        public bool HostKill(Weapon w, PlayerHealth victim)
        {
            if (!Running) return !AfterEnd(victim, 999f);
            if (IsWatcher(victim)) return false;
            ulong id = Member(victim);
            if (id == 0) return true;
            if (Mode.Smash || JustFragged(id)) return false;
            PlayerHealth killer = w != null && w.rootObject != null ? w.rootObject.GetComponent<PlayerHealth>() : null;
            ggKillWeapon = w;
            // A direct kill is credited to the member holding the weapon, or to nobody (0).
            Frag(id, Member(killer));
            return false;
        }

        public bool HostRemoveHealth(PlayerHealth victim, float damage)
        {
            // Off the scoring host, clients also refuse health loss for members in gun game and
            // smash modes.
            if (!Running) return Active && (Mode.GunGame || Mode.Smash) && IsMember(victim) ? false : !AfterEnd(victim, damage);
            if (IsWatcher(victim)) return false;
            ulong id = Member(victim);
            if (id == 0) return true;
            if (Mode.Smash || JustFragged(id)) return false;

            // Credits the last attacker for a death within 5 s of their hit, but records damage
            // only within 0.5 s. Example: a hit at t=10 and a death at t=13 credits the kill but
            // adds nothing to dealt.
            bool recent = lastHit.TryGetValue(id, out KeyValuePair<ulong, float> h) && UnityEngine.Time.time - h.Value < 5f;
            float was = victim.sync___get_value_health();
            if (recent && UnityEngine.Time.time - h.Value < 0.5f)
                NoteDealt(id, h.Key, Mathf.Clamp(damage, 0f, Mathf.Max(0f, was)));
            if (was - damage > 0f) return true;
            Frag(id, recent ? h.Key : 0);
            return false;
        }

        private void HostFell(ulong id)
        {
            // A fall uses the same 5 s attribution as other health loss and is marked fell for the
            // feed and gun game.
            if (Over || UnityEngine.Time.time < graceUntil || Mode.Smash) return;
            bool recent = lastHit.TryGetValue(id, out KeyValuePair<ulong, float> h) && UnityEngine.Time.time - h.Value < 5f;
            Frag(id, recent ? h.Key : 0, true);
        }

        private void Frag(ulong victim, ulong killer, bool fell = false)
        {
            // Gun game scores in its own routine and skips everything below.
            if (Mode.GunGame) { GgFrag(victim, killer, fell); return; }
            FeedKill(victim, killer, fell);

            bool reached = false;
            Line vsLine;
            if (Board.TryGetValue(victim, out vsLine)) vsLine.Deaths++;
            Line ks;
            // Suicides and kills with no member killer add only a death. A real killer gains a
            // kill, is restored to MaxHealth, and outside rounds mode is sent a frag notice.
            if (killer != 0 && killer != victim && Board.TryGetValue(killer, out ks))
            {
                ks.Kills++;
                reached = killLimit > 0 && ks.Kills >= killLimit;
                SetHealth(killer, MaxHealth);
                if (!Mode.Rounds) Net.Send(killer, "frag", victim);
            }

            if (reached) { EndMatch(killer); return; }

            if (Mode.Rounds)
            {
                // In rounds mode, a round lost without a killer goes to the first other roster
                // member with a board line. In a two-player duel that is the opponent. That kill
                // can also reach the limit and end the match.
                if (killer == 0 || killer == victim)
                {
                    foreach (ulong id in roster)
                    {
                        if (id == victim || !Board.TryGetValue(id, out ks)) continue;
                        killer = id;
                        ks.Kills++;
                        if (killLimit > 0 && ks.Kills >= killLimit) { EndMatch(id); return; }
                        break;
                    }
                }
                NextRound(killer, victim);
                return;
            }

            RespawnVictim(victim, killer);
        }

        private void RespawnVictim(ulong victim, ulong killer)
        {
            // Stamping fragAt makes JustFragged ignore hits for 0.4 s. Clearing lastHit stops the
            // old attacker being credited again.
            lastHit.Remove(victim);
            fragAt[victim] = UnityEngine.Time.time;
            SetHealth(victim, MaxHealth);
            PlayerHealth vph = HealthOf(victim);
            if (vph != null)
            {
                vph.sync___set_value_isShot(false, true);
                // isShot is cleared for every respawn, isKilled only in gun game.
                if (Mode.GunGame) vph.sync___set_value_isKilled(false, true);
            }
            immuneUntil[victim] = UnityEngine.Time.time + Immunity;

            int spot = FarSpawn(victim);
            // Random.Range with int bounds excludes the upper one, so the variant is 0, 1 or 2.
            int variant = UnityEngine.Random.Range(0, 3);
            // The victim gets its own spawn order with killer and immunity time. Everyone else
            // learns the spot and the shield.
            Net.Send(victim, "spawn", spot, killer, Immunity, variant);
            SendEveryone("at", victim, spot, variant);
            SendEveryone("shield", victim, SpawnShield);
            boardDirtyAt = UnityEngine.Time.time;
        }

        // Every event once before any repeats, the one just played never leading the new cycle
        private void RefillEvents(int count, int current, bool withCurrent)
        {
            eventBag.Clear();
            // Fisher–Yates shuffle of every index except current. With withCurrent, current is
            // then put back at a random position from 1 onward, never first. Example: count 4,
            // current 2 may give [3, 2, 0, 1].
            for (int i = 0; i < count; i++) if (i != current) eventBag.Add(i);
            for (int i = eventBag.Count - 1; i > 0; i--)
            {
                int j = UnityEngine.Random.Range(0, i + 1);
                int t = eventBag[i]; eventBag[i] = eventBag[j]; eventBag[j] = t;
            }
            if (withCurrent && count > 1) eventBag.Insert(UnityEngine.Random.Range(1, eventBag.Count + 1), current);
        }

        private void NextRound(ulong winner, ulong loser)
        {
            int next = stageIndex;
            // A fixed stage always wins. With one stage, stageIndex is kept. Otherwise stages are
            // drawn from the bag, which is refilled only when it is empty.
            if (fixedStage >= 0) next = fixedStage;
            else if (Mode.Stages.Length > 1)
            {
                if (eventBag.Count == 0) RefillEvents(Mode.Stages.Length, stageIndex, true);
                next = eventBag[0];
                eventBag.RemoveAt(0);
            }

            lastHit.Clear();
            budgets.Clear();
            foreach (ulong id in roster)
            {
                // Stamping fragAt and restoring full health for the whole roster blocks late hits
                // from the previous round.
                fragAt[id] = UnityEngine.Time.time;
                SetHealth(id, FullHealth);
                PlayerHealth ph = HealthOf(id);
                if (ph != null) ph.sync___set_value_isShot(false, true);
            }

            // Compared against the current stage before anything changes, so weapons are regeared
            // only when the next stage uses a different weapon.
            bool regear = Mode.Stages[next].Weapon != Stage.Weapon;
            // The grace period covers the countdown plus 0.2 s.
            graceUntil = UnityEngine.Time.time + CountdownTime + 0.2f;

            SendBoard();
            SendEveryone("stage", next, winner, loser, PickVariants());
            if (regear) StartCoroutine(RegearAll(next));
        }

        private void OnStage(ulong from, string[] f)
        {
            if (!FromHost(from) || f.Length < 3 || Over) return;
            // The index is clamped so a bad message cannot index past Mode.Stages.
            int next = Mathf.Clamp(Int(f[0]), 0, Mode.Stages.Length - 1);
            ulong winner = ULong(f[1]);
            ulong loser = ULong(f[2]);
            // Must be computed before stageIndex is assigned, because Stage still refers to the
            // old stage here.
            bool regear = Mode.Stages[next].Weapon != Stage.Weapon;

            stageIndex = next;
            gear.Tuned = Stage.Tuned;
            gear.ShowAlways = Stage.ShowAlways;
            fellSent = false;
            ReadVariants(f.Length > 3 ? f[3] : null);

            // Detaches networked objects before the old arena root is deactivated, so they are not
            // switched off along with it.
            KeepNetworkObjects();
            if (arena.Root != null) arena.Root.SetActive(false);
            if (!BuildStage()) return;
            FirstPersonController player = Game.LocalPlayer;
            if (player == null) return;
            if (Spectating) GoWatch(player);
            else
            {
                // Each player takes a spawn by roster position modulo the spawn count. A local
                // player missing from the roster (IndexOf −1) gets spawn 0.
                SpawnAt(player, Mathf.Max(0, roster.IndexOf(Net.Me)) % Stage.Spawns.Length);
                // After a weapon change, the gun check waits 5 s for the new kit. Otherwise the
                // held gun is reloaded and grabbed again.
                if (regear) nextGunCheck = UnityEngine.Time.time + 5f;
                else { gear.ReloadHeld(); StartCoroutine(Regrab()); }
                gear.ApplyViewmodel(player);
            }
            PlaceOthers();

            StartCountdown();
            if (hud != null)
            {
                string note = winner == Net.Me ? "you won the round" : loser == Net.Me ? "you lost the round" : Game.NameOf(winner) + " won the round";
                hud.Say(note + ", next up " + Stage.Name);
                hud.BoardChanged();
            }
        }

        private void KeepNetworkObjects()
        {
            if (arena == null || arena.Root == null) return;
            foreach (FishNet.Object.NetworkObject net in arena.Root.GetComponentsInChildren<FishNet.Object.NetworkObject>(true))
            {
                Transform parent = net.transform.parent;
                // Only top-level NetworkObjects are moved to the scene root, keeping their world
                // position. Ones nested under another NetworkObject move with their parent.
                if (parent != null && parent.GetComponentInParent<FishNet.Object.NetworkObject>() == null)
                    net.transform.SetParent(null, true);
            }
        }

        private ulong Leader()
        {
            if (Mode.GunGame) return GgLeader();
            ulong best = 0;
            int bestKills = -1;
            bool tied = false;
            foreach (ulong id in roster)
            {
                Line s;
                if (!Board.TryGetValue(id, out s)) continue;
                // A strictly higher count resets the tie flag. Example: kills 3, 5, 5 ends tied
                // and returns 0 for no leader.
                if (s.Kills > bestKills) { bestKills = s.Kills; best = id; tied = false; }
                else if (s.Kills == bestKills) tied = true;
            }
            return tied ? 0UL : best;
        }

        private void EndMatch(ulong winner, int team = 0)
        {
            // Over guards against a second ending. Board is sent before "over" so clients get the
            // final score first.
            if (Over) return;
            overAt = UnityEngine.Time.time;
            foreach (ulong id in roster) SetHealth(id, Mode.Smash ? SmashHealth : MaxHealth);
            SendBoard();
            SendEveryone("over", winner, team);
        }

        private void OnOver(ulong winner, int team)
        {
            // The host has already stamped overAt in EndMatch. Clients stamp it here.
            if (overAt < 0f || !IsHost) overAt = UnityEngine.Time.time;
            bool mineWon = team > 0 ? TeamOf(Net.Me) == team : winner == Net.Me;
            string note = team > 0 ? (mineWon ? "your team wins" : TeamName(team) + " team wins")
                                   : winner == 0 ? "draw" : winner == Net.Me ? "you win" : Game.NameOf(winner) + " wins";
            if (hud != null) hud.Results(note, winner, team);
            // Draws and spectators get the results panel only, with no end sound or CallEnd.
            if ((winner != 0 || team > 0) && roster.Contains(Net.Me))
            {
                Sounds.MatchEnd(mineWon);
                CallEnd(mineWon);
            }
        }

        /// <summary>
        /// ReadTeams clears the table unless at least two distinct teams appear, so teams on means
        /// two or more teams.
        /// </summary>
        public bool TeamsOn => teams.Count > 0;

        public int TeamOf(ulong id) { int t; return teams.TryGetValue(id, out t) ? t : 0; }

        /// <summary>
        /// Team 0 means no team, so teamless players are never on the same team as anyone.
        /// </summary>
        public bool SameTeam(ulong a, ulong b) { return TeamsOn && a != b && TeamOf(a) != 0 && TeamOf(a) == TeamOf(b); }

        public int TeamPick(ulong id)
        {
            int chosen;
            if (teamPicks.TryGetValue(id, out chosen)) return chosen;
            // With no explicit pick, players alternate by their position in the client list, from
            // team 1. A player not in the list gets a team from the client count's parity.
            int i = 0;
            foreach (ClientInstance c in Game.Clients)
            {
                if (c.PlayerSteamID == id) break;
                i++;
            }
            return i % 2 + 1;
        }

        /// <summary>
        /// Example with MaxTeams 4: team 4 wraps to 1.
        /// </summary>
        public void CycleTeam(ulong id) { teamPicks[id] = TeamPick(id) % MaxTeams + 1; }

        private string TeamsFor(ModeDef def, List<ulong> ids)
        {
            // Teams are sent only for smash mode with the teams setting on. The empty string makes
            // ReadTeams clear the teams.
            if (!def.Smash || !Cfg.SmashTeams.Value) return "";
            List<string> parts = new List<string>();
            foreach (ulong id in ids) parts.Add(id.ToString(CultureInfo.InvariantCulture) + ":" + TeamPick(id).ToString(CultureInfo.InvariantCulture));
            return string.Join(",", parts);
        }

        private void ReadTeams(string s)
        {
            teams.Clear();
            if (string.IsNullOrEmpty(s)) return;
            foreach (string part in s.Split(','))
            {
                string[] kv = part.Split(':');
                // Malformed pairs are skipped, and team numbers are clamped into 1..MaxTeams.
                if (kv.Length == 2) teams[ULong(kv[0])] = Mathf.Clamp(Int(kv[1]), 1, MaxTeams);
            }
            if (new System.Collections.Generic.HashSet<int>(teams.Values).Count < 2) teams.Clear();
        }

        public static Color TeamColor(int team)
        {
            switch (team)
            {
                case 1: return new Color(0.38f, 0.62f, 1f);
                case 2: return new Color(1f, 0.82f, 0.32f);
                case 3: return new Color(0.95f, 0.38f, 0.35f);
                case 4: return new Color(0.42f, 0.86f, 0.48f);
                // Teams beyond 4 and team 0 use the plain UI text colour.
                default: return UI.Txt;
            }
        }

        public string TopLine()
        {
            if (Over) return "";
            // Spectators of a rounds match see the first two roster players' scores side by side.
            if (Mode.Rounds && roster.Count >= 2 && Spectating)
            {
                Line a = LineOf(roster[0]), b = LineOf(roster[1]);
                return Game.NameOf(roster[0]) + "  " + a.Kills + " - " + b.Kills + "  " + Game.NameOf(roster[1]) + "   " + Stage.Name;
            }
            if (Mode.Rounds)
            {
                int mine = 0, best = 0;
                foreach (KeyValuePair<ulong, Line> kv in Board)
                {
                    // In rounds mode, your own kills are shown against the best kill count of
                    // anyone else.
                    if (kv.Key == Net.Me) mine = kv.Value.Kills; else best = Mathf.Max(best, kv.Value.Kills);
                }
                return mine + " - " + best + "   " + Stage.Name + "   first to " + killLimit;
            }
            if (Mode.Smash) return Stage.Name + "   " + AliveCount() + " left";
            if (Mode.GunGame) return GgTopLine();
            string top = "";
            if (timeLimit > 0f)
            {
                // The countdown is not counted as played time. Example: 125 s left shows "2:05".
                float elapsed = Mathf.Max(0f, UnityEngine.Time.time - startedAt - CountdownTime);
                int left = Mathf.Max(0, Mathf.CeilToInt(timeLimit - elapsed));
                top = (left / 60) + ":" + (left % 60).ToString("00", CultureInfo.InvariantCulture);
            }
            if (killLimit > 0) top += (top.Length > 0 ? "   " : "") + "first to " + killLimit;
            return top;
        }

        // Bare time left
        public string ClockText()
        {
            if (Over || timeLimit <= 0f) return "";
            float elapsed = Mathf.Max(0f, UnityEngine.Time.time - startedAt - CountdownTime);
            // CeilToInt keeps the clock from showing 0:00 early, so 0.2 s left shows "0:01".
            int left = Mathf.Max(0, Mathf.CeilToInt(timeLimit - elapsed));
            return (left / 60) + ":" + (left % 60).ToString("00", CultureInfo.InvariantCulture);
        }

        public string LimitText()
        {
            if (Mode.Smash) return Mode.Lives + (Mode.Lives == 1 ? " life" : " lives");
            if (Mode.GunGame) return GunGame.Count + " guns";
            return killLimit > 0 ? "first to " + killLimit : "";
        }

        public Line LineOf(ulong id)
        {
            Line s;
            // Unknown ids get a fresh zeroed Line, which is not added to Board.
            return Board.TryGetValue(id, out s) ? s : new Line();
        }

        private int FarSpawn(ulong who)
        {
            List<Vector3> alive = new List<Vector3>();
            foreach (ulong id in roster)
            {
                if (id == who) continue;
                Line s;
                // Only other members whose Line.State is 0 and who have a player body are treated
                // as opponents.
                if (Board.TryGetValue(id, out s) && s.State != 0) continue;
                FirstPersonController fpc = Game.PlayerOf(id);
                if (fpc != null) alive.Add(fpc.transform.position);
            }

            int n = Stage.Spawns.Length;
            float[] score = new float[n];
            List<int> order = new List<int>();
            for (int i = 0; i < n; i++)
            {
                Vector3 w = arena.World(Stage.Spawns[i]);
                float closest = 999f;
                bool seen = false;
                foreach (Vector3 o in alive)
                {
                    closest = Mathf.Min(closest, Vector3.Distance(o, w));
                    if (!seen && Sees(o + Vector3.up * 1.6f, w + Vector3.up * 1.2f)) seen = true;
                }
                // A spawn scores by its distance to the nearest opponent, starting from 999 when
                // there is none. Being seen by any of them costs 1000, so every hidden spawn
                // outranks every visible one.
                score[i] = closest - (seen ? 1000f : 0f);
                order.Add(i);
            }
            order.Sort((x, y) => score[y].CompareTo(score[x]));

            float best = score[order[0]];
            int pool = 1;
            while (pool < order.Count && pool < 3 && score[order[pool]] > best - Mathf.Max(6f, Mathf.Abs(best) * 0.35f) && (score[order[pool]] < -500f) == (best < -500f)) pool++;
            return order[UnityEngine.Random.Range(0, pool)];
        }

        private bool Sees(Vector3 from, Vector3 to)
        {
            Vector3 d = to - from;
            float len = d.magnitude;
            // Points closer than 0.01 count as visible. Only arena colliders block the view, and
            // triggers are ignored.
            if (len < 0.01f) return true;
            foreach (RaycastHit h in Physics.RaycastAll(from, d / len, len, ~0, QueryTriggerInteraction.Ignore))
                if (arena.Owns(h.collider)) return false;
            return true;
        }

        private static PlayerHealth HealthOf(ulong id)
        {
            FirstPersonController fpc = Game.PlayerOf(id);
            return fpc != null ? fpc.GetComponent<PlayerHealth>() : null;
        }

        private static void SetHealth(ulong id, float hp)
        {
            PlayerHealth ph = HealthOf(id);
            if (ph == null) return;
            // Setting an equal value does not fire the watcher (FishNet skips equal syncs)
            if (ph.sync___get_value_health() == hp) ph.sync___set_value_health(hp - 0.001f, true);
            // fullHealth is updated as well, so the new value also becomes the player's maximum.
            ph.sync___set_value_health(hp, true);
            ph.fullHealth = hp;
        }

        public void ApplyViewmodelSetting()
        {
            if (Active) gear.ApplyViewmodel(Game.LocalPlayer);
        }

        public void RetuneWeapons()
        {
            gear.Retune();
            // Destroyed weapons are pruned before reapplying gore, volume and mute settings to the
            // rest.
            tended.RemoveWhere(w => w == null);
            foreach (Weapon w in tended) { Gear.Bloodless(w); Gear.SetVolume(w); MuteIfEnemy(w); }
        }

        public bool IsDuelGun(Weapon w)
        {
            if (w == null || arena == null) return false;
            if (gear.Holds(w)) return true;
            // A weapon counts if the local gear holds it, it is one of the spawned guns, or it is
            // in any host kit.
            foreach (GameObject go in guns.Values) if (go != null && go == w.gameObject) return true;
            foreach (GameObject[] kit in hostKits.Values)
                foreach (GameObject go in kit) if (go != null && go == w.gameObject) return true;
            return false;
        }

        public bool TunedGun(Weapon w)
        {
            // A tagged gun kind decides on its own. In smash mode, the host's kind table decides.
            // Otherwise the stage setting applies.
            if (GunTags.TryKind(w, out GunKind k)) return !Scenarios.Vanilla(k);
            if (Mode.Smash)
            {
                GunKind smk;
                return hostKinds.TryGetValue(w.gameObject, out smk) && !Scenarios.Vanilla(smk);
            }
            return Stage.Tuned;
        }

        private void OnAccuracy(ulong from, string[] f)
        {
            if (!IsHost || f.Length < 2) return;
            Line s;
            if (!Board.TryGetValue(from, out s)) return;
            // Reported counts are clamped so hits never exceed shots. Up to four per-gun pairs
            // arrive as '_'-separated lists.
            s.Shots = Mathf.Max(0, Int(f[0]));
            s.Hits = Mathf.Clamp(Int(f[1]), 0, s.Shots);
            if (f.Length > 3)
            {
                string[] shot = f[2].Split('_'), hit = f[3].Split('_');
                for (int i = 0; i < 4 && i < shot.Length && i < hit.Length; i++)
                {
                    s.GunShots[i] = Mathf.Max(0, Int(shot[i]));
                    s.GunHits[i] = Mathf.Clamp(Int(hit[i]), 0, s.GunShots[i]);
                }
            }
            // A board update is scheduled 0.5 s ahead only when none is already pending, so bursts
            // of reports are sent as one.
            if (boardDirtyAt < 0f) boardDirtyAt = UnityEngine.Time.time + 0.5f;
        }
    }
}
