using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Networking;

namespace Cymerio;

// Keeps banned accounts out. There are three sources: the list below, a marker file left by an
// earlier answer, and one question per session to the status server once the local account is known.
internal sealed class Ban : MonoBehaviour
{
    private static readonly Dictionary<ulong, string> List = new()
    {
        [76561199177625612] = "cheating",
    };
    private static string reason;
    private static bool asked;

    public static bool Banned => Reason != null;

    // what to tell them: "cheating", or the reason the server gave, or nothing at all
    public static string Reason
    {
        get
        {
            // Only a found reason is cached. A null result is worked out again on every read.
            if (reason != null) return reason;
            var me = Net.Me;
            // 0 means the account isn't known yet.
            if (me != 0 && List.TryGetValue(me, out var r)) return reason = r;
            // we got it off the server in an earlier session
            if (me != 0 && File.Exists(Marker(me))) return reason = "cheating";
            return null;
        }
    }

    public static string Message => "CYMERIO is off for you: banned for " + Reason;

    // call it from anywhere and leave the moment it says yes
    public static bool Stop()
    {
        if (!Banned) return false;
        Game.Notify(Message);
        return true;
    }

    static string Marker(ulong me) => Path.Combine(BepInEx.Paths.ConfigPath,
        "brarafen.straftat.cymerio.b" + (me % 9973).ToString(CultureInfo.InvariantCulture));

    private void Update()
    {
        // Runs once per session, and only once the account is known.
        if (asked || Net.Me == 0) return;
        asked = true;
        enabled = false;
        if (Banned) { Plugin.Log.LogWarning(Message); return; }
        StartCoroutine(Ask(Net.Me));
    }

    // one read: is this account banned, and why
    private static System.Collections.IEnumerator Ask(ulong me)
    {
        var req = UnityWebRequest.Get("https://ban-status.example/api/status?steam=" + me.ToString(CultureInfo.InvariantCulture));
        req.timeout = 10;
        yield return req.SendWebRequest();
        var json = req.downloadHandler?.text;
        req.Dispose();
        // A timeout, an empty body or no banned flag leaves the reason unset. With asked already
        // set, there is no retry this session.
        if (json == null || !json.Contains("\"banned\":true")) yield break;
        // The server's reason is used only if it is 1 to 40 characters with no quotes; otherwise
        // it becomes "cheating".
        var m = Regex.Match(json, "\"reason\":\"([^\"]{1,40})\"");
        reason = m.Success ? m.Groups[1].Value : "cheating";
        // If the marker can't be written, the ban lasts only for this session.
        try { File.WriteAllText(Marker(me), "1"); } catch { }
        Plugin.Log.LogWarning(Message);
        if (Shell.IsOpen) Shell.I.Close(false);
    }
}
