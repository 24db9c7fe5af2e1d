// Stand-in for FishNet (FishNet.Object): NetworkObject, NetworkBehaviour; (FishNet.Object.Synchronizing): SyncVar<T>.
using FishNet.Connection;
using UnityEngine;

namespace FishNet.Object
{
    public class NetworkObject : MonoBehaviour
    {
        // Set by ServerManager.Spawn/Despawn.
        public int ObjectId { get; internal set; } = -1;
        public bool IsSpawned { get; internal set; }
        public NetworkConnection Owner { get; internal set; }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();

        public NetworkConnection Owner => NetworkObject != null ? NetworkObject.Owner : null;

        public bool IsOwner => Owner != null && Owner.IsLocalClient;
    }
}

namespace FishNet.Object.Synchronizing
{
    // A value the server keeps in step on every client; here one copy.
    public class SyncVar<T>
    {
        public T Value { get; set; }
    }
}
