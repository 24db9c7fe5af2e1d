// Stand-in for FishNet (FishNet.Connection): NetworkConnection, one a client of this host.
namespace FishNet.Connection
{
    public class NetworkConnection
    {
        internal int ClientId;

        internal NetworkConnection(int clientId) { ClientId = clientId; }

        // The local client's id: 0 when the local user hosts, the next when it visits another player's game (GameStandIn.Visit).
        internal static int Local;

        // The host's own client is id 0; the others are players on other machines.
        public bool IsHost => ClientId == 0 && IsLocalClient;
        internal bool IsLocalClient => ClientId == Local;
    }
}
