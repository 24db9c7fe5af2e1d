/*
 * Turns scoreboard changes and knockout events into announcer callouts for the local player:
 * streaks, multi-kills, lead changes, frag-limit warnings and a one-minute warning. TickCallouts
 * compares the player's board line with the kill and death counts it last saw. CallDown reacts to
 * single knockouts. Both feed the shared streak, chain and lastKillAt state that ResetCallouts
 * clears. The same class also moves arena parts on a clock tied to the network tick, carries and
 * depenetrates the controller, switches to a spectator kill-cam when out of lives, ramps air
 * steering, and sweeps rockets to report direct and splash hits to the host.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace Cymerio.Duels
{
    internal sealed partial class DuelSession : MonoBehaviour
    {
        /// <summary>
        /// Turns ScopeAimWeapon back on for every weapon collected in unscoped, skipping destroyed
        /// entries, then empties the list so a repeat call does nothing.
        /// </summary>
        private void Rescope()
        {
            foreach (var w in unscoped)
                if (w != null)
                    w.ScopeAimWeapon = true;
            unscoped.Clear();
        }
        /// <summary>
        /// Harmony prefix: returning false skips the original zoom method and forces isZooming off
        /// while NoZoom is set; returning true lets the original run unchanged.
        /// </summary>
        public static bool ZoomPrefix(FirstPersonController __instance)
        {
            if (!NoZoom)
                return true;
            __instance.isZooming = false;
            return false;
        }
        /// <summary>
        /// lastKillAt is placed before time zero so the first kill after a reset starts a fresh
        /// chain unless ChainTime spans that whole gap. leadState -2 marks the lead as unknown, so
        /// the next evaluation only records it without announcing.
        /// </summary>
        private void ResetCallouts()
        {
            seenKills = seenDeaths = streak = chain = limitCalled = 0;
            lastKillAt = -10f;
            leadState = -2;
            minuteCalled = false;
            Announcer.Clear();
        }
        private static void Call(Announcer.Line line, int rank, string kind, float life = 3f)
        {
            Announcer.Say(line, rank, kind, life);
        }
        private void CallFight()
        {
            Call(Announcer.Line.Fight, RankFight, "fight", 1.5f);
        }
        /// <summary>
        /// The winner hears YouTopFrag and everyone else hears MatchOver, each held for six
        /// seconds.
        /// </summary>
        private void CallEnd(bool won)
        {
            Call(won ? Announcer.Line.YouTopFrag : Announcer.Line.MatchOver, RankEnd, "end", 6f);
        }
        /// <summary>
        /// Only the highest threshold crossed by this one addition is announced. For example, a
        /// streak of 4 plus 12 reaches 16 and crosses 5, 10 and 15, but only Streak15 plays. Each
        /// line fires only on the call that crosses it, because the old value must be below the
        /// threshold.
        /// </summary>
        private void AddStreak(int n)
        {
            int was = streak;
            streak += n;
            if (was < 15 && streak >= 15)
                Call(Announcer.Line.Streak15, RankStreak, "streak");
            else if (was < 10 && streak >= 10)
                Call(Announcer.Line.Streak10, RankStreak, "streak");
            else if (was < 5 && streak >= 5)
                Call(Announcer.Line.Streak5, RankStreak, "streak");
        }
        /// <summary>
        /// A kill within ChainTime of the previous one extends the run, otherwise the run restarts
        /// at n. For example, chain 1 and a second kill inside the window gives 2. lastKillAt moves
        /// to now on every call, so each kill reopens the window.
        /// </summary>
        private int Chain(int n)
        {
            chain = Time.time - lastKillAt <= ChainTime ? chain + n : n;
            lastKillAt = Time.time;
            return chain;
        }
        private void TickCallouts()
        {
            Line me;
            // On an early return the seen counters are not updated, so kills and deaths made
            // meanwhile are all counted in the first pass that gets through.
            if (Mode.Smash || Spectating || !roster.Contains(Net.Me) || !Board.TryGetValue(Net.Me, out me))
                return;
            // A new death clears streak and chain before this pass's kills are added, so kills
            // seen in the same pass start a new streak rather than extend the old one.
            if (me.Deaths > seenDeaths)
            {
                streak = 0;
                chain = 0;
            }
            seenDeaths = me.Deaths;
            if (me.Kills > seenKills)
            {
                // Several kills landing between passes count as one chain step of that size; for
                // example, two new kills with no recent kill make run 2 and a DoubleKill.
                int gained = me.Kills - seenKills;
                int run = Chain(gained);
                // In round mode multi-kill lines are skipped here, but the kills still count
                // toward the streak.
                if (!Mode.Rounds)
                {
                    if (run >= 3)
                        Call(Announcer.Line.MultiKill, RankMulti, "multi");
                    else if (run == 2)
                        Call(Announcer.Line.DoubleKill, RankMulti, "multi");
                }
                AddStreak(gained);
            }
            seenKills = me.Kills;
            // Once the match is over the seen counters stay in sync, but the lead, limit and time
            // callouts stop.
            if (Over)
                return;
            bool gun = Mode.GunGame;
            // Gun game ranks by level rather than kills. rival is the best score among the other
            // board entries, or 0 when there are none.
            int mine = gun ? me.Level : me.Kills;
            int rival = 0;
            foreach (var kv in Board)
                if (kv.Key != Net.Me)
                    rival = Mathf.Max(rival, gun ? kv.Value.Level : kv.Value.Kills);
            int top = Mathf.Max(mine, rival);
            if (roster.Count >= 2)
            {
                // now is 1 when leading, -1 when behind and 0 when tied.
                int now = mine > rival ? 1 : mine != rival ? -1 : 0;
                // TakenLead plays on any move into the lead, from tied or from behind. LostLead
                // plays only on a drop straight from leading to behind. Moves between tied and the
                // other states are silent.
                if (leadState != -2 && now != leadState)
                {
                    if (now == 1)
                        Call(Announcer.Line.TakenLead, RankLead, "lead");
                    else if (now == -1 && leadState == 1)
                        Call(Announcer.Line.LostLead, RankLead, "lead");
                }
                leadState = now;
            }
            // limitCalled holds two bits: 1 means the near-limit line was called and 2 means the
            // final line was called. Setting both with 3 on the final line keeps the near-limit
            // line from playing afterwards.
            if (gun)
            {
                // For example, with Last 10 and a top level of 7, three levels remain, so
                // FiveFragsLeft plays once; at 10 OneFragLeft plays.
                int left = GunGame.Last - top;
                if (left == 0 && (limitCalled & 2) == 0)
                {
                    limitCalled |= 3;
                    Call(Announcer.Line.OneFragLeft, RankLimit, "limit");
                }
                else if (left > 0 && left <= 4 && (limitCalled & 1) == 0)
                {
                    limitCalled |= 1;
                    Call(Announcer.Line.FiveFragsLeft, RankLimit, "limit");
                }
            }
            else if (killLimit > 0 && !Mode.Rounds)
            {
                // For example, with a limit of 20, a top of 16 leaves 4 and plays FiveFragsLeft
                // once, and 19 plays OneFragLeft. A limit of 5 or less only ever gets the final
                // line.
                int left = killLimit - top;
                if (left == 1 && (limitCalled & 2) == 0)
                {
                    limitCalled |= 3;
                    Call(Announcer.Line.OneFragLeft, RankLimit, "limit");
                }
                else if (left > 1 && left <= 5 && killLimit > 5 && (limitCalled & 1) == 0)
                {
                    limitCalled |= 1;
                    Call(Announcer.Line.FiveFragsLeft, RankLimit, "limit");
                }
            }
            // The warning is only checked for limits over a minute and only after the countdown
            // has finished, when countdownTick is negative.
            if (timeLimit > 60f && !minuteCalled && countdownTick < 0)
            {
                // Time left counts from the end of the countdown; for example, a 300 second limit
                // with 245 seconds played after the countdown leaves 55.
                float left = timeLimit - (Time.time - startedAt - CountdownTime);
                if (left <= 60f)
                {
                    minuteCalled = true;
                    // The flag is set as soon as a minute or less remains, but the line only plays
                    // with more than 50 seconds left, so a late first check marks it silently.
                    if (left > 50f)
                        Call(Announcer.Line.OneMinute, 4, "time");
                }
            }
        }
        /// <summary>
        /// Handles one knockout. A local victim loses streak and chain and hears LastLife when
        /// lives is 1. A local killer gets a chain step and a streak point unless one side or fewer
        /// remain. DoubleKnockout outranks Eliminated (lives 0 or less), which outranks Knockout.
        /// </summary>
        private void CallDown(ulong victim, ulong killer, int lives)
        {
            if (Spectating || !roster.Contains(Net.Me))
                return;
            if (victim == Net.Me)
            {
                streak = 0;
                chain = 0;
                if (lives == 1)
                    Call(Announcer.Line.LastLife, RankLife, "life");
                return;
            }
            if (killer != Net.Me || SidesLeft() <= 1)
                return;
            int run = Chain(1);
            if (run >= 2)
                Call(Announcer.Line.DoubleKnockout, RankMulti, "multi");
            else if (lives <= 0)
                Call(Announcer.Line.Eliminated, 5, "multi");
            else
                Call(Announcer.Line.Knockout, RankKo, "multi");
            AddStreak(1);
        }
        /// <summary>
        /// Counts distinct sides among roster members whose line state is not 2. Members of a
        /// positive team collapse into that team number, and players with no team count on their
        /// own id.
        /// </summary>
        private int SidesLeft()
        {
            var seen = new HashSet<ulong>();
            foreach (var id in roster)
            {
                if (LineOf(id).State == 2)
                    continue;
                int t = TeamOf(id);
                seen.Add(t > 0 ? (ulong)t : id);
            }
            return seen.Count;
        }
        /// <summary>
        /// Counts a weapon as the local player's if the gear holds it, or if its pickup holder's
        /// PlayerHealth maps to the local id.
        /// </summary>
        private bool Mine(Weapon w)
        {
            if (gear.Holds(w))
                return true;
            PlayerHealth holder = HolderOf(w);
            return holder != null && Game.SteamOf(holder) == Net.Me;
        }
        /// <summary>
        /// Returns null when the weapon has no ItemBehaviour or nobody has picked it up.
        /// </summary>
        private static PlayerHealth HolderOf(Weapon w)
        {
            var behaviour = w.GetComponent<ItemBehaviour>();
            return behaviour != null && behaviour.playerPickup != null
                ? behaviour.playerPickup.GetComponent<PlayerHealth>()
                : null;
        }
        public string ShownName(ulong id)
        {
            return TeamsOn ? Game.PlainName(id) : Game.NameOf(id);
        }
        /// <summary>
        /// Colours follow the TeamName order: 1 blue, 2 yellow, 3 red, 4 green. Any other number
        /// falls back to the enemy outline colour.
        /// </summary>
        public static Color TeamOutline(int team)
        {
            switch (team)
            {
                case 1:
                    return new Color(0f, 0.95f, 1f);
                case 2:
                    return new Color(1f, 0.9f, 0f);
                case 3:
                    return new Color(1f, 0.08f, 0.08f);
                case 4:
                    return new Color(0.1f, 1f, 0.2f);
                default:
                    return OutlineHandler.EnemyColor;
            }
        }
        /// <summary>
        /// Numbers outside 1 to 4 are named generically; for example, 5 gives "team 5".
        /// </summary>
        public static string TeamName(int team)
        {
            switch (team)
            {
                case 1:
                    return "blue";
                case 2:
                    return "yellow";
                case 3:
                    return "red";
                case 4:
                    return "green";
                default:
                    return "team " + team;
            }
        }
        public int HealthShown(ulong id)
        {
            PlayerHealth health = HealthOf(id);
            if (health == null)
                return 0;
            // Health is scaled by 25 and 0.01 is taken off before rounding up, so float error just
            // above a whole number does not add a point. For example, 0.4 gives 9.99 and shows 10,
            // while 0.41 gives 10.24 and shows 11. The result never drops below 0.
            return Mathf.Max(0, Mathf.CeilToInt(health.sync___get_value_health() * 25f - 0.01f));
        }
        /// <summary>
        /// Without teams, the roster seat is taken modulo the spawn count; for example, seat 5 with
        /// 4 spawns gives spawn 1. With teams, each occupied team in number order claims a seed
        /// spawn, grows a cell of the spawns nearest that seed, and hands the player the cell slot
        /// matching their order among teammates.
        /// </summary>
        private int StartSpawn(ulong id)
        {
            int n = Stage.Spawns.Length;
            if (n == 0)
                return 0;
            // An id missing from the roster is treated as seat 0.
            int seat = Mathf.Max(0, roster.IndexOf(id));
            if (!TeamsOn)
                return seat % n;
            int[] owner = new int[n];
            var taken = new List<int>();
            for (int team = 1; team <= MaxTeams; team++)
            {
                var mates = new List<ulong>();
                foreach (ulong other in roster)
                    if (TeamOf(other) == team)
                        mates.Add(other);
                if (mates.Count == 0)
                    continue;
                int pick = -1;
                float space = -1f;
                for (int i = 0; i < n; i++)
                {
                    if (owner[i] != 0)
                        continue;
                    // near is the squared distance to the closest spawn already taken by earlier
                    // teams. The seed is the free spawn that maximises it, so teams start as far
                    // apart as possible.
                    float near = float.MaxValue;
                    foreach (int j in taken)
                        near = Mathf.Min(near, (Stage.Spawns[i] - Stage.Spawns[j]).sqrMagnitude);
                    // With nothing taken yet, scoring by -i makes the first team seed at spawn 0,
                    // since only a strictly larger score replaces the pick.
                    if (taken.Count == 0)
                        near = -i;
                    if (near > space)
                    {
                        space = near;
                        pick = i;
                    }
                }
                // With no free spawn left for a seed, the search stops and the player falls back
                // to seat modulo the spawn count.
                if (pick < 0)
                    break;
                var cell = new List<int> { pick };
                owner[pick] = team;
                while (cell.Count < mates.Count)
                {
                    int grow = -1;
                    float grew = float.MaxValue;
                    for (int i = 0; i < n; i++)
                    {
                        if (owner[i] != 0)
                            continue;
                        float d = (Stage.Spawns[i] - Stage.Spawns[pick]).sqrMagnitude;
                        if (d < grew)
                        {
                            grew = d;
                            grow = i;
                        }
                    }
                    // Once every spawn is owned, the seed is added again so the cell still has one
                    // entry per teammate, and the extra mates share the seed.
                    if (grow < 0)
                    {
                        cell.Add(pick);
                        continue;
                    }
                    owner[grow] = team;
                    cell.Add(grow);
                }
                taken.AddRange(cell);
                // Teammates are ordered as they appear in the roster; the second mate gets
                // cell[1], the free spawn nearest the seed.
                int mine = mates.IndexOf(id);
                if (mine >= 0)
                    return cell[mine];
            }
            return seat % n;
        }
        /// <summary>
        /// Estimates network time as tick times tick length and keeps it as an offset from the
        /// local unscaled clock. The offset snaps on the first call or when drift passes half a
        /// second. Otherwise it eases toward the new value at half the frame time per call, about
        /// 0.8% of the gap at 16 ms frames. Without a tick clock it returns local unscaled time.
        /// </summary>
        private double SharedTime()
        {
            double real = Time.unscaledTimeAsDouble;
            var clock = FishNet.InstanceFinder.TimeManager;
            if (clock == null || clock.TickDelta <= 0.0)
                return real;
            double raw = clock.Tick * clock.TickDelta - real;
            if (!clockSet || Math.Abs(raw - clockOffset) > 0.5)
            {
                clockOffset = raw;
                clockSet = true;
            }
            else
            {
                clockOffset += (raw - clockOffset) * Math.Min(1.0, Time.unscaledDeltaTime * 0.5);
            }
            return real + clockOffset;
        }
        private void TickMovers(FirstPersonController p)
        {
            if (arena == null || arena.Movers.Count == 0)
                return;
            CharacterController cc = p != null ? p.characterController : null;
            bool meStands = cc != null && cc.enabled && !Spectating && !SmashDown;
            // The part beneath the player and its position are captured before anything moves, so
            // its displacement this frame can be carried over to the player.
            Arena.MovingPart lifts = meStands ? Under(p) : null;
            Vector3 was = lifts != null ? lifts.T.position : Vector3.zero;
            double now = SharedTime();
            foreach (var part in arena.Movers)
                if (part.T != null)
                    part.T.localPosition = part.Home + part.At(now);
            // Colliders are synced to the new transforms before carrying and depenetration, which
            // query them.
            Physics.SyncTransforms();
            if (!meStands)
                return;
            if (lifts != null && lifts.T != null)
            {
                Vector3 carried = lifts.T.position - was;
                // Displacements under 0.0001 units are ignored.
                if (carried.sqrMagnitude > 0.00000001f)
                    cc.Move(carried);
            }
            PushOut(p, cc);
        }
        private Arena.MovingPart Under(FirstPersonController p)
        {
            // The ray starts 0.3 above the feet and reaches 0.6 down, so it finds ground up to 0.3
            // below the feet on any layer, ignoring triggers.
            if (!Physics.Raycast(p.transform.position + Vector3.up * 0.3f, Vector3.down, out RaycastHit below, 0.6f, ~0,
                    QueryTriggerInteraction.Ignore))
                return null;
            foreach (var part in arena.Movers)
                if (part.C == below.collider)
                    return part;
            return null;
        }
        /// <summary>
        /// For each mover whose bounds overlap the controller, ComputePenetration gives a direction
        /// and depth. The transform moves out by that depth plus a 0.01 margin, then bounds are
        /// refreshed so later movers test against the new position.
        /// </summary>
        private void PushOut(FirstPersonController p, CharacterController cc)
        {
            Bounds mine = cc.bounds;
            foreach (var part in arena.Movers)
            {
                if (part.C == null || !part.C.bounds.Intersects(mine))
                    continue;
                if (Physics.ComputePenetration(cc, cc.transform.position, cc.transform.rotation,
                        part.C, part.T.position, part.T.rotation, out Vector3 away, out float sink))
                {
                    p.transform.position += away * (sink + 0.01f);
                    Physics.SyncTransforms();
                    mine = cc.bounds;
                }
            }
        }
        private void TickOutCam(FirstPersonController p)
        {
            bool want = OutOfLives && p != null && arena != null;
            // The kill-cam is only toggled when the wanted state changes.
            if (want != outCam)
                OutCam(want, p);
            if (!SmashDown)
                return;
            // While down, every kit weapon is taken out of both hands and its click flag cleared.
            foreach (GameObject w in myKit)
            {
                var weapon = w != null ? w.GetComponent<Weapon>() : null;
                if (weapon != null && (weapon.inRightHand || weapon.inLeftHand))
                {
                    weapon.inRightHand = false;
                    weapon.inLeftHand = false;
                    weapon.isClicked = false;
                }
            }
        }
        /// <summary>
        /// Entering builds a placeholder with a "Hips" child at the spectator spot for the kill-cam
        /// to use as its ragdoll, puts the camera 2 units above it, hides the player's graphics,
        /// sets the reflected timer to -1 and free flag to false, and swaps the player's camera and
        /// listener for the kill-cam's. Leaving undoes each step and destroys the placeholder.
        /// </summary>
        private void OutCam(bool on, FirstPersonController p = null)
        {
            KillCam kc = Game.KillCam;
            if (on)
            {
                if (kc == null || p == null)
                    return;
                outCam = true;
                if (outBody == null)
                {
                    outBody = new GameObject("ST_OutBody");
                    new GameObject("Hips").transform.SetParent(outBody.transform, false);
                }
                outBody.transform.position = arena.World(specSpot);
                kc.firstPosition = outBody.transform.position + Vector3.up * 2f;
                PlayerHealth ph = p.GetComponent<PlayerHealth>();
                outGraphics = ph != null ? ph.graphics : null;
                // Graphics are remembered only if this call hid them, so leaving never shows
                // graphics that were already hidden.
                if (outGraphics != null && outGraphics.activeSelf)
                    outGraphics.SetActive(false);
                else
                    outGraphics = null;
                kc.ragdoll = outBody.transform.Find("Hips");
                kc.triggerLookAtBody = false;
                kc.enemy = FirstToWatch();
                kc.isDead = true;
                if (CamTimer != null)
                    CamTimer.SetValue(kc, -1f);
                if (CamFree != null)
                    CamFree.SetValue(kc, false);
                outPlayerCam = p.playerCamera;
                outPlayerEar = outPlayerCam != null ? outPlayerCam.GetComponent<AudioListener>() : null;
                if (outPlayerCam != null)
                    outPlayerCam.enabled = false;
                if (outPlayerEar != null)
                    outPlayerEar.enabled = false;
                KeepOutCam();
                return;
            }
            if (!outCam)
                return;
            outCam = false;
            if (kc != null)
            {
                kc.isDead = false;
                kc.ragdoll = null;
                kc.enemy = null;
                kc.triggerLookAtBody = false;
                if (CamFree != null)
                    CamFree.SetValue(kc, false);
                foreach (var f in CamTexts)
                {
                    var t = f != null ? f.GetValue(kc) as TMPro.TextMeshProUGUI : null;
                    if (t != null)
                        t.text = string.Empty;
                }
                var cam = kc.GetComponent<Camera>();
                if (cam != null)
                    cam.enabled = false;
                var ear = kc.GetComponent<AudioListener>();
                if (ear != null)
                    ear.enabled = false;
            }
            if (outPlayerCam != null)
                outPlayerCam.enabled = true;
            if (outPlayerEar != null)
                outPlayerEar.enabled = true;
            if (outGraphics != null)
                outGraphics.SetActive(true);
            outPlayerCam = null;
            outPlayerEar = null;
            outGraphics = null;
            if (outBody != null)
                Destroy(outBody);
            outBody = null;
        }
        /// <summary>
        /// Re-asserts the swap on every call while active: kill-cam camera and listener on, player
        /// camera and listener off, so anything turned back on is corrected on the next call.
        /// </summary>
        private void KeepOutCam()
        {
            if (!outCam)
                return;
            KillCam kc = Game.KillCam;
            if (kc == null)
                return;
            var cam = kc.GetComponent<Camera>();
            if (cam != null && !cam.enabled)
                cam.enabled = true;
            var ear = kc.GetComponent<AudioListener>();
            if (ear != null && !ear.enabled)
                ear.enabled = true;
            if (outPlayerCam != null && outPlayerCam.enabled)
                outPlayerCam.enabled = false;
            if (outPlayerEar != null && outPlayerEar.enabled)
                outPlayerEar.enabled = false;
        }
        /// <summary>
        /// Returns the graphics of the first other roster member whose graphics are active; in
        /// Smash mode members whose line state is not 0 are skipped. Returns null if none qualify.
        /// </summary>
        private Transform FirstToWatch()
        {
            foreach (ulong id in roster)
            {
                if (id == Net.Me)
                    continue;
                if (Mode.Smash && LineOf(id).State != 0)
                    continue;
                PlayerHealth hp = HealthOf(id);
                if (hp != null && hp.graphics != null && hp.graphics.activeInHierarchy)
                    return hp.graphics.transform;
            }
            return null;
        }
        /// <summary>
        /// Works only while WatchLocked is set, blanking any non-empty kill-cam text found through
        /// the reflected fields.
        /// </summary>
        public static void OutCamText(KillCam kc)
        {
            if (!WatchLocked || kc == null)
                return;
            foreach (var f in CamTexts)
            {
                var t = f != null ? f.GetValue(kc) as TMPro.TextMeshProUGUI : null;
                if (t != null && t.text.Length > 0)
                    t.text = string.Empty;
            }
        }
        /// <summary>
        /// Returns -1 when the kind is not in Kit.
        /// </summary>
        public static int GunIndex(Cymerio.AimTrainer.GunKind k)
        {
            return Array.IndexOf(Kit, k);
        }
        private void TickAirControl(FirstPersonController p)
        {
            CharacterController cc = p != null ? p.characterController : null;
            // Steering build-up resets whenever the player is grounded, down, frozen, or has no
            // move action.
            if (cc == null || cc.isGrounded || SmashDown || Frozen || p.move == null)
            {
                steerHeld = 0f;
                return;
            }
            Vector2 stick = p.move.ReadValue<Vector2>();
            Vector3 f = p.transform.forward, r = p.transform.right;
            // Forward and right are flattened before use, so looking up or down does not shrink
            // horizontal steering.
            f.y = 0f;
            r.y = 0f;
            Vector3 wish = f.normalized * stick.y + r.normalized * stick.x;
            // Stick input under 0.1 in magnitude counts as no input.
            if (stick.sqrMagnitude < 0.01f || wish.sqrMagnitude < 0.0001f)
            {
                steerHeld = 0f;
                return;
            }
            wish.Normalize();
            // Turning the wish more than 60 degrees restarts the build-up.
            if (steerHeld > 0f && Vector3.Angle(wish, steerWish) > 60f)
                steerHeld = 0f;
            steerWish = wish;
            steerHeld += Time.deltaTime;
            // The ramp grows as the 2.5 power of the held fraction; at half of SteerBuild it is
            // about 0.18, and it caps at 1.
            float ramp = Mathf.Pow(Mathf.Clamp01(steerHeld / SteerBuild), 2.5f);
            Knock.Steer(p, wish, BendRate * ramp * Time.deltaTime, BrakeRate * ramp * Time.deltaTime);
        }
        /// <summary>
        /// Draws a 28 point unit circle in the local XZ plane, with local up turned to the normal,
        /// or kept up when the normal is near zero. Any exception is swallowed so a failed effect
        /// never interrupts the caller.
        /// </summary>
        private static void Ring(Vector3 at, Vector3 normal, float size)
        {
            try
            {
                var go = new GameObject("ST_Ring");
                go.transform.position = at;
                go.transform.rotation = Quaternion.FromToRotation(Vector3.up,
                    normal.sqrMagnitude > 0.0001f ? normal : Vector3.up);
                var line = go.AddComponent<LineRenderer>();
                line.sharedMaterial = Shields.LineMaterial();
                line.useWorldSpace = false;
                line.loop = true;
                line.widthMultiplier = 0.08f;
                line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                line.receiveShadows = false;
                line.positionCount = 28;
                for (int i = 0; i < 28; i++)
                {
                    float angle = i / 28f * Mathf.PI * 2f;
                    line.SetPosition(i, new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)));
                }
                go.AddComponent<PuffFade>().Size = size;
            }
            catch
            {
            }
        }
        private void ReportGround(FirstPersonController p)
        {
            var cc = p.GetComponent<CharacterController>();
            if (cc == null)
                return;
            if (cc.isGrounded)
                groundedAt = Time.time;
            // Grounded is reported for 0.1 seconds after the last grounded frame, and never while
            // down.
            int now = !SmashDown && Time.time - groundedAt < 0.1f ? 1 : 0;
            // The state is sent to the host when it changes, and otherwise resent at most once a
            // second.
            if (now == groundSent && Time.time - groundSentAt < 1f)
                return;
            groundSent = now;
            groundSentAt = Time.time;
            Net.Send(host, "gnd", now);
        }
        /// <summary>
        /// Disables both lean inputs, remembers the controller for LeanBack, and clears an active
        /// lean through the reflected fields and isLeaning.
        /// </summary>
        private void NoLean(FirstPersonController p)
        {
            if (p.leanLeft != null && p.leanLeft.enabled)
                p.leanLeft.Disable();
            if (p.leanRight != null && p.leanRight.enabled)
                p.leanRight.Disable();
            leanOff = p;
            if (!p.isLeaning)
                return;
            if (LeanLeft != null)
                LeanLeft.SetValue(p, false);
            if (LeanRight != null)
                LeanRight.SetValue(p, false);
            p.isLeaning = false;
        }
        /// <summary>
        /// Re-enables the lean inputs once on the remembered controller and forgets it; nothing
        /// happens if that controller is gone or inactive.
        /// </summary>
        private void LeanBack()
        {
            FirstPersonController p = leanOff;
            leanOff = null;
            if (p == null || !p.isActiveAndEnabled)
                return;
            if (p.leanLeft != null)
                p.leanLeft.Enable();
            if (p.leanRight != null)
                p.leanRight.Enable();
        }
        /// <summary>
        /// Returns false only when Smash is inactive. Otherwise it returns true, and tallies a hit
        /// only from local gear against another known member while the player is active. Per victim
        /// it keeps the hit count, the last gun kind and whether a head or neck collider was
        /// struck.
        /// </summary>
        public bool SmashShooterHit(Weapon w, PlayerHealth victim, string part)
        {
            if (!SmashActive)
                return false;
            if (!gear.Holds(w) || Spectating || SmashDown || Frozen)
                return true;
            ulong id = Member(victim);
            if (id == 0 || id == Net.Me)
                return true;
            pendingHits.TryGetValue(id, out int had);
            pendingHits[id] = had + 1;
            pendingKinds[id] = GunTags.KindOf(w);
            if (part == "Head_Col" || part == "Neck_1_Col")
                pendingHeads.Add(id);
            return true;
        }
        private void SendHit(ulong victim, AimTrainer.GunKind k, int count, Vector3 dir, float scale = 1f, bool head = false)
        {
            if (SameTeam(Net.Me, victim))
                return;
            // Invariant culture keeps '.' as the decimal separator on every locale, with up to
            // three decimals.
            var inv = CultureInfo.InvariantCulture;
            Net.Send(host, "sh", victim, (int)k, count,
                dir.x.ToString("0.###", inv), dir.y.ToString("0.###", inv), dir.z.ToString("0.###", inv),
                scale.ToString("0.###", inv), head ? 1 : 0);
        }
        /// <summary>
        /// Moves a rocket by step using two sphere sweeps. The first finds the nearest non-player
        /// hit, ignoring triggers and the local player. The second finds player bodies closer than
        /// that wall, including triggers. With no hit the rocket advances and false is returned;
        /// otherwise it explodes and true is returned.
        /// </summary>
        private bool Fly(Rocket r, Vector3 step)
        {
            FirstPersonController own = Game.LocalPlayer;
            Transform mine = own != null ? own.transform.root : null;
            float dist = step.magnitude;
            if (dist < 0.0001f)
                return false;
            Vector3 dir = step / dist;
            int found = Physics.SphereCastNonAlloc(r.Pos, RocketSize, dir, sweep, dist, ~0, QueryTriggerInteraction.Ignore);
            float firstWall = float.MaxValue;
            int wall = -1;
            for (int i = 0; i < found; i++)
            {
                Collider c = sweep[i].collider;
                if (c == null)
                    continue;
                if (mine != null && c.transform.IsChildOf(mine))
                    continue;
                if (c.GetComponentInParent<PlayerHealth>() != null)
                    continue;
                if (sweep[i].distance < firstWall)
                {
                    firstWall = sweep[i].distance;
                    wall = i;
                }
            }
            // The wall hit is copied before the second sweep overwrites the shared buffer.
            RaycastHit wallHit = wall >= 0 ? sweep[wall] : new RaycastHit();
            found = Physics.SphereCastNonAlloc(r.Pos, RocketSize, dir, sweep, dist, BodyLayer, QueryTriggerInteraction.Collide);
            PlayerHealth body = null;
            RaycastHit frontHit = new RaycastHit();
            for (int i = 0; i < found; i++)
            {
                Collider c = sweep[i].collider;
                if (c == null)
                    continue;
                if (mine != null && c.transform.IsChildOf(mine))
                    continue;
                if (sweep[i].distance >= firstWall)
                    continue;
                PlayerHealth hp = c.GetComponentInParent<PlayerHealth>();
                if (hp == null)
                    continue;
                // Each accepted body lowers firstWall, so the loop ends holding the closest body
                // in front of the wall.
                firstWall = sweep[i].distance;
                body = hp;
                frontHit = sweep[i];
            }
            if (wall < 0 && body == null)
            {
                r.Pos += step;
                return false;
            }
            RaycastHit clip = body != null ? frontHit : wallHit;
            // A zero distance means the sweep started overlapping. The blast is then placed at the
            // rocket, with mid 0.35 back along its heading; otherwise mid sits 0.15 off the hit
            // surface.
            bool wedged = clip.distance <= 0f;
            Vector3 spot = wedged ? r.Pos : clip.point;
            Vector3 mid = wedged ? r.Pos - r.Dir * 0.35f : r.Pos + dir * clip.distance + clip.normal * 0.15f;
            ulong direct = Member(body);
            // The direct target is passed only when it is another member whose line state is 0.
            RocketBlast(spot, mid, r.Dir, direct != Net.Me && direct != 0 && LineOf(direct).State == 0 ? direct : 0UL);
            return true;
        }
        /// <summary>
        /// Sends a full-scale direct hit, then splash hits to every other roster member whose line
        /// state is 0, who is within BlastRadius of the body and in sight of mid. Scale runs from
        /// BlastNear at the centre to BlastEdge at the radius; halfway out gives their midpoint.
        /// </summary>
        private void RocketBlast(Vector3 at, Vector3 mid, Vector3 dir, ulong direct)
        {
            bool landed = direct != 0 && !SameTeam(Net.Me, direct);
            if (direct != 0)
                SendHit(direct, AimTrainer.GunKind.Rocket, 1, dir, 1f);
            foreach (ulong id in roster)
            {
                if (id == Net.Me || id == direct || LineOf(id).State != 0)
                    continue;
                FirstPersonController p = Game.PlayerOf(id);
                if (p == null)
                    continue;
                float d = Vector3.Distance(NearestOnBody(p.transform.position, at), at);
                if (d > BlastRadius || !Reaches(mid, p.transform.position))
                    continue;
                // The push points from the blast toward chest height and falls back to the rocket
                // heading when the blast is almost at that point.
                Vector3 from = p.transform.position + Vector3.up * 0.9f - at;
                if (from.sqrMagnitude < 0.01f)
                    from = dir;
                SendHit(id, AimTrainer.GunKind.Rocket, 1, from.normalized, Mathf.Lerp(BlastNear, BlastEdge, d / BlastRadius));
                if (!SameTeam(Net.Me, id))
                    landed = true;
            }
            // One hit is counted per rocket, however many opponents it reaches; teammates never
            // set landed.
            if (landed)
            {
                hits++;
                gunHits[3]++;
            }
            RocketJumpFrom(at, mid);
        }
        /// <summary>
        /// Three heights are tried, 0.2, 0.9 and 1.6 above the feet, and sight of any one counts.
        /// </summary>
        private bool Reaches(Vector3 mid, Vector3 feet)
        {
            return Sees(mid, feet + Vector3.up * 0.2f)
                   || Sees(mid, feet + Vector3.up * 0.9f)
                   || Sees(mid, feet + Vector3.up * 1.6f);
        }
    }
}
