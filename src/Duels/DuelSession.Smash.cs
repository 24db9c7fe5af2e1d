/*
 * Runs a knockback-percentage match. The host checks each reported hit, raises the victim's
 * percent, turns the gun's Knockback values into a launch vector and sends it to the victim, who
 * applies it in OnKnock. Host knockouts take a life, credit the last recent hitter and broadcast
 * "down". HostSmashTick revives downed players after their delay, and CheckSmashWinner ends the
 * match once one player or team is left. The local player's rockets are hidden near the camera and
 * shown again once away; a separate Rocket record is stepped by TickRockets, and pose messages
 * feed per-player prediction and easing of remote players.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace Cymerio.Duels
{
	internal sealed partial class DuelSession : MonoBehaviour
	{
        /// <summary>
        /// Host handler for a hit report. The fields are victim id, gun kind, pellet count and
        /// direction x, y, z, then an optional lift and an optional flag. The percent and knockback
        /// decided here are sent back to the shooter as "kn" and to the victim as "kb".
        /// </summary>
        private void OnSmashHit(ulong from, string[] f)
        {
            // Reports are dropped on clients, outside smash mode, after the match ends, during the
            // grace period, or when they have fewer than the six required fields.
            if (!IsHost || !Mode.Smash || Over || Time.time < graceUntil || f.Length < 6) return;
            ulong victim = ULong(f[0]);
            AimTrainer.GunKind kind = (AimTrainer.GunKind)Int(f[1]);
            // Clamping to 1..30 bounds how much one report can add, because pellets multiply both
            // the percent gain and the shotgun knockback.
            int pellets = Mathf.Clamp(Int(f[2]), 1, 30);
            Vector3 dir = new Vector3(Float(f[3]), Float(f[4]), Float(f[5]));
            Line shooterLine;
            Line target;
            // Only a live shooter (State 0) hitting a different, live, non-team victim counts, and
            // a victim still inside its post-respawn immunity window is skipped.
            if (victim == from || !Board.TryGetValue(from, out shooterLine) || shooterLine.State != 0
                || SameTeam(from, victim)
                || !Board.TryGetValue(victim, out target) || target.State != 0
                || immuneUntil.TryGetValue(victim, out float imm) && Time.time < imm)
            {
                return;
            }
            Knockback kb = KnockOf(kind);
            // Guns with no positive gain, or guns not in Kit, deal nothing.
            if (kb.Gain <= 0f || Array.IndexOf(Kit, kind) < 0) return;
            float spend = Spend(from, 1f, 16f, 6f);
            // When Spend yields less than 1, the hit is ignored before any state changes.
            if (spend < 1f) return;
            // Lift defaults to 1 and is clamped to 0.05..1 when sent. The Smith/Kusma flag below
            // can raise it to 1.25.
            float lift = f.Length > 6
                ? Mathf.Clamp(Float(f[6]), 0.05f, 1f)
                : 1f;
            if ((kind == AimTrainer.GunKind.Smith || kind == AimTrainer.GunKind.Kusma) && f.Length > 7 && Int(f[7]) == 1)
            {
                lift *= 1.25f;
            }
            // Example: Gain 2, 8 pellets, lift 1 adds 16 percent. The total is capped at 999.
            float add = kb.Gain * pellets * lift;
            target.Pct = Mathf.Min(999f, target.Pct + add);
            int gun = GunIndex(kind);
            // lastGun remembers the victim's most recent gun so HostKnockedOut can credit a
            // knockout to that gun slot.
            if (gun >= 0) { shooterLine.GunDealt[gun] += add; lastGun[victim] = gun; }
            // Uses the percent after this hit's gain. Example: Base 1, Growth 0.02, Pct 50 gives
            // 2, which is multiplied by the pellet count only for the shotgun and then by lift.
            float ko = (kb.Base + kb.Growth * target.Pct)
                * (kind == AimTrainer.GunKind.Shotgun ? pellets : 1) * lift;
            // The MaxKnock cap applies before the Kusma factor, so an airborne Kusma hit can reach
            // 1.5 times MaxKnock, while a grounded one is halved.
            ko = Mathf.Min(MaxKnock, ko);
            bool airborne = kind == AimTrainer.GunKind.Kusma && !onGround.Contains(victim);
            if (kind == AimTrainer.GunKind.Kusma)
            {
                ko *= airborne ? 1.5f : 0.5f;
            }
            // Only the horizontal part of the reported direction is used. If it is too short, the
            // shooter-to-victim offset takes its place, and Vector3.forward is the last fallback.
            Vector3 away = new Vector3(dir.x, 0f, dir.z);
            if (away.sqrMagnitude < 0.01f)
            {
                FirstPersonController sp = Game.PlayerOf(from), tp = Game.PlayerOf(victim);
                if (sp != null && tp != null) away = tp.transform.position - sp.transform.position;
                away.y = 0f;
            }
            if (away.sqrMagnitude < 0.0001f) away = Vector3.forward;
            away = away.normalized;
            // The horizontal push is 0.9·ko; upward lift of 0.55·ko is added only from ko 2.5.
            // Example: ko 4 gives 3.6 sideways and 2.2 up, and ko 2 gives no lift.
            Vector3 push = away * ko * 0.9f + Vector3.up * (ko >= 2.5f ? ko * 0.55f : 0f);
            // The shooter and time are kept so a knockout within 8 seconds credits this shooter.
            lastHit[victim] = new KeyValuePair<ulong, float>(from, Time.time);
            var inv = CultureInfo.InvariantCulture;
            Net.Send(from, "kn", victim, ko.ToString("0.##", inv));
            // A cap of 0 tells OnKnock to use the uncapped launch. Kusma hits send 9.
            float cap = kind == AimTrainer.GunKind.Kusma ? 9f : 0f;
            Net.Send(victim, "kb",
                push.x.ToString("0.###", inv), push.y.ToString("0.###", inv),
                push.z.ToString("0.###", inv), target.Pct.ToString("0.#", inv),
                cap.ToString("0.##", inv));
            // The board refresh is scheduled 0.15 s out but only ever moved earlier, so a steady
            // stream of hits cannot keep postponing it.
            if (boardDirtyAt < 0f || boardDirtyAt > Time.time + 0.15f)
                boardDirtyAt = Time.time + 0.15f;
        }
        /// <summary>
        /// Victim side of "kb": only host messages are accepted, and the host's percent overwrites
        /// the local one so both agree.
        /// </summary>
        private void OnKnock(ulong from, string[] f)
        {
            if (!FromHost(from) || f.Length < 4 || !Mode.Smash || SmashDown) return;
            FirstPersonController p = Game.LocalPlayer;
            if (p == null) return;
            Vector3 push = new Vector3(Float(f[0]), Float(f[1]), Float(f[2]));
            // A message with only four fields has no cap and gets the uncapped launch.
            float cap = f.Length > 4 ? Float(f[4]) : 0f;
            if (cap > 0f) Knock.LaunchCapped(p, push, cap);
            else Knock.Launch(p, push, false);
            if (Board.TryGetValue(Net.Me, out Line me)) me.Pct = Float(f[3]);
            lastKbAt = Time.time;
            if (hud != null) hud.BoardChanged();
        }
        /// <summary>
        /// Returns true when smash handles this projectile, which includes just letting it keep
        /// flying. Returns false to leave it to the game. Shots from other players outside the
        /// arena space are not taken over.
        /// </summary>
        public bool SmashProjectile(PredictedProjectile proj)
        {
            if (!SmashActive || proj == null || !proj.enabled) return false;
            Weapon weapon = proj.weapon;
            bool ownWeapon = weapon != null && gear.Holds(weapon);
            bool ownShot = ownWeapon || FromMember(proj);
            if (!ownShot && !InArenaSpace(proj.transform.position)) return false;
            try
            {
                Vector3 pos = proj.transform.position;
                if (ownWeapon) RevealWhenAway(proj, pos);
                // Projectile internals are read through reflection fields. When a field is absent,
                // a default is used: passed 1, mask -1 (all layers), radius 0.2.
                float passed = ProjPassed != null ? (float)ProjPassed.GetValue(proj) : 1f;
                // Very early in flight nothing is tested, which keeps the rocket from colliding at
                // the muzzle.
                if (passed < 0.05f) return true;
                GameObject root = ProjRoot != null ? ProjRoot.GetValue(proj) as GameObject : null;
                GameObject gun = ProjGun != null ? ProjGun.GetValue(proj) as GameObject : null;
                int mask = ProjMask != null ? ((LayerMask)ProjMask.GetValue(proj)).value : -1;
                float radius = Mathf.Max(0.2f, ProjRadius != null ? (float)ProjRadius.GetValue(proj) : 0.2f);
                bool hitsBody = false;
                // Player bodies are tested first, with triggers included. A body only stops the
                // rocket if it belongs to a roster member in State 0, so downed or unknown players
                // are passed through.
                int n = Physics.OverlapSphereNonAlloc(pos, 0.2f, nearBuf, BodyLayer,
                    QueryTriggerInteraction.Collide);
                for (int i = 0; i < n && !hitsBody; i++)
                {
                    Collider col = nearBuf[i];
                    // Colliders under the projectile's own root or its gun are never counted as
                    // hits.
                    if (Owned(col, root, gun)) continue;
                    PlayerHealth ph = col.GetComponentInParent<PlayerHealth>();
                    if (ph != null && Member(ph) != 0UL && LineOf(Member(ph)).State == 0) hitsBody = true;
                }
                if (!hitsBody)
                {
                    // The world test uses the projectile's own mask and a radius of at least 0.2.
                    // It skips anything with PlayerHealth, since players were decided in the pass
                    // above.
                    n = Physics.OverlapSphereNonAlloc(pos, radius, nearBuf, mask,
                        QueryTriggerInteraction.Ignore);
                    for (int i = 0; i < n; i++)
                    {
                        Collider col = nearBuf[i];
                        if (Owned(col, root, gun)) continue;
                        if (col.GetComponentInParent<PlayerHealth>() != null) continue;
                        hitsBody = true;
                        break;
                    }
                }
                if (!hitsBody) return true;
                // On a hit, the projectile is disabled and hidden, and its sound plays at 17% of
                // current gun volume. The object lives 3 more seconds so the sound can finish.
                proj.enabled = false;
                GameObject graph = ProjGraph != null ? ProjGraph.GetValue(proj) as GameObject : null;
                if (graph != null) graph.SetActive(false);
                AudioSource aud = ProjAudio != null ? ProjAudio.GetValue(proj) as AudioSource : null;
                if (aud != null)
                {
                    aud.volume = Gear.GunVolumeNow() * 0.17f;
                    aud.Play();
                }
                UnityEngine.Object.Destroy(proj.gameObject, 3f);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Smash rocket: " + e.Message);
                // For someone else's shot, a failure hands the projectile back to the game. The
                // local player's own shot is disabled and destroyed at once.
                if (!ownShot) return false;
                try
                {
                    proj.enabled = false;
                    UnityEngine.Object.Destroy(proj.gameObject);
                }
                catch { }
            }
            return true;
        }
        /// <summary>
        /// Hides the local player's newly made rocket by turning off only the renderers and lights
        /// that were on, remembering them in veiled so RevealWhenAway restores exactly those. The
        /// projectile is also pulled back 1.1 units along its facing.
        /// </summary>
        public void SmashRocketMade(PredictedProjectile proj, GameObject gun)
        {
            if (!SmashActive || proj == null || gun == null) return;
            Weapon weapon = gun.GetComponent<Weapon>();
            if (weapon == null || !gear.Holds(weapon)) return;
            List<Renderer> renderers = new List<Renderer>();
            List<Light> lights = new List<Light>();
            foreach (Renderer r in proj.GetComponentsInChildren<Renderer>(true))
            {
                if (r.forceRenderingOff) continue;
                r.forceRenderingOff = true;
                renderers.Add(r);
            }
            foreach (Light l in proj.GetComponentsInChildren<Light>(true))
            {
                if (!l.enabled) continue;
                l.enabled = false;
                lights.Add(l);
            }
            // Iterates over a copy of the keys because removing from the dictionary while
            // enumerating it would throw. Destroyed projectiles compare equal to null and are
            // pruned here.
            foreach (PredictedProjectile old in new List<PredictedProjectile>(veiled.Keys))
            {
                if (old == null) veiled.Remove(old);
            }
            veiled[proj] = new KeyValuePair<List<Renderer>, List<Light>>(renderers, lights);
            proj.transform.position -= proj.transform.forward * 1.1f;
        }
        /// <summary>
        /// Uses two squared-distance thresholds from the local camera. Past 1.2 m (1.44), trails
        /// and particles are cleared so they do not streak from the hand, and the renderers come
        /// back. Past 2.5 m (6.25), the lights come back and the entry is dropped. With no camera,
        /// the distance is MaxValue and both steps happen at once.
        /// </summary>
        private void RevealWhenAway(PredictedProjectile proj, Vector3 pos)
        {
            if (!veiled.TryGetValue(proj, out KeyValuePair<List<Renderer>, List<Light>> aura)) return;
            FirstPersonController lp = Game.LocalPlayer;
            Camera cam = lp != null ? lp.playerCamera : null;
            float d = cam != null ? (pos - cam.transform.position).sqrMagnitude : float.MaxValue;
            // out of the player's hands
            if (d < 1.44f) return;
            if (aura.Key.Count > 0)
            {
                foreach (TrailRenderer tr in proj.GetComponentsInChildren<TrailRenderer>(true))
                    tr.Clear();
                foreach (ParticleSystem ps in proj.GetComponentsInChildren<ParticleSystem>(true))
                    ps.Clear(true);
                foreach (Renderer r in aura.Key)
                    if (r != null) r.forceRenderingOff = false;
                // Emptying the renderer list keeps later calls from clearing trails again while
                // waiting for the light distance.
                aura.Key.Clear();
            }
            if (d < 6.25f) return;
            veiled.Remove(proj);
            foreach (Light l in aura.Value)
                if (l != null) l.enabled = true;
        }
        /// <summary>
        /// Returns the fallback for a missing field, a null object, or any read or cast failure.
        /// </summary>
        private static T Get<T>(FieldInfo f, object o, T fallback) { try { return f != null && o != null ? (T)f.GetValue(o) : fallback; } catch { return fallback; } }
        /// <summary>
        /// Counts the shot in slot 3, the rocket slot of gunShots. It then builds a simulated
        /// Rocket from the launcher's projectile: with the drag flag, speed comes from launcher
        /// force (default 12), otherwise from projectile speed (default 40). Any speed under 1
        /// becomes 40.
        /// </summary>
        public void SmashRocketFired(DualLauncher w, Vector3 from, Vector3 dir)
        {
            if (!SmashActive || w == null || !gear.Holds(w) || GunTags.KindOf(w) != AimTrainer.GunKind.Rocket || SmashDown) return;
            shots++;
            gunShots[3]++;
            PredictedProjectile shot = Get<PredictedProjectile>(LauncherProjectile, w, null);
            Rocket rl = new Rocket { Pos = from, Dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.forward };
            rl.Drag = Get(ProjPhysics, shot, false);
            rl.Speed = rl.Drag ? Get(LauncherForce, w, 12f) : Get(ProjSpeed, shot, 40f);
            if (rl.Speed < 1f) rl.Speed = 40f;
            rl.Friction = Get(ProjFriction, shot, 0f);
            rl.Falls = Get(ProjUseGravity, shot, false);
            rl.Grav = Get(ProjGravStart, shot, 0f);
            rl.GravRate = Get(ProjGravity, shot, 0f);
            // The first step covers 1.1 units along the direction. The rocket is only kept for
            // ticking if Fly reports it did not finish on that step.
            if (!Fly(rl, rl.Dir * 1.1f)) rockets.Add(rl);
        }
        /// <summary>
        /// Walks backwards so RemoveAt does not skip the next entry. Rockets older than 6 seconds,
        /// or present after the match ends, are dropped.
        /// </summary>
        private void TickRockets()
        {
            if (rockets.Count == 0) return;
            float dt = Time.deltaTime;
            for (int i = rockets.Count - 1; i >= 0; i--)
            {
                Rocket k = rockets[i];
                k.Age += dt;
                if (k.Age > 6f || Over) { rockets.RemoveAt(i); continue; }
                // Drag lowers speed linearly by Friction per second and stops at 0.
                if (k.Drag) k.Speed = Mathf.Max(0f, k.Speed - k.Friction * dt);
                Vector3 go = k.Dir * k.Speed * dt;
                // Fall speed builds up over time. Example: GravRate 10 and dt 0.1 give Grav 1, so
                // the rocket drops 0.1 this step.
                if (k.Falls) { k.Grav += k.GravRate * dt; go -= Vector3.up * k.Grav * dt; }
                if (Fly(k, go)) rockets.RemoveAt(i);
            }
        }
        private static bool Owned(Collider c, GameObject root, GameObject gun)
        {
            // && binds tighter than ||, so this is true when either a non-null root or a non-null
            // gun contains the collider.
            return root != null && c.transform.IsChildOf(root.transform) || gun != null && c.transform.IsChildOf(gun.transform);
        }
        /// <summary>
        /// Returns the point nearest to `at` on a body capsule with a vertical axis from 0.4 to 1.5
        /// above the feet and a radius of 0.4. Example: feet at the origin and at (1,1,0) give axis
        /// point (0,1,0) and result (0.4,1,0).
        /// </summary>
        private static Vector3 NearestOnBody(Vector3 feet, Vector3 at)
        {
            Vector3 low = feet + Vector3.up * 0.4f;
            Vector3 high = feet + Vector3.up * 1.5f;
            Vector3 axis = low + Vector3.Project(at - low, Vector3.up);
            if (axis.y < low.y) axis = low;
            if (axis.y > high.y) axis = high;
            Vector3 delta = at - axis;
            return delta.magnitude <= 0.4f ? at : axis + delta.normalized * 0.4f;
        }
        /// <summary>
        /// Host-side knockout, applied only to a line still in play. The death and lost life are
        /// counted first. The killer is the last hitter within 8 seconds, and 0 means nobody.
        /// </summary>
        private void HostKnockedOut(ulong id)
        {
            if (Over || !Board.TryGetValue(id, out Line v) || v.State != 0) return;
            v.Deaths++;
            v.Lives = Mathf.Max(0, v.Lives - 1);
            ulong killer = lastHit.TryGetValue(id, out KeyValuePair<ulong, float> h)
                && Time.time - h.Value < 8f ? h.Key : 0;
            if (killer != 0 && killer != id && Board.TryGetValue(killer, out Line k))
            {
                k.Kills++;
                // The gun slot is range-checked to 0..3 before it indexes GunKos.
                if (lastGun.TryGetValue(id, out int g) && g >= 0 && g < 4) k.GunKos[g]++;
            }
            Feed(killer != 0 && killer != id
                ? FeedName(id, true) + " was knocked out by " + FeedName(killer, false)
                : FeedName(id, true) + " fell");
            // With lives left the player goes to State 1 and waits for HostSmashTick; at 0 lives
            // the player goes to State 2 and stays out.
            v.State = v.Lives > 0 ? 1 : 2;
            v.Pct = 0f;
            downUntil[id] = Time.time + RespawnDelay;
            // Clearing the last hit keeps an old hit from crediting the next knockout.
            lastHit.Remove(id);
            SendEveryone("down", id, killer, v.Lives);
            SendBoard();
            CheckSmashWinner();
        }
        /// <summary>
        /// Revives each State 1 player whose downUntil time has passed. The player returns to State
        /// 0 at 0 percent with immunity and health restored. A far spawn and a random variant 0..2
        /// are picked (the int Range upper bound is exclusive), and the player, everyone else and
        /// the board are told.
        /// </summary>
        private void HostSmashTick()
        {
            if (Over) return;
            for (int i = 0; i < roster.Count; i++)
            {
                ulong id = roster[i];
                if (Board.TryGetValue(id, out Line v) && v.State == 1
                    && downUntil.TryGetValue(id, out float t) && Time.time >= t)
                {
                    v.State = 0;
                    v.Pct = 0f;
                    immuneUntil[id] = Time.time + Immunity;
                    PlayerHealth ph = HealthOf(id);
                    if (ph != null) ph.sync___set_value_health(SmashHealth, true);
                    int spawn = FarSpawn(id);
                    int variant = UnityEngine.Random.Range(0, 3);
                    Net.Send(id, "spawn", spawn, 0, Immunity, variant);
                    SendEveryone("at", id, spawn, variant);
                    SendEveryone("shield", id, SpawnShield);
                    SendBoard();
                }
            }
        }
        /// <summary>
        /// Counts players with lives left, which includes those downed but waiting to respawn.
        /// </summary>
        public int AliveCount()
        {
            int n = 0;
            foreach (ulong id in roster)
            {
                if (LineOf(id).Lives > 0) n++;
            }
            return n;
        }
        /// <summary>
        /// The winner is the last living roster member in iteration order, or 0 when nobody is
        /// alive.
        /// </summary>
        private void CheckSmashWinner()
        {
            if (Over || !Mode.Smash) return;
            ulong last = 0;
            int alive = 0;
            HashSet<int> teams = new HashSet<int>();
            foreach (ulong id in roster)
            {
                if (LineOf(id).Lives <= 0) continue;
                alive++;
                last = id;
                teams.Add(TeamOf(id));
            }
            // With teams, the match ends once living players span at most one team. The team is 0
            // if none is left.
            if (TeamsOn)
            {
                if (teams.Count <= 1)
                {
                    EndMatch(alive > 0 ? last : 0, teams.Count == 1 ? TeamOf(last) : 0);
                }
                return;
            }
            if (alive <= 1)
            {
                EndMatch(alive == 1 ? last : 0, 0);
            }
        }
        /// <summary>
        /// Client mirror of HostKnockedOut. The host's lives count is taken as is and sets the
        /// state, and the local player switches to watching with kits hidden.
        /// </summary>
        private void OnDown(ulong from, string[] f)
        {
            if (!FromHost(from) || f.Length < 3) return;
            ulong id = ULong(f[0]), killer = ULong(f[1]);
            int lives = Int(f[2]);
            if (Board.TryGetValue(id, out Line v))
            {
                v.State = lives > 0 ? 1 : 2;
                v.Lives = lives;
                v.Pct = 0f;
            }
            CallDown(id, killer, lives);
            if (id == Net.Me)
            {
                localDown = true;
                FirstPersonController p = Game.LocalPlayer;
                if (p != null) GoWatch(p);
                HideKits(true);
            }
            if (hud != null)
            {
                // by is null when there is no killer or the player knocked themselves out, which
                // selects the "fell" wording.
                string by = killer == 0 || killer == id ? null : killer == Net.Me ? "you" : ShownName(killer);
                if (id == Net.Me)
                {
                    hud.Say(lives > 0 ? (by != null ? "knocked out by " + by : "you fell") + ", back in 3" : "out of lives, you're spectating");
                }
                else if (killer == Net.Me)
                {
                    hud.Say("you knocked out " + ShownName(id) + (lives > 0 ? "" : ", they're out"));
                }
                else
                {
                    hud.Say(ShownName(id) + (by != null ? " knocked out by " + by : " fell") + (lives > 0 ? "" : ", out"));
                }
                hud.BoardChanged();
            }
        }
        /// <summary>
        /// Forces the HUD on for the given player, or restores it.
        /// </summary>
        private static void SmashHud(bool on, FirstPersonController p = null)
        {
            if (on) HudLock.Force(p);
            else HudLock.Restore();
        }
		/// <summary>
		/// Returns "out" after the last life and an empty string while down. Otherwise the text is
		/// cached and rebuilt only when the rounded percent changes. Example: 12.6 rounds to 13 and
		/// gives "13%".
		/// </summary>
		public string PctText
		{
			get
			{
				Line me = LineOf(Net.Me);
				if (me.State == 2) return "out";
				if (SmashDown) return "";
				int whole = Mathf.RoundToInt(me.Pct);
				if (whole != pctShown || pctStr == null)
				{
					pctShown = whole;
					pctStr = whole.ToString(CultureInfo.InvariantCulture) + "%";
				}
				return pctStr;
			}
		}
        public static Color PctColor(float pct)
        {
            return Ramp(PctStops, PctAt, pct);
        }
        private bool NetcodeMode { get { return false; } }
        /// <summary>
        /// "pg" pings are echoed back as "pr" carrying the sender's own timestamp, so the round
        /// trip is measured on one clock.
        /// </summary>
        private void NetcodeAwake()
        {
            Net.On("ps", OnPose);
            Net.On("pg", (from, f) => { if (f.Length > 0) Net.SendFast(from, "pr", new[] { f[0] }); });
            Net.On("pr", (from, f) =>
            {
                if (f.Length < 1 || !remotePoses.TryGetValue(from, out RemotePose rp)) return;
                // Samples that are negative or over 1 second are discarded.
                float rtt = (float)(Time.realtimeSinceStartupAsDouble - double.Parse(f[0], CultureInfo.InvariantCulture));
                if (rtt < 0f || rtt > 1f) return;
                // The first sample is taken as is. Lower samples blend in at 50% and higher ones
                // at 10%, so the estimate drops fast and rises slowly. Example: 0.1 with 0.06
                // gives 0.08, and 0.1 with 0.2 gives 0.11.
                rp.Rtt = rp.Rtt <= 0f ? rtt : rtt < rp.Rtt ? Mathf.Lerp(rp.Rtt, rtt, 0.5f) : Mathf.Lerp(rp.Rtt, rtt, 0.1f);
            });
        }
        private void SendPose(FirstPersonController p)
        {
            if (!NetcodeMode || p == null) return;
            TellNetcode();
            if (Spectating) return;
            double now = Time.realtimeSinceStartupAsDouble;
            if (now >= nextPing)
            {
                // A ping goes to the send list every half second.
                nextPing = now + 0.5;
                var pg = new[] { now.ToString("0.0000", CultureInfo.InvariantCulture) };
                foreach (ulong id in SendList()) { if (id != Net.Me) Net.SendFast(id, "pg", pg); }
            }
            if (now < nextPose) return;
            // Keeps a steady cadence. After a stall, the schedule restarts near the present
            // instead of sending once for every missed interval.
            nextPose = Math.Max(nextPose + PoseInterval, now - PoseInterval);
            Vector3 pos = arena.Local(p.transform.position);
            Vector3 vel = p.characterController != null ? p.characterController.velocity : Vector3.zero;
            float yaw = p.transform.eulerAngles.y;
            float dt = Time.time - lastYawAt;
            // A turn rate is only computed over a gap of 1–100 ms. DeltaAngle handles wrap, so
            // 350° to 10° counts as +20°.
            float rate = dt > 0.001f && dt < 0.1f ? Mathf.DeltaAngle(lastYaw, yaw) / dt : 0f;
            lastYaw = yaw;
            lastYawAt = Time.time;
            var inv = CultureInfo.InvariantCulture;
            // Order: sequence, send time, arena-local position, velocity, yaw and turn rate
            // clamped to ±2000, which matches what OnPose reads.
            var pv = new[] {
                poseSeq++.ToString(inv), now.ToString("0.0000", inv),
                pos.x.ToString("0.###", inv), pos.y.ToString("0.###", inv), pos.z.ToString("0.###", inv),
                vel.x.ToString("0.##", inv), vel.y.ToString("0.##", inv), vel.z.ToString("0.##", inv),
                yaw.ToString("0.#", inv), Mathf.Clamp(rate, -2000f, 2000f).ToString("0", inv) };
            foreach (ulong id in SendList()) { if (id != Net.Me) Net.SendFast(id, "ps", pv); }
        }
        /// <summary>
        /// Keeps up to 8 time-sorted snapshots per remote player and turns the gap between the
        /// position on screen and the new prediction into an easing offset.
        /// </summary>
        private void OnPose(ulong from, string[] f)
        {
            if (!NetcodeMode || f.Length < 9 || from == Net.Me || !roster.Contains(from)) return;
            int seq = Int(f[0]);
            if (!remotePoses.TryGetValue(from, out RemotePose r)) r = remotePoses[from] = new RemotePose();
            // Old or repeated sequence numbers are dropped unless they are 1000 or more behind,
            // which is taken as the counter starting over.
            if (seq <= r.LastSeq && r.LastSeq - seq < 1000) return;
            r.LastSeq = seq;
            double sent = double.Parse(f[1], CultureInfo.InvariantCulture);
            double recv = Time.realtimeSinceStartupAsDouble;
            double sample = recv - sent;
            // The clock offset tracks the smallest one-way sample. The stored value may creep up
            // 0.002 s per second since the last packet so it can follow drift.
            if (r.Offset == double.MaxValue) r.Offset = sample; else r.Offset = Math.Min(r.Offset + (recv - r.LastRecv) * 0.002, sample);
            r.LastRecv = recv;
            PoseSnap s = new PoseSnap { T = sent, Pos = new Vector3(Float(f[2]), Float(f[3]), Float(f[4])),
                Vel = new Vector3(Float(f[5]), Float(f[6]), Float(f[7])), Yaw = Float(f[8]),
                YawRate = f.Length > 9 ? Float(f[9]) : 0f };
            // Taken before the snapshot lands, so the correction is measured against the render that is actually on screen
            bool seen = r.ShownAt >= 0 && recv - r.ShownAt < 0.25;
            Vector3 oldPos = r.Shown;
            float oldYaw = r.ShownYaw;
            r.Snaps.Add(s);
            r.Snaps.Sort((a, b) => a.T.CompareTo(b.T));
            while (r.Snaps.Count > 8) r.Snaps.RemoveAt(0);
            if (seen && Predict(r, out Vector3 np, out float ny))
            {
                Vector3 off = oldPos - np;
                float dist = off.magnitude;
                // A jump like that is a teleport, not an error to ease off
                if (dist > TeleportDist) { r.Ease = Vector3.zero; r.EaseYaw = 0f; return; }
                r.Ease = off;
                r.EaseYaw = Mathf.DeltaAngle(ny, oldYaw);
                // Ease time grows from EaseTime toward EaseTimeBig as the error goes from 0.5 to
                // 4.5 units.
                r.EaseTime = Mathf.Lerp(EaseTime, EaseTimeBig, Mathf.Clamp01((dist - 0.5f) / 4f));
            }
        }
        /// <summary>
        /// Convenience overload that discards the newest snapshot position.
        /// </summary>
        private static bool Predict(RemotePose r, out Vector3 pos, out float yaw)
        {
            return Predict(r, out pos, out yaw, out Vector3 _);
        }
        /// <summary>
        /// Extrapolates from the newest snapshot to the sender's clock now plus half the round
        /// trip, or 0.03 s with no RTT yet. Returns false only with no snapshots.
        /// </summary>
        private static bool Predict(RemotePose r, out Vector3 pos, out float yaw, out Vector3 from)
        {
            pos = from = Vector3.zero; yaw = 0f;
            if (r.Snaps.Count == 0) return false;
            double now = Time.realtimeSinceStartupAsDouble;
            float reach = r.Rtt > 0f ? r.Rtt * 0.5f : 0.03f;
            double atTime = now - r.Offset + reach;
            PoseSnap s = r.Snaps[r.Snaps.Count - 1];
            from = s.Pos;
            // A snapshot that is stale or out of order would send a doll flying the way it was last heard
            float age = Mathf.Clamp((float)(atTime - s.T), 0f, MaxAhead);
            // Gravity, once the rate across the gap says there is one: a doll that drops is then
            // predicted to go on dropping, instead of floating over a fall until the next snapshot.
            float g = 0f;
            if (r.Snaps.Count >= 2 && Mathf.Abs(s.Vel.y) > 0.5f)
            {
                PoseSnap prev = r.Snaps[r.Snaps.Count - 2];
                float span = (float)(s.T - prev.T);
                // Gravity is estimated from the change in vertical velocity over a 5–100 ms gap
                // and clamped to -60..0. Example: -4 to -5 over 0.05 s gives -20.
                if (span > 0.005f && span < 0.1f) g = Mathf.Clamp((s.Vel.y - prev.Vel.y) / span, -60f, 0f);
            }
            Vector3 lead = s.Vel * age + Vector3.up * (0.5f * g * age * age);
            // Any lead longer than 2.5 units is rescaled to MaxLead.
            if (lead.sqrMagnitude > 6.25f) lead = lead.normalized * MaxLead;
            pos = s.Pos + lead;
            // Yaw is extrapolated for at most 0.08 s, with the rate clamped to ±1500.
            yaw = s.Yaw + Mathf.Clamp(s.YawRate, -1500f, 1500f) * Mathf.Min(age, 0.08f);
            return true;
        }
        /// <summary>
        /// Places each remote player at the eased prediction, limited by Unblocked from the last
        /// snapshot position.
        /// </summary>
        private void ApplyPoses()
        {
            if (!NetcodeMode) return;
            if (remotePoses.Count == 0) return;
            if (!matchNetcode) return;
            bool moved = false;
            // Easing decays once per frame even if this runs several times a frame. Example: dt
            // 0.016 and EaseTime 0.1 give k ≈ 0.85.
            bool decays = easedFrame != Time.frameCount;
            easedFrame = Time.frameCount;
            double now = Time.realtimeSinceStartupAsDouble;
            foreach (KeyValuePair<ulong, RemotePose> kv in remotePoses)
            {
                RemotePose r = kv.Value;
                if (decays)
                {
                    float k = Mathf.Exp(-Time.unscaledDeltaTime / Mathf.Max(0.01f, r.EaseTime));
                    r.Ease *= k;
                    r.EaseYaw *= k;
                }
                if (kv.Key == Net.Me) continue;
                FirstPersonController other = Game.PlayerOf(kv.Key);
                if (other == null) continue;
                // With stale data or no prediction, the player's actual position is recorded as
                // shown, so the next snapshot eases from there.
                if (now - r.LastRecv > StaleAfter || !Predict(r, out Vector3 target, out float yaw, out Vector3 from))
                {
                    r.Shown = arena.Local(other.transform.position);
                    r.ShownYaw = other.transform.eulerAngles.y;
                    r.ShownAt = now;
                }
                else
                {
                    Vector3 resolved = Unblocked(other, arena.World(from), arena.World(target + r.Ease));
                    float resolvedYaw = yaw + r.EaseYaw;
                    other.transform.SetPositionAndRotation(resolved, Quaternion.Euler(0f, resolvedYaw, 0f));
                    r.Shown = arena.Local(resolved);
                    r.ShownYaw = resolvedYaw;
                    r.ShownAt = now;
                    moved = true;
                }
            }
            // a moved doll keeps its collider where it was until the physics world is told
            if (moved) Physics.SyncTransforms();
        }
	}
}
