// Stand-in for FishNet (FishNet.Transporting): Transport; FishySteamworks: the Steam transport the game uses.
using System.Runtime.CompilerServices;
using FishNet;

namespace FishNet.Transporting
{
    public abstract class Transport
    {
        public abstract bool StartConnection(bool server);
        public abstract void SetMaximumClients(int value);
    }
}

namespace FishySteamworks
{
    public class FishySteamworks : FishNet.Transporting.Transport
    {
        internal int MaximumClients = 4;

        // Opens the server or the client side; the host opens both, for its own client.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool StartConnection(bool server)
        {
            if (server) InstanceFinder.ServerManager.Started = true;
            else InstanceFinder.ClientManager.Started = true;
            return true;
        }

        public override void SetMaximumClients(int value) { MaximumClients = value; }
    }
}
