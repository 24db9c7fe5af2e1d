using System.Collections.Generic;

namespace Cymerio.AimTrainer
{
    // One scenario's stats: the best score, and the last runs with their accuracy and when.
    internal sealed class Record
    {
        public float High = -1f;   // -1 until it has been played
        public readonly List<float> Scores = new List<float>();
        public readonly List<float> Acc = new List<float>();
        public readonly List<long> At = new List<long>();
    }
}
