// Stand-in for FishNet (FishNet.Connection): NetworkConnection, one a client of this host.
namespace FishNet.Connection
{
    public class NetworkConnection
    {
        internal int ClientId;

        internal NetworkConnection(int clientId) { ClientId = clientId; }

        // The host's own client is id 0; the others are players on other machines.
        public bool IsHost => ClientId == 0;
        internal bool IsLocalClient => ClientId == 0;
    }
}
