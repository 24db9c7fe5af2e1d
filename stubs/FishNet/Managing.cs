// Stand-in for FishNet (FishNet, FishNet.Managing.*): InstanceFinder, ServerManager, ClientManager, TimeManager,
// TransportManager, SceneManager with SceneLoadData; one host, its own client and those of players who join (GameStandIn.Join),
// or a client only, visiting another player's game (GameStandIn.Visit).
using System;
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Managing.Client;
using FishNet.Managing.Scened;
using FishNet.Managing.Server;
using FishNet.Managing.Timing;
using FishNet.Managing.Transporting;
using FishNet.Object;
using UnityEngine;

namespace FishNet
{
    public static class InstanceFinder
    {
        public static ServerManager ServerManager { get; } = new ServerManager();
        public static ClientManager ClientManager { get; } = new ClientManager();
        public static TimeManager TimeManager { get; } = new TimeManager();
        public static TransportManager TransportManager { get; } = new TransportManager();
        public static SceneManager SceneManager { get; } = new SceneManager();

        public static bool IsServer => ServerManager.Started;
        public static bool IsClient => ClientManager.Started;
        public static bool IsOffline => !IsServer && !IsClient;
    }
}

namespace FishNet.Managing.Server
{
    public class ServerManager
    {
        internal bool Started;
        private int nextId;

        // The host's own client; those of players who join come from Connect.
        internal readonly NetworkConnection Host = new NetworkConnection(0);
        private int lastClient;

        // A client that joins from another machine gets the next id.
        internal NetworkConnection Connect() => new NetworkConnection(++lastClient);

        /// <summary>
        /// Objects are spawned here even when the server is not started, unlike FishNet, which logs
        /// a warning and spawns nothing while the server is inactive.
        /// </summary>
        public void Spawn(GameObject go, NetworkConnection ownerConnection = null)
        {
            foreach (NetworkObject nob in go.GetComponentsInChildren<NetworkObject>(true))
            {
                if (nob.IsSpawned) continue;
                nob.ObjectId = nextId++;
                nob.IsSpawned = true;
                nob.Owner = ownerConnection;
                InstanceFinder.ClientManager.Objects.Spawned[nob.ObjectId] = nob;
            }
        }

        public void Despawn(GameObject go)
        {
            foreach (NetworkObject nob in go.GetComponentsInChildren<NetworkObject>(true))
            {
                if (!nob.IsSpawned) continue;
                InstanceFinder.ClientManager.Objects.Spawned.Remove(nob.ObjectId);
                nob.IsSpawned = false;
            }
            UnityEngine.Object.Destroy(go);
        }
    }
}

namespace FishNet.Managing.Client
{
    public class ClientObjects
    {
        public Dictionary<int, NetworkObject> Spawned { get; } = new Dictionary<int, NetworkObject>();
    }

    public class ClientManager
    {
        internal bool Started;

        public ClientObjects Objects { get; } = new ClientObjects();
    }
}

namespace FishNet.Managing.Timing
{
    public class TimeManager
    {
        /// <summary>
        /// The rate is fixed here and Tick comes from the engine's unscaled time, so at 2.5 seconds
        /// Tick is 2.5 / (1 / 30) = 75, unlike FishNet, which counts ticks from the start of the
        /// network.
        /// </summary>
        internal const int TickRate = 30;

        public double TickDelta => 1.0 / TickRate;

        // Ticks follow the engine's frame clock.
        public uint Tick => (uint)(Time.unscaledTimeAsDouble / TickDelta);
    }
}

namespace FishNet.Managing.Transporting
{
    public class TransportManager
    {
        public FishNet.Transporting.Transport Transport { get; } = new FishySteamworks.FishySteamworks();
    }
}

namespace FishNet.Managing.Scened
{
    public enum ReplaceOption { All, None }

    public class SceneLookupData
    {
        public string Name;
    }

    public class SceneLoadData
    {
        internal SceneLookupData[] SceneLookupDatas;
        public SceneLookupData PreferredActiveScene;
        public ReplaceOption ReplaceScenes;

        public SceneLoadData(string sceneName)
        {
            SceneLookupDatas = new[] { new SceneLookupData { Name = sceneName } };
        }
    }

    public class SceneManager
    {
        // The game stand-in builds a scene's contents and places the connection's player; without it, a plain load.
        internal static Action<NetworkConnection, string> Loader;

        public void LoadConnectionScenes(NetworkConnection conn, SceneLoadData sceneLoadData)
        {
            string name = sceneLoadData.PreferredActiveScene != null ? sceneLoadData.PreferredActiveScene.Name : sceneLoadData.SceneLookupDatas[0].Name;
            if (Loader != null) Loader(conn, name);
            else UnityEngine.SceneManagement.SceneManager.LoadScene(name);
        }
    }
}
