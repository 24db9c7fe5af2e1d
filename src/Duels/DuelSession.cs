using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Cymerio.Duels;

/// <summary>One match on one scene, driven by its host: who is playing, who is watching,
/// the limits of the round, the messages between the machines in it, and keeping the
/// bodies of those out of the fight hidden.</summary>
internal sealed partial class DuelSession : MonoBehaviour
{
    public static bool Active => I != null && I.arena != null;

    public bool IsHost => arena != null && host == Net.Me;

    // Everyone playing this match: two in duels, any number in gungame.
    public IList<ulong> Roster => roster;

    // And whoever arrived who can only watch the match.
    public IList<ulong> Watchers => specs;

    public bool Spectating { get; private set; }

    public Transform Shelf => arena != null && arena.Root != null ? arena.Root.transform : null;

    // Whether a world point lies inside the mode's box around the arena's middle, widened
    // on open stages.
    public bool InArenaSpace(Vector3 world)
    {
        if (arena == null) return false;
        var at = arena.Local(world);
        Vector3 half = Mode.Space;
        float out_ = Stage.Open ? 30f : 0f;
        // For example, with half.x 10 on an open stage a point counts up to |x| < 40. x and z are
        // centred, while y runs from below the floor up to twice half.y.
        return Mathf.Abs(at.x) < half.x + out_
            && Mathf.Abs(at.z) < half.z + out_
            // And not below the stage's floor.
            && at.y > (Stage.Open ? Stage.KillY - 10f : -5f)
            && at.y < half.y * 2f + out_;
    }

    // The current stage, clamped to the mode's list.
    public Stage Stage => Mode.Stages[Mathf.Clamp(stageIndex, 0, Mode.Stages.Length - 1)];

    // One match's length: the mode's TimeLimit and KillLimit, overridden by the settings
    // for round and instagib modes.
    public static void Limits(ModeDef def, out float time, out int kills)
    {
        time = def.TimeLimit;
        kills = def.KillLimit;
        if (def.Rounds)
        {
            // The Rounds option, rounded down to a multiple of five.
            kills = def.Beam ? Mathf.Clamp(def.RoundsSetting().Value / 5 * 5, 5, 20)
                             : Mathf.Clamp(def.RoundsSetting().Value / 5 * 5, 10, 30);
        }
        // This runs after the rounds step, so in a mode with both flags, instagib's frag limit
        // wins.
        if (def.Instagib)
        {
            // The option is the time the round can run; 0 is unlimited. The frag limit is
            // its own option.
            int t = Cfg.InstagibMinutes.Value;
            // For example, 3 minutes is raised to 5, giving 300 seconds. Zero or negative gives 0,
            // which means no limit.
            time = t <= 0 ? 0f : Mathf.Clamp(t, 5, 30) * 60f;
            kills = Mathf.Clamp(Cfg.InstagibFrags.Value, 20, 50);
        }
    }

    // The match has ended.
    public bool Over => overAt >= 0f;

    // During the countdown everyone is frozen.
    public static bool Frozen =>
        I != null && I.arena != null && Time.time < I.countdownEnd;

    public float CountdownLeft => countdownEnd - Time.time;

    // Every gun a host can hand out, whatever the round: the mode's one gun, or the whole
    // kit list in a smash.
    void RefreshGunList()
    {
        gunWeapons.Clear();
        foreach (var go in guns.Values)
        {
            var w = go != null ? go.GetComponent<Weapon>() : null;
            if (w != null) gunWeapons.Add(w);
        }
        foreach (var kit in hostKits.Values)
            foreach (var go in kit)
            {
                var w = go != null ? go.GetComponent<Weapon>() : null;
                if (w != null) gunWeapons.Add(w);
            }
    }

