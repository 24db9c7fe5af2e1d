// Stand-in for FishNet (FishNet.Connection): NetworkConnection, one a client of this host.
namespace FishNet.Connection
{
    public class NetworkConnection
    {
        internal int ClientId;

        internal NetworkConnection(int clientId) { ClientId = clientId; }

        // The stand-in's only client is the host's own (id 0).
        public bool IsHost => ClientId == 0;
        internal bool IsLocalClient => ClientId == 0;
    }
}
