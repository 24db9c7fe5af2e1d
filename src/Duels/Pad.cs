using UnityEngine;

namespace Cymerio.Duels
{
    // A jump pad: a patch of floor that throws whoever steps on it.
    internal sealed class Pad
    {
        public Vector3 Center;
        public Vector2 Half;            // x and z
        public Vector3 Launch;
    }
}