    void Awake()
    {
        I = this;
        SceneManager.activeSceneChanged += OnSceneChanged;
        // Any sender may ask. The answer carries protocol, version and name, the same fields OnHey
        // reads.
        Net.On("hi", (from, f) => Net.Send(from, "hey", Protocol, "2.0.7", RealNames.OwnNameField()));
        Net.On("hey", OnHey);
        Net.On("start", OnStart);
        Net.On("gun", (from, f) =>
        {
            if (FromHost(from) && f.Length > 0)
            {
                pendingGun = Int(f[0]);
                pendingSince = Time.time;
                // -1 marks the pending gun as not yet seen.
                pendingSeen = -1f;
            }
        });
        Net.On("at", (from, f) => { if (FromHost(from) && Active && f.Length > 1) PlaceRemote(ULong(f[0]), Int(f[1]), f.Length > 2 ? Int(f[2]) : 0); });
        Net.On("spawn", (from, f) => { if (FromHost(from) && f.Length > 1) Respawn(Int(f[0]), ULong(f[1]), f.Length > 2 ? Float(f[2]) : 0f, f.Length > 3 ? Int(f[3]) : 0); });
        Net.On("frag", (from, f) => { if (FromHost(from) && f.Length > 0 && hud != null) hud.Say("you killed " + Game.NameOf(ULong(f[0]))); });
        Net.On("board", OnBoard);
        Net.On("end", (from, f) => { if (FromHost(from)) Leave(true); });
        Net.On("stage", OnStage);
        Net.On("over", (from, f) => { if (FromHost(from) && f.Length > 0) OnOver(ULong(f[0]), f.Length > 1 ? Int(f[1]) : 0); });
        Net.On("home", (from, f) =>
        {
            // Only the lobby host may send a player home, and only outside a match.
            if (from == Game.HostSteamId && !Active) { Game.JoinVisit(); Cover.Show(40f); }
        });
        Net.On("box", (from, f) =>
        {
            // Only from the host, and only on a client visiting the host's map.
            if (from == Game.HostSteamId && !FishNet.InstanceFinder.IsServer && Game.OnCymerioMapScene && Game.JoinVisit())
            {
                var me = Game.LocalPlayer;
                if (me != null && !Active && !Cymerio.AimTrainer.Trainer.Active && !HomeBox.InBox)
                    HomeBox.Send(me);
            }
        });
        Net.On("nostart", (from, f) => { if (from == Game.HostSteamId && !Active) HomeBox.Fallback(); });
        Net.On("acc", OnAccuracy);
        Net.On("bye", (from, f) => { if (IsHost) RemoveMember(from); });
        // Smash modes hand out guns through kits, so this request is ignored there.
        Net.On("needgun", (from, f) => { if (IsHost && roster.Contains(from) && !Mode.Smash) StartCoroutine(GiveGun(from)); });
        Net.On("fell", (from, f) => { if (IsHost && roster.Contains(from)) HostFell(from); });
        Net.On("specs", (from, f) => { if (FromHost(from)) ReadSpecs(f.Length > 0 ? f[0] : ""); });
        SmashAwake();
        BeamAwake();
        NetcodeAwake();
        GunGameAwake();
        MeleeAwake();
    }

    void OnDestroy()
    {
        // Matches the subscription in Awake, so the static event does not keep calling a destroyed
        // component.
        SceneManager.activeSceneChanged -= OnSceneChanged;
        if (I == this) I = null;
    }

    /// <summary>
    /// With no arena nothing counts as from the host, so host-only messages outside a match are
    /// dropped.
    /// </summary>
    bool FromHost(ulong from) => arena != null && from == host;

