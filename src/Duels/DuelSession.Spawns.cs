/*
 * Keeps a duel's scoreboard in step between host and guests, puts the local and remote bodies on
 * arena spawn points, tears the session down, and runs the hold-to-fire beam weapon. The host
 * serializes each roster member's board line into one text message; guests rebuild both Board and
 * roster from it. Placement picks a clear offset around a spawn, moves the body, and bends each
 * NetworkTransform's settings and internal state by reflection so stale network goals don't drag
 * the body away. Leave funnels into Cleanup, which resets the session's shared collections and
 * sentinels. The beam counts ticks locally and reports damage per target, which the host applies
 * through HostBeam.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Cymerio.Duels;

internal sealed partial class DuelSession : MonoBehaviour {
  /// <summary>
  /// Row layout per member: id:kills:deaths:shots:hits:pct:lives:state:guns:level:assists, rows
  /// joined by commas; guns is four shots/hits/kos/dealt groups joined by underscores. Resetting
  /// boardDirtyAt to -1 marks no send pending. Only roster members that have a Board line get a
  /// row, in roster order.
  /// </summary>
  void SendBoard() {
    boardDirtyAt = -1f;
    List<string> rows = [];
    CultureInfo c = CultureInfo.InvariantCulture;
    foreach (ulong id in roster)
      if (Board.TryGetValue(id, out Line l)) {
        string[] gd = new string[4];
        for (int i = 0; i < 4; i++)
          gd[i] = l.GunShots[i] + "/" + l.GunHits[i] + "/" + l.GunKos[i] + "/" + l.GunDealt[i].ToString("0.#", c);
        rows.Add(id + ":" + l.Kills + ":" + l.Deaths + ":" + l.Shots + ":" + l.Hits + ":" + l.Pct.ToString("0.#", c) + ":" + l.Lives + ":" + l.State + ":" + string.Join("_", gd) + ":" + l.Level + ":" + l.Assists);
      }
    string s = string.Join(",", rows);
    // The sender skips itself; its own HUD is refreshed directly on the next line instead.
    foreach (ulong id in SendList()) if (id != Net.Me) Net.Send(id, "board", s);
    if (hud != null) hud.BoardChanged();
  }

  void OnBoard(ulong from, string[] f) {
    // Guests accept boards only from the host, and the host ignores echoes of its own board.
    if (!FromHost(from) || IsHost || f.Length < 1) return;
    // Read before the Board is cleared, so the knockback case below can put the local value back.
    float mine = LineOf(Net.Me).Pct;
    // The roster is rebuilt from row order, so guests end up with the host's member order.
    Board.Clear(); roster.Clear();
    foreach (string row in f[0].Split(',')) {
      string[] p = row.Split(':');
      // Rows shorter than five fields are skipped; longer layouts are read in steps (8, 9 and 11
      // fields), and anything a short row lacks keeps the Line defaults.
      if (p.Length < 5) continue;
      ulong id = ULong(p[0]);
      // A row whose id reads as 0 is dropped rather than added to the roster.
      if (id == 0) continue;
      roster.Add(id);
      Line l = new() { Kills = Int(p[1]), Deaths = Int(p[2]), Shots = Int(p[3]), Hits = Int(p[4]) };
      if (p.Length >= 8) {
        l.Pct = Float(p[5]); l.Lives = Int(p[6]); l.State = Int(p[7]);
      }
      if (p.Length >= 9) {
        string[] gd = p[8].Split('_');
        // At most four gun groups are read, and a group with fewer than four parts leaves that
        // gun's defaults untouched.
        for (int i = 0; i < 4 && i < gd.Length; i++) {
          string[] q = gd[i].Split('/');
          if (q.Length >= 4) { l.GunShots[i] = Int(q[0]); l.GunHits[i] = Int(q[1]); l.GunKos[i] = Int(q[2]); l.GunDealt[i] = Float(q[3]); }
        }
      }
      // Level is clamped into 0..GunGame.Last so an out-of-range value can't point past the last
      // gun level.
      if (p.Length >= 11) { l.Level = Mathf.Clamp(Int(p[9]), 0, GunGame.Last); l.Assists = Int(p[10]); }
      Board[id] = l;
    }
    // Knockback lands on host the moment it lands here; the old is-host copy
    // comes around later and would clip the HUD window back
    if (Mode.Smash && Board.ContainsKey(Net.Me) && Time.time - lastKbAt < 0.5f) Board[Net.Me].Pct = mine;
    if (hud != null) hud.BoardChanged();
  }

  void ReadSpecs(string list) {
    // The spectator set is replaced wholesale, and tokens that read as 0 are skipped.
    specs.Clear();
    foreach (string t in list.Split(',')) {
      ulong id = ULong(t);
      if (id != 0) specs.Add(id);
    }
    if (hud != null) hud.BoardChanged();
  }

  void Respawn(int index, ulong killer, float immune, int variant) {
    FirstPersonController p = Game.LocalPlayer;
    // No respawn while spectating or without an arena or local player; Smash mode hands the whole
    // respawn to its own routine.
    if (p == null || arena == null || Spectating) return;
    if (Mode.Smash) { SmashRespawn(p, index, immune, variant); return; }
    // A negative immunity is treated as zero, so immune -1 gives an immunity end of now and immune
    // 2 gives now plus 2 s.
    myImmuneUntil = Time.time + Mathf.Max(0f, immune);
    SpawnAt(p, index, variant);
    gear.ReloadHeld();
    // The killed/respawned notice is suppressed within 1 s of knifedAt.
    if (hud != null && Time.time - knifedAt > 1f)
      hud.Say(killer != 0 && killer != Net.Me ? "killed by " + Game.NameOf(killer) : "respawned");
    // In gun-game melee with the knife out the knife is re-wielded; otherwise the held gun is
    // re-equipped a frame later.
    if (ggMelee && knifeOut && myGun != null) GgWield(false);
    else StartCoroutine(Regrab());
  }

  System.Collections.IEnumerator Regrab() {
    yield return null; // the gun respawns a moment after the body
    FirstPersonController p = Game.LocalPlayer;
    PlayerPickup pu = p != null ? p.GetComponent<PlayerPickup>() : null;
    // Re-equips only if the hand still holds gear.Right after the one-frame wait; anything else in
    // the hand is left alone.
    if (pu == null || gear.Right == null || pu.sync___get_value_objInHand() != gear.Right) yield break;
    Gear.Equip(pu, gear.Right, true);
    gear.ApplyViewmodel(p);
  }

  // Random map layout so replays aren't identical: every slot gets its own
  // offset pick, and the second slot never shares the first one's
  string PickVariants() {
    // Eight slots, each an offset pick of 0, 1 or 2 (the int Range upper bound is exclusive).
    int[] v = new int[8];
    for (int i = 0; i < v.Length; i++) v[i] = UnityEngine.Random.Range(0, 3);
    // Adding 1 or 2 modulo 3 always moves off v[0]; with v[0] = 2 it gives (2+1)%3 = 0 or (2+2)%3
    // = 1.
    if (v[1] == v[0]) v[1] = (v[0] + UnityEngine.Random.Range(1, 3)) % 3;
    return string.Join(",", Array.ConvertAll(v, x => x.ToString(CultureInfo.InvariantCulture)));
  }

  void ReadVariants(string s) {
    // Zeroing first makes slots the string omits fall back to variant 0; extra entries past the
    // array are ignored and negatives become 0.
    for (int i = 0; i < variants.Length; i++) variants[i] = 0;
    if (string.IsNullOrEmpty(s)) return;
    string[] f = s.Split(',');
    for (int i = 0; i < f.Length && i < variants.Length; i++) variants[i] = Mathf.Max(0, Int(f[i]));
  }

  /// <summary>
  /// Tries each offset once, starting at the variant's slot and wrapping: with four offsets and
  /// variant 2 the order is 2, 3, 0, 1. The first clear spot wins; if none is clear the bare spawn
  /// point is returned anyway. Positions are arena-local, and callers clamp index first.
  /// </summary>
  Vector3 SpawnPos(int index, int variant) {
    Vector3 p = Stage.Spawns[index];
    Vector3[] offs = Stage.SpawnOffsets ?? SmallOffsets;
    for (int i = 0; i < offs.Length; i++) {
      Vector3 at = p + offs[(Mathf.Max(0, variant) + i) % offs.Length];
      if (Clear(at)) return at;
    }
    return p;
  }

  int VariantOf(int index) {
    // Indices outside the variants array read as variant 0.
    return index < 0 || index >= variants.Length ? 0 : variants[index];
  }

  // Nothing of the arena within a body, and there's floor under it: a capsule check
  // alone waves the player into thin air
  bool Clear(Vector3 local) {
    Vector3 at = arena.World(local);
    // A 0.4 m capsule from 0.55 m to 1.6 m above the feet; only colliders the arena owns count as
    // blocking, so other bodies and loose objects don't reject a spot.
    int n = Physics.OverlapCapsuleNonAlloc(at + Vector3.up * 0.55f, at + Vector3.up * 1.6f, 0.4f, clearHits, ~0, QueryTriggerInteraction.Ignore);
    for (int i = 0; i < n; i++) if (arena.Owns(clearHits[i])) return false;
    // The downward ray starts 0.5 m up and reaches 1.5 m, so there must be floor within about 1 m
    // below the feet point.
    return Physics.Raycast(at + Vector3.up * 0.5f, Vector3.down, 1.5f, ~0, QueryTriggerInteraction.Ignore);
  }

  void PlaceOthers() {
    foreach (ulong id in roster)
      if (id != Net.Me) { int s = StartSpawn(id); PlaceRemote(id, s, VariantOf(s)); }
  }

  void PlaceRemote(ulong id, int index, int variant) {
    // Only roster members other than the local player are moved, and only when the stage has
    // spawns.
    if (id == Net.Me || arena == null || !roster.Contains(id) || Stage.Spawns.Length == 0) return;
    FirstPersonController p = Game.PlayerOf(id);
    if (p == null) return;
    // The yaw comes from the unshifted spawn entry, so the chosen offset changes position but not
    // facing.
    index = Mathf.Clamp(index, 0, Stage.Spawns.Length - 1);
    Vector3 at = arena.World(SpawnPos(index, variant));
    Quaternion rot = Quaternion.Euler(0f, ModeDef.Yaw(Stage.Spawns[index]), 0f);
    try {
      // Their own capsule first, so the floor they're standing on is theirs again
      // and the network lands them on it instead of the void under the ceiling
      Transform t = p.transform;
      CharacterController cc = p.GetComponent<CharacterController>();
      // The CharacterController is re-enabled only if it was enabled before the move.
      bool off = cc != null && cc.enabled;
      if (off) cc.enabled = false;
      t.SetPositionAndRotation(at, rot);
      if (off) cc.enabled = true;
      // Off their tick snapshot too: NT.Update honours interpolation over other
      // writes and puts them back where they snapshotted, and the queued stale
      // goals ride on top of that
      foreach (FishNet.Component.Transforming.NetworkTransform nt in p.GetComponentsInChildren<FishNet.Component.Transforming.NetworkTransform>(true))
        if (nt.transform == t) {
          // Each reflected field may be missing, so each step is null-guarded; any exception is
          // logged by the catch, and the two calls after it still run.
          object q = NtGoalQueue?.GetValue(nt);
          q?.GetType().GetMethod("Clear").Invoke(q, null);
          NtQueueReady?.SetValue(nt, false);
          SetTdPosition(NtLastFromServer?.GetValue(nt), t.localPosition, t.localRotation);
          SetTdPosition(NtLastFromClient?.GetValue(nt), t.localPosition, t.localRotation);
          object goal = NtCurrentGoal?.GetValue(nt);
          System.Reflection.FieldInfo trs = goal?.GetType().GetField("Transforms");
          SetTdPosition(trs?.GetValue(goal), t.localPosition, t.localRotation);
        }
      // Pushes the new transforms into physics before the sight check below reads them.
      Physics.SyncTransforms();
      // In Instagib, the spawn sound plays at the new spot only when InSightOf reports it out of
      // sight, and never while spectating.
      if (Mode.Instagib && !Spectating && !AimTrainer.Trainer.InSightOf(arena, at)) AimTrainer.Trainer.SpawnSound(at);
    } catch (Exception e) { Plugin.Log.LogWarning("Placing " + id + " failed: " + e.Message); }
    ForgetPoses(id);
    Unhide(p.GetComponent<PlayerHealth>());
  }

  // Every other field on NetworkTransform.TransformData is bookkeeping the NT
  // keeps matching itself; position, extrapolated position, rotation and the
  // extrapolation state are the ones that carry over
  static void SetTdPosition(object td, Vector3 pos, Quaternion rot) {
    // A null object from a missing reflected field makes this a no-op; each missing field on the
    // type is skipped on its own.
    if (td == null) return;
    Type t = td.GetType();
    System.Reflection.FieldInfo fp = t.GetField("Position");
    if (fp != null) fp.SetValue(td, pos);
    System.Reflection.FieldInfo fe = t.GetField("ExtrapolatedPosition");
    if (fe != null) fe.SetValue(td, pos);
    System.Reflection.FieldInfo fr = t.GetField("Rotation");
    if (fr != null) fr.SetValue(td, rot);
    System.Reflection.FieldInfo fs = t.GetField("ExtrapolationState");
    // TransformState.Unset, so the next goal carries its own velocity instead of
    // adding on top of whatever extrapolation came from where they were
    if (fs != null) fs.SetValue(td, Enum.ToObject(fs.FieldType, 0));
  }

  void SpawnAt(FirstPersonController p, int index) {
    // Uses the variant stored for that spawn slot.
    SpawnAt(p, index, VariantOf(index));
  }

  void SpawnAt(FirstPersonController p, int index, int variant) {
    // Clamping maps an out-of-range index to the first or last spawn.
    index = Mathf.Clamp(index, 0, Stage.Spawns.Length - 1);
    Place(p, arena.World(SpawnPos(index, variant)), SpawnYaw(Stage.Spawns[index]));
  }

  // Pose the visible body, then pose it over the lag for a moment: everyone else's
  // copy of us is still seconds behind by the time we feel settled again
  void Place(FirstPersonController p, Vector3 at, float yaw) {
    // Snap first, so the NT settings already allow a teleport when the move happens. After the
    // immediate ForceSend, Resend repeats it, and KeepPlaced guards the spot for 0.35 s.
    Snap(p.gameObject);
    Gear.Teleport(p, at, yaw);
    foreach (FishNet.Component.Transforming.NetworkTransform nt in p.GetComponentsInChildren<FishNet.Component.Transforming.NetworkTransform>(true))
      nt.ForceSend();
    StartCoroutine(Resend(p));
    placedAt = at; placedYaw = yaw; placedUntil = Time.time + 0.35f;
  }

  // Shortly after a placement, put the body back if something carried it far away
  void KeepPlaced() {
    // placedUntil of -1 means no guard is active, and the guard switches itself off once its
    // window passes.
    if (placedUntil < 0f) return;
    if (Time.time > placedUntil) { placedUntil = -1; return; }
    FirstPersonController p = Game.LocalPlayer;
    if (p == null) return;
    Vector3 d = p.transform.position - placedAt;
    // Horizontal drift over 6 m or vertical drift over 4 m counts as carried away; a drift of (5,
    // 0, 4) is about 6.4 m across and gets snapped back.
    if (new Vector2(d.x, d.z).magnitude > 6 || Mathf.Abs(d.y) > 4) Gear.Teleport(p, placedAt, placedYaw);
  }

  // Replace the NT's network teleport for the placement itself: a queued goal off
  // the old place would still drain and teleport the body away (clearing the
  // queue alone isn't enough, a goal already handed over stays in the count), and
  // an interpolated read would carry over the warp's from-position
  void Snap(GameObject player) {
    // snappedBodies.Add fails for a body already snapped, so each body is handled once until
    // Unsnap; an NT already in snapped keeps its first saved values, so Unsnap restores the real
    // originals rather than the forced ones.
    if (player == null || NtTeleport == null || NtThreshold == null || !snappedBodies.Add(player)) return;
    foreach (FishNet.Component.Transforming.NetworkTransform nt in player.GetComponentsInChildren<FishNet.Component.Transforming.NetworkTransform>(true))
      if (!snapped.ContainsKey(nt))
        try {
          NtWas w = new() { Teleport = (bool)NtTeleport.GetValue(nt), Threshold = (float)NtThreshold.GetValue(nt) };
          if (NtExtrapolation != null) w.Extrapolation = (ushort)NtExtrapolation.GetValue(nt);
          snapped[nt] = w;
          NtTeleport.SetValue(nt, true);
          // Teleport on, threshold 4 and extrapolation 0 stay in force until Unsnap; a failure on
          // one NT is swallowed and the others continue.
          NtThreshold.SetValue(nt, 4f);
          if (NtExtrapolation != null) NtExtrapolation.SetValue(nt, (ushort)0);
        } catch { }
  }

  void Unsnap() {
    // Entries whose NT has since been destroyed compare equal to null and are skipped.
    foreach (var kv in snapped)
      if (kv.Key != null)
        try {
          NtTeleport.SetValue(kv.Key, kv.Value.Teleport);
          NtThreshold.SetValue(kv.Key, kv.Value.Threshold);
          if (NtExtrapolation != null) NtExtrapolation.SetValue(kv.Key, kv.Value.Extrapolation);
        } catch { }
    // Clearing both sets lets the next Snap save fresh originals.
    snapped.Clear(); snappedBodies.Clear();
  }

  System.Collections.IEnumerator Resend(FirstPersonController p) {
    // The waits run one after another, so sends land about 0.1, 0.35, 0.85 and 1.85 s after
    // placement, and stop early if the player or arena is gone.
    foreach (float w in new[] { 0.1f, 0.25f, 0.5f, 1f }) {
      yield return new WaitForSeconds(w);
      if (p == null || arena == null) yield break;
      foreach (FishNet.Component.Transforming.NetworkTransform nt in p.GetComponentsInChildren<FishNet.Component.Transforming.NetworkTransform>(true)) nt.ForceSend();
    }
  }

  public void HostEnd() {
    // Only the host can end the match for everyone; guests leave through LeaveSelf.
    if (!IsHost) return;
    foreach (ulong id in SendList()) if (id != Net.Me) Net.Send(id, "end");
    Leave(true);
  }

  public void LeaveSelf() {
    if (!Active) return;
    // A leaving host ends the whole session, while a guest says bye to the host and leaves alone.
    if (IsHost) HostEnd(); else { Net.Send(host, "bye"); Leave(true); }
  }

  void RemoveMember(ulong id) {
    if (id == Net.Me) return;
    // A spectator is removed and the new spectator list is broadcast; if they weren't also in the
    // roster nothing more is done.
    if (specs.Remove(id)) {
      SetHealth(id, normalHealth);
      SendEveryone("specs", string.Join(",", specs));
      if (!roster.Contains(id)) return;
    }
    roster.Remove(id); Board.Remove(id); lastHit.Remove(id);
    GameObject w;
    if (guns.TryGetValue(id, out w)) { guns.Remove(id); Gear.Despawn(w); }
    HostDropKit(id); DropNext(id); ggDealt.Remove(id);
    RefreshGunList();
    SetHealth(id, normalHealth);
    SendBoard();
    // Rounds mode with fewer than two members left ends with the remaining member, or the local
    // player when none remain; modes other than Rounds or Smash end with the remaining member or
    // 0, and Smash checks for its own winner.
    if (Mode.Rounds && roster.Count < 2 && !Over) EndMatch(roster.Count > 0 ? roster[0] : Net.Me, 0);
    if (Mode.Smash && !Over) CheckSmashWinner();
    if (!Mode.Rounds && !Mode.Smash && roster.Count < 2 && !Over) EndMatch(roster.Count > 0 ? roster[0] : 0, 0);
  }

  void Leave(bool teleportBack) {
    // Cleanup nulls the arena, so a second Leave does nothing.
    if (arena == null) return;
    FirstPersonController p = Game.LocalPlayer;
    gear.RestoreViewmodel();
    UnghostAll();
    if (IsHost) {
      // The host keeps the departing roster and end time in lastRoster and endedAt.
      lastRoster.Clear(); lastRoster.AddRange(roster); endedAt = Time.time;
      foreach (ulong id in roster) SetHealth(id, normalHealth);
      foreach (ulong id in specs) SetHealth(id, normalHealth);
      List<GameObject> items = [];
      foreach (KeyValuePair<ulong, GameObject> kv in guns)
        if (kv.Key != Net.Me || kv.Value != gear.Right) items.Add(kv.Value);
      foreach (KeyValuePair<ulong, GameObject[]> kv in hostKits)
        foreach (GameObject w in kv.Value) if (w != null && w != gear.Right) items.Add(w);
      foreach (GameObject w in ggNext.Values) if (w != null) items.Add(w);
      // Collected items are despawned after a 0.6 s delay rather than at once.
      StartCoroutine(DespawnLater(items));
    }
    remotePoses.Clear(); netcodeTold = false;
    SmashLeave();
    if (gear.Has) StartCoroutine(gear.Remove());
    if (teleportBack && p != null) HomeBox.Send(p);
    KeepNetworkObjects();
    Cleanup();
    Skies.Restore();
  }

  static System.Collections.IEnumerator DespawnLater(List<GameObject> objects) {
    yield return new WaitForSeconds(0.6f);
    foreach (GameObject o in objects) Gear.Despawn(o);
  }

  void Cleanup() {
    FarView.Restore();
    ClearOutlines();
    UnghostAll();
    // Before the roster clears below, while the host's copy still names whose
    // is whose and the grabs are still on those bodies to find
    if (arena != null) arena.Destroy();
    arena = null;
    gear.Reset(); Gear.RestoreTrails();
    host = 0; roster.Clear(); specs.Clear(); Spectating = false; Board.Clear(); lastHit.Clear(); budgets.Clear(); fragAt.Clear(); giving.Clear(); guns.Clear();
    hostKits.Clear(); hostKinds.Clear(); ggNext.Clear(); ggNextLevel.Clear(); ggNextMade.Clear(); ggDealt.Clear();
    ggKillWeapon = null; MeleeReset(); LauncherReset(); ggMelee = false; gunWeapons.Clear(); tended.Clear(); armsDefault.Clear(); held.Clear(); animParams.Clear();
    Unsnap(); placedUntil = -1f; lastOutline = false;
    pendingGun = -1; boardDirtyAt = -1f; overAt = -1f; countdownEnd = -1f; countdownTick = -1;
    if (hud != null) hud.Show(false);
    HudLock.Restore(); SmashHud(false, null); ResetBoost(false); ClearBeams();
  }

  /// <summary>
  /// A scene change also clears per-lobby caches and stops every coroutine on this component,
  /// including pending Resend and DespawnLater runs.
  /// </summary>
  void OnSceneChanged(Scene a, Scene b) { Cleanup(); modded.Clear(); otherVersion.Clear(); asked.Clear(); nextAsk = 0; StopAllCoroutines(); }

  public bool BoostOn { get; private set; }

  /// <summary>
  /// True only while a session instance exists, its arena is up and boost is on.
  /// </summary>
  public static bool NoZoom => I != null && I.arena != null && I.BoostOn;

  public static bool WatchLocked => I != null && I.outCam;

  bool OutOfLives {
    get {
      // In Smash, a line in State 2 counts as out of lives unless already spectating; in Rounds,
      // spectating itself counts.
      if (Mode.Smash) return !Spectating && LineOf(Net.Me).State == 2;
      return Mode.Rounds && Spectating;
    }
  }

  public ulong WatchedId {
    get {
      KillCam cam = outCam ? Game.KillCam : null;
      // Returns 0 unless the kill cam is in use, has an enemy, and its free flag is off.
      if (cam == null || cam.enemy == null || (CamFree != null && (bool)CamFree.GetValue(cam))) return 0;
      PlayerHealth h = cam.enemy.GetComponentInParent<PlayerHealth>();
      return h != null ? Game.SteamOf(h) : 0;
    }
  }

  void BeamAwake() {
    Net.On("lgb", new Action<ulong, string[]>(OnBeam));
    Net.On("lgd", new Action<ulong, string[]>((from, f) => {
      // Only the host acts on reported beam damage, and only when both the victim and amount
      // fields are present.
      if (IsHost && f.Length > 1) HostBeam(from, ULong(f[0]), Float(f[1]));
    }));
  }

  void TickBeam(FirstPersonController p) {
    // Decay runs every tick whatever the mode; HostDecay applies its own guards.
    HostDecay();
    if (!Mode.Beam || arena == null) { if (beaming) StopBeam(); return; }
    ApplyPoses();
    Weapon w = gear.RightW;
    Camera cam = p.playerCamera;
    bool firing = false;
    if (w != null && cam != null && GunTags.KindOf(w) == AimTrainer.GunKind.Lightning && !Spectating && !Frozen && !Over && w.isActiveAndEnabled) {
      PauseManager pm = PauseManager.Instance;
      // No firing while paused, chatting, typing or with the shell open, nor with no health left.
      bool busy = (pm != null && (pm.pause || pm.chatting)) || Shell.IsOpen || Game.Typing;
      UnityEngine.InputSystem.InputAction fire = w.invertFire ? p.fire2 : p.fire1;
      PlayerHealth ph = p.GetComponent<PlayerHealth>();
      firing = !busy && fire != null && fire.ReadValue<float>() > 0.1f && ph != null && ph.sync___get_value_health() > 0f;
    }
    if (!firing) { if (beaming) StopBeam(); return; }
    if (!beaming) {
      beaming = true;
      beamNextTick = beamNextSend = beamNextShow = Time.time;
      // Starting to fire ends any spawn immunity early and tells the host to drop the shield.
      if (Time.time < myImmuneUntil) { myImmuneUntil = 0f; Net.Send(host, "unshield"); }
    }
    ulong target = BeamAim(p, cam, out Vector3 end, out Vector3 reach);
    // After a hitch longer than 0.25 s the tick clock restarts at now, so a 1 s stall yields one
    // tick instead of a burst.
    if (Time.time - beamNextTick > 0.25f) beamNextTick = Time.time;
    while (Time.time >= beamNextTick) {
      beamNextTick += BeamTick;
      shots++;
      // Every tick counts as a shot; a tick with a target counts a hit and adds BeamHit to that
      // target's pending tally.
      if (target != 0) {
        hits++;
        beamDealt.TryGetValue(target, out float sum);
        beamDealt[target] = sum + BeamHit;
      }
    }
    if (Time.time >= beamNextSend) { beamNextSend = Time.time + BeamSend; SendDealt(); }
    Vector3 tip = arena.Local(reach);
    if (Time.time >= beamNextShow) {
      beamNextShow = Time.time + BeamShow;
      CultureInfo c = CultureInfo.InvariantCulture;
      foreach (ulong id in SendList())
        if (id != Net.Me)
          Net.Send(id, "lgb", 1, tip.x.ToString("0.##", c), tip.y.ToString("0.##", c), tip.z.ToString("0.##", c), p.transform.eulerAngles.y.ToString("0.#", c));
    }
    // The local beam view is updated directly, since others only get the throttled lgb messages.
    BeamView v = View(Net.Me);
    v.On = true; v.Seen = Time.time;
    v.Shown = v.End = arena.Local(end);
  }

  void SendDealt() {
    // The host applies its own tallies straight away; guests send one lgd per target. Tallies are
    // cleared once sent.
    if (beamDealt.Count == 0) return;
    CultureInfo c = CultureInfo.InvariantCulture;
    foreach (KeyValuePair<ulong, float> kv in beamDealt)
      if (IsHost) HostBeam(Net.Me, kv.Key, kv.Value);
      else Net.Send(host, "lgd", kv.Key, kv.Value.ToString("0.###", c));
    beamDealt.Clear();
    AimTrainer.Sounds.Body(true);
  }

  void StopBeam() {
    beaming = false;
    // Pending damage is flushed before the beam is marked off; the off message goes out only while
    // an arena exists.
    SendDealt();
    if (beams.TryGetValue(Net.Me, out BeamView v)) v.On = false;
    if (arena == null) return;
    foreach (ulong id in SendList()) if (id != Net.Me) Net.Send(id, "lgb", 0);
  }

  // Beam stops at the first wall; bodies are swept with a fat cast up to there
  ulong BeamAim(FirstPersonController p, Camera cam, out Vector3 end, out Vector3 reach) {
    Vector3 from = cam.transform.position, dir = cam.transform.forward;
    end = from + dir * BeamRange;
    Transform self = p.transform.root;
    float wall = BeamRange;
    // NonAlloc results aren't ordered by distance, so the nearest wall is found by keeping the
    // smallest distance, skipping our own body and any player.
    int n = Physics.RaycastNonAlloc(from, dir, beamHits, BeamRange, ~0, QueryTriggerInteraction.Ignore);
    for (int i = 0; i < n; i++) {
      Collider col = beamHits[i].collider;
      if (col == null || col.transform.IsChildOf(self) || col.GetComponentInParent<PlayerHealth>() != null || beamHits[i].distance >= wall) continue;
      wall = beamHits[i].distance; end = beamHits[i].point;
    }
    reach = end;
    // Bodies are swept only up to the wall, with triggers included, and the nearest member other
    // than ourselves wins.
    n = Physics.SphereCastNonAlloc(from, BeamFat, dir, beamBodies, wall, BodyLayer, QueryTriggerInteraction.Collide);
    float best = float.MaxValue;
    ulong target = 0;
    for (int i = 0; i < n; i++) {
      Collider col = beamBodies[i].collider;
      if (col == null || col.transform.IsChildOf(self) || beamBodies[i].distance >= best) continue;
      ulong id = Member(col.GetComponentInParent<PlayerHealth>());
      if (id != 0 && id != Net.Me) { best = beamBodies[i].distance; target = id; }
    }
    // With a wall at 20 m and a body at 8 m, end moves to 8 m plus BeamFat while reach stays on
    // the wall point; end is never less than 0.5 m ahead.
    if (target != 0) end = from + dir * Mathf.Max(0.5f, best + BeamFat);
    return target;
  }

  void HostDecay() {
    // Only the host, in a running, unfrozen Beam match past the grace time, and at most once per
    // DecayStep.
    if (!Running || !Mode.Beam || Over || Frozen || Time.time < graceUntil || Time.time < nextDecay) return;
    nextDecay = Time.time + DecayStep;
    foreach (ulong id in roster) {
      PlayerHealth h = HealthOf(id);
      if (h == null) continue;
      float hp = h.sync___get_value_health();
      // Each member above DecayFloor loses 0.016 per step but never drops below the floor.
      if (hp > DecayFloor) h.sync___set_value_health(Mathf.Max(DecayFloor, hp - 0.016f), true);
    }
  }

  void HostBeam(ulong from, ulong vid, float dmg) {
    if (!Running || !Mode.Beam || from == vid || !roster.Contains(from) || !roster.Contains(vid) || Over || Frozen || JustFragged(vid)) return;
    // The reported amount is clamped to 0..1.7578126, then Spend limits it against the shooter's
    // budget.
    dmg = Spend(from, Mathf.Clamp(dmg, 0f, 1.7578126f), 4.3945317f, 1.7578126f);
    PlayerHealth victim = HealthOf(vid), shooter = HealthOf(from);
    if (victim == null || shooter == null || dmg <= 0f) return;
    float hp = victim.sync___get_value_health();
    if (hp <= 0f || shooter.sync___get_value_health() <= 0f) return;
    // Lifesteal uses the damage actually taken: victim hp 0.5 against dmg 1.2 heals 0.5 times
    // Mode.Vamp, capped at FullHealth, and the hit frags.
    float taken = Mathf.Min(dmg, hp);
    shooter.sync___set_value_health(Mathf.Min(FullHealth, shooter.sync___get_value_health() + taken * Mode.Vamp), true);
    lastHit[vid] = new KeyValuePair<ulong, float>(from, Time.time);
    if (hp - dmg > 0f) victim.sync___set_value_health(hp - dmg, true);
    else Frag(vid, from, false);
  }
}
