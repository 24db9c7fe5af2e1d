// Stand-in for Steamworks.NET (Steamworks): SteamNetworkingMessages, SteamNetworkingUtils, SteamNetworkingIdentity,
// SteamNetworkingMessage_t, SteamNetworkingMessagesSessionRequest_t, Constants. No wire: messages to other ids wait
// in Outbox; a message put in Inbox is received as from its sender.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Steamworks
{
    public static class Constants
    {
        public const int k_nSteamNetworkingSend_UnreliableNoDelay = 5;
        public const int k_nSteamNetworkingSend_Reliable = 8;
        public const int k_nSteamNetworkingSend_AutoRestartBrokenSession = 32;
    }

    public struct SteamNetworkingIdentity
    {
        private ulong steamId;

        public void SetSteamID64(ulong steamID) { steamId = steamID; }
        public ulong GetSteamID64() => steamId;
    }

    public struct SteamNetworkingMessagesSessionRequest_t
    {
        public SteamNetworkingIdentity m_identityRemote;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SteamNetworkingMessage_t
    {
        public IntPtr m_pData;
        public int m_cbSize;
        public SteamNetworkingIdentity m_identityPeer;
        internal int m_nChannel;

        public static SteamNetworkingMessage_t FromIntPtr(IntPtr msg) => Marshal.PtrToStructure<SteamNetworkingMessage_t>(msg);

        public static void Release(IntPtr pMsg)
        {
            Marshal.FreeHGlobal(FromIntPtr(pMsg).m_pData);
            Marshal.FreeHGlobal(pMsg);
        }
    }

    public static class SteamNetworkingMessages
    {
        public struct Message
        {
            public ulong Peer;      // the receiver in Outbox, the sender in Inbox
            public int Channel;
            public byte[] Data;
        }

        // Host side (tests, the example): what the local user sent to others, and what others send to it.
        public static readonly List<Message> Outbox = new List<Message>();
        public static readonly List<Message> Inbox = new List<Message>();

        private static readonly HashSet<ulong> sessions = new HashSet<ulong>();
        private static int lastChannel, shown;

        // TEXT arrives from that player on the channel the program reads (the example's `from`).
        public static void From(ulong peer, string text) =>
            Inbox.Add(new Message { Peer = peer, Channel = lastChannel, Data = System.Text.Encoding.UTF8.GetBytes(text) });

        // What the local user sent since the last call, one a line (the example's `sent`).
        public static List<string> Sent()
        {
            var lines = new List<string>();
            for (int i = Math.Min(shown, Outbox.Count); i < Outbox.Count; i++)
                lines.Add("to " + Outbox[i].Peer + ": " + System.Text.Encoding.UTF8.GetString(Outbox[i].Data));
            shown = Outbox.Count;
            return lines;
        }
        private static readonly HashSet<ulong> asked = new HashSet<ulong>();

        public static EResult SendMessageToUser(ref SteamNetworkingIdentity identityRemote, IntPtr pubData, uint cubData, int nSendFlags, int nRemoteChannel)
        {
            if (identityRemote.GetSteamID64() == 0) return EResult.k_EResultInvalidParam;
            byte[] data = new byte[cubData];
            Marshal.Copy(pubData, data, 0, (int)cubData);
            Outbox.Add(new Message { Peer = identityRemote.GetSteamID64(), Channel = nRemoteChannel, Data = data });
            sessions.Add(identityRemote.GetSteamID64());
            return EResult.k_EResultOK;
        }

        public static bool AcceptSessionWithUser(ref SteamNetworkingIdentity identityRemote)
        {
            sessions.Add(identityRemote.GetSteamID64());
            return true;
        }

        // A message from someone with no session yet asks for one first (the session request callback, once);
        // it is handed over once the session is accepted.
        public static int ReceiveMessagesOnChannel(int nLocalChannel, IntPtr[] ppOutMessages, int nMaxMessages)
        {
            int n = 0;
            lastChannel = nLocalChannel;
            for (int i = 0; i < Inbox.Count && n < nMaxMessages; i++)
            {
                Message m = Inbox[i];
                if (m.Channel != nLocalChannel) continue;
                if (!sessions.Contains(m.Peer) && asked.Add(m.Peer))
                {
                    var who = new SteamNetworkingIdentity();
                    who.SetSteamID64(m.Peer);
                    Callback<SteamNetworkingMessagesSessionRequest_t>.Dispatch(new SteamNetworkingMessagesSessionRequest_t { m_identityRemote = who });
                }
                if (!sessions.Contains(m.Peer)) continue;
                Inbox.RemoveAt(i--);
                var msg = new SteamNetworkingMessage_t { m_cbSize = m.Data.Length, m_nChannel = m.Channel, m_pData = Marshal.AllocHGlobal(Math.Max(1, m.Data.Length)) };
                msg.m_identityPeer.SetSteamID64(m.Peer);
                Marshal.Copy(m.Data, 0, msg.m_pData, m.Data.Length);
                ppOutMessages[n] = Marshal.AllocHGlobal(Marshal.SizeOf<SteamNetworkingMessage_t>());
                Marshal.StructureToPtr(msg, ppOutMessages[n++], false);
            }
            return n;
        }
    }

    public static class SteamNetworkingUtils
    {
        public static void InitRelayNetworkAccess() { }
    }
}
