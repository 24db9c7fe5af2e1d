/*
 * Outgoing messages are built as UTF-8 text and are either queued locally, when addressed to this
 * player, or handed to Steam for another peer. Each frame, Update first drains the local queue and
 * then pulls up to 64 waiting Steam messages on the channel. It drops oversized ones and those
 * from senders Game.InGame rejects, then routes the rest through Dispatch to the handler
 * registered with On for their kind. Ready sets up the session-accept callback once, on first use.
 * If that setup throws, it stays unavailable for the rest of the run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using BepInEx.Logging;
using Steamworks;
using UnityEngine;

namespace Cymerio
{
    // Duel plumbing: a tiny "kind|field|field" protocol carried on Steam
    // messages on a channel of our own. Two tiers: Send is reliable, SendFast
    // is one small unreliable datagram. The sender is taken from Steam's peer
    // identity, never from the message itself.
    internal sealed class Net : MonoBehaviour
    {
        /// <summary>
        /// Both sending and receiving use only this channel, so other traffic between the same
        /// peers is not read here.
        /// </summary>
        private const int Channel = 74711;
        /// <summary>
        /// First field of every message; Dispatch ignores text that does not start with it.
        /// </summary>
        private const string Tag = "CYMERIO1";

        /// <summary>
        /// Held in a static field so the callback object stays alive after Ready returns.
        /// </summary>
        private static Callback<SteamNetworkingMessagesSessionRequest_t> sessionRequest;

        /// <summary>
        /// One handler per kind; a later On with the same kind replaces the earlier handler.
        /// </summary>
        private static readonly Dictionary<string, Action<ulong, string[]>> handlers =
            new Dictionary<string, Action<ulong, string[]>>();

        // messages to ourselves never go on the wire. Kept in send order.
        private static readonly Queue<KeyValuePair<ulong, string>> local =
            new Queue<KeyValuePair<ulong, string>>();

        private static ulong me;
        public static ulong Me
        {
            get
            {
                // Cached once nonzero; while Steam is unavailable the call is retried on every
                // read and Me stays 0.
                if (me == 0) { try { me = SteamUser.GetSteamID().m_SteamID; } catch { } }
                return me;
            }
        }

        public static void On(string kind, Action<ulong, string[]> handler)
        {
            handlers[kind] = handler;
        }

        // Careful: an erroring call here must not stall the frame, so failures
        // are only logged.
        public static void Send(ulong to, string kind, params object[] fields)
        {
            // Send(id, "hit", 3, 1.5f) builds "CYMERIO1|hit|3|1.5"; the invariant culture keeps
            // the decimal point the same whatever the player's locale.
            var sb = new StringBuilder(Tag).Append('|').Append(kind);
            foreach (var f in fields)
                sb.Append('|').Append(Convert.ToString(f, CultureInfo.InvariantCulture));
            var text = sb.ToString();

            // Local delivery happens before the Ready check, so messages to oneself work even when
            // Steam messaging is down.
            if (to == Me) { local.Enqueue(new KeyValuePair<ulong, string>(to, text)); return; }
            if (!Ready()) return;

            var bytes = Encoding.UTF8.GetBytes(text);
            // Pinned so the array's address stays fixed during the native send; the finally block
            // always unpins it.
            var pin = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                var identity = new SteamNetworkingIdentity();
                identity.SetSteamID64(to);
                var result = SteamNetworkingMessages.SendMessageToUser(ref identity,
                    pin.AddrOfPinnedObject(), (uint)bytes.Length,
                    Constants.k_nSteamNetworkingSend_Reliable | Constants.k_nSteamNetworkingSend_AutoRestartBrokenSession,
                    Channel);
                if (result != EResult.k_EResultOK)
                    Plugin.Log.LogWarning("Message " + kind + " to " + to + " not sent: " + result);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Message " + kind + " not sent: " + e.Message); }
            finally { pin.Free(); }
        }

        /// <summary>
        /// Unlike Send, fields are appended as given, and a message addressed to oneself is dropped
        /// rather than queued.
        /// </summary>
        public static void SendFast(ulong to, string kind, string[] fields)
        {
            if (to == Me || !Ready()) return;
            var sb = new StringBuilder(Tag).Append('|').Append(kind);
            foreach (var f in fields) sb.Append('|').Append(f);
            var bytes = Encoding.UTF8.GetBytes(sb.ToString());
            var pin = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                var identity = new SteamNetworkingIdentity();
                identity.SetSteamID64(to);
                SteamNetworkingMessages.SendMessageToUser(ref identity,
                    pin.AddrOfPinnedObject(), (uint)bytes.Length,
                    Constants.k_nSteamNetworkingSend_UnreliableNoDelay | Constants.k_nSteamNetworkingSend_AutoRestartBrokenSession,
                    Channel);
            }
            catch { }
            finally { pin.Free(); }
        }

        public static void SendAll(IEnumerable<ulong> to, string kind, params object[] fields)
        {
            // Each recipient gets its own reliable send; an id equal to Me goes to the local
            // queue.
            foreach (var id in to) Send(id, kind, fields);
        }

        private static bool ready;
        private static bool failed;

        // Callbacks are registered once, lazily.
        private static bool Ready()
        {
            if (ready) return true;
            // A zero Me only means "not yet", so Ready tries again on a later call; failed makes a
            // thrown setup permanent.
            if (failed || Me == 0) return false;
            try
            {
                sessionRequest = Callback<SteamNetworkingMessagesSessionRequest_t>.Create(r =>
                {
                    var who = r.m_identityRemote;
                    // Only peers that Game.InGame accepts can open a session with us.
                    if (Game.InGame(who.GetSteamID64())) SteamNetworkingMessages.AcceptSessionWithUser(ref who);
                });
                try { SteamNetworkingUtils.InitRelayNetworkAccess(); } catch { } // idempotent; speeds up first message
                ready = true;
            }
            catch (Exception e)
            {
                failed = true;
                Plugin.Log.LogWarning("Steam messages are unavailable, duels won't work: " + e.Message);
            }
            return ready;
        }

        /// <summary>
        /// At most 64 messages are taken per frame; any extra stay queued in Steam for the next
        /// Update.
        /// </summary>
        private static readonly IntPtr[] inbox = new IntPtr[64];
        private static readonly byte[] readBuf = new byte[4096];
        private static float nextSlowNote;

        private void Update()
        {
            // Local messages are handled first and in send order, even when Steam is not ready.
            while (local.Count > 0)
            {
                var m = local.Dequeue();
                Dispatch(m.Key, m.Value);
            }
            if (!Ready()) return;

            var t0 = Stopwatch.GetTimestamp();
            int count;
            // If receiving throws, the whole network read is skipped for this frame.
            try { count = SteamNetworkingMessages.ReceiveMessagesOnChannel(Channel, inbox, inbox.Length); }
            catch { return; }
            Slow("Steam message check", null, t0);
            for (var i = 0; i < count; i++)
            {
                string text = null;
                ulong from = 0;
                try
                {
                    var msg = SteamNetworkingMessage_t.FromIntPtr(inbox[i]);
                    from = msg.m_identityPeer.GetSteamID64();
                    int size = msg.m_cbSize;
                    // An empty message, or one of 4096 bytes or more, leaves text null and is
                    // skipped.
                    if (size > 0 && size < 4096) // bigger than the game ever sends: ignore
                    {
                        Marshal.Copy(msg.m_pData, readBuf, 0, size);
                        text = Encoding.UTF8.GetString(readBuf, 0, size);
                    }
                }
                catch { }
                finally { SteamNetworkingMessage_t.Release(inbox[i]); }

                if (text == null || !Game.InGame(from)) continue;
                Dispatch(from, text);
            }
        }

        // one bad message mustn't end the whole frame.
        private static void Dispatch(ulong from, string text)
        {
            // For "CYMERIO1|hit|3|1.5", parts[1] is "hit" and the handler gets fields {"3",
            // "1.5"}.
            var parts = text.Split('|');
            Action<ulong, string[]> h;
            if (parts.Length >= 2 && parts[0] == Tag && handlers.TryGetValue(parts[1], out h))
            {
                var fields = new string[parts.Length - 2];
                Array.Copy(parts, 2, fields, 0, fields.Length);
                var t = Stopwatch.GetTimestamp();
                try { h(from, fields); }
                catch (Exception e) { Plugin.Log.LogError("Message " + parts[1] + " failed: " + e); }
                Slow("Message ", parts[1], t);
            }
        }

        private static void Slow(string what, string kind, long since)
        {
            // Elapsed Stopwatch ticks are converted to milliseconds.
            var dt = (Stopwatch.GetTimestamp() - since) * 1000.0 / Stopwatch.Frequency;
            // Only calls of 20 ms or more are logged, and at most one warning every 5 seconds;
            // e.g. "Message hit took 25 ms".
            if (dt < 20 || Time.unscaledTime < nextSlowNote) return;
            nextSlowNote = Time.unscaledTime + 5;
            Plugin.Log.LogWarning(what + kind + " took " + dt.ToString("0", CultureInfo.InvariantCulture) + " ms");
        }
    }
}