    /// <summary>
    /// A field that fails to parse reads as 0, so a malformed id becomes 0.
    /// </summary>
    static int Int(string s) { int v; int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v); return v; }
    static ulong ULong(string s) { ulong v; ulong.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v); return v; }
    // Anything that is not a finite number reads as 0; the rest is clamped to a million
    // either way.
    static float Float(string s)
    {
        float v;
        // The invariant culture means "1.5" parses the same on every locale.
        if (!float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) || float.IsNaN(v) || float.IsInfinity(v)) return 0f;
        return Mathf.Clamp(v, -1e6f, 1e6f);
    }

    // A budget per sender: at most burst at once, refilled at perSecond.
    float Spend(ulong from, float want, float perSecond, float burst)
    {
        // Budget must be a reference type, because b is changed after it is read from the
        // dictionary. A new sender starts with a full burst. For example, with burst 10, perSecond
        // 5 and an empty budget, one second later 5 is left; asking for 8 returns 5 and leaves 0.
        // A negative want returns 0.
        Budget b;
        if (!budgets.TryGetValue(from, out b)) budgets[from] = b = new Budget { Left = burst, At = Time.time };
        b.Left = Mathf.Min(burst, b.Left + (Time.time - b.At) * perSecond);
        b.At = Time.time;
        float ok = Mathf.Clamp(want, 0f, b.Left);
        b.Left -= ok;
        return ok;
    }

    // The players, then the spectators who are not also playing.
    IEnumerable<ulong> Everyone
    {
        get
        {
            foreach (var id in roster) yield return id;
            foreach (var id in specs) if (!roster.Contains(id)) yield return id;
        }
    }

    // The same, into a reused buffer.
    List<ulong> SendList()
    {
        // The list is reused. It is valid only until the next SendList call.
        sendTo.Clear();
        sendTo.AddRange(roster);
        foreach (var id in specs) if (!roster.Contains(id)) sendTo.Add(id);
        return sendTo;
    }

    void SendEveryone(string kind, params object[] fields)
        { foreach (var id in SendList()) Net.Send(id, kind, fields); }

    // Asks every machine in the lobby whether it runs the mod.
    public void Hello()
    {
        // Unscaled time keeps the throttle running while timeScale is 0.
        if (Time.unscaledTime - lastHello < 3f) return;        // the shell polls, not a 4-packets-a-frame storm
        lastHello = Time.unscaledTime;
        modded.RemoveWhere(id => !Game.InGame(id));            // whoever left the lobby is gone
        otherVersion.RemoveWhere(id => !Game.InGame(id));
        // Forget who we asked once they leave the lobby, so they are asked again if they
        // come back.
        foreach (var id in new List<ulong>(asked.Keys)) if (!Game.InGame(id)) asked.Remove(id);
        // This machine always counts as modded.
        modded.Add(Net.Me);
        foreach (var c in Game.Clients)
            if (c.PlayerSteamID != Net.Me) Net.Send(c.PlayerSteamID, "hi");
    }

    public bool HasMod(ulong id) => id == Net.Me || modded.Contains(id);

    // Told they are running something else: settles "asking", so the shell says so and
    // does not ask about this player again.
    public bool OtherVersion(ulong id) => !HasMod(id) && otherVersion.Contains(id);

    // An answer to our hello: their protocol, their version and their name.
    void OnHey(ulong from, string[] f)
    {
        if (f.Length > 2) RealNames.Told(from, f[2]);
        // A host on its own map sends whoever answers to the box.
        if (FishNet.InstanceFinder.IsServer && Game.OnCymerioMap && from != Net.Me) Net.Send(from, "box");
        bool yes = f.Length > 0 && f[0] == Protocol;
        // The single | is deliberate: both set operations must run so a player moves cleanly
        // between modded and otherVersion, and the log and rebuild happen only when something
        // actually changed.
        if (yes ? (modded.Add(from) | otherVersion.Remove(from))
                : (otherVersion.Add(from) | modded.Remove(from)))
        {
            Plugin.Log.LogInfo(Game.NameOf(from) + " has CYMERIO" + (f.Length > 1 ? " " + f[1] : "") + (yes ? "" : ", another version"));
            if (Shell.IsOpen) Shell.I.Rebuild();           // the row under their name says whether they need it
        }
    }

    // Every two seconds the host asks each client that has not answered (ten times, then
    // every eighth time); a joiner asks its host, six times at most.
    void TickHello()
    {
        if (Time.unscaledTime < nextAsk) return;
        nextAsk = Time.unscaledTime + 2f;

        if (FishNet.InstanceFinder.IsServer)
        {
            foreach (var c in Game.Clients)
            {
                ulong id = c.PlayerSteamID;
                // An id of 0 is not yet known and is never asked.
                if (id == Net.Me || id == 0 || modded.Contains(id) || otherVersion.Contains(id)) continue;
                int n;
                asked.TryGetValue(id, out n);
                asked[id] = n + 1;
                // n is the count before this tick. Asks go out for n 0 to 9, then only when n is
                // 16, 24, 32 and so on. The log line is written once, at n 10.
                if (n < 10 || n % 8 == 0) Net.Send(id, "hi");
                if (n == 10) Plugin.Log.LogInfo("No answer from " + Game.NameOf(id) + ", they probably don't have CYMERIO.");
            }
            return;
        }
        ulong host = Game.HostSteamId;
        if (host != 0 && host != Net.Me && Game.InGame(host))
        {
            int n;
            asked.TryGetValue(host, out n);
            // A joiner sends "hey" rather than "hi", so the host's OnHey records it straight away,
            // and on the host's own map sends it "box".
            if (n < 6) { asked[host] = n + 1; Net.Send(host, "hey", Protocol, "2.0.7", RealNames.OwnNameField()); }
        }
    }

    // May this machine start a match, and if not the reason in words the player can act on.
    public static bool CanHost(out string why)
    {
        why = null;
        // From the main menu, the answer is whatever entering explore allows.
        if (Game.InMainMenu) return Game.CanEnterExplore(out why);
        if (!FishNet.InstanceFinder.IsServer || !Game.InExploration)
            { why = "go back to the main menu, or host a map in explore mode"; return false; }
        if (Game.LocalPlayer == null) { why = "spawn in first"; return false; }
        return true;
    }

    // Splits this machine and every modded client into players, up to the mode's
    // MaxPlayers, and watchers for the rest.
    public void Split(ModeDef def, List<ulong> players, List<ulong> watchers)
    {
        players.Clear();
        watchers.Clear();
        // Ourselves first.
        var ready = new List<ulong> { Net.Me };
        foreach (var c in Game.Clients)
            if (c.PlayerSteamID != Net.Me && modded.Contains(c.PlayerSteamID) && !ready.Contains(c.PlayerSteamID)) ready.Add(c.PlayerSteamID);
        if (def.Spectators)
        {
            // Where the mode has spectators, the picks play first.
            Picks.RemoveAll(id => !ready.Contains(id));     // whoever stopped being ready stops being asked
            // Picks beyond MaxPlayers are dropped.
            foreach (var id in Picks) if (players.Count < def.MaxPlayers) players.Add(id);
        }
        foreach (var id in ready)
        {
            if (players.Contains(id)) continue;
            if (players.Count < def.MaxPlayers) players.Add(id); else watchers.Add(id);
        }
    }

    // Click a row to ask to play; click the playing one to ask to spectate instead.
    public void TogglePick(ulong id)
    {
        var players = new List<ulong>(); var watchers = new List<ulong>();
        // The split always uses Vamp1v1Maps.Def, whatever mode is current.
        Split(Vamp1v1Maps.Def, players, watchers);
        if (players.Contains(id))               // they are in: this asks to watch
        {
            if (watchers.Count == 0) return;    // nobody to swap them for
            Picks.Clear();                      // the other players stay,
            foreach (var p in players) if (p != id) Picks.Add(p);
            Picks.Add(watchers[0]);             // and the first watcher takes their place
            return;
        }
        Picks.Clear();                          // otherwise this asks to play
        Picks.AddRange(players);
        // For example, with players A and B, clicking C gives picks B and C: the earliest player
        // gives way.
        if (Picks.Count >= 2) Picks.RemoveAt(0);
        Picks.Add(id);
    }

    // Moves a body from one spot toward another, stopping its capsule just short of whatever
    // it would hit and sliding along that surface once.
    static Vector3 Unblocked(FirstPersonController fpc, Vector3 from, Vector3 to)
    {
        Vector3 want = to - from;
        if (want.sqrMagnitude < 1e-6f) return to;
        var cc = fpc.characterController;
        float r = cc != null ? cc.radius * Mathf.Abs(fpc.transform.lossyScale.x) : 0.5f;
        float height = cc != null ? cc.height * Mathf.Abs(fpc.transform.lossyScale.y) : 2f;
        Vector3 center = cc != null ? Vector3.Scale(cc.center, fpc.transform.lossyScale) : Vector3.up;
        // The radius is shrunk by a tenth, but not below 0.05, so a body already touching a wall
        // can still slide along it.
        r = Mathf.Max(0.05f, r * 0.9f);
        float half = Mathf.Max(0f, height * 0.5f - r);
        // The capsule's bottom is raised by the step height, so low steps do not stop it,
        // unless it is falling.
        bool falling = want.y < -0.1f;
        // The rise is capped at the capsule's full inner length, so the lower point never passes
        // the upper one.
        float rise = falling ? 0f : Mathf.Min(cc != null ? cc.stepOffset + 0.05f : 0.35f, half * 2f);
        // The sweep ignores the body's own layer, BodyLayer and three fixed layers.
        int mask = ~(((1 << fpc.gameObject.layer) | BodyLayer) | ((1 << 7) | (1 << 8)) | (1 << 2));
        Vector3 at = from;
        // There are at most two sweeps: the move itself, then one slide. Whatever is left after
        // the second is dropped.
        for (int i = 0; i < 2 && want.sqrMagnitude > 1e-6f; i++)
        {
            float dist = want.magnitude;
            Vector3 dir = want / dist;
            Vector3 c = at + center;
            int n = Physics.CapsuleCastNonAlloc(c + Vector3.up * half,
                c - Vector3.up * (half - rise), r, dir, sweepHits, dist, mask,
                QueryTriggerInteraction.Ignore);
            float along = dist;
            Vector3 nearest = Vector3.zero;
            for (int k = 0; k < n; k++)
            {
                var h = sweepHits[k];
                // Hits at distance 0 are overlaps at the start and are skipped, so a body that
                // begins inside something is not frozen. The body's own children are skipped too.
                if (h.distance <= 0f || h.collider == null || h.collider.transform.IsChildOf(fpc.transform)) continue;
                if (h.distance < along) { along = h.distance; nearest = h.normal; }
            }
            if (nearest == Vector3.zero) return at + want;
            // The body stops 0.02 short of the hit.
            float step = Mathf.Max(0f, along - 0.02f);
            at = at + dir * step;                                  // skin stays short of wall
            // The rest of the move is projected onto the hit surface, so the next pass slides
            // along it.
            want = Vector3.ProjectOnPlane(dir * (dist - step), nearest);
        }
        return at;
    }

    // Forget a remote player's buffered poses, so the next one applies as it is instead of
    // easing in from the last.
    void ForgetPoses(ulong id)
    {
        // RemotePose must be a reference type for these changes to stick. A ShownAt of -1 means
        // nothing has been shown yet.
        RemotePose p;
        if (!remotePoses.TryGetValue(id, out p)) return;
        p.Snaps.Clear();
        p.Ease = Vector3.zero;
        p.EaseYaw = 0f;
        p.ShownAt = -1d;
    }

    // Once, four seconds into the match: whether netcode is on, and for each player whether
    // their poses are arriving and at what round trip.
    void TellNetcode()
    {
        // This fires once per match only if netcodeTold is reset when the match starts.
        if (netcodeTold || Time.time - startedAt < 4f) return;
        netcodeTold = true;
        if (!matchNetcode) { Game.Notify("netcode off for this match, the game's own movement"); return; }
        foreach (ulong id in roster)
        {
            if (id == Net.Me) continue;
            RemotePose p;
            // A pose received within the last second counts as arriving. Rtt is in seconds, so
            // 0.083 shows as 83 ms.
            if (remotePoses.TryGetValue(id, out p) && Time.realtimeSinceStartupAsDouble - p.LastRecv < 1.0)
                Game.Notify("netcode on, " + Game.PlainName(id) + " at " + Mathf.RoundToInt(p.Rtt * 1000f).ToString() + " ms");
            else
                Game.Notify("netcode: nothing from " + Game.PlainName(id) + " yet, the game's own movement for them");
        }
    }

    void GoWatch(FirstPersonController p)
    {
        if (p == null || arena == null) return;
        Place(p, arena.World(specSpot), 0f);
    }

    // A watcher who has dropped below the spectator spot or wandered too far from it is put
    // back there.
    void KeepWatching(FirstPersonController p)
    {
        Vector3 at = arena.Local(p.transform.position);
        // 16 is 4 units squared, measured horizontally. More than 3 below the spot also counts as
        // dropped.
        if (at.y < specSpot.y - 3f || new Vector2(at.x - specSpot.x, at.z - specSpot.z).sqrMagnitude > 16f) GoWatch(p);
    }

    void Guard()
    {
        if (arena == null) return;
        // Who holds which weapon, and who has since let go: a weapon's own owner is set
        // when it spawns and nothing moves it afterwards, so ownership has to be read
        // from whose hand it is actually in.
        held.Clear();
        foreach (var w in tended)
        {
            if (w == null) continue;
            var ib = w.GetComponent<ItemBehaviour>();
            if (ib != null && ib.playerPickup != null && !held.ContainsKey(ib.playerPickup))
                held[ib.playerPickup] = w;
        }

        // Iterates a copy, so the loop does not depend on roster or specs staying the same while
        // it runs.
        foreach (ulong id in new List<ulong>(Everyone))
        {
            if (id == Net.Me) continue;
            var ph = HealthOf(id);
            if (ph == null) continue;
            Snap(ph.gameObject);
            // In a smash, a player whose line state is not 0 is hidden even though they are on the
            // roster.
            if (!roster.Contains(id) || (Mode.Smash && LineOf(id).State != 0))
                Ghost(ph);
            else
            {
                // Restore first, then enforce, so the colliders and renderers put back are then
                // held shown.
                if (ghosts.ContainsKey(ph)) Unghost(ph);
                KeepVisible(ph, id);
            }
        }
        // Entries for destroyed bodies are dropped.
        foreach (var ph in new List<PlayerHealth>(ghosts.Keys))
            if (ph == null) ghosts.Remove(ph);
    }

    // The body's animator holds its weapon the way the weapon wants: the kit's current gun
    // in a smash, otherwise whatever is in its hand.
    void KeepPose(PlayerHealth ph, ulong id)
    {
        var pickup = ph.GetComponent<PlayerPickup>();
        var anim = pickup != null ? pickup.globalAnimator : null;
        if (anim == null || !anim.isActiveAndEnabled) return;
        Weapon w = null;
        int[] kit;
        int slot;
        if (Mode.Smash && kits.TryGetValue(id, out kit) && wielding.TryGetValue(id, out slot) && slot >= 0 && slot < kit.Length)
        {
            var go = Spawned(kit[slot]);
            w = go != null ? go.GetComponent<Weapon>() : null;
        }
        if (w == null) held.TryGetValue(pickup, out w);
        if (w == null) return;
        bool both = w.requireBothHands;
        // Exactly one of TwoHanded and SingleHanded is set, and the other two are always cleared.
        Pose(anim, "TwoHanded", both);
        Pose(anim, "SingleHanded", !both);
        Pose(anim, "DoubleSingle", false);
        Pose(anim, "LeftHanded", false);
    }

    // Sets a bool only where the controller has that parameter, remembering each animator's
    // parameter names.
    void Pose(Animator anim, string name, bool value)
    {
        HashSet<string> names;
        if (!animParams.TryGetValue(anim, out names))
        {
            names = new HashSet<string>();
            // Any failure here leaves an empty set, so no bool is ever set on that animator. The
            // names are cached per animator and never reread.
            try
            {
                foreach (var p in anim.parameters) names.Add(p.name);
            }
            catch { }
            animParams[anim] = names;
        }
        if (names.Contains(name) && anim.GetBool(name) != value) anim.SetBool(name, value);
    }

    // With teams on, the nameplate takes the team's colour and the plain name; what it had
    // before is kept to put back.
    void TeamTag(PlayerHealth ph, ulong id)
    {
        if (!TeamsOn) return;
        var info = ph.GetComponentInChildren<VisualInfo>(true);
        var label = info != null ? info.name : null;
        if (label == null) return;
        // The first colour is stored only once, so repeated calls never overwrite the original
        // with the team colour.
        if (!tagColors.ContainsKey(label)) tagColors[label] = label.color;
        Color color = TeamColor(TeamOf(id));
        if (label.color != color) label.color = color;
        string text = Game.PlainName(id);
        if (label.text != text)
        {
            if (!tagTexts.ContainsKey(label)) tagTexts[label] = label.text;
            label.text = text;
        }
    }

    void ClearTeamTags()
    {
        foreach (var kv in tagColors)
            if (kv.Key != null) kv.Key.color = kv.Value;
        tagColors.Clear();
        foreach (var kv in tagTexts)
            if (kv.Key != null) kv.Key.text = kv.Value;
        tagTexts.Clear();
    }

    // A player in the fight stays shown and solid. Whether their arms were showing is
    // learned during the countdown and held to afterwards.
    void KeepVisible(PlayerHealth ph, ulong id)
    {
        Untouchable(ph, id);
        KeepPose(ph, id);
        TeamTag(ph, id);
        if (!ph.gameObject.activeSelf) ph.gameObject.SetActive(true);
        if (ph.graphics != null && !ph.graphics.activeSelf) ph.graphics.SetActive(true);
        var cc = ph.GetComponent<CharacterController>();
        if (cc != null && !cc.enabled) cc.enabled = true;
        var arms = Arms(ph);
        if (arms == null) return;
        bool shown;
        // The default is learned only between 0.5 s into the match and the end of the countdown.
        // Until it is known, the arms are left alone.
        if (armsDefault.TryGetValue(id, out shown))
        {
            if (arms.activeSelf != shown) arms.SetActive(shown);
        }
        else if (Time.time - startedAt > 0.5f && Time.time < countdownEnd)
            armsDefault[id] = arms.activeSelf;
    }

    void Unhide(PlayerHealth ph)
    {
        // Bodies that are ghosted are restored by Unghost instead.
        if (ph == null || ghosts.ContainsKey(ph)) return;
        if (ph.graphics != null) ph.graphics.SetActive(true);
        var cc = ph.GetComponent<CharacterController>();
        if (cc != null) cc.enabled = true;
        var arms = Arms(ph);
        if (arms != null)
        {
            bool shown;
            // An unknown default shows the arms.
            arms.SetActive(!armsDefault.TryGetValue(Game.SteamOf(ph), out shown) || shown);
        }
    }

    // Hides a body out of the fight: its graphics and arms, every enabled collider, and the
    // renderers of what it holds and wears, remembering each so it can be undone.
    void Ghost(PlayerHealth ph)
    {
        Hidden h;
        // Ghost runs every Guard pass. Only colliders still enabled are recorded, so nothing is
        // listed twice, and colliders disabled by something else are never turned back on.
        if (!ghosts.TryGetValue(ph, out h)) ghosts[ph] = h = new Hidden();
        if (ph.graphics != null && ph.graphics.activeSelf) ph.graphics.SetActive(false);
        var arms = Arms(ph);
        if (arms != null && arms.activeSelf) arms.SetActive(false);
        ph.GetComponentsInChildren<Collider>(true, colBuf);
        foreach (var col in colBuf)
        {
            if (!col.enabled) continue;
            col.enabled = false;
            h.Colliders.Add(col);
        }
        colBuf.Clear();
        var pickup = ph.GetComponent<PlayerPickup>();
        if (pickup != null)
        {
            HideHeld(pickup.sync___get_value_objInHand(), h);
            HideHeld(pickup.sync___get_value_objInLeftHand(), h);
        }
        var setup = ph.GetComponent<PlayerSetup>();
        if (setup != null && setup.hat != null) HideHeld(setup.hat, h);
    }

    static void HideHeld(GameObject go, Hidden h)
    {
        if (go == null) return;
        go.GetComponentsInChildren<Renderer>(true, rendBuf);
        foreach (var r in rendBuf) Hide(r, h);
        rendBuf.Clear();
    }

    static void Hide(Renderer r, Hidden h)
    {
        // Renderers already off are not recorded, so Unghost does not show what something else
        // hid.
        if (r == null || r.forceRenderingOff) return;
        r.forceRenderingOff = true;
        h.Renderers.Add(r);
    }

    void Unghost(PlayerHealth ph)
    {
        Hidden h;
        if (!ghosts.TryGetValue(ph, out h)) return;
        // Children still alive are restored even when the body itself has been destroyed.
        ghosts.Remove(ph);
        foreach (var col in h.Colliders)
            if (col != null) col.enabled = true;
        foreach (var r in h.Renderers)
            if (r != null) r.forceRenderingOff = false;
        if (ph == null) return;
        if (ph.graphics != null) ph.graphics.SetActive(true);
        var arms = Arms(ph);
        if (arms != null)
        {
            bool shown;
            arms.SetActive(!armsDefault.TryGetValue(Game.SteamOf(ph), out shown) || shown);
        }
    }

    void UnghostAll()
    {
        // Tags and touchability are restored before the bodies are unghosted.
        ClearTeamTags();
        TouchableAll();
        foreach (var ph in new List<PlayerHealth>(ghosts.Keys)) Unghost(ph);
        ghosts.Clear();
    }
}
