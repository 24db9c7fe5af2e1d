// Stand-in for FishNet (FishNet.Component.Transforming, .Animating): NetworkTransform, NetworkAnimator.
// Here there is one copy of every object, so nothing is sent: the fields the mod reads by name are kept as data.
using System.Collections.Generic;
using FishNet.Object;
using UnityEngine;

namespace FishNet.Component.Transforming
{
    public class NetworkTransform : NetworkBehaviour
    {
        public enum ExtrapolateState : byte { Unset = 0, Available = 1, Disabled = 2 }

        public class TransformData
        {
            public Vector3 Position;
            public Vector3 ExtrapolatedPosition;
            public Quaternion Rotation;
            public ExtrapolateState ExtrapolationState;
        }

        public class GoalData
        {
            public TransformData Transforms = new TransformData();
        }

        // Whether the owner's client moves it (true) or only the server does.
        private bool _clientAuthoritative = true;
        private bool _enableTeleport;
        private float _teleportThreshold = 1f;
        private ushort _extrapolation = 2;
        private bool _queueReady;
        private readonly Queue<GoalData> _goalDatas = new Queue<GoalData>();
        private GoalData _currentGoalData = new GoalData();
        private TransformData _lastReceivedServerTransformData = new TransformData();
        private TransformData _lastReceivedClientTransformData = new TransformData();

        // Sends the transform now rather than at the next tick: nothing to send here.
        public void ForceSend() { }
    }
}

namespace FishNet.Component.Animating
{
    public class NetworkAnimator : NetworkBehaviour
    {
        private bool _clientAuthoritative = true;
    }
}
