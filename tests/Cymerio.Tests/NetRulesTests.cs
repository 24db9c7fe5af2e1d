using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Steamworks;
using UnityEngine;
using Xunit;

namespace Cymerio.Tests;

// Net: a message is taken only from a player in the game, who is the one answered; a stranger's message
// gets no session and no answer, and one from a player who has left is dropped. The name a player tells
// (RealNames) is shown in place of the game's only where Steam has a nickname for them.
[Collection("game")]
public class NetRulesTests
{
    const int Channel = 74711;
    const ulong Member = 76561190000000051UL, Stranger = 76561190000000052UL, Named = 76561190000000053UL;

    static void Arrive(ulong from, string text) =>
        SteamNetworkingMessages.Inbox.Add(new SteamNetworkingMessages.Message { Peer = from, Channel = Channel, Data = Encoding.UTF8.GetBytes(text) });

    static List<string> SentTo(ulong id) =>
        SteamNetworkingMessages.Outbox.Where(m => m.Peer == id).Select(m => Encoding.UTF8.GetString(m.Data)).ToList();

    // Another player's client, as the game keeps one for each player in the session.
    static ClientInstance Join(ulong id, int slot)
    {
        var local = ClientInstance.Instance;
        var kept = new Dictionary<int, ClientInstance>(ClientInstance.playerInstances);
        var c = new GameObject("player " + slot).AddComponent<ClientInstance>();
        ClientInstance.Instance = local;
        ClientInstance.playerInstances.Clear();
        foreach (var kv in kept) ClientInstance.playerInstances[kv.Key] = kv.Value;
        c.PlayerId = slot;
        c.PlayerSteamID = id;
        c.PlayerName = SteamFriends.GetFriendPersonaName(new CSteamID(id));
        ClientInstance.playerInstances[slot] = c;
        return c;
    }

    static void Leave(ClientInstance c)
    {
        ClientInstance.playerInstances.Remove(c.PlayerId);
        UnityEngine.Object.Destroy(c.gameObject);
        EngineLoop.Frame();
    }

    [Fact]
    public void OnlyAPlayerInTheGameIsHeardAndAnswered()
    {
        TestHost.Home();
        var member = Join(Member, 51);
        try
        {
            Arrive(Stranger, "CYMERIO1|hi");
            Arrive(Member, "CYMERIO1|hi");
            EngineLoop.Frames(3);
            Assert.Contains(SentTo(Member), t => t.StartsWith("CYMERIO1|hey|"));
            Assert.Empty(SentTo(Stranger));
            Assert.Contains(SteamNetworkingMessages.Inbox, m => m.Peer == Stranger);   // never let in

            // once the member has left, what still comes from them is not heard
            int answered = SentTo(Member).Count;
            ClientInstance.playerInstances.Remove(51);
            Arrive(Member, "CYMERIO1|hi");
            EngineLoop.Frames(3);
            Assert.Equal(answered, SentTo(Member).Count);
            Assert.DoesNotContain(SteamNetworkingMessages.Inbox, m => m.Peer == Member);
        }
        finally
        {
            SteamNetworkingMessages.Inbox.RemoveAll(m => m.Peer == Stranger);
            Leave(member);
        }
    }

    [Fact]
    public void AToldNameIsShownOnlyWhereSteamHasANicknameForThePlayer()
    {
        TestHost.Home();
        var named = Join(Named, 53);
        var hey = "CYMERIO1|hey|x|2.0.7|" + Convert.ToBase64String(Encoding.UTF8.GetBytes(" <Zed> "));
        try
        {
            Arrive(Named, hey);
            EngineLoop.Frames(3);
            Assert.Equal("[unknown]", Game.NameOf(Named));
            Assert.Equal("[unknown]", named.PlayerName);

            SteamFriends.Nicknames[Named] = "old pal";
            EngineLoop.Wait(5.5f);   // Steam's answer is kept that long
            Arrive(Named, hey);
            EngineLoop.Frames(3);
            Assert.Equal("Zed", Game.NameOf(Named));
            Assert.Equal("Zed", named.PlayerName);
        }
        finally
        {
            SteamFriends.Nicknames.Remove(Named);
            Leave(named);
        }
    }
}
