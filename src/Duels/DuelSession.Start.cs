using System;
using System.Collections;
using System.Collections.Generic;
using FishNet;
using FishNet.Managing.Client;
using FishNet.Object;
using Cymerio.AimTrainer;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Cymerio.Duels
{
    internal sealed partial class DuelSession : MonoBehaviour
    {
        public void HostStart(DuelMode mode)
        {
            if (Ban.Stop()) return;
            if (!CanHost(out string blocked))
            {
                Game.Notify(blocked);
                return;
            }
            Lobby.MakeRoom();
            if (Shell.IsOpen) Shell.I.Close(byUser: false);
            if (Game.InMainMenu)
            {
                // Nothing is stored if the menu refused, so no pending start is left behind.
                if (!Game.EnterExplore(null)) return;     // the menu refused
                pendingMode = mode;
                pendingUntil = Time.unscaledTime + 90f;
                // -1 means the host hasn't loaded in yet; TickPending starts the clock then.
                pendingStartAt = -1f;
                pendingLeftMenu = false;
                // The host made the explore room and loads there. Everyone already at the
                // lobby loads too, and the match starts when all of them are together.
                homed.Clear();
                homed.Add(Net.Me);
                // homed.Add is false for anyone already told, so each client gets "home" once per
                // pending start.
                foreach (ClientInstance c in Game.Clients)
                    if (c.PlayerSteamID != Net.Me && modded.Contains(c.PlayerSteamID)
                        && homed.Add(c.PlayerSteamID))
                        Net.Send(c.PlayerSteamID, "home");
                Cover.Show(95f);
                return;
            }
            StartNow(mode);
        }

        // ── starting ────────────────────────────────────────────────────

        // TickPending: called from Update when no match is running
        void TickPending()
        {
            // A "begin" that arrived before we had loaded in. Hold it until we have,
            // or let it go once it's too late.
            if (lateStart != null)
            {
                if (Time.unscaledTime > lateUntil)
                {
                    Net.Send(lateFrom, "bye");      // tell them we never got it
                    lateStart = null;
                    HomeBox.Fallback();
                }
                else if (Game.LocalPlayer != null)
                {
                    // Cleared before the replay, so an early return inside OnStart can't leave the
                    // same "begin" to be replayed every frame.
                    string[] f = lateStart; lateStart = null;
                    OnStart(lateFrom, f);
                }
            }
            if (pendingMode == null) return;
            if (!Game.InMainMenu) pendingLeftMenu = true;
            // While the explore scene loads, the host is still in the menu, so only the 90 s limit
            // applies. Once the host has been out of the menu, returning to it cancels the pending
            // start at once.
            if (Time.unscaledTime > pendingUntil || (Game.InMainMenu && pendingLeftMenu))
            {
                if (!Game.InMainMenu) Game.Notify("it didn't start");
                pendingMode = null;
                NoStart();
                return;
            }
            // Not loaded in yet: explore still takes a few seconds. Don't start, and
            // re-ask now and then in case a modded client has loaded since the last ask.
            if (Game.InMainMenu || !CanHost(out _)) { pendingStartAt = -1f; return; }
            if (pendingStartAt < 0f)
            {
                pendingStartAt = Time.unscaledTime;
                lastHello = -10f;
                Hello();
                return;
            }
            float held = Time.unscaledTime - pendingStartAt;

            // Anyone who has now reached the game and finished loading gets the go-ahead.
            foreach (ClientInstance c in Game.Clients)
                if (c.PlayerSteamID != Net.Me && HasMod(c.PlayerSteamID)
                    && Game.PlayerOf(c.PlayerSteamID) != null && homed.Add(c.PlayerSteamID))
                    Net.Send(c.PlayerSteamID, "home");

            if (held < 3f) return;       // give people a moment to arrive

            // ...but only for a little while. A modded client that never finishes
            // loading must not hold the match forever, so after a few seconds the
            // ones who are there start.
            if (held < 15f)
            {
                // True only on the first frame after each whole second of held, so between 3 and
                // 15 s the modded clients are asked again about once a second. For example, at 60
                // fps held 4.01 passes (0.01 < 0.0167) and held 4.5 does not. lastHello is set
                // back the same way as at the first ask.
                if (held - Mathf.Floor(held) < Time.unscaledDeltaTime) { lastHello = -10f; Hello(); }

                foreach (ClientInstance c in Game.Clients)
                    if (c.PlayerSteamID != Net.Me && (!HasMod(c.PlayerSteamID) || Game.PlayerOf(c.PlayerSteamID) == null))
                        return;                      // someone is still loading, wait for them
            }

            DuelMode m = pendingMode.Value;
            pendingMode = null;
            StartNow(m);
        }

        // NoStart: the host leaves explore without hosting: stop the guests waiting on the go-ahead
        void NoStart()
        {
            // Everyone told to come home except ourselves is released.
            foreach (ulong id in homed) if (id != Net.Me) Net.Send(id, "nostart");
            homed.Clear();
            HomeBox.Fallback();
        }

        void StartNow(DuelMode mode)
        {
            ModeDef def = ModeDef.Get(mode);
            // The instagibs have both moves: bounce is played when it's asked for.
            if (def == InstagibMaps.Def && Cfg.InstagibBounce.Value) def = InstagibMaps.BounceDef;
            if (Active) Leave(teleportBack: false);
            // One match at a time. The aim trainer can be open, so it's closed,
            // quietly, rather than refused.
            if (Trainer.I != null && Trainer.I.InArena) Trainer.I.LeaveArena(teleportBack: false);

            var ids = new List<ulong>();
            var watchers = new List<ulong>();
            Split(def, ids, watchers);
            // && binds before ||, so this reads (Rounds && !Beam) || Smash. Beam rounds and the
            // other non-round modes still start with one player.
            if (ids.Count < 2 && (def.Rounds && !def.Beam || def.Smash))
            {
                Game.Notify(def.Name + " needs a second player with cymerio");
                NoStart();
                return;
            }

            // Pick the stage now, everyone gets the same one.
            fixedStage = -1;
            int stage;
            if (def.Rounds)
            {
                // ...unless the settings named one: those rounds repeat it. A name
                // nothing is known about gives the random pick.
                string want = Vamp1v1Maps.Renamed(Cfg.Event.Value);
                // Names match case-insensitively, and the last matching stage wins.
                for (int s = 0; s < def.Stages.Length; s++) if (string.Equals(def.Stages[s].Name, want, StringComparison.OrdinalIgnoreCase)) fixedStage = s;
                // A single-stage mode always uses that stage, named or not.
                if (def.Stages.Length == 1) fixedStage = 0;    // one map only: nothing to pick from
                eventBag.Clear();
                stage = fixedStage >= 0 ? fixedStage : Random.Range(0, def.Stages.Length);
                // Only a random pick refills the event bag.
                if (fixedStage < 0) RefillEvents(def.Stages.Length, stage, false);
            }
            else stage = def.PickedStage();

            GameObject prefab = Game.CharacterPrefab();
            PlayerHealth ph = prefab != null ? prefab.GetComponent<PlayerHealth>() : null;
            // normalHealth keeps its old value unless the prefab gives a positive health.
            if (ph != null && ph.health > 0f) normalHealth = ph.health;

            // Build the arena on a spare strip, where nothing else stands.
            Arena.GroundStyle(Game.LocalPlayer, out int layer, out string ground);
            Vector3 site = Arena.FindSpace(def.Space);

            var all = new List<ulong>(ids); all.AddRange(watchers);
            Limits(def, out float time, out int kills);
            matchNetcode = false;
            // GunGame's own ladder. "" for everything else, and an old client just
            // reads the fields it knows.
            string ggLadder = def.GunGame ? GunGame.Resolve(GunGame.Picked()) : "";
            int demotion = def.GunGame && Cfg.GunGameDemotion.Value ? 1 : 0;
            // OnStart reads these by position: 0-2 site, 3 layer, 4 ground, 5 players, 6 mode, 7
            // stage, 8 watchers, 9 variants, 10 time, 11 kills, 12 teams, 14 ladder, 15 the
            // GunGame flag. A new field goes on the end, because a shorter message makes the
            // receiver fall back to defaults.
            Net.SendAll(all, "start", site.x, site.y, site.z, layer, ground,
                        string.Join(",", ids), (int)def.Id, stage,
                        string.Join(",", watchers), PickVariants(), time, kills, TeamsFor(def, ids), 0, ggLadder, demotion);
            StartCoroutine(HostSetup());      // arena, gun, weapon, health
        }

        void OnStart(ulong from, string[] f)
        {
            // Only the session host may start a match here. Field 5, the player list, is the least
            // that is needed.
            if (Ban.Banned || f.Length < 6 || from != Game.HostSteamId) return;
            var ids = new List<ulong>();
            // Entries that parse to 0 are dropped, so an empty list gives no ids.
            foreach (string s in f[5].Split(',')) { ulong id = ULong(s); if (id != 0) ids.Add(id); }
            var watchers = new List<ulong>();
            if (f.Length > 8) foreach (string s in f[8].Split(',')) { ulong id = ULong(s); if (id != 0) watchers.Add(id); }

            int index = ids.IndexOf(Net.Me);
            // Named neither as a player nor as a watcher: this match isn't ours.
            if (index < 0 && !watchers.Contains(Net.Me)) { HomeBox.Fallback(); return; }
            FirstPersonController p = Game.LocalPlayer;
            if (p == null)
            {
                // The host sent "begin" before this client had finished moving the
                // scene, so there's nobody here yet to set up. Hold it until we are
                // loaded in rather than dropping it.
                lateStart = f;
                lateFrom = from;
                // The "begin" is held for 20 s. TickPending replays it once a local player exists,
                // or tells the host "bye" when the time runs out.
                lateUntil = Time.unscaledTime + 20f;
                return;
            }
            lateStart = null;

            if (Active) Leave(teleportBack: false);
            if (Trainer.I != null && Trainer.I.InArena) Trainer.I.LeaveArena(teleportBack: false);
            host = from;
            Mode = ModeDef.Get((DuelMode)(f.Length > 6 ? Int(f[6]) : 0));
            // Clamped to the mode's stage range, so a bad index still picks a real stage.
            stageIndex = f.Length > 7 ? Mathf.Clamp(Int(f[7]), 0, Mode.Stages.Length - 1) : 0;
            gear.Tuned = Stage.Tuned;
            gear.ShowAlways = Stage.ShowAlways;
            overAt = -1f;

            roster.Clear();
            roster.AddRange(ids);
            specs.Clear();
            specs.AddRange(watchers);
            Spectating = index < 0;

            Board.Clear();
            foreach (ulong id in ids) Board[id] = new Line { Lives = Mode.Lives };
            // The -1 makes the first report go out even at 0 shots and 0 hits.
            shots = hits = 0; sentShots = sentHits = -1;
            for (int i = 0; i < 4; i++) gunShots[i] = gunHits[i] = 0;
            // No gun is asked for in the first 5 s, which leaves the host's setup time to hand one
            // out.
            pendingGun = -1; nextGunCheck = Time.time + 5f;

            // Arm the stage before the arena goes up.
            startedAt = Time.time;
            nextScan = 0f;
            graceUntil = -1f;
            fellSent = false;
            SmashReset();
            ResetCallouts();
            ResetBoost(Mode.Bounce);
            Gear.DropHeld(p);                                        // old model out before it can peek through the new arena
            // What the host turned on, before we build or spawn anything.
            ReadVariants(f.Length > 9 ? f[9] : null);
            // The host's limits, if it sent any. An old host's "start" is shorter,
            // and these fall back to the mode's own.
            timeLimit = f.Length > 10 ? Float(f[10]) : Mode.TimeLimit;
            killLimit = f.Length > 11 ? Int(f[11]) : Mode.KillLimit;
            ReadTeams(f.Length > 12 ? f[12] : null);
            matchNetcode = false;
            if (Mode.GunGame) GunGame.Load(f.Length > 14 ? f[14] : null);   // what they're climbing, whether they play or spectate
            MeleeReset();
            LauncherReset();
            // GunGame with the stylus, when the host switched it on.
            ggMelee = Mode.GunGame && f.Length > 15 && f[15] == "1";
            arena = new Arena(new Vector3(Float(f[0]), Float(f[1]), Float(f[2])), Int(f[3]), f[4]);
            // On failure BuildStage has already notified, left and fallen back.
            if (!BuildStage()) return;

            try
            {
                Skies.Apply(Cfg.Sky.Value);
                if (Spectating) GoWatch(p);
                else SpawnAt(p, StartSpawn(Net.Me));
                PlaceOthers();
            }
            catch (Exception e)             // rather than vanish leaving the arena alone
            {
                Plugin.Log.LogError("Duel start failed: " + e);
                Game.Notify("the match failed to start, check the log");
                Leave(teleportBack: true);
                return;
            }
            // The cover is only lifted once the arena is built and everyone is placed.
            Cover.Hide();                                            // the match is arranged, let go of the screen

            gear.ApplyViewmodel(p);
            if (hud == null) hud = new DuelHud(this);
            hud.Show(on: true);
            if (Spectating) hud.Say("you're spectating");
            else if (ggMelee) hud.Say(PageUI.KeyLabel(Cfg.GunGameKeys[1].Value.MainKey) + " for your stylus, a stylus kill sends them back a gun");
            StartCountdown();

            if (Shell.IsOpen) Shell.I.Close(byUser: false);
        }

        // BuildStage: our arena for the chosen stage, then anything that has to stand
        // on it: moving platforms, a "GO" screen for round modes.
        bool BuildStage()
        {
            try
            {
                Stage.Build(arena);
                if (Stage.Movers != null) foreach (Mover m in Stage.Movers) arena.Mover(m.Min, m.Max, m.At);
                // Boost on a stage that is neither open nor roofed gets an invisible 1-unit slab
                // across the top of the arena.
                if (BoostOn && !Stage.Open && !arena.Roofed && arena.HasExtent)
                {
                    Bounds box = arena.Extent;
                    arena.Invisible(new Vector3(box.min.x, box.max.y, box.min.z), new Vector3(box.max.x, box.max.y + 1f, box.max.z));
                }
                screen = null;
                if (Mode.Rounds)
                {
                    // The GO panel reaches past the stage's half width: 6 more on open stages, 1
                    // on closed. For example, an open stage with Half.x 20 gets a panel 52 wide.
                    float face = Stage.Half.x + (Stage.Open ? 6f : 1f);
                    float top = Stage.Open ? Stage.KillY + 2f : -0.5f;
                    float height = Stage.Open ? 14f : Stage.Half.y * 2f;
                    screen = arena.Panel(new Vector3(-face, top, -0.3f), new Vector3(face, height, 0.3f));
                    // Hidden until the countdown shows it.
                    screen.SetActive(false);
                }
                if (arena.Floor == null) arena.ApplyLook();
                else arena.SetMaterials(arena.Floor, arena.Wall);
                Dressing.Pads(arena, Stage.Pads);      // the pads after the floor has its look
                specSpot = Dressing.SpectatorSpot(arena, !arena.Roofed || Spectating);
                // Applies the new colliders to physics before anyone is spawned on them.
                Physics.SyncTransforms();
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Duel arena failed: " + e);
                Game.Notify("the arena failed to load, check the log");
                Cover.Hide();
                Leave(teleportBack: true);
                HomeBox.Fallback();
                return false;
            }
        }

        // ── the countdown ───────────────────────────────────────────────

        void StartCountdown()
        {
            // The count begins only after the cover has finished.
            countdownEnd = Time.time + Cover.Left + CountdownTime;
            countdownTick = 4;
            if (screen != null) screen.SetActive(true);       // the GO slab, behind the player
            FirstPersonController p = Game.LocalPlayer;
            if (p != null) Gear.StopPush(p.GetComponent<CustomAddForce>());   // whatever push was left dies, once, not every frame
        }

        void TickCountdown()
        {
            if (countdownTick < 0) return;
            float left = countdownEnd - Time.time;
            int shown = Mathf.CeilToInt(left);
            if (left > 0f)
            {
                // One tick per number as the shown seconds drop. Numbers above countdownTick and 0
                // make no sound.
                if (shown >= 1 && shown < countdownTick) { countdownTick = shown; Cymerio.AimTrainer.Sounds.Tick(); }
                return;
            }
            // -1 marks the countdown as done, so GO and CallFight happen only once.
            countdownTick = -1;
            if (screen != null) screen.SetActive(false);
            Cymerio.AimTrainer.Sounds.Go();
            CallFight();
        }

        // CountdownCursor: called after pause is set each frame
        public static void CountdownCursor(PauseManager pm)
        {
            // The cursor is only forced while frozen and no shell or pause menu is open, so menus
            // keep their cursor.
            if (!Frozen || Shell.IsOpen || TrainerPatches.PauseMenuOpen(pm)) return;
            pm.pause = true;
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }

        // ── the host hands out the guns and everyone's health ───────────
        IEnumerator HostSetup()
        {
            // The host builds its arena from its own "start" message, so wait up to 3 s for it.
            // After that carry on anyway; SpawnGun gives up on a null arena.
            float until = Time.time + 3f;
            while (arena == null && Time.time < until) yield return null;
            graceUntil = Time.time + CountdownTime + 0.2f;
            yield return new WaitForSeconds(0.5f);

            if (IsHost)
            {
                if (Mode.Smash) StartCoroutine(HostKits());
                else foreach (ulong id in roster.ToArray()) yield return GiveGun(id);

                if (ggMelee) StartCoroutine(HostKnives());    // the stylus, only for GunGame's knife round
                foreach (ulong id in roster) SetHealth(id, Mode.Smash ? SmashHealth : MaxHealth);
                foreach (ulong id in specs) SetHealth(id, MaxHealth);

                SendBoard();

                if (Mode.GunGame)
                    foreach (ulong id in roster.ToArray()) PrepareNext(id);
            }
        }

        IEnumerator GiveGun(ulong id)
        {
            if (regearing) yield break;                  // the guns are being thrown away, and this one would be deleted before it could be read
            if (!giving.Add(id)) yield break;            // one restock at a time: a death in the middle isn't queued on top of it, twice
            try { yield return SpawnGun(id); }
            finally { giving.Remove(id); }
        }

        IEnumerator SpawnGun(ulong id)
        {
            if (guns.TryGetValue(id, out GameObject old))   // replacing what they hold
            { guns.Remove(id); Gear.Despawn(old); }

            string weapon = Stage.Weapon;
            int level = LevelOf(id);
            GameObject picked;
            if (Mode.GunGame) { weapon = GunGame.NameAt(level); picked = GunGame.Prefab(level); }
            else picked = Game.FindWeapon(weapon);

            if (picked == null || arena == null) { Game.Notify("could not find the " + weapon.ToLowerInvariant()); yield break; }

            int slot = roster.IndexOf(id);
            // A member missing from the roster (IndexOf gives -1) takes spawn 0. With more players
            // than spawns they wrap around: the 5th of 5 players on 4 spawns gets spawn 0.
            Vector3 spot = arena.World(Stage.Spawns[Mathf.Max(0, slot) % Stage.Spawns.Length]) + Vector3.up;
            GameObject go;
            try
            {
                go = UnityEngine.Object.Instantiate(picked, spot, Quaternion.identity, arena.Root.transform);
                InstanceFinder.ServerManager.Spawn(go);
            }
            catch (Exception e) { Plugin.Log.LogError("Duel gun spawn failed: " + e); yield break; }

            NetworkObject nob = go.GetComponent<NetworkObject>();
            // Up to 90 frames for the spawn to register; after that it carries on regardless.
            for (int i = 0; i < 90; i++)
            {
                if (go == null || nob == null || nob.IsSpawned) break;
                yield return null;
            }
            if (go == null || nob == null || !IsHost) yield break;

            guns[id] = go;
            RefreshGunList();
            Gear.SetVolume(go.GetComponent<Weapon>());
            yield return new WaitForSeconds(0.5f);        // let the state sync to the other copies first

            // The mode moved on meanwhile: this gun belongs to a round that's over.
            if (go == null || !IsHost) yield break;
            // The weapon is stale if the player's GunGame level or the stage's weapon changed
            // during the waits.
            if (Mode.GunGame ? LevelOf(id) != level : Stage.Weapon != weapon)
            {
                if (guns.TryGetValue(id, out GameObject now) && now == go) guns.Remove(id);
                Gear.Despawn(go);
                RefreshGunList();
                yield break;
            }
            // Clients look this id up among their spawned objects in TakePendingGun.
            Net.Send(id, "gun", nob.ObjectId);
        }

        // RegearAll: every player's gun for the next stage
        IEnumerator RegearAll(int next)
        {
            // While this is set, GiveGun does nothing, so no single restock races the full swap.
            regearing = true;
            var old = new List<GameObject>();
            try
            {
                // Don't take the old kit away while someone's restock is still under way.
                float wait = Time.time + 3f;
                while (giving.Count > 0 && Time.time < wait) yield return null;

                yield return new WaitForSeconds(0.1f);
                if (!IsHost || arena == null || stageIndex != next) yield break;

                Stage stage = Mode.Stages[next];
                GameObject picked = Game.FindWeapon(stage.Weapon);
                if (picked == null) { Game.Notify("could not find the " + stage.Weapon.ToLowerInvariant()); yield break; }

                old.AddRange(guns.Values);
                guns.Clear();

                // Everyone's gun for the new stage, at their spawn
                var made = new Dictionary<ulong, NetworkObject>();
                foreach (ulong id in roster)
                {
                    int slot = roster.IndexOf(id);
                    GameObject go;
                    try
                    {
                        go = UnityEngine.Object.Instantiate(picked, arena.World(stage.Spawns[slot % stage.Spawns.Length]) + Vector3.up,
                            Quaternion.identity, arena.Root.transform);
                        InstanceFinder.ServerManager.Spawn(go);
                    }
                    catch (Exception e) { Plugin.Log.LogError("Duel gun spawn failed: " + e); continue; }

                    NetworkObject nob = go.GetComponent<NetworkObject>();
                    if (nob != null) { made[id] = nob; guns[id] = go; }
                }

                // All of them together, not each as it syncs.
                for (int i = 0; i < 90; i++)
                {
                    bool all = true;
                    // Destroyed entries count as done, so one lost gun doesn't hold the rest for
                    // all 90 frames.
                    foreach (NetworkObject n in made.Values) if (n != null && !n.IsSpawned) all = false;
                    if (all) break;
                    yield return null;
                }
                RefreshGunList();
                foreach (GameObject go in guns.Values) if (go != null) Gear.SetVolume(go.GetComponent<Weapon>());
                yield return new WaitForSeconds(0.5f);

                // May be someone else's round by now.
                if (!IsHost || stageIndex != next) yield break;

                foreach (var kv in made)
                    if (kv.Value != null) Net.Send(kv.Key, "gun", kv.Value.ObjectId);
            }
            finally { regearing = false; }

            // A moment longer before the old ones are cleared off.
            yield return new WaitForSeconds(1f);
            foreach (GameObject go in old) Gear.Despawn(go);
        }

        // ── every frame one player needs ────────────────────────────────

        void Update()
        {
            TickHello();
            // A null arena means no match is running; only the pending start and late-start
            // handling run.
            if (arena == null) { TickPending(); return; }

            Arena.Tick();
            FarView.Limit();
            FirstPersonController p = Game.LocalPlayer;

            // A host without a local player ends the match for everyone; a guest only leaves.
            if (p == null && IsHost) { HostEnd(); return; }
            if (p == null || !Game.InSession(host)) { Leave(teleportBack: false); return; }

            // The game's between-rounds flag stays off while a match is on.
            if (PauseManager.BetweenRounds) PauseManager.BetweenRounds = false;

            TickCountdown();
            TickCallouts();
            TickMovers(p);
            bool playing = !Spectating && !SmashDown;
            if (playing) CheckFall(p);
            else KeepWatching(p);
            SendPose(p);
            if (playing)
            {
                gear.Maintain(p);
                TakePendingGun(p);
                CheckGun(p);
                TickPads(p);
            }
            if (Mode.OneShot || Spectating) HudLock.Force(p);
            if (Mode.Smash) SmashTick(p);
            if (Mode.Instagib && !Spectating) ReloadIfEmpty(gear?.RightW);
            if (Mode.GunGame)
            {
                MeleeTick(p);
                LauncherTick(p);
            }
            else TickOutCam(p);
            TickBoost(p);
            TickBeam(p);

            shields.Tick();

            if (Time.time >= nextReport)
            {
                nextReport = Time.time + 0.5f;
                // Reported only when something changed, at most every half second.
                if (shots != sentShots || hits != sentHits)
                {
                    sentShots = shots; sentHits = hits;
                    // Per-gun counts behind the two old fields.
                    Net.Send(host, "acc", shots, hits,
                        string.Join("_", gunShots), string.Join("_", gunHits));
                }
            }

            if (IsHost) HostTick();

            if (Time.time >= nextGuard)
            {
                nextGuard = Time.time + 0.2f;
                Guard();
            }

            if (Time.time >= nextTend)
            {
                nextTend = Time.time + 0.5f;
                TendOthers();
                Bodies.SweepHats(arena);    // hats land all over the arena
            }

            if (hud != null) hud.Update();
        }

        // LateUpdate: run after the game's own late updates
        void LateUpdate()
        {
            ArenaPatches.FrameCap();       // the cap reads which map we're on now, not when we last joined
            if (arena != null)
            {
                KeepPlaced();
                if (Mode.Smash) SmashLateUpdate();
                else KeepOutCam();      // last, so nothing the game does after us drags it back
                ApplyPoses();
                DrawBeams();
                if (hud != null) hud.TickHitNumbers();
            }
        }

        void CheckFall(FirstPersonController p)
        {
            if (ModeLocks.AdminFlying) return;
            Vector3 spot = arena.Local(p.transform.position);
            if (Mode.Smash)
            {
                SmashBlastCheck(p, spot);
                return;
            }
            if (!Stage.Open)
            {
                // Closed stages have no kill height. Anyone below -10 in arena space is returned
                // to their spawn.
                if (spot.y < -10f) SpawnAt(p, Mathf.Max(0, roster.IndexOf(Net.Me)) % Stage.Spawns.Length);
                return;
            }

            if (spot.y > Stage.KillY) { fellSent = false; return; }     // back on it
            // A fall reported to the host but never answered is handled here 40 units further
            // down.
            if (fellSent && spot.y < Stage.KillY - 40f)                // fell all the way after it was reported: put them back
            { fellSent = false; SpawnAt(p, Mathf.Max(0, roster.IndexOf(Net.Me)) % Stage.Spawns.Length); return; }
            if (fellSent || Over) return;

            fellSent = true;
            // In round modes the host decides what a fall costs. Elsewhere we are simply put back.
            if (Mode.Rounds) Net.Send(host, "fell");
            else SpawnAt(p, Mathf.Max(0, roster.IndexOf(Net.Me)) % Stage.Spawns.Length);
        }

        // TickPads: jump pads where the stage has them
        void TickPads(FirstPersonController p)
        {
            Pad[] pads = Stage.Pads;
            if (pads == null || Frozen || Time.time < padReadyAt) return;
            Vector3 at = arena.Local(p.transform.position);
            foreach (Pad pad in pads)
            {
                if (Mathf.Abs(at.x - pad.Center.x) > pad.Half.x
                    || Mathf.Abs(at.z - pad.Center.z) > pad.Half.y) continue;
                // Counts from 0.3 below the pad centre up to 1.2 above it, so only someone
                // standing on it is launched.
                if (at.y < pad.Center.y - 0.3f || at.y > pad.Center.y + 1.2f) continue;
                Knock.Launch(p, pad.Launch, true);
                // A 0.6 s cooldown keeps the launch from repeating every frame while still over
                // the pad.
                padReadyAt = Time.time + 0.6f;
                Cymerio.AimTrainer.Sounds.Tick();
                return;
            }
        }

        // TakePendingGun: the gun behind the number we were sent, once it has synced here
        void TakePendingGun(FirstPersonController p)
        {
            if (pendingGun < 0) return;
            // A gun that never syncs is given up on after 10 s.
            if (Time.time - pendingSince > 10f) { pendingGun = -1; return; }

            ClientManager cm = InstanceFinder.ClientManager;
            if (cm == null || !cm.Objects.Spawned.TryGetValue(pendingGun, out NetworkObject nob) || nob == null) return;
            if (pendingSeen < 0f) pendingSeen = Time.time;
            if (Time.time - pendingSeen < 0.15f) return;   // give the state a moment to sync before pick up

            PlayerPickup pickup = p.GetComponent<PlayerPickup>();
            GameObject go = nob.gameObject;
            if (pickup == null || go.GetComponent<Weapon>() == null) { pendingGun = -1; return; }
            // Cleared before equipping, so a failed equip isn't retried every frame. CheckGun asks
            // again later.
            pendingGun = -1;

            // GunGame, the stylus round only: the knife goes away before the gun arrives
            if (ggMelee) PutKnifeAway(pickup);

            Gear.DropHeld(p);
            gear.Forget();              // whatever arrived last round must not be mistaken for this one
            gear.HideNew(go);           // until it's been put right
            if (!Mode.GunGame) Trainer.SetUpWeapon(go.GetComponent<Weapon>(), Stage.Gun);
            else if (GunGame.IsImpetus(go.GetComponent<Weapon>())) GunGame.Gild(go);   // an Impetus arrives gilded
            gear.Set(go, true);

            if (!Gear.Equip(pickup, go, true))
                Game.Notify("could not put the gun in your hand, check the log");
            gear.ApplyViewmodel(p);
            GunTaken(go);
        }

        // CheckGun: ask the host again if our gun isn't in hand
        void CheckGun(FirstPersonController p)
        {
            // Checked once a second, and not while a sent gun is still on its way.
            if (Mode.Smash || Time.time < nextGunCheck || pendingGun >= 0) return;
            nextGunCheck = Time.time + 1f;

            PlayerPickup pickup = p.GetComponent<PlayerPickup>();
            if (pickup == null) return;
            if (gear.Right != null && pickup.sync___get_value_objInHand() == gear.Right) return;

            // The host is asked at most once every 4 s, however often the gun is found missing.
            if (Time.time - lastAskedGun < 4f) return;
            lastAskedGun = Time.time;
            Net.Send(host, "needgun");
        }

        // ── whoever is keeping score ────────────────────────────────────
        void HostTick()
        {
            // Keep the match guns stocked.
            foreach (Weapon w in gunWeapons)
                if (w != null && w.sync___get_value_currentAmmo() < 500) w.sync___set_value_currentAmmo(1000, true);

            // Anyone who has left the session loses their seat.
            if (Time.time >= nextPrune)
            {
                nextPrune = Time.time + 1f;
                // Iterates copies, so the lists can change while members are removed.
                foreach (ulong id in roster.ToArray()) if (!Game.InSession(id)) RemoveMember(id);
                foreach (ulong id in specs.ToArray()) if (!Game.InSession(id)) RemoveMember(id);
            }

            if (Mode.Smash) HostSmashTick();

            // A negative boardDirtyAt means no board update is waiting.
            if (boardDirtyAt >= 0f && Time.time >= boardDirtyAt) SendBoard();
            if (Over)
            {
                if (Time.time - overAt > ResultsTime) HostEnd();
            }
            else if (timeLimit > 0f && Time.time - startedAt >= timeLimit + CountdownTime)
                EndMatch(Leader(), 0);                    // time's up: the leader takes it
        }
    }
}
