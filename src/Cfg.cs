/*
 * Declares every setting as a static BepInEx config entry and binds them all in one pass over a
 * shared ConfigFile. Bind must run before any field is read, since every entry is null until then.
 * It also moves values left by older keys, writing the results back through the entries so each
 * move happens only once. Floor and wall each group five entries in a Surface, which adds a
 * hex-to-color Tint and a Reset to the bound defaults, and CountdownSeconds gives callers a
 * clamped countdown length.
 */
using BepInEx.Configuration;
using Cymerio.AimTrainer;
using UnityEngine;

namespace Cymerio;

/// <summary>
/// Every setting in one place, bound once against the shared config file.
/// </summary>
internal static class Cfg
{
    public static ConfigEntry<KeyboardShortcut> RestartKey;
    public static ConfigEntry<ScenarioId> Scenario; // last one played, what the restart key runs
    public static ConfigEntry<bool> InstagibBounce;   // instagib mode: false is normal, true is bounce
    public static ConfigEntry<bool> Outlines;
    public static ConfigEntry<bool> Viewmodel;
    public static ConfigEntry<bool> Trails;
    public static ConfigEntry<bool> Hitmarker;
    public static ConfigEntry<bool> BloodSparks;
    public static ConfigEntry<bool> StatsHud;
    public static ConfigEntry<bool> PbBar;
    public static ConfigEntry<string> PbOnPace;
    public static ConfigEntry<string> PbBehind;
    public static ConfigEntry<int> Countdown;
    public static ConfigEntry<float> Volume;
    public static ConfigEntry<float> GunVolume;
    public static ConfigEntry<string> BotSuit;
    public static ConfigEntry<string> BotHat;
    /// <summary>
    /// Floor and Wall are Surface objects rather than single entries; each is built in Bind and
    /// binds its own section of five keys.
    /// </summary>
    public static Surface Floor;
    public static Surface Wall;
    public static ConfigEntry<string> Sky;
    public static ConfigEntry<string> HitSound;
    public static ConfigEntry<string> HeadSound;
    public static ConfigEntry<string> KillSound;
    public static ConfigEntry<float> AnnouncerVolume;
    public static ConfigEntry<bool> WelcomeVoice;
    public static ConfigEntry<string> FirstOn; // scenarios you hold first place on
    public static ConfigEntry<string> PadColor;
    public static ConfigEntry<string> Event;
    public static ConfigEntry<string> InstagibMap;
    public static ConfigEntry<string> SmashMap;

    /// <summary>
    /// Four entries, one per smash slot, in the order of the names list in Bind; index i defaults
    /// to number key i + 1.
    /// </summary>
    public static ConfigEntry<KeyboardShortcut>[] SmashKeys;
    public static ConfigEntry<int> InstagibMinutes;
    public static ConfigEntry<int> InstagibFrags;
    public static ConfigEntry<int> DuelRounds;
    public static ConfigEntry<bool> SmashTeams;
    public static ConfigEntry<bool> ShareScores;
    public static ConfigEntry<int> LgRounds;
    public static ConfigEntry<bool> HitNumbers;
    public static ConfigEntry<bool> SmashDetailed;
    public static ConfigEntry<string> MenuColor;
    public static ConfigEntry<string> MenuBackground;
    public static ConfigEntry<string> HudColor;
    public static ConfigEntry<string> HudBackground;

    /// <summary>
    /// Two entries: index 0 is the main weapon, index 1 the melee.
    /// </summary>
    public static ConfigEntry<KeyboardShortcut>[] GunGameKeys;
    public static ConfigEntry<bool> GunGameDemotion;
    public static ConfigEntry<string> GunGameGuns;
    public static ConfigEntry<string> GunGameMap;

