/*
 * Enumerations the aim trainer shares: the scenario identifiers, the weapon kinds, how a scenario
 * is scored and how targets move. The menu pages use ScenarioId to look up scenarios, records and
 * boards, and use ScoreKind to choose which stats to show.
 */
namespace Cymerio.AimTrainer {
    /// <summary>
    /// Members take their values from their position, starting at zero, so inserting or reordering
    /// one changes the number of every member after it.
    /// </summary>
    internal enum ScenarioId {
        GroundClicking,
        PasuClicking,
        SmithClicking,
        CloseStrafes,
        Tracking,
        EvolvedTracking,
        LeapTracking,
        Switching,
        SniperMoving,
        Quickscopes,
        Switch360,
        SmithPeek,
        RevolverPeek,
        FgTargets,
        KusmaStrafes,
        KusmaSwitch,
        FgFlick,
        SawedFlat,
        SawedRamp,
        GroundPlaza,
        FrogKilla,
        TwoTargets,
        BounceHouse,
        RevolverLeap,
        RevolverAscended,
        KusmaBounce,
        YangtseFloat,
        AirFlick,
        YangtseDuo,
        KusmaUneven,
        YangtseAirSwitch,
        SmithShortPeek,
        FgLeap,
        SilenzzioLeap,
        FgPillars,
        FgRandom,
        YangtseSuperClose,
        FgDoubleJump,
        KusmaUnevenFar,
    }

    internal enum GunKind {
        None, Click, Track, Sniper, Smith, Revolver, FG, Kusma, Yangtse,
        SawedOff, Havoc, Shotgun, Rocket, Flamberge, Webley, Lightning, AR,
    }

    /// <summary>How a scenario is scored.</summary>
    internal enum ScoreKind {
        /// <summary>
        /// The scenario page treats Kills and Clear as kill-based and shows a kill count for them;
        /// Track shows the board place instead.
        /// </summary>
        Kills,
        Clear,
        Track,
    }

    internal enum MoveMode { Strafe, Circle, Slide }
}
