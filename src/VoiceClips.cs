/*
 * Holds a shared sample rate and fixed per-clip sample counts as compile-time constants; dividing
 * a count by Rate gives that clip's length in seconds.
 */
using BepInEx;
using UnityEngine;
using FishNet.Object;
using ComputerysModdingUtilities;
using BepInEx.Configuration;
using ModMenu;
using UnityEngine.Networking;
using DG.Tweening;
using FPSControl;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Steamworks;
using TMPro;
using UnityEngine.UI;

namespace Cymerio {
    internal static partial class VoiceData {
        /// <summary>
        /// Samples per second that every count below is measured against; const values are copied
        /// into each place that uses them, so code referencing them must be rebuilt after a change.
        /// </summary>
        public const int Rate = 32000;
        /// <summary>
        /// For example 25152 / 32000 ≈ 0.786 seconds, and the largest count here, 72813, is about
        /// 2.28 seconds.
        /// </summary>
        public const int FightSamples = 25152;
        public const int VictorySamples = 41483;
        public const int DefeatSamples = 36684;
        public const int KnockoutSamples = 39589;
        public const int DoubleKnockoutSamples = 57658;
        public const int EliminatedSamples = 44674;
        public const int LastLifeSamples = 48749;
        public const int DoubleKillSamples = 48266;
        public const int MultiKillSamples = 50516;
        public const int Streak5Samples = 45439;
        public const int Streak10Samples = 64743;
        public const int Streak15Samples = 72813;
        public const int TakenLeadSamples = 56433;
        public const int LostLeadSamples = 62211;
        public const int FiveFragsLeftSamples = 55449;
        public const int OneFragLeftSamples = 58003;
        public const int OneMinuteSamples = 63178;
        public const int WelcomeSamples = 72725;
        public const int NewRecordSamples = 50873;
    }
}