    /// <summary>
    /// Each c.Bind reads the value already stored under that section and key, or writes the default
    /// when it is missing. The migrations below rely on marker keys or on resetting the old value,
    /// so a second run on the same file finds them already done.
    /// </summary>
    public static void Bind(ConfigFile c)
    {
        RestartKey = c.Bind("Keys", "Restart", new KeyboardShortcut(KeyCode.F8), "Starts the selected scenario again.");

        Outlines = c.Bind("Settings", "Outlines", true, "Red outline on targets.");
        Viewmodel = c.Bind("Settings", "Viewmodel", true, "Show your gun in the arena. The Smith and M2000 always show.");
        Trails = c.Bind("Settings", "Bullet trails", true, "Show your bullet trails in the arena, faded. Other players' trails always show.");
        // BepInEx keeps values inside an AcceptableValueRange, so this entry stays within 0 to 3.
        Countdown = c.Bind("Settings", "Countdown", 3, new ConfigDescription(
            "Seconds of countdown before a run starts, 1 to 3, or 0 to start right away.",
            new AcceptableValueRange<int>(0, 3)));
        // the old skip toggle is gone, bind it so nothing a player edited breaks and pick a setting that matches what they had
        var skipOld = c.Bind("Settings", "Skip countdown", false, "Replaced by Countdown, leave it.");
        // Writing skipOld back to false makes this a one-time move: a file with Skip countdown
        // true ends up with Countdown 0 and Skip countdown false. On the next start the old key
        // reads false, and a Countdown the player changed afterwards is left alone.
        if (skipOld.Value) { Countdown.Value = 0; skipOld.Value = false; }
        StatsHud = c.Bind("Settings", "Stats hud", true, "Time, score and accuracy at the top while you play.");
        PbBar = c.Bind("Settings", "Pb bar", true, "A bar under the stats that fills up to your best score on the scenario while you play.");
        Hitmarker = c.Bind("Settings", "Hitmarker", true, "Show the hitmarker when you hit.");
        BloodSparks = c.Bind("Settings", "Blood sparks", true, "Small sparks on body and head hits. Off means no blood at all.");

        Volume = c.Bind("Audio", "Hit volume", 1f, new ConfigDescription("Volume of the hit and kill sounds.", new AcceptableValueRange<float>(0f, 1f)));
        AnnouncerVolume = c.Bind("Audio", "Announcer level", 1f, new ConfigDescription("Volume of the announcer, the voice that calls out the big moments in multiplayer. 0 turns it off.", new AcceptableValueRange<float>(0f, 1f)));
        WelcomeVoice = c.Bind("Audio", "Welcome voice", true, "Says welcome to CYMERIO the first time you open the menu after starting the game. Plays at the announcer volume.");
        FirstOn = c.Bind("Leaderboard", "First place on", "", "Scenarios you hold first place on, kept by CYMERIO so \"new record!\" only plays when you take it. Leave it.");
        GunVolume = c.Bind("Audio", "Gun volume", 1f, new ConfigDescription("Volume of the guns in the arena, yours and the other players'.", new AcceptableValueRange<float>(0f, 1f)));
        PadColor = c.Bind("Settings", "Jump pad color", "B5F7B7", "Hex color of the jump pads in the multiplayer arenas.");
        ShareScores = c.Bind("Settings", "Share scores", true, "Post your finished aim trainer runs to the leaderboard on leaderboard.example, under your Steam name.");

        // theme
        MenuColor = c.Bind("Settings", "Menu color", Theme.DefaultText, "The text color of the CYMERIO menu, as hex. Easier to pick in the menu.");
        MenuBackground = c.Bind("Settings", "Menu background", Theme.DefaultBack, "The background color of the CYMERIO menu, as hex. Easier to pick in the menu.");
        HudColor = c.Bind("Settings", "Hud color", "", "The text color of the CYMERIO hud, as hex. Empty: the same as the menu. Easier to pick in the menu.");
        HudBackground = c.Bind("Settings", "Hud background", "", "The background color of the CYMERIO hud, as hex. Empty: the same as the menu. Easier to pick in the menu.");
        PbOnPace = c.Bind("Settings", "Pb bar on pace", Theme.DefaultOnPace, "The pb bar's color while you're on pace for your best score, as hex. Easier to pick in the menu.");
        PbBehind = c.Bind("Settings", "Pb bar behind", Theme.DefaultBehind, "The pb bar's color while you're behind your best score, as hex. Easier to pick in the menu.");
        // Runs only after the six theme entries above are bound, so whatever Theme reads from them
        // already exists.
        Theme.Apply();

        // aim trainer
        Scenario = c.Bind("Settings", "Last scenario", ScenarioId.GroundClicking, "The scenario the restart key runs.");

        // arena
        Floor = new Surface(c, "Floor", "Grid Dark");
        // The wall binds under section "Arena wall", next to the floor's "Arena floor", and each
        // has its own fallback texture name.
        Wall = new Surface(c, "Wall", "Grid Light");

        // bots
        BotSuit = c.Bind("Bots", "Outfit", "default", "default, random or an outfit name. Easier to pick in the menu.");
        BotHat = c.Bind("Bots", "Hat", "default", "default, random or a hat name. Easier to pick in the menu.");

        // vamp arenas
        Sky = c.Bind("Arena", "Sky", "clear day", "Pick it in the menu.");
        // Only the two retired values are rewritten: "void" becomes "blackout" and "map default"
        // becomes "clear day". Any other stored sky passes through unchanged.
        if (Sky.Value == "map default" || Sky.Value == "void")
        {
            Sky.Value = Sky.Value == "void" ? "blackout" : "clear day"; // dropped the sky off-switch, what used to be void is the black sky now
        }
        HitSound = c.Bind("Audio", "Hit sound", "default", "default (the game's own), wood knock, soft tap, rim, thud, click, pop, tink, thock or keycap.");
        HeadSound = c.Bind("Audio", "Head hit sound", "default", "default (the game's own), hollow block, bamboo, tom, rimshot, low bell, ding, chime, crack or marble.");
        KillSound = c.Bind("Audio", "Kill sound", "default", "default (the game's own), soft tom, deep kick, double clack, bass drop, brush, rise, punch, bell or vice.");
        // a player left on the old default sounds is moved to default once
        var moved = c.Bind("Audio", "Game sounds by default", false, "Set once by CYMERIO, leave it.");
        // The marker key makes this run once per config file. After it is true, a player who picks
        // wood knock, hollow block or soft tom again keeps that choice. Only those three exact old
        // defaults are replaced, and any other sound stays as it is.
        if (!moved.Value)
        {
            if (HitSound.Value == "wood knock") HitSound.Value = "default";
            if (HeadSound.Value == "hollow block") HeadSound.Value = "default";
            if (KillSound.Value == "soft tom") KillSound.Value = "default";
            moved.Value = true;
        }
        Event = c.Bind("Multiplayer", "Vamp 1v1 events", "random", "random, or one event for the whole match. Easier to pick in the menu.");
        InstagibMap = c.Bind("Multiplayer", "Instagib map", "crossfire", "crossfire, citadel, quarry, atrium, bastion or canyon. Easier to pick in the menu.");
        SmashMap = c.Bind("Multiplayer", "Smash map", "apex", "apex, foundry, spire, skyline, strata, orbit, cascade, scaffold, bastion, drift, clockwork or galleon. Easier to pick in the menu.");
        InstagibBounce = c.Bind("Multiplayer", "Instagib bounce", false, "Instagib's mode: off is normal, on is bounce (right click fires a rocket that only launches you).");
        InstagibMinutes = c.Bind("Multiplayer", "Instagib time limit", 10, new ConfigDescription("Minutes, 5 to 30, or 0 for no time limit.", new AcceptableValueRange<int>(0, 30)));
        // Bound under section "Smash" while the other smash settings sit under "Multiplayer". The
        // section is part of the key in the file, so moving an entry to another section would
        // start it again from its default.
        HitNumbers = c.Bind<bool>("Smash", "Knockback numbers", true, "Show how hard your hits launch, as numbers coming off the players you hit.");
        SmashDetailed = c.Bind<bool>("Smash", "Detailed scoreboard", false, "The smash scoreboard with hits, accuracy, percent dealt and knockouts per gun. Off: the simple one, lives, percent, knockouts and damage.");
        SmashTeams = c.Bind("Multiplayer", "Smash teams", false, "Smash in teams (the host picks them in the menu) instead of free for all.");
        DuelRounds = c.Bind("Multiplayer", "Vamp 1v1 first to", 10, new ConfigDescription("Rounds to win, 10 to 30.", new AcceptableValueRange<int>(10, 30)));
        LgRounds = c.Bind("Multiplayer", "Vamp LG 1v1 rounds to win", 5, new ConfigDescription("Rounds to win, 5 to 20.", new AcceptableValueRange<int>(5, 20)));
        InstagibFrags = c.Bind("Multiplayer", "Instagib frag limit", 30, new ConfigDescription("Kills to win, 20 to 50.", new AcceptableValueRange<int>(20, 50)));
        // The order of these names fixes each slot's number and default key. Because Unity's Alpha
        // key codes are consecutive, KeyCode.Alpha1 + i gives Alpha1 for kusma up to Alpha4 for
        // rocket launcher. The stored key text, such as "Slot 3 shotgun", is built from the same
        // list, so renaming or reordering names changes the keys in the file.
        var smashNames = new[] { "kusma", "smith", "shotgun", "rocket launcher" };
        SmashKeys = new ConfigEntry<KeyboardShortcut>[smashNames.Length];
        for (int i = 0; i < smashNames.Length; i++)
        {
            SmashKeys[i] = c.Bind("Smash keys", "Slot " + (i + 1) + " " + smashNames[i],
                new KeyboardShortcut(KeyCode.Alpha1 + i), "Takes out the " + smashNames[i] + " in smash.");
        }

        // Both default to the same Alpha1 and Alpha2 as smash slots 1 and 2. Because the two sets
        // live in separate sections, each can be rebound without touching the other.
        GunGameKeys = new ConfigEntry<KeyboardShortcut>[]
        {
            c.Bind("Gun game keys", "Main weapon", new KeyboardShortcut(KeyCode.Alpha1),
                "Takes out your gun in gun game (with melee demotion on)."),
            c.Bind("Gun game keys", "Melee", new KeyboardShortcut(KeyCode.Alpha2),
                "Takes out your stylus in gun game (with melee demotion on)."),
        };
        GunGameDemotion = c.Bind("Multiplayer", "Gun game melee demotion", false,
            "Gun game: everyone also carries a stylus, and a kill with it sends the one you killed back a gun.");
        GunGameGuns = c.Bind("Multiplayer", "Gun game guns", "classic", "The weapon set: classic, sharpshooter, spray and pray, heavy or comp. Easier to pick in the menu.");
        GunGameMap = c.Bind("Multiplayer", "Gun game map", "nuketown", "Easier to pick in the menu.");
    }

