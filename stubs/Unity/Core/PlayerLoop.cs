// Stand-in for UnityEngine.LowLevel (Unity engine): PlayerLoop and PlayerLoopSystem as data describing the stand-in's frame.
using System;

namespace UnityEngine.LowLevel
{
    public struct PlayerLoopSystem
    {
        public delegate void UpdateFunction();
        public Type type;
        public PlayerLoopSystem[] subSystemList;
        public UpdateFunction updateDelegate;
    }

    public static class PlayerLoop
    {
        static PlayerLoopSystem Phase(Type t) => new PlayerLoopSystem { type = t, subSystemList = new PlayerLoopSystem[0] };

        static PlayerLoopSystem DefaultLoop() => new PlayerLoopSystem
        {
            subSystemList = new[]
            {
                Phase(typeof(UnityEngine.PlayerLoop.Initialization)), Phase(typeof(UnityEngine.PlayerLoop.EarlyUpdate)),
                Phase(typeof(UnityEngine.PlayerLoop.FixedUpdate)), Phase(typeof(UnityEngine.PlayerLoop.PreUpdate)),
                Phase(typeof(UnityEngine.PlayerLoop.Update)), Phase(typeof(UnityEngine.PlayerLoop.PreLateUpdate)),
                Phase(typeof(UnityEngine.PlayerLoop.PostLateUpdate))
            }
        };
        /// <summary>
        /// Builds a fixed loop of seven phases with empty subsystem lists on every call, while
        /// Unity returns the live loop, whose phases hold subsystems.
        /// </summary>
        public static PlayerLoopSystem GetCurrentPlayerLoop() => DefaultLoop();
    }
}

namespace UnityEngine.PlayerLoop
{
    public struct Initialization { }
    public struct EarlyUpdate { }
    public struct FixedUpdate { }
    public struct PreUpdate { }
    public struct Update { }
    public struct PreLateUpdate { }
    public struct PostLateUpdate { }
}
