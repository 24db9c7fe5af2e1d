using System.Collections.Generic;
using Steamworks;
using UnityEngine;

namespace Cymerio.Social
{
  // faces and friendship per steam id, asked of steam once and kept; a face steam has not downloaded yet is asked again on the tick
  internal static class Friends
  {
    private static readonly Dictionary<ulong, Texture2D> faces = new Dictionary<ulong, Texture2D>();
    private static readonly Dictionary<ulong, Texture2D> large = new Dictionary<ulong, Texture2D>();
    private static readonly Dictionary<ulong, bool> friends = new Dictionary<ulong, bool>();
    private static readonly HashSet<ulong> wanted = new HashSet<ulong>();
    private static readonly HashSet<ulong> wantedLarge = new HashSet<ulong>();
    private static float nextTry;

    // the faces asked for and not yet there are tried twice a second
    public static void Tick()
    {
      if (Time.unscaledTime < nextTry || (wanted.Count == 0 && wantedLarge.Count == 0)) return;
      nextTry = Time.unscaledTime + 0.5f;
      Fetch(wanted, faces, false);
      Fetch(wantedLarge, large, true);
    }

    private static void Fetch(HashSet<ulong> ids, Dictionary<ulong, Texture2D> into, bool big)
    {
      foreach (ulong id in new List<ulong>(ids))
      {
        Texture2D t = UI.Avatar(id, big);
        if (t == null) continue;
        into[id] = t;
        ids.Remove(id);
      }
    }

    public static bool HasFace(ulong steam)
    {
      return faces.ContainsKey(steam);
    }

    public static bool IsFriend(ulong steam)
    {
      if (friends.TryGetValue(steam, out bool yes)) return yes;
      try { yes = SteamFriends.HasFriend(new CSteamID(steam), EFriendFlags.k_EFriendFlagImmediate); }
      catch { yes = false; }
      friends[steam] = yes;
      return yes;
    }

    // the face when steam has it, null until then
    public static Texture2D Face(ulong steam, bool big = false)
    {
      if (steam == 0) return null;
      Texture2D t;
      if ((big ? large : faces).TryGetValue(steam, out t)) return t;
      (big ? wantedLarge : wanted).Add(steam);
      return null;
    }
  }
}
