using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Cymerio.Routes;
using UnityEngine;
using Xunit;

namespace Cymerio.Tests;

// Route times: a route's record is only ever replaced by a faster time, and the one kept is the one a
// restart reads back; "new record" is called only against a board the site has given, once a run; a time
// is not posted with sharing off.
[Collection("game")]
public sealed class RouteRulesTests : IClassFixture<SitesProcess>, IDisposable
{
    readonly string site, was = Environment.GetEnvironmentVariable("UNITY_WEB_BASE");

    public RouteRulesTests(SitesProcess sites)
    {
        site = sites.Url;
        Environment.SetEnvironmentVariable("UNITY_WEB_BASE", site);
        TestHost.Home();
    }

    public void Dispose() => Environment.SetEnvironmentVariable("UNITY_WEB_BASE", was);

    [Fact]
    public void OnlyAFasterTimeReplacesTheRecord()
    {
        var path = Path.Combine(BepInEx.Paths.ConfigPath, "brarafen.straftat.cymerio.routes.txt");
        var cache = typeof(RouteRecords).GetField("best", BindingFlags.Static | BindingFlags.NonPublic);
        var had = File.Exists(path) ? File.ReadAllText(path) : null;
        try
        {
            Assert.True(RouteRecords.Add("1v1", "Rules_00", 2, "Gun", 5000));
            Assert.False(RouteRecords.Add("1v1", "Rules_00", 2, "Gun", 6000));
            Assert.False(RouteRecords.Add("1v1", "Rules_00", 2, "Gun", 5000));
            Assert.True(RouteRecords.Add("1v1", "Rules_00", 2, "Gun", 4000));
            cache.SetValue(null, null);   // as a restart finds it
            Assert.Equal(4000, RouteRecords.Best("1v1", "Rules_00", 2, "Gun"));
            Assert.Equal(-1, RouteRecords.Best("1v1", "Rules_00", 1, "Gun"));
        }
        finally
        {
            if (had == null) File.Delete(path);
            else File.WriteAllText(path, had);
            cache.SetValue(null, null);
        }
    }

    // The board and the map's records asked for again, and frames until both have answered.
    static void Ask()
    {
        var b = RouteBoards.Get("1v1", "Adobe_00", 0, "Gun", true);
        var m = RouteBoards.GetMap("1v1", "Adobe_00", true);
        for (int i = 0; i < 600 && (b.Loading || m.Loading); i++) EngineLoop.Frame();
    }

    // Posts a run of that time, and counts the "new record" calls until the site's answer is in.
    static int Post(int ms)
    {
        Announcer.Clear();
        EngineLoop.Wait(6f);
        int from = AudioSource.Played.Count;
        RoutePost.Post("1v1", "Adobe_00", 0, "Gun", ms, ms + ",0,0,0", "{\"picks\":[\"Gun\"],\"held\":1500}");
        for (int i = 0; i < 1200 && !(RoutePost.Line ?? "").StartsWith("trainer-board.example") || i < 400; i++) EngineLoop.Frame();
        return AudioSource.Played.Skip(from).Count(p => p.Key == "ST_NewRecord");
    }

    [Fact]
    public void ARecordIsCalledOnceAndOnlyAgainstABoardTheSiteGave()
    {
        float volume = Cfg.AnnouncerVolume.Value;
        Cfg.AnnouncerVolume.Value = 0.5f;   // one shot a line
        try { CallRecords(); }
        finally { Cfg.AnnouncerVolume.Value = volume; }
    }

    void CallRecords()
    {
        Environment.SetEnvironmentVariable("UNITY_WEB_BASE", ProfilesRulesTests.Nowhere());
        Ask();
        Assert.Equal(0, Post(3000));
        Assert.Equal("trainer-board.example can't be reached", RoutePost.Line);

        Environment.SetEnvironmentVariable("UNITY_WEB_BASE", site);
        Ask();
        RoutePost.AskTicket();
        EngineLoop.Frames(30);
        Assert.Equal(1, Post(3000));   // at the door, and not again for the site's answer
        Assert.Equal("new best on trainer-board.example: #1 of 1", RoutePost.Line);
    }

    [Fact]
    public void ARouteTimeIsNotPostedWithSharingOff()
    {
        RouteTrainer.ShareTimes.Value = false;
        try
        {
            RoutePost.Post("1v1", "Adobe_00", 0, "Gun", 3000, "3000,0,0,0", "{}");
            Assert.Equal("not posted: sharing route times is off", RoutePost.Line);
        }
        finally { RouteTrainer.ShareTimes.Value = true; }
    }
}
