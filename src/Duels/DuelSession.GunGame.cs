/*
 * Runs the gun game ladder, its melee demotion weapon, a limited-shot launcher, rocket jumps and
 * teammate hitboxes for a duel session. On the host, damage and last hits are recorded per member;
 * GgFrag scores each death, levels the killer up, or drops the victim a level when the stylus made
 * the kill, and counts assists. Every level change goes out as a "lvl" message and starts GgSwap,
 * which hands over the gun for that level, preferring one PrepareNext made ahead at the member's
 * locker. HostKnives spawns one stylus per member and announces it with "ggknife"; each client
 * claims its own in TakeKnife, swaps between it and its gun in GgWield, and reports with "ggslot",
 * and HideMelee uses those reports to show only what each member has out.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Logging;
using FishNet;
using FishNet.Connection;
using FishNet.Object;
using UnityEngine;
using UnityEngine.UI;

namespace Cymerio.Duels
{
    /// <summary>
    /// A duel or a gun game. The person who starts one is that match's host: they build the arena,
    /// run the score, and have the last word on an outcome.
    /// </summary>
    internal sealed partial class DuelSession : MonoBehaviour
    {
        /// <summary>
        /// A blast lifts the local player when it goes off close enough to their body. The push
        /// follows the line from the explosion to them, and a wall between them and the blast keeps
        /// it from counting.
        /// </summary>
        void RocketJumpFrom(Vector3 at, Vector3 mid)
        {
            FirstPersonController me = Game.LocalPlayer;
            if (me == null || SmashDown) return;
            // Distance is taken from the point of the body nearest the blast, not from its centre,
            // so a blast beside the feet still counts.
            if (Vector3.Distance(NearestOnBody(me.transform.position, at), at) > BlastRadius) return;
            // The wall check starts at mid, not at the blast point itself.
            if (!Reaches(mid, me.transform.position)) return;
            // Aiming at a point 0.9 above the feet gives a blast at foot level an upward part in
            // the push.
            Vector3 to = me.transform.position + Vector3.up * 0.9f - at;
            // A blast exactly at that point would leave a zero vector, which cannot be normalised,
            // so the push goes straight up.
            if (to.sqrMagnitude < 0.0001f) to = Vector3.up;
            to.Normalize();
            /// A point-blank hit leaves the victim about the explosion's own height, and a straight
            /// push at a horizontal angle would carry them off along the ground instead of up.
            if (to.y < 0.45f) { to.y = 0.45f; to.Normalize(); }
            // For a flat push (1, 0, 0), y is raised to 0.45 and normalising gives about (0.91,
            // 0.41, 0), so the launch still rises.
            Knock.Launch(me, to * RocketJump, false);
        }

        /// <summary>Where a value falls on a colour ramp, with the two ends holding.</summary>
        public static Color Ramp(Color[] stops, float[] at, float v)
        {
            // at must rise and line up with stops; below the first mark the first colour is
            // returned unmixed.
            if (v <= at[0]) return stops[0];
            for (int i = 1; i < at.Length; i++)
            {
                // With marks {0, 0.5, 1} and v = 0.75, i is 2 and the mix is (0.75 - 0.5) / 0.5 =
                // 0.5, halfway between the second and third colours.
                if (v <= at[i]) return Color.Lerp(stops[i - 1], stops[i], (v - at[i - 1]) / (at[i] - at[i - 1]));
            }
            // Any v above the last mark returns the last colour.
            return stops[stops.Length - 1];
        }

        /// <summary>
        /// A teammate is made impossible to hit: each collider on the hitbox layer under them, bar
        /// the character controller, is switched off while they are on your side and put back the
        /// moment they are not.
        /// </summary>
        void Untouchable(PlayerHealth ph, ulong id)
        {
            // Outside team play nobody counts as a teammate, so every stored collider is put back.
            bool teammate = TeamsOn && SameTeam(Net.Me, id);
            if (!teammate)
            {
                List<Collider> had;
                // Nothing was switched off for this player, so there is nothing to restore.
                if (!mates.TryGetValue(ph, out had)) return;
                // Colliders destroyed in the meantime compare equal to null and are skipped.
                foreach (Collider c in had) if (c != null) c.enabled = true;
                mates.Remove(ph);
                return;
            }
            List<Collider> kept;
            if (!mates.TryGetValue(ph, out kept))
            {
                kept = new List<Collider>();
                mates[ph] = kept;
            }
            // The shared buffer is filled with colliders on inactive children as well as active
            // ones.
            ph.GetComponentsInChildren<Collider>(true, colBuf);
            foreach (Collider c in colBuf)
            {
                // Colliders already off are skipped so they are never recorded and later switched
                // on by this code; the character controller stays on so the teammate still
                // collides with the world.
                if (!c.enabled || c.gameObject.layer != HitboxLayer || c is CharacterController) continue;
                c.enabled = false;
                // Repeat calls for the same teammate add no duplicates to the restore list.
                if (!kept.Contains(c)) kept.Add(c);
            }
            // Emptying the buffer keeps it from holding colliders between calls.
            colBuf.Clear();
        }

        /// <summary>Everything switched off while a round was running goes back now that it is not.</summary>
        void TouchableAll()
        {
            // Every player with stored colliders has them switched back on, and the map is emptied
            // so nothing is restored twice.
            foreach (KeyValuePair<PlayerHealth, List<Collider>> kept in mates)
                foreach (Collider c in kept.Value)
                    if (c != null) c.enabled = true;
            mates.Clear();
        }


        /// <summary>
        /// Reads the running session through I, so it is false whenever no session is active.
        /// </summary>
        public static bool GunGameMelee { get { return Active && I.Mode.GunGame && I.ggMelee; } }

        /// <summary>
        /// True for a projectile fired by a member, found through its owner object or else through
        /// the weapon that fired it.
        /// </summary>
        bool FromMember(PredictedProjectile proj)
        {
            // Any exception in the lookup, including the reflected field read, counts as not from
            // a member.
            try
            {
                GameObject go = ProjRoot != null ? ProjRoot.GetValue(proj) as GameObject : null;
                // Member returns 0 for a player who is not in the match.
                if (go != null && Member(go.GetComponentInParent<PlayerHealth>()) != 0ul) return true;
                Weapon w = proj.weapon;
                return w != null && Member(w.GetComponentInParent<PlayerHealth>()) != 0ul;
            }
            catch { return false; }
        }

        void MeleeAwake()
        {
            // Each message arrives as a sender id and a field array, and the handlers check field
            // counts before indexing.
            Net.On("ggknife", (from, f) =>
            {
                // Only the host may assign a stylus; f[0] is its owner and f[1] its network object
                // id.
                if (!FromHost(from) || f.Length < 2) return;
                ulong owner = ULong(f[0]);
                ggKnifeIds[owner] = Int(f[1]);
                // Zeroing the timer makes HideMelee run on the next tick instead of waiting out
                // its 0.2 second pause.
                nextGgHide = 0f;
                if (owner == Net.Me && myKnife == null)
                {
                    knifePending = true;
                    // A value of -1 restarts TakeKnife's short wait after the object is first
                    // seen.
                    knifeSeenAt = -1f;
                }
            });
            Net.On("needknife", (from, f) =>
            {
                GameObject[] kit;
                // The host answers a member's request by resending that member's own stylus.
                if (IsHost && GunGameMelee && hostKits.TryGetValue(from, out kit)) SendKnife(from, kit);
            });
            Net.On("ggslot", (from, f) =>
            {
                // A slot report is taken only when its first field names the sender, so each peer
                // can set only its own slot.
                if (!Active || f.Length < 3 || ULong(f[0]) != from) return;
                // A 1 in the second field means the stylus is out; anything else means the gun.
                if (Int(f[1]) == 1) ggKnifeOut.Add(from); else ggKnifeOut.Remove(from);
                int gun = Int(f[2]);
                // SendSlot sends -1 for a missing gun or stylus, and -1 leaves the last known id
                // in place.
                if (gun >= 0) ggGunIds[from] = gun;
                if (f.Length > 3 && Int(f[3]) >= 0) ggKnifeIds[from] = Int(f[3]);
                nextGgHide = 0f;
            });
        }

        /// <summary>
        /// Clears every melee record so the next match starts with no stylus and no pending
        /// request.
        /// </summary>
        void MeleeReset()
        {
            ggKnifeIds.Clear();
            ggGunIds.Clear();
            ggKnifeOut.Clear();
            myKnife = myGun = null;
            knifeOut = knifePending = false;
            knifeSeenAt = -1f;
            knifeAskedAt = 0f;
            nextGgHide = 0f;
        }

        /// <summary>
        /// Puts a stylus for each member at the lockers past the gun ones, waits for them to be
        /// spawned, and then tells everyone whose each one is.
        /// </summary>
        IEnumerator HostKnives()
        {
            // Without the prefab no stylus is made, so no kill can count as a stylus kill.
            GameObject prefab = GunGame.KnifePrefab();
            if (prefab == null)
            {
                Game.Notify("could not find the stylus, no melee demotion");
                yield break;
            }
            List<NetworkObject> made = new List<NetworkObject>();
            // Iterating a copy of the roster keeps the loop from being disturbed by changes to it.
            foreach (ulong id in roster.ToArray())
            {
                try
                {
                    // Stylus lockers start at index 8: the member third in the roster (index 2)
                    // gets locker 10.
                    GameObject knife = Instantiate(prefab, arena.World(GunGameMaps.Locker(8 + Mathf.Max(0, roster.IndexOf(id)))), Quaternion.identity, arena.Root.transform);
                    InstanceFinder.ServerManager.Spawn(knife, null);
                    hostKits[id] = new GameObject[] { knife };
                    NetworkObject nob = knife.GetComponent<NetworkObject>();
                    if (nob != null) made.Add(nob);
                }
                catch (Exception e) { Plugin.Log.LogError("Gun game stylus failed: " + e); }
            }
            // Waits up to 120 frames for every spawned stylus to be live on the network before
            // announcing them.
            for (int i = 0; i < 120; i++)
            {
                bool all = true;
                foreach (NetworkObject nob in made) if (nob != null && !nob.IsSpawned) all = false;
                if (all) break;
                yield return null;
            }
            RefreshGunList();
            foreach (KeyValuePair<ulong, GameObject[]> kit in hostKits)
                foreach (GameObject go in kit.Value)
                    if (go != null) Gear.SetVolume(go.GetComponent<Weapon>());
            yield return new WaitForSeconds(0.5f);
            // The host may have left, or the arena been torn down, during the half-second wait.
            if (!IsHost || arena == null) yield break;
            foreach (KeyValuePair<ulong, GameObject[]> kit in hostKits) SendKnife(kit.Key, kit.Value);
        }

        void SendKnife(ulong owner, GameObject[] kit)
        {
            // Only the first object in a kit is announced, and nothing is sent when it has no
            // network object.
            NetworkObject nob = kit.Length > 0 && kit[0] != null ? kit[0].GetComponent<NetworkObject>() : null;
            if (nob != null) SendEveryone("ggknife", owner, nob.ObjectId);
        }

        bool IsKnife(Weapon w)
        {
            // Only objects in hostKits count, and shown code fills that map only in HostKnives on
            // the host.
            if (w == null || !Mode.GunGame) return false;
            foreach (GameObject[] kit in hostKits.Values)
                foreach (GameObject go in kit)
                    if (go != null && go == w.gameObject) return true;
            return false;
        }

        void LevelDown(ulong id, Line lv, ulong by)
        {
            // A member already at the bottom stays there, but the demotion is still announced with
            // level 0.
            if (lv.Level <= 0)
            {
                SendEveryone("lvl", id, 0, lv.Assists, "knifed", by);
                return;
            }
            // A demotion also wipes any assist progress toward the next rise.
            lv.Level--;
            lv.Assists = 0;
            SendEveryone("lvl", id, lv.Level, lv.Assists, "knifed", by);
            boardDirtyAt = Time.time;
            StartCoroutine(GgSwap(id, lv.Level));
        }

        static int IdOf(GameObject go)
        {
            NetworkObject nob = go != null ? go.GetComponent<NetworkObject>() : null;
            // Returns -1 when there is no object or no network object, which ggslot readers treat
            // as unknown.
            return nob != null ? nob.ObjectId : -1;
        }

        void MeleeTick(FirstPersonController p)
        {
            // TakeKnife and HideMelee run before the spectator check, so spectators still see the
            // right weapon on each member.
            if (!ggMelee) return;
            TakeKnife();
            HideMelee();
            if (Spectating) return;
            if (knifePending || myKnife == null)
            {
                // The host is asked again only after 8 seconds of match and at most once every 5
                // seconds, in case the "ggknife" message was missed.
                if (Time.time - startedAt > 8f && Time.time - knifeAskedAt > 5f)
                {
                    knifeAskedAt = Time.time;
                    Net.Send(host, "needknife");
                }
                return;
            }
            // No switching while the console is open, chat is being typed or a gun handover is
            // pending.
            if (Shell.IsOpen || Game.Typing || pendingGun >= 0) return;
            PauseManager pause = PauseManager.Instance;
            // The pause menu blocks switching unless the player is frozen.
            if (pause != null && pause.pause && !Frozen) return;
            // The second gun game key draws the stylus and the first draws the gun; returning
            // keeps both from acting on the same frame.
            if (!knifeOut && Shell.KeyDown(Cfg.GunGameKeys[1].Value.MainKey)) { GgWield(true); return; }
            if (knifeOut && Shell.KeyDown(Cfg.GunGameKeys[0].Value.MainKey)) GgWield(false);
        }

        void TakeKnife()
        {
            int id;
            // Acts only while a stylus is expected and the host has named one for the local
            // player.
            if (!knifePending || !ggKnifeIds.TryGetValue(Net.Me, out id)) return;
            GameObject go = Spawned(id);
            if (go == null) return;
            if (knifeSeenAt < 0f) knifeSeenAt = Time.time;
            // The stylus is taken only after it has been spawned here for 0.2 seconds.
            if (Time.time - knifeSeenAt < 0.2f) return;
            knifePending = false;
            myKnife = go;
            Weapon w = go.GetComponent<Weapon>();
            // Once claimed, the stylus gets the same volume setting as the guns and is made
            // bloodless.
            Gear.SetVolume(w);
            Gear.Bloodless(w);
        }

        void GgWield(bool knife)
        {
            FirstPersonController me = Game.LocalPlayer;
            PlayerPickup pickup = me != null ? me.GetComponent<PlayerPickup>() : null;
            GameObject want = knife ? myKnife : myGun;
            if (pickup == null || want == null) return;
            GameObject held = gear.Right;
            // The weapon being put down has its hand and click flags cleared so it stops acting as
            // held.
            if (held != null && held != want)
            {
                Weapon w = held.GetComponent<Weapon>();
                if (w != null)
                {
                    w.inRightHand = false;
                    w.inLeftHand = false;
                    w.isClicked = false;
                }
            }
            knifeOut = knife;
            gear.Forget();
            gear.Set(want, true);
            GameObject other = knife ? myGun : myKnife;
            Weapon spare = other != null ? other.GetComponent<Weapon>() : null;
            // The weapon not in hand is kept as a spare so it stays with the player.
            if (spare != null) gear.Spare.Add(spare);
            if (!Gear.Equip(pickup, want, true))
                Game.Notify("could not put the " + (knife ? "stylus" : "gun") + " in your hand, check the log");
            gear.ApplyViewmodel(me);
            // Every peer is told which weapon is out so they can show the right one.
            SendSlot();
        }

        void SendSlot()
        {
            // The fields are owner, 1 for stylus or 0 for gun, gun id and stylus id, matching what
            // the "ggslot" handler reads.
            SendEveryone("ggslot", Net.Me, knifeOut ? 1 : 0, IdOf(myGun), IdOf(myKnife));
        }

        void PutKnifeAway(PlayerPickup pickup)
        {
            // Acts only when the local player's hand holds their own stylus.
            if (myKnife == null || pickup == null || pickup.sync___get_value_objInHand() != myKnife) return;
            Weapon w = myKnife.GetComponent<Weapon>();
            if (w != null)
            {
                w.inRightHand = false;
                w.inLeftHand = false;
                w.isClicked = false;
            }
            try
            {
                // Held state is cleared through the synced setters before the hands are rebuilt; a
                // failure is only logged.
                pickup.sync___set_value_hasObjectInHand(false, true);
                pickup.sync___set_value_objInHand(null, true);
                pickup.HandsReconstruct();
            }
            catch (Exception e) { Plugin.Log.LogWarning("Stylus away failed: " + e.Message); }
        }

        void GunTaken(GameObject go)
        {
            // Outside melee mode a new gun needs no slot tracking.
            if (!ggMelee) return;
            myGun = go;
            // A newly handed gun is always the one out, with the stylus moved to spare.
            knifeOut = false;
            Weapon knife = myKnife != null ? myKnife.GetComponent<Weapon>() : null;
            if (knife != null) gear.Spare.Add(knife);
            SendSlot();
        }

        /// <summary>Shows each member's stylus or gun, whichever they have out, and hides the other.</summary>
        void HideMelee()
        {
            // Runs at most every 0.2 seconds unless a message has zeroed the timer.
            if (Time.time < nextGgHide) return;
            nextGgHide = Time.time + 0.2f;
            foreach (KeyValuePair<ulong, int> kv in ggKnifeIds)
            {
                // Members who have left the roster have both weapons hidden.
                bool playing = roster.Contains(kv.Key);
                bool drawn = ggKnifeOut.Contains(kv.Key);
                MeleeShow(kv.Value, playing && drawn);
                int gun;
                if (ggGunIds.TryGetValue(kv.Key, out gun)) MeleeShow(gun, playing && !drawn);
            }
        }

        void MeleeShow(int id, bool show)
        {
            // Nothing happens for an unknown id, when the object already has the wanted state, or
            // when ShowKitGun fails, so a failed change is tried again on the next pass.
            if (id < 0 || show == !kitHidden.Contains(id) || !ShowKitGun(id, show)) return;
            if (show) kitHidden.Remove(id);
            else kitHidden.Add(id);
        }

        float MaxHealth
        {
            // Kills restore the killer to this amount.
            get { return Mode.NormalHealth ? normalHealth : FullHealth; }
        }

        /// <summary>How far up they are on the ladder, for the rest of the table to see.</summary>
        public int LevelOf(ulong id) { return LineOf(id).Level; }

        /// <summary>
        /// The weapon behind the kill being counted. It only means anything at the moment the kill
        /// happens, so it is cleared as soon as it has been read.
        /// </summary>
        Weapon ggKillWeapon;

        void GunGameAwake()
        {
            // Level changes and gun drops come from the host; "ggdrop" is taken only from the
            // host.
            Net.On("lvl", OnLevel);
            Net.On("ggdrop", (from, f) => { if (FromHost(from) && f.Length > 0) HideDropped(Int(f[0])); });
        }

        /// <summary>
        /// Records how much damage each attacker has done to a member, summed while the hits keep
        /// coming within eight seconds of each other. Only a gun game keeps this record.
        /// </summary>
        void NoteDealt(ulong victim, ulong attacker, float damage)
        {
            // Self-damage, hits with no known attacker and zero or negative damage are ignored.
            if (!Mode.GunGame || attacker == 0ul || attacker == victim || damage <= 0f) return;
            Dictionary<ulong, KeyValuePair<float, float>> by;
            if (!ggDealt.TryGetValue(victim, out by)) ggDealt[victim] = by = new Dictionary<ulong, KeyValuePair<float, float>>();
            KeyValuePair<float, float> was;
            // Each entry holds total damage and the time of the last hit; hits of 30 and then 20
            // inside the window make 50, but a hit after a longer gap starts again from its own
            // damage.
            float dealt = by.TryGetValue(attacker, out was) && Time.time - was.Value <= AssistWindow ? was.Key : 0f;
            by[attacker] = new KeyValuePair<float, float>(dealt + damage, Time.time);
        }

        /// <summary>Notes the last other member to hit each member, and when.</summary>
        public void HostSetKiller(PlayerHealth victim, Transform killer)
        {
            // Only a running gun game keeps last-hit records.
            if (!Running || !Mode.GunGame || killer == null) return;
            ulong id = Member(victim);
            if (id == 0) return;
            ulong by = Member(killer.GetComponent<PlayerHealth>());
            // Hitting yourself never replaces the last other member to hit you.
            if (by != 0 && by != id) lastHit[id] = new KeyValuePair<ulong, float>(by, Time.time);
        }

        void GgFrag(ulong victim, ulong killer, bool fell)
        {
            // Read and cleared at once so a later kill cannot reuse a stale weapon.
            Weapon killedWith = ggKillWeapon;
            ggKillWeapon = null;
            // Demotion needs melee mode, a kill not by falling, a killer other than the victim,
            // and the stylus as the weapon.
            bool demote = ggMelee && !fell && killer != 0ul && killer != victim && IsKnife(killedWith);
            // The feed is written before any level change, so it names the gun the killer held at
            // the kill.
            FeedKill(victim, killer, fell, demote ? "stylus" : null);
            Line lv;
            if (Board.TryGetValue(victim, out lv)) lv.Deaths++;
            bool won = false;
            Line lk;
            if (killer != 0 && killer != victim && Board.TryGetValue(killer, out lk))
            {
                lk.Kills++;
                // Every kill by another member refills the killer's health and tells them whom
                // they fragged.
                SetHealth(killer, MaxHealth);
                Net.Send(killer, "frag", victim);
                if (!demote)
                {
                    // At the last level only a kill with the impetus ends the match; any other
                    // kill there brings no rise.
                    if (lk.Level >= GunGame.Last) won = killedWith != null && GunGame.IsImpetus(killedWith);
                    else LevelUp(killer, lk, "kill");
                }
            }
            // A stylus kill costs the victim a level and gives the killer none.
            if (demote && lv != null) LevelDown(victim, lv, killer);
            // Assists are counted before the victim's damage record is dropped.
            Assists(victim, killer);
            ggDealt.Remove(victim);
            // A winning kill ends the match with the killer as winner; otherwise the victim
            // respawns.
            if (won) EndMatch(killer, 0); else RespawnVictim(victim, killer);
        }

        void Assists(ulong victim, ulong killer)
        {
            Dictionary<ulong, KeyValuePair<float, float>> by;
            if (!ggDealt.TryGetValue(victim, out by)) return;
            foreach (KeyValuePair<ulong, KeyValuePair<float, float>> kv in by)
            {
                ulong who = kv.Key;
                if (who == killer || who == victim) continue;
                // Hits older than the assist window do not count, and neither does total damage
                // under AssistMin.
                if (Time.time - kv.Value.Value > AssistWindow) continue;
                if (kv.Value.Key < AssistMin) continue;
                Line lv;
                // Members at the last level gain nothing from assists.
                if (!Board.TryGetValue(who, out lv) || lv.Level >= GunGame.Last) continue;
                // The first qualifying assist sets the counter to 1 and is announced; the second
                // makes the member rise a level.
                if (++lv.Assists >= 2)
                {
                    /// The counter starts over with the rise.
                    lv.Assists = 0;
                    LevelUp(who, lv, "assists");
                }
                else SendEveryone("lvl", who, lv.Level, lv.Assists, "assist");
            }
        }

        void LevelUp(ulong id, Line lv, string why)
        {
            // The level never passes GunGame.Last.
            lv.Level = Mathf.Min(lv.Level + 1, GunGame.Last);
            SendEveryone("lvl", id, lv.Level, lv.Assists, why);
            boardDirtyAt = Time.time;
            StartCoroutine(GgSwap(id, lv.Level));
        }

        /// <summary>
        /// Hands a member the gun for their new level: the one already made for it at their locker
        /// if it is ready, else a fresh one. The gun they had is dropped a little later.
        /// </summary>
        IEnumerator GgSwap(ulong id, int level)
        {
            // Waits up to 3 seconds for any handover to this member still running, so two swaps
            // never hand out guns at once.
            float wait = Time.time + 3f;
            while (giving.Contains(id) && Time.time < wait) yield return null;
            // If the level changed meanwhile, the swap started for the newer level does the
            // handover instead.
            if (!IsHost || arena == null || LevelOf(id) != level || !roster.Contains(id)) yield break;
            giving.Add(id);
            try
            {
                GameObject next;
                // Missing entries leave next as null and nextLevel as 0.
                ggNext.TryGetValue(id, out next);
                int nextLevel;
                ggNextLevel.TryGetValue(id, out nextLevel);
                NetworkObject nextNob = next != null ? next.GetComponent<NetworkObject>() : null;
                // The prepared gun is removed from the map whether used or not, so it cannot be
                // handed over twice.
                ggNext.Remove(id);
                GameObject go;
                // The prepared gun is used only if it was made for this exact level and is live on
                // the network.
                if (next != null && nextLevel == level && nextNob != null && nextNob.IsSpawned)
                {
                    go = next;
                    float made;
                    // A prepared gun is handed over no sooner than 0.5 seconds after it was made.
                    if (ggNextMade.TryGetValue(id, out made) && Time.time - made < 0.5f)
                        yield return new WaitForSeconds(0.5f - (Time.time - made));
                }
                else
                {
                    // A prepared gun for the wrong level is despawned before a fresh one is made.
                    if (next != null) Gear.Despawn(next);
                    go = MakeGun(level, LockerSpot(id));
                    if (go == null) yield break;
                    NetworkObject nob = go.GetComponent<NetworkObject>();
                    // Waits up to 90 frames for the new gun to spawn, then half a second more.
                    for (int i = 0; i < 90 && go != null && nob != null && !nob.IsSpawned; i++) yield return null;
                    yield return new WaitForSeconds(0.5f);
                }
                // All conditions are checked again after the waits, and the new gun is despawned
                // if the handover no longer applies.
                if (go == null || !IsHost || arena == null || LevelOf(id) != level || !roster.Contains(id))
                {
                    Gear.Despawn(go);
                    yield break;
                }
                GameObject old;
                guns.TryGetValue(id, out old);
                // The member's gun entry is replaced before the old gun is dropped.
                guns[id] = go;
                RefreshGunList();
                Gear.SetVolume(go.GetComponent<Weapon>());
                Net.Send(id, "gun", go.GetComponent<NetworkObject>().ObjectId);
                if (old != null && old != go)
                {
                    NetworkObject oldNob = old.GetComponent<NetworkObject>();
                    // Every peer is told to hide the old gun, and it is despawned 1.5 seconds
                    // later.
                    if (oldNob != null) SendEveryone("ggdrop", oldNob.ObjectId);
                    StartCoroutine(DespawnAfter(old, 1.5f));
                }
            }
            finally { giving.Remove(id); }
            // The next level's gun is prepared only after a handover completes.
            PrepareNext(id);
        }

        static IEnumerator DespawnAfter(GameObject go, float seconds)
        {
            yield return new WaitForSeconds(seconds);
            Gear.Despawn(go);
        }

        /// <summary>Makes the gun for a member's next level ahead of time, at their locker.</summary>
        void PrepareNext(ulong id)
        {
            Line lv;
            // Only the host prepares guns, and nobody at the last level needs one.
            if (!IsHost || arena == null || !Mode.GunGame || !Board.TryGetValue(id, out lv) || lv.Level >= GunGame.Last) return;
            int level = lv.Level + 1;
            GameObject next;
            int nextLevel;
            // A live gun already made for the next level is kept.
            if (ggNext.TryGetValue(id, out next) && next != null && ggNextLevel.TryGetValue(id, out nextLevel) && nextLevel == level) return;
            // A gun made for another level is despawned before a new one replaces it.
            if (next != null) Gear.Despawn(next);
            GameObject go = MakeGun(level, LockerSpot(id));
            if (go == null)
            {
                ggNext.Remove(id);
                return;
            }
            ggNext[id] = go;
            ggNextLevel[id] = level;
            // The time made is what GgSwap uses to enforce its half-second wait.
            ggNextMade[id] = Time.time;
        }

        Vector3 LockerSpot(ulong id)
        {
            // A member missing from the roster gets locker 0.
            return GunGameMaps.Locker(Mathf.Max(0, roster.IndexOf(id)));
        }

        GameObject MakeGun(int level, Vector3 local)
        {
            GameObject prefab = GunGame.Prefab(level);
            if (prefab == null || arena == null)
            {
                // The member is told which level's gun is missing, and null is returned.
                Game.Notify("could not find the " + GunGame.NameAt(level));
                return null;
            }
            try
            {
                GameObject go = Instantiate(prefab, arena.World(local), Quaternion.identity, arena.Root.transform);
                InstanceFinder.ServerManager.Spawn(go, null);
                return go;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Gun game gun failed: " + e);
                return null;
            }
        }

        void DropNext(ulong id)
        {
            GameObject next;
            // All three prepared-gun records are dropped together so none is left pointing at a
            // despawned gun.
            if (ggNext.TryGetValue(id, out next)) Gear.Despawn(next);
            ggNext.Remove(id);
            ggNextLevel.Remove(id);
            ggNextMade.Remove(id);
        }

        /// <summary>The member with the highest level, kills breaking a tie; nobody while two are level on both.</summary>
        ulong GgLeader()
        {
            ulong best = 0ul;
            int level = -1, kills = -1;
            bool tied = false;
            foreach (ulong id in roster)
            {
                Line lv;
                if (!Board.TryGetValue(id, out lv)) continue;
                // A higher level wins, or the same level with more kills.
                if (lv.Level > level || lv.Level == level && lv.Kills > kills)
                {
                    level = lv.Level;
                    kills = lv.Kills;
                    best = id;
                    tied = false;
                }
                else if (lv.Level == level && lv.Kills == kills) tied = true;
            }
            return tied ? 0ul : best;
        }

        /// <summary>
        /// Starts with no weapon tracked and a full set of shots.
        /// </summary>
        void LauncherReset() { lnGun = null; lnLimited = false; lnShots = LauncherShots; lnNextBack = 0f; }

        void LauncherTick(FirstPersonController p)
        {
            PlayerPickup pk = p != null ? p.GetComponent<PlayerPickup>() : null;
            GameObject go = pk != null ? pk.sync___get_value_objInHand() : null;
            Weapon w = go != null ? go.GetComponent<Weapon>() : null;
            // A newly held weapon, other than your own stylus in melee mode, restarts the count
            // with full shots and a fresh ammo and fire-timer baseline.
            if (w != null && go != lnGun && !(ggMelee && go == myKnife))
            {
                lnGun = go;
                lnLimited = GunGame.IsLimited(w);
                lnShots = LauncherShots;
                lnNextBack = 0f;
                lnLastAmmo = w.sync___get_value_currentAmmo();
                lnLastTimer = Game.GetFloat(w, "fireTimer");
            }
            if (!lnLimited) return;

            // While below full, one shot comes back each refill period; the timer stops once full.
            if (lnShots < LauncherShots && Time.time >= lnNextBack)
            {
                lnShots++;
                lnNextBack = lnShots < LauncherShots ? Time.time + LauncherRefill : 0f;
            }
            if (w == null || go != lnGun) return;

            int ammo = w.sync___get_value_currentAmmo();
            float timer = Game.GetFloat(w, "fireTimer");
            int fired = 0;
            // A shot is read from the ammo count falling to a value above zero, or, for a weapon
            // needing no ammo, from the fire timer rising more than 0.05.
            if (ammo < lnLastAmmo && ammo > 0) fired = lnLastAmmo - ammo;
            else if (!w.needsAmmo && timer > lnLastTimer + 0.05f) fired = 1;
            lnLastAmmo = ammo;

            if (fired > 0)
            {
                // The refill clock starts at the first shot fired from full.
                if (lnShots >= LauncherShots) lnNextBack = Time.time + LauncherRefill;
                lnShots = Mathf.Max(0, lnShots - fired);
            }

            /// Once the shots run out, the fire timer is held up so the next allowed shot lands when
            /// one comes back, and every other timer value is left as it is.
            if (lnShots <= 0)
            {
                // If a shot is due back in 1.2 seconds, the fire timer is raised to 1.2; it is
                // never held below 0.05.
                float floor = Mathf.Max(0.05f, lnNextBack - Time.time);
                if (timer < floor) Game.SetField(w, "fireTimer", floor);
                timer = Mathf.Max(timer, floor);
            }
            // Storing the raised value keeps the raise from being read as a new shot on the next
            // tick.
            lnLastTimer = timer;
        }

        string LauncherLine()
        {
            // Shows nothing unless a limited weapon is being tracked.
            if (!lnLimited || lnGun == null) return "";
            return "   shots " + lnShots + "/" + LauncherShots;
        }

        /// <summary>Announces a kill.</summary>
        void FeedKill(ulong victim, ulong killer, bool fell, string with = null)
        {
            string who = FeedName(victim, true);
            bool byPlayer = killer != 0 && killer != victim;
            if (fell)
            {
                Feed(byPlayer
                    ? who + " was knocked into the void by " + FeedName(killer, false)
                    : who + " fell into the void");
                return;
            }
            if (!byPlayer) { Feed(who + " died"); return; }
            // An explicit weapon name wins; otherwise a gun game uses the killer's level's gun and
            // other modes the stage weapon.
            string weapon = with ?? (Mode.GunGame ? GunGame.NameAt(LevelOf(killer)) : Stage.Weapon);
            // Names starting with a vowel take "an", so a name beginning with "I" reads "an".
            bool vowel = weapon.Length > 0 && "aeiouAEIOU".IndexOf(weapon[0]) >= 0;
            Feed(who + " was killed with " + (vowel ? "an" : "a") + " <b><color=white>" + weapon + "</color></b> by " + FeedName(killer, false));
        }

        /// <summary>
        /// Turns a spawn towards open space in a gun game: the spot's own facing first, then the
        /// other turns, taking the first with six metres clear of the arena or else the clearest.
        /// </summary>
        float SpawnYaw(Vector3 spawn)
        {
            float face = ModeDef.Yaw(spawn);
            if (!Mode.GunGame || arena == null) return face;
            // Tests from eye height, 1.6 above the spawn point in world space.
            Vector3 eye = arena.World(spawn) + Vector3.up * 1.6f;
            float best = face, bestClear = -1f;
            for (int t = 0; t < viewTurns.Length; t++)
            {
                float yaw = face + viewTurns[t];
                Vector3 dir = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
                float clear = 30f;
                // Each ray runs 30 metres against all layers, ignoring triggers, and only
                // colliders owned by the arena shorten it.
                int hits = Physics.RaycastNonAlloc(eye, dir, viewHits, clear, ~0, QueryTriggerInteraction.Ignore);
                for (int h = 0; h < hits; h++)
                {
                    if (!arena.Owns(viewHits[h].collider)) continue;
                    if (viewHits[h].distance < clear) clear = viewHits[h].distance;
                }
                // The first turn with 6 metres clear wins; if none has, the one with the longest
                // clear run is used.
                if (clear >= 6f) return yaw;
                if (clear > bestClear) { bestClear = clear; best = yaw; }
            }
            return best;
        }
    }
}
