// Stand-in for Unity.Netcode (NetworkManager): the session in one process. The host sets the local
// peer's role (StartHost / StartClient), who else is connected (ConnectClient), and ends it with
// Shutdown. Each start makes a new CustomMessagingManager.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        /// <summary>The server's client id.</summary>
        public const ulong ServerClientId = 0;

        private static NetworkManager singleton;

        private readonly List<ulong> connectedClientsIds = new List<ulong>();

        /// <summary>The first NetworkManager that woke (or the one the host named with SetSingleton).</summary>
        public static NetworkManager Singleton
        {
            get { return singleton; }
        }

        /// <summary>Stand-in only: makes the given manager the Singleton (null clears it).</summary>
        public static void SetSingleton(NetworkManager manager)
        {
            singleton = manager;
        }

        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }

        public bool IsHost
        {
            get { return IsServer && IsClient; }
        }

        /// <summary>True from a start until Shutdown.</summary>
        public bool IsListening { get; private set; }

        /// <summary>True while this peer is a connected client (a host is one).</summary>
        public bool IsConnectedClient
        {
            get { return IsListening && IsClient; }
        }

        /// <summary>This peer's client id (the server's is 0).</summary>
        public ulong LocalClientId { get; private set; }

        /// <summary>The connected clients' ids (a host lists itself first); only a server may read them.</summary>
        public IReadOnlyList<ulong> ConnectedClientsIds
        {
            get
            {
                if (!IsServer) throw new InvalidOperationException("ConnectedClientsIds should only be accessed on server.");
                return connectedClientsIds.AsReadOnly();
            }
        }

        /// <summary>Null until the first start; a new one at each start.</summary>
        public CustomMessagingManager CustomMessagingManager { get; private set; }

        /// <summary>The spawn table; made at the first start and kept (emptied at Shutdown).</summary>
        public NetworkSpawnManager SpawnManager { get; private set; }

        /// <summary>The shared clock: the engine's simulated time.</summary>
        public NetworkTime ServerTime
        {
            get { return new NetworkTime(Time.time); }
        }

        private void Awake()
        {
            if (singleton == null) singleton = this;
        }

        private void OnDestroy()
        {
            if (IsListening) Shutdown();
            if (ReferenceEquals(singleton, this)) singleton = null;
        }

        /// <summary>Stand-in: server and local client at once, client id 0.</summary>
        public bool StartHost()
        {
            return Begin(true, true, ServerClientId);
        }

        /// <summary>Stand-in: a client with the given id, connected to the server (id 0).</summary>
        public bool StartClient(ulong localClientId = 1)
        {
            if (localClientId == ServerClientId) throw new ArgumentException("A client's id cannot be the server's (0).");
            return Begin(false, true, localClientId);
        }

        private bool Begin(bool server, bool client, ulong localId)
        {
            if (IsListening)
            {
                Console.WriteLine("[Netcode] the NetworkManager is already running; call Shutdown first.");
                return false;
            }
            IsServer = server;
            IsClient = client;
            LocalClientId = localId;
            connectedClientsIds.Clear();
            if (client) connectedClientsIds.Add(ServerClientId);
            if (client && localId != ServerClientId) connectedClientsIds.Add(localId);
            if (SpawnManager == null) SpawnManager = new NetworkSpawnManager(this);
            CustomMessagingManager = new CustomMessagingManager(this);
            IsListening = true;
            return true;
        }

        /// <summary>
        /// Stand-in: another client joined (on a server), or another peer is known (on a client).
        /// </summary>
        public void ConnectClient(ulong clientId)
        {
            if (!IsListening) throw new InvalidOperationException("Netcode stand-in: start the NetworkManager first.");
            if (connectedClientsIds.Contains(clientId)) return;
            connectedClientsIds.Add(clientId);
        }

        /// <summary>
        /// Ends the session: not listening, no roles, no connected clients, the spawned objects
        /// despawned (left in the scene), the CustomMessagingManager closed and dropped.
        /// </summary>
        public void Shutdown(bool discardMessageQueue = false)
        {
            if (SpawnManager != null) SpawnManager.DespawnAll();
            if (CustomMessagingManager != null) CustomMessagingManager.Closed = true;
            CustomMessagingManager = null;
            IsListening = false;
            IsServer = false;
            IsClient = false;
            LocalClientId = 0;
            connectedClientsIds.Clear();
        }
    }

    /// <summary>A point in network time.</summary>
    public struct NetworkTime
    {
        private readonly double time;

        public NetworkTime(double time)
        {
            this.time = time;
        }

        /// <summary>Seconds since the session's clock started.</summary>
        public double Time
        {
            get { return time; }
        }
    }

    /// <summary>The spawned network objects by id.</summary>
    public class NetworkSpawnManager
    {
        // Numbered across sessions in this process, so an id a past session gave out is not met
        // again by a plug-in that remembers ids.
        private static ulong nextId = 1;

        public NetworkManager NetworkManager { get; private set; }

        public Dictionary<ulong, NetworkObject> SpawnedObjects { get; } = new Dictionary<ulong, NetworkObject>();

        internal NetworkSpawnManager(NetworkManager manager)
        {
            NetworkManager = manager;
        }

        internal ulong NextId()
        {
            while (SpawnedObjects.ContainsKey(nextId)) nextId++;
            return nextId++;
        }

        internal void DespawnAll()
        {
            foreach (NetworkObject no in new List<NetworkObject>(SpawnedObjects.Values))
            {
                if (no != null) no.MarkDespawned();
            }
            SpawnedObjects.Clear();
        }
    }
}
