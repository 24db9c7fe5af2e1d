/*
 * Holds the announcer lines as byte arrays, each sized from that line's sample count and left at
 * its default bytes.
 */
namespace Cymerio {
    // The recorded lines are not to be had: each is blank IMA ADPCM (all zero codes decode to silence), two samples a byte.
    internal static partial class VoiceData {
        /// <summary>
        /// (n + 1) / 2 rounds up in integer division: 7 samples give 4 bytes and 8 give 4, so an
        /// odd count still has a byte for its last sample.
        /// </summary>
        public static readonly byte[] Fight = new byte[(FightSamples + 1) / 2];
        public static readonly byte[] Victory = new byte[(VictorySamples + 1) / 2];
        public static readonly byte[] Defeat = new byte[(DefeatSamples + 1) / 2];
        public static readonly byte[] Knockout = new byte[(KnockoutSamples + 1) / 2];
        public static readonly byte[] DoubleKnockout = new byte[(DoubleKnockoutSamples + 1) / 2];
        public static readonly byte[] Eliminated = new byte[(EliminatedSamples + 1) / 2];
        public static readonly byte[] LastLife = new byte[(LastLifeSamples + 1) / 2];
        public static readonly byte[] DoubleKill = new byte[(DoubleKillSamples + 1) / 2];
        public static readonly byte[] MultiKill = new byte[(MultiKillSamples + 1) / 2];
        public static readonly byte[] Streak5 = new byte[(Streak5Samples + 1) / 2];
        public static readonly byte[] Streak10 = new byte[(Streak10Samples + 1) / 2];
        public static readonly byte[] Streak15 = new byte[(Streak15Samples + 1) / 2];
        public static readonly byte[] TakenLead = new byte[(TakenLeadSamples + 1) / 2];
        public static readonly byte[] LostLead = new byte[(LostLeadSamples + 1) / 2];
        public static readonly byte[] FiveFragsLeft = new byte[(FiveFragsLeftSamples + 1) / 2];
        public static readonly byte[] OneFragLeft = new byte[(OneFragLeftSamples + 1) / 2];
        public static readonly byte[] OneMinute = new byte[(OneMinuteSamples + 1) / 2];
        public static readonly byte[] Welcome = new byte[(WelcomeSamples + 1) / 2];
        /// <summary>
        /// readonly fixes which array each field holds, not the bytes inside it.
        /// </summary>
        public static readonly byte[] NewRecord = new byte[(NewRecordSamples + 1) / 2];
    }
}