    /// <summary>
    /// Clamps again on read, so callers get 0 to 3 even if Countdown.Value were out of range: 5
    /// returns 3 and -1 returns 0. It reads Countdown, so it only works after Bind.
    /// </summary>
    public static int CountdownSeconds => Mathf.Clamp(Countdown.Value, 0, 3);
}

/// <summary>
/// One surface role: texture, color, texture scale, brightness and saturation,
/// with a fallback texture to go back to.
/// </summary>
internal sealed class Surface
{
    /// <summary>
    /// The texture name Reset goes back to, and also the default the Texture entry is bound with.
    /// </summary>
    public readonly string Fallback;
    public readonly ConfigEntry<string> Texture;
    public readonly ConfigEntry<string> Color;
    public readonly ConfigEntry<float> Scale;
    public readonly ConfigEntry<float> Brightness;
    public readonly ConfigEntry<float> Saturation;

    /// <summary>
    /// Binds five keys under "Arena " plus the lowercased name, so "Floor" gives section "Arena
    /// floor". The defaults are the fallback texture, white, 4 meters per repeat, and brightness
    /// and saturation of 1, each kept within its AcceptableValueRange.
    /// </summary>
    public Surface(ConfigFile c, string name, string fallback)
    {
        Fallback = fallback;
        var category = "Arena " + name.ToLowerInvariant();
        Texture = c.Bind(category, "Texture", fallback, "Pick it in the menu.");
        // Stored without the leading '#', which Tint adds when parsing.
        Color = c.Bind(category, "Color", "FFFFFF", "Hex color the texture is multiplied by.");
        Scale = c.Bind(category, "Scale", 4f, new ConfigDescription(
            "Meters per texture repeat.", new AcceptableValueRange<float>(1f, 16f)));
        Brightness = c.Bind(category, "Brightness", 1f, new ConfigDescription(
            "", new AcceptableValueRange<float>(0.3f, 1.6f)));
        Saturation = c.Bind(category, "Saturation", 1f, new ConfigDescription(
            "", new AcceptableValueRange<float>(0f, 2f)));
    }

    /// <summary>
    /// The getter parses the stored hex; a value that does not parse, such as an empty string or a
    /// typo, yields white instead of throwing. The setter writes six RGB hex digits with no '#' and
    /// no alpha, so a tint set with alpha 0.5 reads back fully opaque.
    /// </summary>
    public Color Tint
    {
        get => ColorUtility.TryParseHtmlString("#" + Color.Value, out var tint) ? tint : UnityEngine.Color.white;
        set => Color.Value = ColorUtility.ToHtmlStringRGB(value);
    }

    /// <summary>
    /// Back to the default choice.
    /// </summary>
    public void Reset()
    {
        // These values repeat the constructor's defaults. Changing a default there without
        // changing it here would make Reset land on a different look than a fresh config.
        Texture.Value = Fallback;
        Color.Value = "FFFFFF";
        Scale.Value = 4f;
        Brightness.Value = 1f;
        Saturation.Value = 1f;
    }
}
