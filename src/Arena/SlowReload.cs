using UnityEngine;

namespace Cymerio
{
    /// <summary>Marks a gun whose reload was made longer, so it is only done once.</summary>
    internal sealed class SlowReload : MonoBehaviour
    {
        /// <summary>
        /// This is the gun the marker was put on.
        /// </summary>
        public Weapon Gun;
    }
}
