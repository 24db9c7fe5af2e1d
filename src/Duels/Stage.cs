using System;
using Cymerio.AimTrainer;
using UnityEngine;

namespace Cymerio.Duels
{
    // One map of a mode: its size, spawns, pads, moving parts and the builder that puts it up.
    internal sealed class Stage
    {
        public string Name;
        public string Rec;              // the player count it suits: small, medium or large
        public GunKind Gun;
        public Vector3 Half;
        public bool Open;               // no walls: a fall ends below KillY
        public float BlastSide;
        public float BlastTop;
        public Vector3[] Spawns;
        public Vector3[] SpawnOffsets;
        public Pad[] Pads;
        public Mover[] Movers;
        public Action<Arena> Build;
        public bool NoTune;
        public bool ShowGun;

        float? killY;

        // Below the floor unless the stage sets it.
        public float KillY
        {
            get { return killY ?? -Half.y; }
            set { killY = value; }
        }

        public string Label { get { return string.IsNullOrEmpty(Rec) ? Name : Name + " (" + Rec + ")"; } }
        public string Weapon { get { return Scenarios.WeaponName(Gun); } }
        public bool Tuned { get { return !NoTune; } }
        public bool ShowAlways { get { return ShowGun; } }
    }
}
