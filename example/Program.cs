// The host: does BepInEx's and Unity's part and no more. Boots the game stand-in, loads the plug-in through the
// chainloader, then runs frames from commands on standard input, one a line (see README).
using System;
using System.Globalization;
using System.IO;
using BepInEx.Bootstrap;
using Steamworks;
using UnityEngine;
using UnityEngine.UI;

internal static class Program
{
    private static void Main()
    {
        GameStandIn.Boot();
        Chainloader.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "Cymerio.dll"));
        string line;
        while ((line = Console.ReadLine()) != null && Run(line.Trim())) { }
        EngineLoop.Quit();
    }

    // One command; false on quit.
    private static bool Run(string line)
    {
        int sp = line.IndexOf(' ');
        // The command is the first word, lowercased; the rest, trimmed, is its argument: "Frames
        // 10" gives "frames" and "10".
        string cmd = (sp < 0 ? line : line.Substring(0, sp)).ToLowerInvariant();
        string arg = sp < 0 ? "" : line.Substring(sp + 1).Trim();
        try
        {
            switch (cmd)
            {
                // A blank line does nothing.
                case "": break;
                case "quit": return false;
                case "frames": EngineLoop.Frames(int.Parse(arg, CultureInfo.InvariantCulture)); break;
                case "wait": EngineLoop.Wait(float.Parse(arg, CultureInfo.InvariantCulture)); break;
                case "key": EngineLoop.Press(Key(arg)); EngineLoop.Frames(2); break;   // down for a frame, up for the next
                case "hold": EngineLoop.Hold(Key(arg)); break;
                case "release": EngineLoop.Release(Key(arg)); break;
                // Nth runs before N is read, since arguments are evaluated left to right; the
                // message quotes the line, so a "#N" still shows.
                case "click": if (!UiDriver.Click(Nth(ref arg), N)) Console.WriteLine("nothing to click: " + line.Substring(cmd.Length).Trim()); break;
                case "drag":
                    string[] d = arg.Split(' ');
                    // The last two words are the drag numbers and the rest is the target, which
                    // may hold spaces: "drag slider #2 10 0" gives "slider #2", then "slider" with
                    // N 2.
                    string what = string.Join(" ", d, 0, d.Length - 2);
                    if (!UiDriver.Drag(Nth(ref what), N, float.Parse(d[^2], CultureInfo.InvariantCulture), float.Parse(d[^1], CultureInfo.InvariantCulture)))
                        Console.WriteLine("nothing to drag: " + what);
                    break;
                case "type": if (!UiDriver.Type(arg)) Console.WriteLine("no input field has the focus"); break;
                case "screen": foreach (string text in UiDriver.Screen()) Console.WriteLine(text); break;
                case "join":
                    // The name is optional and defaults to the id text.
                    string[] j = arg.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                    Say(GameStandIn.Join(ulong.Parse(j[0], CultureInfo.InvariantCulture), j.Length > 1 ? j[1] : j[0]));
                    break;
                case "visit":
                    string[] v = arg.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                    Say(GameStandIn.Visit(ulong.Parse(v[0], CultureInfo.InvariantCulture), v.Length > 1 ? v[1] : v[0]));
                    break;
                case "give":
                    // Give returns null when it hands out a gun, and then its id is printed.
                    string refused = GameStandIn.Give(arg, out int id);
                    Console.WriteLine(refused ?? "gun " + id.ToString(CultureInfo.InvariantCulture));
                    break;
                case "part": Say(GameStandIn.Part(ulong.Parse(arg, CultureInfo.InvariantCulture))); break;
                case "from":
                    string[] f = arg.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                    // Both a sender and a message are needed; without the message f[1] throws and
                    // the line is reported as bad.
                    SteamNetworkingMessages.From(ulong.Parse(f[0], CultureInfo.InvariantCulture), f[1]);
                    break;
                case "sent": foreach (string text in SteamNetworkingMessages.Sent()) Console.WriteLine(text); break;
                case "look":
                    string[] a = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    // One argument looks at a player by id; two are passed to Look as numbers.
                    if (GameStandIn.Local == null) Console.WriteLine("no player yet");
                    else if (a.Length == 1) Say(GameStandIn.LookAt(ulong.Parse(a[0], CultureInfo.InvariantCulture)));
                    else GameStandIn.Look(float.Parse(a[0], CultureInfo.InvariantCulture), float.Parse(a[1], CultureInfo.InvariantCulture));
                    break;
                default: Console.WriteLine("unknown command: " + line); break;
            }
        }
        catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException || e is OverflowException)
        {
            Console.WriteLine("bad command: " + line);
        }
        return true;
    }

    // a trailing "#N" picks the Nth match; N is 0 without one
    private static int N;
    /// <summary>
    /// NumberStyles.None takes digits only and n must be positive, so "Play #3" gives "Play" with N
    /// 3, while "Play #0" or "Play #x" stay whole with N 0.
    /// </summary>
    private static string Nth(ref string text)
    {
        int at = text.LastIndexOf(" #", StringComparison.Ordinal);
        N = at >= 0 && int.TryParse(text.Substring(at + 2), NumberStyles.None, CultureInfo.InvariantCulture, out int n) && n > 0 ? n : 0;
        if (N > 0) text = text.Substring(0, at);
        return text;
    }
    /// <summary>
    /// Null means the action went through; anything else is printed as the refusal.
    /// </summary>
    private static void Say(string refusal) { if (refusal != null) Console.WriteLine(refusal); }

    /// <summary>
    /// Case-insensitive, so "space" and "Space" both work; an unknown name throws ArgumentException
    /// and the line is reported as bad.
    /// </summary>
    private static KeyCode Key(string name) => (KeyCode)Enum.Parse(typeof(KeyCode), name, true);
}
