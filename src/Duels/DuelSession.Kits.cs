/*
 * Runs the Smash side of a duel: kits of networked guns, switching between them, air jumps, auto
 * reload and falling out of the stage. The host spawns one gun per kit kind for each roster player
 * in HostKits and announces their object ids with a "kit" message. Every client stores those ids
 * in OnKit. The local player waits in TakeKit until the guns have spawned, then Wield puts one in
 * the hand, and HideKits keeps only each fighter's wielded gun visible and solid. SmashTick runs
 * the per-frame steps. A fall past the stage bounds marks us down at once and sends "ko" to the
 * host, repeating until the host's board confirms it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using FishNet;
using FishNet.Managing.Client;
using FishNet.Object;
using HarmonyLib;
using Cymerio.AimTrainer;
using UnityEngine;

namespace Cymerio.Duels
{
    /// <summary>One duel.</summary>
    internal sealed partial class DuelSession : MonoBehaviour
    {
        const float SmashHealth = 4000f;
        const float RespawnDelay = 3f;
        const float Immunity = 2f;
        const float MaxKnock = 60f;
        const float RocketJump = 16f;
        const float BlastRadius = 4f;
        const float BlastEdge = 0.32f;

        bool kitPending;         // our kit has not landed yet
        bool localDown;          // we are out (Smash deaths are reported by ourselves)
        /// <summary>
        /// Starts at -5 so the five-second gap between repeated "needkit" requests never holds back
        /// the first one.
        /// </summary>
        float kitAskedAt = -5f;
        /// <summary>
        /// Compared with Time.time by Immune. It is 0 after a reset, which means no immunity, and
        /// SmashRespawn sets it from the immunity time it is given.
        /// </summary>
        float myImmuneUntil;
        /// <summary>
        /// Earliest time the throttled HideKits may run again; it is pushed 0.2 s ahead on each
        /// run.
        /// </summary>
        float nextKitHide;
        int mySlot;            // the kit slot we wield
        bool airJumpUsed;      // the one air jump
        /// <summary>
        /// Last time the controller was grounded; an air jump needs at least 0.05 s since then.
        /// </summary>
        float groundedAt;
        /// <summary>
        /// When "ko" was last sent; SmashTick resends it every 2.5 s while the host has not marked
        /// us down.
        /// </summary>
        float koSentAt;
        string pctStr;

        const float PoseInterval = 0.015625f;
        const float MaxAhead = 0.2f;
        const float MaxLead = 2.5f;
        const float EaseTime = 0.06f;
        const float StaleAfter = 0.5f;
        double nextPose;
        double nextPing;
        int poseSeq;
        float lastYaw;
        float lastYawAt;
        bool netcodeTold;
        bool matchNetcode;

        public static DuelSession I;

        const float ResultsTime = 10f;
        const float CountdownTime = 3f;
        public const float FullHealth = 8f;
        int stageIndex;
        float timeLimit;
        int killLimit;
        Arena arena;
        ulong host;
        float nextTend;
        DuelHud hud;
        Vector3 specSpot;
        float pendingSince;
        float nextGunCheck;
        float lastAskedGun;
        int shots;
        int hits;
        float nextReport;
        float nextPrune;
        float nextAsk;
        string[] lateStart;
        ulong lateFrom;
        float lateUntil;
        DuelMode? pendingMode;
        bool pendingLeftMenu;
        float pendingUntil;
        bool regearing;
        float nextGuard;
        bool fellSent;
        float padReadyAt;
        float nextScan;
        float startedAt;
        bool lastOutline;
        const float EnemyShotVolume = 0.6f;
        Weapon pelletGun;
        bool pelletHit;
        public static bool OwnFeedLine;
        public const int MaxTeams = 4;
        const float SpawnShield = 2f;
        GameObject screen;
        Vector3 placedAt;
        float placedYaw;

        const float BeamRange = 32f;
        const float BeamHit = 0.09f;
        const float BeamTick = 0.0256f;
        const float BeamFat = 0.14f;
        const float BeamSend = 0.1f;
        const float BeamShow = 0.05f;
        const float DecayFloor = 4f;
        const float DecayStep = 0.2f;
        bool beaming;
        float beamNextTick;
        float beamNextSend;
        float beamNextShow;
        float nextDecay;
        const int BeamPoints = 12;
        const float HandToBarrel = 1.1f;
        static AudioClip hum;

        const float BoostSpeed = 70f;
        const float BoostEvery = 0.8f;
        const float BoostLife = 1.2f;
        float boostReady;

        const int RankEnd = 9;
        const int RankFight = 8;
        const int RankLife = 7;
        const int RankMulti = 6;
        const int RankStreak = 5;
        const int RankLimit = 4;
        const int RankKo = 4;
        const int RankLead = 3;
        const float ChainTime = 3f;
        int seenKills;
        int seenDeaths;
        int streak;
        int chain;
        int leadState;
        int limitCalled;
        float lastKillAt;
        bool minuteCalled;

        double clockOffset;
        bool clockSet;

        bool outCam;
        GameObject outBody;
        Camera outPlayerCam;
        AudioListener outPlayerEar;
        GameObject outGraphics;

        const float BlastNear = 0.72f;
        const float RocketSize = 0.12f;
        Weapon emptyGun;
        float emptySince;

        const float BendRate = 12.5f;
        const float BrakeRate = 0.25f;
        const float SteerBuild = 1.1f;
        float steerHeld;
        Vector3 steerWish;
        float groundSentAt;
        FirstPersonController leanOff;

        const int BodyLayer = 1 << 11;
        const int HitboxLayer = 11;
        const float BeamFullWidthAt = 8f;
        const float BeamSize = 0.7f;
        const float EaseTimeBig = 0.16f;
        const float TeleportDist = 10f;

        bool ggMelee;
        GameObject myKnife;
        GameObject myGun;
        bool knifeOut;
        bool knifePending;
        float knifeAskedAt;
        float nextGgHide;

        public const int LauncherShots = 3;
        public const float LauncherRefill = 1.5f;
        GameObject lnGun;
        int lnLastAmmo;
        float lnNextBack;
        float lnLastTimer;
        bool lnLimited;

        const float AssistWindow = 8f;
        const float AssistMin = 1f;

        /// <summary>
        /// Checks Active before reading I's mode.
        /// </summary>
        public static bool SmashActive
        {
            get { return Active && I.Mode.Smash; }
        }

        /// <summary>
        /// Knockback values for each gun kind. Kinds not listed here get default(Knockback).
        /// </summary>
        private static Knockback KnockOf(GunKind k)
        {
            switch (k)
            {
                case GunKind.Kusma:
                    return new Knockback { Gain = 1.5f, Base = 0.75f, Growth = 0.0165f };
                case GunKind.Smith:
                    return new Knockback { Gain = 12f, Base = 5f, Growth = 0.088f };
                case GunKind.Shotgun:
                    return new Knockback { Gain = 1.75f, Base = 1.1f, Growth = 0.02f };
                case GunKind.Rocket:
                    return new Knockback { Gain = 13f, Base = 8f, Growth = 0.14f };
                default:
                    return default(Knockback);
            }
        }

        /// <summary>
        /// True for a non-spectator in Smash mode who has either seen his own fall (localDown) or
        /// is marked down on the board. Either source is enough, so a fall found locally counts
        /// before the host confirms it.
        /// </summary>
        public bool SmashDown
        {
            get { return Mode.Smash && !Spectating && (localDown || LineOf(Net.Me).State != 0); }
        }

        public bool Immune
        {
            get { return Time.time < myImmuneUntil; }
        }

        /// <summary>
        /// Goes negative once immunity has run out.
        /// </summary>
        public float ImmuneLeft
        {
            get { return myImmuneUntil - Time.time; }
        }

        /// <summary>
        /// Registers the Smash message handlers. Each handler checks the sender or the host role
        /// itself before acting.
        /// </summary>
        void SmashAwake()
        {
            Net.On("kit", OnKit);
            Net.On("wield", (from, f) =>
            {
                // Accepted only when the first field names the sender, so a player can set only
                // his own slot. The slot is clamped to the kit, so with three slots a 7 becomes 2.
                if (Active && f.Length > 1 && ULong(f[0]) == from)
                {
                    wielding[from] = Mathf.Clamp(Int(f[1]), 0, Kit.Length - 1);
                }
            });
            Net.On("sh", OnSmashHit);
            Net.On("kb", OnKnock);
            // who stands on the ground: the host keeps the tally
            Net.On("gnd", (from, f) =>
            {
                if (IsHost && f.Length != 0)
                {
                    // A first field of 1 marks the sender grounded; any other value removes him.
                    if (Int(f[0]) == 1) onGround.Add(from);
                    else onGround.Remove(from);
                }
            });
            Net.On("ko", (from, f) =>
            {
                // The sender is the one knocked out; players report their own falls.
                if (IsHost && Mode.Smash) HostKnockedOut(from);
            });
            Net.On("down", OnDown);
            // blue shield
            Net.On("shield", (from, f) =>
            {
                // Only the host's word counts. Our own entry is skipped, since locally immunity
                // comes from myImmuneUntil.
                if (FromHost(from) && f.Length >= 2)
                {
                    ulong who = ULong(f[0]);
                    if (who != Net.Me) shields.Give(who, Float(f[1]), Game.PlayerOf(who));
                }
            });
            Net.On("unshield", (from, f) =>
            {
                // Outside Smash, a player gives up his own immunity. The broadcast goes out only
                // if an entry was actually removed, so repeated requests send nothing.
                if (IsHost && !Mode.Smash && immuneUntil.Remove(from))
                    SendEveryone("shield", from, 0f);
            });
            // a fighter's damage number, shown over his head
            Net.On("kn", (from, f) =>
            {
                // The number is drawn two units above the fighter's position.
                if (FromHost(from) && f.Length >= 2 && hud != null && Mode.Smash)
                {
                    ulong who = ULong(f[0]);
                    FirstPersonController pl = Game.PlayerOf(who);
                    if (pl != null) hud.HitNumber(who, pl.transform.position + Vector3.up * 2f, Float(f[1]));
                }
            });
            // a fighter's air jump, as a puff under his feet, so another player can see it
            Net.On("aj", (from, f) =>
            {
                if (Active && Mode.Smash && from != Net.Me)
                {
                    FirstPersonController p = Game.PlayerOf(from);
                    if (p != null) Puff(p.transform.position);
                }
            });
            // asking for a lost kit comes to the host, who knows every gun's id
            Net.On("needkit", (from, f) =>
            {
                // The host sends the requester's stored kit again, with the same object ids.
                if (IsHost && Mode.Smash && hostKits.TryGetValue(from, out GameObject[] objs)) SendKit(from, objs);
            });
        }

        /// <summary>
        /// Clears per-match Smash state. myKit slots are nulled in place, so the array keeps one
        /// entry per kit kind. kitSeenAt at -1 means no kit gun has been found yet.
        /// </summary>
        void SmashReset()
        {
            lastGun.Clear();
            kits.Clear();
            wielding.Clear();
            kitRenderers.Clear();
            kitColliders.Clear();
            kitHidden.Clear();
            kitOff.Clear();
            downUntil.Clear();
            immuneUntil.Clear();
            pendingHits.Clear();
            pendingKinds.Clear();
            pendingHeads.Clear();
            for (int i = 0; i < myKit.Length; i++) myKit[i] = null;
            kitPending = localDown = false;
            kitSeenAt = -1f;
            mySlot = 0;
            myImmuneUntil = 0f;
            lastKbAt = -10f;
            onGround.Clear();
            groundSent = -1;
        }

        /// <summary>
        /// Undoes what is only visible: shields, rockets, the Smash HUD, the out camera and the
        /// lean change.
        /// </summary>
        void SmashLeave()
        {
            shields.Clear();
            kitHidden.Clear();
            rockets.Clear();
            veiled.Clear();
            SmashHud(false, null);
            OutCam(false, null);
            LeanBack();
        }

        // one real gun of each kind for every duelist, owned by the host
        private IEnumerator HostKits()
        {
            // Templates are looked up once. A missing one is reported, and that slot stays empty
            // for every player, which SendKit sends as -1.
            var templates = new GameObject[Kit.Length];
            for (int i = 0; i < Kit.Length; i++)
            {
                templates[i] = Game.FindWeapon(Scenarios.WeaponName(Kit[i]));
                if (templates[i] == null)
                    Game.Notify("could not find the " + Scenarios.WeaponName(Kit[i]).ToLowerInvariant());
            }
            // every object first, then wait once for all of them to be spawned
            var made = new List<NetworkObject>();
            foreach (ulong id in roster.ToArray())
            {
                var objs = new GameObject[Kit.Length];
                // Each player's guns appear one unit above his start spawn and are parented under
                // the arena root.
                Vector3 at = arena.World(Stage.Spawns[StartSpawn(id)]) + Vector3.up;
                for (int k = 0; k < Kit.Length; k++)
                {
                    if (templates[k] == null) continue;
                    try
                    {
                        GameObject o = Instantiate(templates[k], at, Quaternion.identity, arena.Root.transform);
                        // Spawned with no owner connection.
                        InstanceFinder.ServerManager.Spawn(o, null);
                        objs[k] = o;
                        // Lets the host map a spawned gun back to its kind.
                        hostKinds[o] = Kit[k];
                        NetworkObject no = o.GetComponent<NetworkObject>();
                        if (no != null) made.Add(no);
                    }
                    catch (Exception e) { Plugin.Log.LogError("Smash gun spawn failed: " + e); }
                }
                hostKits[id] = objs;
            }
            // Waits up to 120 frames for every spawn to finish. Destroyed objects are skipped, and
            // after 120 frames it goes on anyway.
            for (int tries = 0; tries < 120; tries++)
            {
                bool all = true;
                foreach (NetworkObject no in made) if (no != null && !no.IsSpawned) all = false;
                if (all) break;
                yield return null;
            }
            RefreshGunList();
            foreach (Weapon w in gunWeapons) Gear.SetVolume(w);
            yield return new WaitForSeconds(0.5f);
            // The coroutine can outlive the host role during the half-second wait, so the role is
            // checked again before kits are sent.
            if (!IsHost) yield break;
            foreach (var kv in hostKits) SendKit(kv.Key, kv.Value);
        }

        /// <summary>
        /// Builds the "kit" message: owner id, then one object id per slot, comma-joined. A missing
        /// gun is written -1, so three slots with the third missing give "12,13,-1". The invariant
        /// culture keeps the digits the same on every machine.
        /// </summary>
        private void SendKit(ulong owner, GameObject[] objs)
        {
            var ids = new List<string>();
            foreach (GameObject o in objs)
            {
                NetworkObject no = o != null ? o.GetComponent<NetworkObject>() : null;
                ids.Add(no != null ? no.ObjectId.ToString(CultureInfo.InvariantCulture) : "-1");
            }
            SendEveryone("kit", owner, string.Join(",", ids));
        }

        private void HostDropKit(ulong id)
        {
            // The entry is removed before despawning, so a later needkit finds no kit for this
            // player.
            if (!hostKits.TryGetValue(id, out GameObject[] objs)) return;
            hostKits.Remove(id);
            foreach (GameObject o in objs)
            {
                if (o != null)
                {
                    hostKinds.Remove(o);
                    Gear.Despawn(o);
                }
            }
        }

        private void OnKit(ulong from, string[] f)
        {
            // Only the host may assign kits.
            if (!FromHost(from) || f.Length < 2) return;
            ulong owner = ULong(f[0]);
            string[] ids = f[1].Split(',');
            var parsed = new int[Kit.Length];
            // A shorter id list is padded with -1, so "12,13" with three slots becomes [12,13,-1].
            for (int i = 0; i < parsed.Length; i++) parsed[i] = i < ids.Length ? Int(ids[i]) : -1;
            kits[owner] = parsed;
            if (!wielding.ContainsKey(owner)) wielding[owner] = 0;   // the primary, until a number says otherwise
            // Our own kit restarts TakeKit's wait: kitSeenAt at -1 begins a fresh grace period.
            if (owner == Net.Me) { kitPending = true; kitSeenAt = -1f; }
        }

        /// <summary>
        /// Resolves a network object id through the client's spawned-object table. The -1
        /// placeholder, an id not spawned yet, or a missing client manager gives null.
        /// </summary>
        private static GameObject Spawned(int id)
        {
            ClientManager cm = InstanceFinder.ClientManager;
            if (id < 0 || cm == null) return null;
            return cm.Objects.Spawned.TryGetValue(id, out NetworkObject no) && no != null ? no.gameObject : null;
        }

        /// <summary>
        /// Called each frame by SmashTick. It resolves every id again on each call, so guns that
        /// spawn late are picked up.
        /// </summary>
        private void TakeKit()
        {
            int[] k;
            if (!kitPending || !kits.TryGetValue(Net.Me, out k)) return;

            int found = 0;
            for (int i = 0; i < k.Length; i++)
            {
                myKit[i] = Spawned(k[i]);
                if (myKit[i] != null) found++;
            }
            // With nothing spawned, kitSeenAt stays -1, which lets SmashTick's "needkit" retry
            // fire.
            if (found == 0) return;
            // one gun is enough to walk in, but the missing ones get up to three seconds to show
            if (kitSeenAt < 0f) kitSeenAt = Time.time;
            // Trace with three slots: one gun is found at t=10.0, so kitSeenAt=10.0. At 10.1 the
            // 0.2 s check returns. From 10.2 to 13.0 the missing guns still hold it back, and
            // after 13.0 it goes on with what exists.
            if (Time.time - kitSeenAt < 0.2f) return;
            if (found < k.Length && Time.time - kitSeenAt < 3f) return;
            kitPending = false;
            for (int i = 0; i < myKit.Length; i++)
            {
                if (myKit[i] == null) continue;
                var wp = myKit[i].GetComponent<Weapon>();
                GunTags.Tag(wp, Kit[i]);
                // The Smith also gets the slower reload through GunTags.
                if (Kit[i] == GunKind.Smith) GunTags.SlowerReload(wp);
            }

            FirstPersonController p = Game.LocalPlayer;
            // Whatever is held is dropped first so the kit gun can take the hand; Wield is forced
            // because the slot may look unchanged.
            if (p != null) Gear.DropHeld(p);
            Wield(mySlot, true);
        }

        // ---- switching guns --------------------------------------------------------------
        void Wield(int slot, bool force = false)
        {
            FirstPersonController p = Game.LocalPlayer;
            var pickup = p != null ? p.GetComponent<PlayerPickup>() : null;
            // Ignores a missing player or pickup, an out-of-range slot, or an empty slot.
            if (pickup == null || slot < 0 || slot >= myKit.Length) return;
            GameObject g = myKit[slot];
            if (g == null) return;

            // Already wielded and already held by the pickup: nothing to do unless forced.
            if (!force && gear.Right == g && pickup.sync___get_value_objInHand() == g) return;
            // one hand: the gun being put down leaves it
            GameObject down = gear.Right;
            if (down != null && down != g)
            {
                var w = down.GetComponent<Weapon>();
                // Clears the hand and click flags so the previous gun is no longer treated as held
                // or firing.
                if (w != null) { w.inRightHand = w.inLeftHand = false; w.isClicked = false; }
            }
            mySlot = slot;
            // The local entry in wielding is what HideKits reads to show this gun.
            wielding[Net.Me] = slot;
            // Gear's record is reset before the new gun is set, so spares from the previous slot
            // are not carried over.
            gear.Forget();
            gear.Set(g, true);
            // the other guns of the kit are kept as spares
            for (int i = 0; i < myKit.Length; i++)
                if (i != slot && myKit[i] != null)
                {
                    var wp = myKit[i].GetComponent<Weapon>();
                    if (wp != null) gear.Spare.Add(wp);
                }
            // Runs at once rather than waiting for the 0.2 s throttle, so the old gun disappears
            // in the same frame.
            HideKits(true);
            if (!Gear.Equip(pickup, g, true))
                Game.Notify("could not put the gun in your hand, check the log");
            gear.ApplyViewmodel(p);
            // Receivers accept this only because the first field equals our id.
            SendEveryone("wield", Net.Me, slot);
        }

        // only the gun a fighter wields is shown and solid; the rest of every kit is hidden,
        // and a fighter who is out shows none
        private void HideKits(bool now = false)
        {
            if (!now && Time.time < nextKitHide) return;      // a few times a second, not once a frame
            nextKitHide = Time.time + 0.2f;

            foreach (var kv in kits)
            {
                int held = wielding.TryGetValue(kv.Key, out int h) ? h : 0;
                // For us, SmashDown also covers a fall not yet confirmed. Others are away when the
                // board marks them or they have left the roster.
                bool away = kv.Key == Net.Me ? SmashDown : (LineOf(kv.Key).State != 0 || !roster.Contains(kv.Key));
                for (int i = 0; i < kv.Value.Length; i++)
                {
                    int id = kv.Value[i];
                    if (id < 0) continue;
                    // The first sighting is recognised by the missing renderer cache. If the gun
                    // has not spawned yet, nothing is cached and it is tried again next pass.
                    if (!kitRenderers.ContainsKey(id))
                    {
                        // tagged and quietened when the gun is first found
                        GameObject go = Spawned(id);
                        var w = go != null ? go.GetComponent<Weapon>() : null;
                        if (w != null) { GunTags.Tag(w, Kit[i]); Gear.SetVolume(w); }
                    }
                    bool show = !away && i == held;
                    // Acts only when the wanted state differs from kitHidden. kitHidden changes
                    // only if ShowKitGun found the gun, so unspawned guns are retried.
                    if (show != !kitHidden.Contains(id) && ShowKitGun(id, show))
                    {
                        if (show) kitHidden.Remove(id); else kitHidden.Add(id);
                    }
                }
            }
        }

        // renderers are switched off and colliders disabled; the colliders this turned off
        // are the ones turned back on
        private bool ShowKitGun(int id, bool show)
        {
            Renderer[] r;
            if (!kitRenderers.TryGetValue(id, out r))
            {
                GameObject o = Spawned(id);
                if (o == null) return false;
                r = o.GetComponentsInChildren<Renderer>(true);
                kitRenderers[id] = r;
                kitColliders[id] = o.GetComponentsInChildren<Collider>(true);
            }
            foreach (Renderer rr in r) if (rr != null) rr.forceRenderingOff = !show;
            if (!show)
            {
                Collider[] c;
                if (!kitColliders.TryGetValue(id, out c)) return true;
                List<Collider> off;
                if (!kitOff.TryGetValue(id, out off)) { off = new List<Collider>(); kitOff[id] = off; }
                // Only colliders that were enabled are turned off and remembered, so one disabled
                // by other code stays off when the gun is shown.
                foreach (Collider cc in c)
                    if (cc != null && cc.enabled) { cc.enabled = false; off.Add(cc); }
            }
            else if (kitOff.TryGetValue(id, out List<Collider> back))
            {
                foreach (Collider cc in back) if (cc != null) cc.enabled = true;
                // Emptied so a later hide starts a fresh list.
                back.Clear();
            }
            return true;
        }

        // ---- auto reload, for the gun we wield: it starts the reload an empty magazine
        // would have started by itself
        private void AutoReload()
        {
            if (SmashDown || mySlot < 0 || mySlot >= myKit.Length || myKit[mySlot] == null) return;
            var w = myKit[mySlot].GetComponent<Weapon>();
            if (w == null || !w.reloadWeapon || w.isReloading || w.chargedBullets > 0f || !w.isActiveAndEnabled)
            { emptyGun = null; return; }
            GunKind kind = GunTags.KindOf(w);
            switch (kind)
            {
                case GunKind.Smith:
                case GunKind.Shotgun:
                    if (kind == GunKind.Shotgun)
                    {
                        // the shotgun waits one shot interval after running dry
                        if (emptyGun != w) { emptyGun = w; emptySince = Time.time; }
                        // With timeBetweenFire at 0.8, the reload starts 0.8 s after the gun is
                        // first seen empty.
                        if (Time.time - emptySince < w.timeBetweenFire) return;
                    }
                    emptyGun = null;
                    StartReload(w);
                    break;
            }
        }

        // the Smith only
        private void ReloadIfEmpty(Weapon w)
        {
            if (w == null || !w.reloadWeapon || w.isReloading || w.chargedBullets > 0f || !w.isActiveAndEnabled) return;
            if (GunTags.KindOf(w) != GunKind.Smith) return;
            StartReload(w);
        }

        private static void StartReload(Weapon w)
        {
            // Reload() is a coroutine, so it is found by reflection and started
            if (!reloadOf.TryGetValue(w.GetType(), out MethodInfo m))
            {
                m = AccessTools.Method(w.GetType(), "Reload");
                // Only a parameterless method returning IEnumerator can be started as a coroutine.
                if (m != null && (m.ReturnType != typeof(IEnumerator) || m.GetParameters().Length != 0)) m = null;
                reloadOf[w.GetType()] = m;
            }
            if (m == null) return;
            try { w.StartCoroutine((IEnumerator)m.Invoke(w, null)); }
            catch (Exception e) { Plugin.Log.LogWarning("Auto reload: " + e.Message); reloadOf[w.GetType()] = null; }
        }

        // ---- one air jump ---------------------------------------------------------------
        // reset on the ground; not where the game's own wall jump applies, and not while
        // falling with ground right below
        private void TickAirJump(FirstPersonController p)
        {
            // Nothing happens while down or frozen. Touching ground restores the jump.
            CharacterController cc = p != null ? p.characterController : null;
            if (cc == null || SmashDown || Frozen) return;
            if (cc.isGrounded) { airJumpUsed = false; groundedAt = Time.time; return; }
            // Needs the jump input triggered this frame, with no shell, chat or pause in the way.
            if (airJumpUsed || p.jump == null || !p.jump.triggered || Shell.IsOpen || Game.Typing) return;
            PauseManager pm = PauseManager.Instance;
            if (pm != null && pm.pause) return;
            // A press in the first 0.05 s after leaving the ground is left to the normal jump.
            if (Time.time - groundedAt < 0.05f) return;
            // Where wall jumping applies, the game handles it. Otherwise the jump fires when
            // rising, or when falling with no ground within 1.2 units below a point 0.1 above the
            // feet.
            if (!p.CanWallJump
                && (p.moveDirection.y > 0f
                    || !Physics.Raycast(p.transform.position + Vector3.up * 0.1f, Vector3.down,
                                        1.2f, ~0, QueryTriggerInteraction.Ignore)))
            {
                airJumpUsed = true;
                Knock.Scale(p, 0.35f);
                Vector3 m = p.moveDirection;
                // New upward speed is jumpForce × max(1, jumpFactor) × 1.6. With jumpForce 5 and
                // jumpFactor 0.5 that gives 5 × 1 × 1.6 = 8.
                m.y = p.jumpForce * Mathf.Max(1f, p.jumpFactor) * 1.6f;
                p.moveDirection = m;
                Vector2 move = p.move != null ? p.move.ReadValue<Vector2>() : Vector2.zero;
                // An input length over 0.1 adds a push of 8 along the flattened stick direction
                // relative to the view.
                if (move.sqrMagnitude > 0.01f)
                {
                    Vector3 fwd = p.transform.forward, rt = p.transform.right;
                    fwd.y = rt.y = 0f;
                    Knock.Launch(p, (fwd.normalized * move.y + rt.normalized * move.x).normalized * 8f, false);
                }
                Puff(p.transform.position);
                // Others draw the same puff from this message.
                SendEveryone("aj", Net.Me);
            }
        }

        // a ring at the feet, where an air jump was made
        private static void Puff(Vector3 at)
        {
            // Drawn just above the feet so it does not sink into the floor.
            Ring(at + Vector3.up * 0.05f, Vector3.up, 1f);
        }

        /// <summary>
        /// TakeKit comes first, so a kit that lands this frame is already in hand for the hide and
        /// reload steps.
        /// </summary>
        private void SmashTick(FirstPersonController p)
        {
            TakeKit();
            TickRockets();
            HideKits();
            AutoReload();
            TickAirJump(p);
            TickAirControl(p);
            TickOutCam(p);
            NoLean(p);
            ReportGround(p);
            // the number keys pick a kit slot
            if (!SmashDown && !kitPending && !Shell.IsOpen && !Game.Typing)
            {
                PauseManager pm = PauseManager.Instance;
                // Slot keys are ignored while paused, unless the session is frozen.
                if (pm == null || !pm.pause || Frozen)
                {
                    // Key i selects slot i, and the loop stops at the first key pressed, so at
                    // most one switch happens per frame.
                    for (int i = 0; i < Kit.Length && i < Cfg.SmashKeys.Length; i++)
                        if (Shell.KeyDown(Cfg.SmashKeys[i].Value.MainKey)) { Wield(i); break; }
                }
            }
            // our own fall is reported by us, and repeated until the host marks us down
            if (localDown && !Over && LineOf(Net.Me).State == 0 && Time.time - koSentAt > 2.5f)
            {
                koSentAt = Time.time;
                Net.Send(host, "ko");
            }
            // a kit that never showed is asked for again
            if (kitPending && kitSeenAt < 0f && Time.time - startedAt > 8f && Time.time - kitAskedAt > 5f)
            {
                kitAskedAt = Time.time;
                Net.Send(host, "needkit");
            }
        }

        private void SmashLateUpdate()
        {
            // Runs in LateUpdate, so hits gathered during the frame are sent as one message per
            // target.
            FlushHits();
            KeepOutCam();
            FirstPersonController me = Game.LocalPlayer;
            if (me != null && !Spectating) SmashHud(true, me);
        }

        private void SmashBlastCheck(FirstPersonController p, Vector3 l)
        {
            // Nothing counts while frozen or after the end.
            if (Frozen || Over) return;
            Stage st = Stage;
            // below the kill height, above the top, or past either side
            if (l.y > st.KillY && l.y < st.BlastTop
                && Mathf.Abs(l.x) < st.BlastSide && Mathf.Abs(l.z) < st.BlastSide) return;
            // Marks us down locally at once; the host only learns of it through "ko".
            localDown = true;
            koSentAt = Time.time;
            Net.Send(host, "ko");
            GoWatch(p);
            // Forced so the kit disappears now instead of on the next throttled pass.
            HideKits(true);
        }

        private void SmashRespawn(FirstPersonController p, int index, float immune, int variant)
        {
            localDown = false;
            // Our own board line is cleared here too, so SmashDown turns false without waiting for
            // the host.
            if (Board.TryGetValue(Net.Me, out Line line)) { line.State = 0; line.Pct = 0f; }
            SpawnAt(p, index, variant);
            p.moveDirection = Vector3.zero;
            foreach (GameObject g in myKit) Gear.Reload(g != null ? g.GetComponent<Weapon>() : null);
            // A negative immunity time gives none.
            myImmuneUntil = Time.time + Mathf.Max(0f, immune);
            if (hud != null) hud.Say("back in");
            Wield(mySlot, true);   // the same gun back in the hand
        }

        /// <summary>
        /// Sends one hit per target, all using the camera's current forward as direction. A target
        /// with no recorded kind gets GunKind's default, and the head flag comes from pendingHeads.
        /// </summary>
        private void FlushHits()
        {
            if (pendingHits.Count == 0) return;
            FirstPersonController p = Game.LocalPlayer;
            Vector3 dir = p != null && p.playerCamera != null ? p.playerCamera.transform.forward : Vector3.forward;
            foreach (var kv in pendingHits)
            {
                pendingKinds.TryGetValue(kv.Key, out GunKind gun);
                SendHit(kv.Key, gun, kv.Value, dir, 1f, pendingHeads.Contains(kv.Key));
            }
            // All three collections are cleared together so kinds and head flags never carry over
            // to the next frame's hits.
            pendingHits.Clear();
            pendingKinds.Clear();
            pendingHeads.Clear();
        }
    }
}
