// Stand-in for Steamworks.NET (Steamworks): SteamUser, SteamFriends, SteamMatchmaking, SteamUtils, CSteamID, HAuthTicket,
// AppId_t, EResult, EFriendFlags, Callback<T> and the *_t callback structs the mod reads. One local user, the friends STEAM_FRIENDS names,
// a plain face for every id; the lobby's other members are those the host lets join (GameStandIn.Join), or the owner
// of the lobby the local user visits (GameStandIn.Visit).
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Steamworks
{
    public enum EResult
    {
        k_EResultOK = 1,
        k_EResultInvalidParam = 8,
    }

    [Flags]
    public enum EFriendFlags
    {
        k_EFriendFlagNone = 0x00,
        k_EFriendFlagImmediate = 0x04,
    }

    public struct CSteamID : IEquatable<CSteamID>
    {
        public ulong m_SteamID;

        public CSteamID(ulong ulSteamID) { m_SteamID = ulSteamID; }

        public bool Equals(CSteamID other) => m_SteamID == other.m_SteamID;
        public override bool Equals(object obj) => obj is CSteamID o && Equals(o);
        public override int GetHashCode() => m_SteamID.GetHashCode();
        public override string ToString() => m_SteamID.ToString(CultureInfo.InvariantCulture);
    }

    public struct HAuthTicket : IEquatable<HAuthTicket>
    {
        public static readonly HAuthTicket Invalid = new HAuthTicket(0);

        internal uint m_HAuthTicket;

        internal HAuthTicket(uint value) { m_HAuthTicket = value; }

        public static bool operator ==(HAuthTicket a, HAuthTicket b) => a.m_HAuthTicket == b.m_HAuthTicket;
        public static bool operator !=(HAuthTicket a, HAuthTicket b) => a.m_HAuthTicket != b.m_HAuthTicket;
        public bool Equals(HAuthTicket other) => m_HAuthTicket == other.m_HAuthTicket;
        public override bool Equals(object obj) => obj is HAuthTicket o && Equals(o);
        public override int GetHashCode() => m_HAuthTicket.GetHashCode();
    }

    public struct AppId_t
    {
        public uint m_AppId;

        internal AppId_t(uint value) { m_AppId = value; }
    }

    public struct GetTicketForWebApiResponse_t
    {
        public HAuthTicket m_hAuthTicket;
        public EResult m_eResult;
        public int m_cubTicket;
        public byte[] m_rgubTicket;
    }

    public struct LobbyCreated_t
    {
        public EResult m_eResult;
        public ulong m_ulSteamIDLobby;
    }

    public sealed class Callback<T>
    {
        public delegate void DispatchDelegate(T param);

        private static readonly List<Callback<T>> live = new List<Callback<T>>();
        private readonly DispatchDelegate func;

        private Callback(DispatchDelegate func) { this.func = func; }

        public static Callback<T> Create(DispatchDelegate func)
        {
            var c = new Callback<T>(func);
            live.Add(c);
            return c;
        }

        // What Steam's callback pump does when a result of this kind comes in.
        internal static void Dispatch(T param)
        {
            foreach (Callback<T> c in live.ToArray()) c.func(param);
        }
    }

    public static class SteamUser
    {
        // The setting STEAM_ID, or a fixed id that is on no ban list.
        internal static ulong LocalId
        {
            get
            {
                string s = Environment.GetEnvironmentVariable("STEAM_ID");
                return !string.IsNullOrEmpty(s) && ulong.TryParse(s, out ulong id) ? id : 76561190000000001UL;
            }
        }

        private static uint lastTicket;
        private static readonly HashSet<uint> open = new HashSet<uint>();

        public static CSteamID GetSteamID() => new CSteamID(LocalId);

        // The answer comes through Callback<GetTicketForWebApiResponse_t>: the user's id (8 bytes, little end first)
        // and 8 random bytes.
        public static HAuthTicket GetAuthTicketForWebApi(string pchIdentity)
        {
            var h = new HAuthTicket(++lastTicket);
            open.Add(h.m_HAuthTicket);
            byte[] ticket = new byte[16];
            BitConverter.GetBytes(LocalId).CopyTo(ticket, 0);
            Random.Shared.NextBytes(new Span<byte>(ticket, 8, 8));
            Callback<GetTicketForWebApiResponse_t>.Dispatch(new GetTicketForWebApiResponse_t
            {
                m_hAuthTicket = h, m_eResult = EResult.k_EResultOK, m_cubTicket = ticket.Length, m_rgubTicket = ticket,
            });
            return h;
        }

        public static void CancelAuthTicket(HAuthTicket hAuthTicket) { open.Remove(hAuthTicket.m_HAuthTicket); }
    }

    public static class SteamFriends
    {
        public static string GetPersonaName()
        {
            string s = Environment.GetEnvironmentVariable("STEAM_NAME");
            return string.IsNullOrEmpty(s) ? "player" : s;
        }

        // Steam knows the local user and those who joined the lobby: anyone else is "[unknown]", as Steam says of strangers.
        public static string GetFriendPersonaName(CSteamID steamIDFriend) =>
            steamIDFriend.m_SteamID == SteamUser.LocalId ? GetPersonaName()
            : SteamMatchmaking.Names.TryGetValue(steamIDFriend.m_SteamID, out string name) ? name : "[unknown]";

        // The setting STEAM_FRIENDS: the local user's friends, Steam ids comma-separated (default none).
        public static bool HasFriend(CSteamID steamIDFriend, EFriendFlags iFriendFlags) =>
            Array.IndexOf((Environment.GetEnvironmentVariable("STEAM_FRIENDS") ?? "").Replace(" ", "").Split(','),
                steamIDFriend.m_SteamID.ToString(CultureInfo.InvariantCulture)) >= 0;

        // Host side (tests): the nicknames the local user gave other players.
        public static readonly Dictionary<ulong, string> Nicknames = new Dictionary<ulong, string>();

        public static string GetPlayerNickname(CSteamID steamIDPlayer) =>
            Nicknames.TryGetValue(steamIDPlayer.m_SteamID, out string nick) ? nick : null;

        // Every id has a face at each size: the handle is its place in this list, plus one.
        internal static readonly List<(ulong id, uint size)> Faces = new List<(ulong, uint)>();

        static int Face(CSteamID who, uint size)
        {
            int i = Faces.IndexOf((who.m_SteamID, size));
            if (i < 0) { Faces.Add((who.m_SteamID, size)); i = Faces.Count - 1; }
            return i + 1;
        }

        public static int GetLargeFriendAvatar(CSteamID steamIDFriend) => Face(steamIDFriend, 184);
        public static int GetMediumFriendAvatar(CSteamID steamIDFriend) => Face(steamIDFriend, 64);

        public static bool RequestUserInformation(CSteamID steamIDUser, bool bRequireNameOnly) => false;
    }

    public static class SteamMatchmaking
    {
        // The local user owns the lobby; the others are those who joined it (GameStandIn.Join), with the persona
        // names Steam then knows them by.
        internal static readonly List<ulong> Members = new List<ulong>();
        internal static readonly Dictionary<ulong, string> Names = new Dictionary<ulong, string>();

        // Steam lets a player in while the lobby holds fewer than its limit.
        internal static bool Join(ulong steamId, string name, int limit)
        {
            if (steamId == 0 || steamId == SteamUser.LocalId || Members.Contains(steamId) || Members.Count + 1 >= limit) return false;
            Members.Add(steamId);
            Names[steamId] = name;
            return true;
        }

        // The player whose lobby the local user visits (GameStandIn.Visit); 0 when the local user owns it.
        internal static ulong Owner;

        public static CSteamID GetLobbyOwner(CSteamID steamIDLobby) => steamIDLobby.m_SteamID == 0 ? new CSteamID(0) : Owner != 0 ? new CSteamID(Owner) : SteamUser.GetSteamID();

        public static int GetNumLobbyMembers(CSteamID steamIDLobby) => steamIDLobby.m_SteamID == 0 ? 0 : 1 + Members.Count;

        public static CSteamID GetLobbyMemberByIndex(CSteamID steamIDLobby, int iMember) =>
            steamIDLobby.m_SteamID == 0 || iMember < 0 || iMember > Members.Count ? new CSteamID(0)
            : iMember == 0 ? SteamUser.GetSteamID() : new CSteamID(Members[iMember - 1]);
    }

    public static class SteamUtils
    {
        // STRAFTAT's app id.
        public static AppId_t GetAppID() => new AppId_t(2386720);

        // The images are the faces SteamFriends handed out; any other handle is unknown.
        public static bool GetImageSize(int iImage, out uint pnWidth, out uint pnHeight)
        {
            bool known = iImage > 0 && iImage <= SteamFriends.Faces.Count;
            pnWidth = pnHeight = known ? SteamFriends.Faces[iImage - 1].size : 0;
            return known;
        }

        // A face is one opaque colour taken from the id's low three bytes.
        public static bool GetImageRGBA(int iImage, byte[] pubDest, int nDestBufferSize)
        {
            if (!GetImageSize(iImage, out uint w, out uint h) || nDestBufferSize < w * h * 4) return false;
            ulong id = SteamFriends.Faces[iImage - 1].id;
            for (int i = 0; i < w * h * 4; i += 4)
            {
                pubDest[i] = (byte)id; pubDest[i + 1] = (byte)(id >> 8); pubDest[i + 2] = (byte)(id >> 16); pubDest[i + 3] = 255;
            }
            return true;
        }
    }
}
