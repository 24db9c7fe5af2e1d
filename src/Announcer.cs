/*
 * Queues ranked voice lines and plays the highest-ranked one once the previous clip and a short
 * gap have finished. Say keeps at most one pending entry per kind, and Update drops expired
 * entries before picking the winner each frame. Each clip is decoded from IMA ADPCM bytes into a
 * mono AudioClip on first use, and decoding is tried only once per line. The instance is set in
 * Awake, so Say, Clear and Preview do nothing until the component exists. All timing uses unscaled
 * time, so pauses and time scaling do not stall the queue.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Cymerio;

// ADPCM voice announcer
// Lines are baked in VoiceData.cs and decoded on first use

sealed class Announcer : MonoBehaviour
{
    static Announcer I;

    /// <summary>
    /// YouTopFrag and MatchOver share the values of Victory and Defeat, so they play the same clips
    /// and use the same clip slot.
    /// </summary>
    public enum Line { Fight, Victory, Defeat, Knockout, DoubleKnockout, Eliminated, LastLife, DoubleKill, MultiKill, Streak5, Streak10, Streak15, TakenLead, LostLead, FiveFragsLeft, OneFragLeft, OneMinute, Welcome, NewRecord, YouTopFrag = Victory, MatchOver = Defeat }

    AudioSource src;
    AudioClip[] clips;
    readonly List<Waiting> queue = new List<Waiting>();
    /// <summary>
    /// Unscaled time at which the current clip plus Gap ends. Update and Preview wait until this
    /// time has passed.
    /// </summary>
    float busyUntil;
    const float Gap = 0.12f;

    /// <summary>
    /// At a volume setting of 1 this gives 2, which Play splits into two one-shots.
    /// </summary>
    const float Boost = 2f;

    // The welcome is played once per session, at a level of its own
    const float WelcomeLevel = 0.45f;
    /// <summary>
    /// Static, so the once-per-session rule still holds if the component is replaced.
    /// </summary>
    static bool welcomed;

    static bool Off => Cfg.AnnouncerVolume.Value <= 0.001f;

    void Awake()
    {
        I = this;
        src = gameObject.AddComponent<AudioSource>();
        src.playOnAwake = false;
        src.spatialBlend = 0f;
        src.bypassReverbZones = true;
    }

    // Higher rank wins when lines collide.
    public static void Say(Line line, int rank, string kind, float life = 3f)
    {
        if (I == null || Off)
        {
            return;
        }

        // One pending line per kind
        List<Waiting> q = I.queue;
        // Equal rank replaces the pending entry and refreshes its expiry, because only a strictly
        // higher pending rank rejects the call. For example, a pending rank 2 blocks a new rank 1,
        // but a new rank 2 replaces it.
        for (int i = 0; i < q.Count; i++)
        {
            if (q[i].Kind != kind)
            {
                continue;
            }

            if (q[i].Rank > rank)
            {
                return;
            }

            q.RemoveAt(i);
            break;
        }

        // The replacement goes to the end of the list, which matters for tie-breaking in Update.
        q.Add(new Waiting { Line = line, Rank = rank, Kind = kind, Until = Time.unscaledTime + life });
    }

    // Once per session
    public static void Welcome()
    {
        if (welcomed || !Cfg.WelcomeVoice.Value)
        {
            return;
        }
        // Set before Say, so a welcome dropped because the instance is missing or the volume is
        // off is never retried.
        welcomed = true;
        Say(Line.Welcome, 0, "welcome", 4f);
    }

    // Round edges must not leak a pending line into the next round
    public static void Clear()
    {
        if (I != null)
        {
            // busyUntil is left alone, so a clip that is already playing runs to its end.
            I.queue.Clear();
        }
    }

    // Plays straight away when nothing is speaking, bypassing the queue
    public static void Preview()
    {
        if (I != null && !Off && Time.unscaledTime >= I.busyUntil)
        {
            I.Play(Line.Fight);
        }
    }

    void Update()
    {
        if (queue.Count == 0 || Time.unscaledTime < busyUntil)
        {
            return;
        }

        float now = Time.unscaledTime;
        // Walks backwards so RemoveAt does not skip the entry that shifts into the freed index.
        for (int i = queue.Count - 1; i >= 0; i--)
        {
            if (queue[i].Until < now)
            {
                queue.RemoveAt(i);
            }
        }
        if (queue.Count == 0)
        {
            return;
        }

        // Only a strictly higher rank replaces pick, so ties go to the entry that sits earliest in
        // the list.
        Waiting pick = queue[0];
        foreach (Waiting w in queue)
        {
            if (w.Rank > pick.Rank)
            {
                pick = w;
            }
        }
        queue.Remove(pick);

        // The volume may have reached zero after the line was queued. The entry is consumed either
        // way.
        if (!Off)
        {
            Play(pick.Line);
        }
    }

    void Play(Line line)
    {
        AudioClip c = Clip(line);
        if (c == null)
        {
            return;
        }

        // Volumes above one are split into several one-shots. The welcome is scaled down so it sits under the shots rather than on top of them.
        float volume = Cfg.AnnouncerVolume.Value * Boost * (line == Line.Welcome ? WelcomeLevel : 1f);
        // The small subtraction keeps float error just above a whole number from adding a block.
        // For example, a setting of 1.5 gives 3.0, which makes 3 blocks at 1.0 each. A setting of
        // 0.3 gives 0.6, which makes 1 block.
        int blocks = Mathf.Max(1, Mathf.CeilToInt(volume - 0.001f));
        for (int i = 0; i < blocks; i++)
        {
            src.PlayOneShot(c, volume / blocks);
        }

        // Uses the clip length once, because the one-shots overlap rather than play in sequence.
        busyUntil = Time.unscaledTime + c.length + Gap;
    }

    // Mono 32000 Hz lines, decoded once.
    AudioClip Clip(Line line)
    {
        int i = (int)line;
        if (clips == null)
        {
            int n = System.Enum.GetValues(typeof(Line)).Length;
            clips = new AudioClip[n];
            // Marks each line whose decode has been attempted, so a missing or failed clip is not
            // rebuilt every frame.
            tried = new bool[n];
        }
        // Guards against a Line cast from an integer outside the enum.
        if (i < 0 || i >= clips.Length)
        {
            return null;
        }

        if (clips[i] == null && !tried[i])
        {
            tried[i] = true;
            if (Source(line, out byte[] data, out int samples))
            {
                Add(line, data, samples);
            }
        }

        return clips[i];
    }

    bool[] tried;

    static bool Source(Line line, out byte[] data, out int samples)
    {
        switch (line)
        {
            case Line.Fight: data = VoiceData.Fight; samples = VoiceData.FightSamples; return true;
            case Line.Victory: data = VoiceData.Victory; samples = VoiceData.VictorySamples; return true;
            case Line.Defeat: data = VoiceData.Defeat; samples = VoiceData.DefeatSamples; return true;
            case Line.Knockout: data = VoiceData.Knockout; samples = VoiceData.KnockoutSamples; return true;
            case Line.DoubleKnockout: data = VoiceData.DoubleKnockout; samples = VoiceData.DoubleKnockoutSamples; return true;
            case Line.Eliminated: data = VoiceData.Eliminated; samples = VoiceData.EliminatedSamples; return true;
            case Line.LastLife: data = VoiceData.LastLife; samples = VoiceData.LastLifeSamples; return true;
            case Line.DoubleKill: data = VoiceData.DoubleKill; samples = VoiceData.DoubleKillSamples; return true;
            case Line.MultiKill: data = VoiceData.MultiKill; samples = VoiceData.MultiKillSamples; return true;
            case Line.Streak5: data = VoiceData.Streak5; samples = VoiceData.Streak5Samples; return true;
            case Line.Streak10: data = VoiceData.Streak10; samples = VoiceData.Streak10Samples; return true;
            case Line.Streak15: data = VoiceData.Streak15; samples = VoiceData.Streak15Samples; return true;
            case Line.TakenLead: data = VoiceData.TakenLead; samples = VoiceData.TakenLeadSamples; return true;
            case Line.LostLead: data = VoiceData.LostLead; samples = VoiceData.LostLeadSamples; return true;
            case Line.FiveFragsLeft: data = VoiceData.FiveFragsLeft; samples = VoiceData.FiveFragsLeftSamples; return true;
            case Line.OneFragLeft: data = VoiceData.OneFragLeft; samples = VoiceData.OneFragLeftSamples; return true;
            case Line.OneMinute: data = VoiceData.OneMinute; samples = VoiceData.OneMinuteSamples; return true;
            case Line.Welcome: data = VoiceData.Welcome; samples = VoiceData.WelcomeSamples; return true;
            case Line.NewRecord: data = VoiceData.NewRecord; samples = VoiceData.NewRecordSamples; return true;
            default: data = null; samples = 0; return false;
        }
    }

    void Add(Line line, byte[] data, int samples)
    {
        try
        {
            // Creates a clip that is not streamed, with one channel of samples frames at
            // VoiceData.Rate. If this throws, the slot stays null and tried keeps it from being
            // attempted again.
            var c = AudioClip.Create("ST_" + line, samples, 1, VoiceData.Rate, false);
            c.SetData(Decode(data, samples), 0);
            clips[(int)line] = c;
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("Announcer line " + line + " failed: " + e.Message);
        }
    }

    // Standard IMA ADPCM. Low nibble of each byte is sample 0.
    static readonly int[] Steps = {
        7, 8, 9, 10, 11, 12, 13, 14, 16, 17, 19, 21, 23, 25, 28, 31, 34, 37, 41, 45, 50, 55, 60, 66, 73, 80, 88, 97, 107,
        118, 130, 143, 157, 173, 190, 209, 230, 253, 279, 307, 337, 371, 408, 449, 494, 544, 598, 658, 724, 796, 876, 963,
        1060, 1166, 1282, 1411, 1552, 1707, 1878, 2066, 2272, 2499, 2749, 3024, 3327, 3660, 4026, 4428, 4871, 5358, 5894,
        6484, 7132, 7845, 8630, 9493, 10442, 11487, 12635, 13899, 15289, 16818, 18500, 20350, 22385, 24623, 27086, 29794,
        32767
    };
    /// <summary>
    /// Codes 0–3 lower the step index by one, and codes 4–7 raise it by 2, 4, 6 or 8. The sign bit
    /// is masked off before the lookup.
    /// </summary>
    static readonly int[] IndexMove = { -1, -1, -1, -1, 2, 4, 6, 8 };

    static float[] Decode(byte[] data, int samples)
    {
        var o = new float[samples];
        // There is no header, so the predictor and step index both start at zero.
        int p = 0, idx = 0;
        for (int i = 0; i < samples; i++)
        {
            // Two samples are packed per byte, so data must hold at least (samples + 1) / 2 bytes.
            int b = data[i >> 1];
            int code = (i & 1) == 0 ? b & 0x0F : b >> 4;
            int step = Steps[idx];

            // Worked example at step 7 with code 5: diff = 0 + 7 + 1 = 8, so p becomes 8 and idx
            // moves to 4.
            int diff = step >> 3;
            if ((code & 4) != 0)
            {
                diff += step;
            }
            if ((code & 2) != 0)
            {
                diff += step >> 1;
            }
            if ((code & 1) != 0)
            {
                diff += step >> 2;
            }
            p = (code & 8) != 0 ? p - diff : p + diff;
            if (p > 32767)
            {
                p = 32767;
            }
            else if (p < -32768)
            {
                p = -32768;
            }

            idx += IndexMove[code & 7];
            if (idx < 0)
            {
                idx = 0;
            }
            else if (idx > 88)
            {
                idx = 88;
            }

            // Scales the sample into the range -1 up to just under 1.
            o[i] = p / 32768f;
        }
        return o;
    }

    /// <summary>
    /// Waiting is a reference type, so queue.Remove(pick) removes the exact chosen instance even
    /// when two entries hold equal values.
    /// </summary>
    sealed class Waiting
    {
        public Line Line;
        public int Rank;
        public string Kind;
        public float Until;
    }
}
