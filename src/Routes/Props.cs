using System.Collections.Generic;
using UnityEngine;

namespace Cymerio.Routes
{
    /// <summary>
    /// The map's loose props, where they lay when the map was prepared, so every run starts
    /// with them back in place. Items and players are not props.
    /// </summary>
    internal static class Props
    {
        private struct Lay { public Rigidbody Body; public Vector3 Pos; public Quaternion Rot; }
        private static readonly List<Lay> laid = new List<Lay>();

        public static void Snapshot()
        {
            // A new snapshot replaces the old one.
            laid.Clear();
            foreach (Rigidbody rb in Object.FindObjectsOfType<Rigidbody>())
            {
                // Rigidbodies under an item or a player are left out, so resets never move them.
                if (rb == null || rb.GetComponentInParent<ItemBehaviour>() != null || rb.GetComponentInParent<PlayerHealth>() != null) continue;
                laid.Add(new Lay { Body = rb, Pos = rb.transform.position, Rot = rb.transform.rotation });
            }
        }

        public static void Reset()
        {
            foreach (var l in laid)
            {
                if (l.Body == null) continue;
                l.Body.transform.SetPositionAndRotation(l.Pos, l.Rot);
                // Velocities are zeroed too, or a reset prop would keep its old motion. Destroyed
                // bodies are skipped.
                l.Body.velocity = Vector3.zero;
                l.Body.angularVelocity = Vector3.zero;
            }
        }
    }
}
