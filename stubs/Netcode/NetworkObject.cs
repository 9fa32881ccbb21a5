// Stand-in for Unity.Netcode (NetworkObject, NetworkBehaviour, NetworkObjectReference): network
// identity in one process. Spawn gives the next id and enters the object in the spawn table;
// ownership is a client id compared with the local one.
using System;
using UnityEngine;

namespace Unity.Netcode
{
    public sealed class NetworkObject : MonoBehaviour
    {
        private ulong networkObjectId;
        private ulong ownerClientId;
        private NetworkSpawnManager spawnedIn;

        public ulong NetworkObjectId
        {
            get { return networkObjectId; }
        }

        public ulong OwnerClientId
        {
            get { return ownerClientId; }
        }

        public NetworkManager NetworkManager
        {
            get { return NetworkManager.Singleton; }
        }

        /// <summary>
        /// True while this object is the one entered in the spawn table under its id (so a copy made
        /// with Instantiate of a spawned object is not spawned).
        /// </summary>
        public bool IsSpawned
        {
            get
            {
                NetworkObject listed;
                return spawnedIn != null && spawnedIn.SpawnedObjects.TryGetValue(networkObjectId, out listed)
                    && ReferenceEquals(listed, this);
            }
        }

        /// <summary>True when the local peer owns it.</summary>
        public bool IsOwner
        {
            get
            {
                NetworkManager nm = NetworkManager.Singleton;
                return nm != null && nm.IsListening && ownerClientId == nm.LocalClientId;
            }
        }

        /// <summary>On the server: gives the object the next id, owned by the server.</summary>
        public void Spawn(bool destroyWithScene = false)
        {
            SpawnWithOwnership(NetworkManager.ServerClientId, destroyWithScene);
        }

        /// <summary>On the server: gives the object the next id, owned by the given client.</summary>
        public void SpawnWithOwnership(ulong clientId, bool destroyWithScene = false)
        {
            NetworkManager nm = ListeningManager("spawn");
            if (!nm.IsServer) throw new InvalidOperationException("Only the server can spawn network objects.");
            if (IsSpawned) throw new InvalidOperationException("The object " + name + " is already spawned (id " + networkObjectId + ").");
            Enter(nm, nm.SpawnManager.NextId(), clientId);
        }

        /// <summary>
        /// Stand-in only: enters the object under a given id and owner, as a client has the server's
        /// objects (or a host driver mirrors one). An object already under that id is replaced.
        /// </summary>
        public void SpawnAs(ulong id, ulong ownerClientId = NetworkManager.ServerClientId)
        {
            NetworkManager nm = ListeningManager("spawn");
            if (IsSpawned) throw new InvalidOperationException("The object " + name + " is already spawned (id " + networkObjectId + ").");
            NetworkObject previous;
            if (nm.SpawnManager.SpawnedObjects.TryGetValue(id, out previous) && previous != null && !ReferenceEquals(previous, this))
                previous.MarkDespawned();
            Enter(nm, id, ownerClientId);
        }

        private void Enter(NetworkManager nm, ulong id, ulong owner)
        {
            networkObjectId = id;
            ownerClientId = owner;
            spawnedIn = nm.SpawnManager;
            spawnedIn.SpawnedObjects[id] = this;
        }

        /// <summary>On the server: takes the object out of the spawn table, and destroys it when destroy is true.</summary>
        public void Despawn(bool destroy = true)
        {
            NetworkManager nm = ListeningManager("despawn");
            if (!nm.IsServer) throw new InvalidOperationException("Only the server can despawn network objects.");
            if (!IsSpawned) throw new InvalidOperationException("The object " + name + " is not spawned.");
            MarkDespawned();
            if (destroy) Destroy(gameObject);
        }

        /// <summary>On the server: hands the object to another client.</summary>
        public void ChangeOwnership(ulong newOwnerClientId)
        {
            NetworkManager nm = ListeningManager("change the ownership of");
            if (!nm.IsServer) throw new InvalidOperationException("Only the server can change ownership.");
            if (!IsSpawned) throw new InvalidOperationException("The object " + name + " is not spawned.");
            ownerClientId = newOwnerClientId;
        }

        internal void MarkDespawned()
        {
            if (spawnedIn == null) return;
            NetworkObject listed;
            if (spawnedIn.SpawnedObjects.TryGetValue(networkObjectId, out listed) && ReferenceEquals(listed, this))
                spawnedIn.SpawnedObjects.Remove(networkObjectId);
            spawnedIn = null;
        }

        private static NetworkManager ListeningManager(string what)
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsListening)
                throw new InvalidOperationException("Cannot " + what + " a network object: the NetworkManager is not listening.");
            return nm;
        }

        // A destroyed object leaves the spawn table.
        private void OnDestroy()
        {
            if (IsSpawned) MarkDespawned();
        }
    }

    /// <summary>A MonoBehaviour that belongs to a NetworkObject (on its GameObject or a parent's).</summary>
    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkManager NetworkManager
        {
            get { return NetworkManager.Singleton; }
        }

        /// <summary>The NetworkObject on this GameObject or the nearest parent.</summary>
        public NetworkObject NetworkObject
        {
            get
            {
                // Inactive objects too: the behaviour belongs to its object whether or not it is active.
                for (Transform t = transform; t != null; t = t.parent)
                {
                    NetworkObject no = t.gameObject.GetComponent<NetworkObject>();
                    if (no != null) return no;
                }
                return null;
            }
        }

        public ulong NetworkObjectId
        {
            get
            {
                NetworkObject no = NetworkObject;
                return no != null ? no.NetworkObjectId : 0;
            }
        }

        public ulong OwnerClientId
        {
            get
            {
                NetworkObject no = NetworkObject;
                return no != null ? no.OwnerClientId : 0;
            }
        }

        public bool IsOwner
        {
            get
            {
                NetworkObject no = NetworkObject;
                return no != null && no.IsOwner;
            }
        }

        public bool IsSpawned
        {
            get
            {
                NetworkObject no = NetworkObject;
                return no != null && no.IsSpawned;
            }
        }

        public bool IsServer
        {
            get
            {
                NetworkManager nm = NetworkManager.Singleton;
                return nm != null && nm.IsListening && nm.IsServer;
            }
        }

        public bool IsClient
        {
            get
            {
                NetworkManager nm = NetworkManager.Singleton;
                return nm != null && nm.IsListening && nm.IsClient;
            }
        }

        public bool IsHost
        {
            get
            {
                NetworkManager nm = NetworkManager.Singleton;
                return nm != null && nm.IsListening && nm.IsHost;
            }
        }
    }

    /// <summary>A spawned NetworkObject by id, resolved through the spawn table.</summary>
    public struct NetworkObjectReference
    {
        private ulong networkObjectId;

        public ulong NetworkObjectId
        {
            get { return networkObjectId; }
            set { networkObjectId = value; }
        }

        public NetworkObjectReference(NetworkObject networkObject)
        {
            if (networkObject == null) throw new ArgumentNullException("networkObject");
            if (!networkObject.IsSpawned) throw new ArgumentException("A NetworkObjectReference can only be made from a spawned NetworkObject.");
            networkObjectId = networkObject.NetworkObjectId;
        }

        public NetworkObjectReference(GameObject gameObject)
        {
            if (gameObject == null) throw new ArgumentNullException("gameObject");
            NetworkObject no = gameObject.GetComponent<NetworkObject>();
            if (no == null) throw new ArgumentException("The GameObject " + gameObject.name + " has no NetworkObject.");
            this = new NetworkObjectReference(no);
        }

        /// <summary>Finds the object in the spawn table; false when it is not (or no longer) spawned.</summary>
        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
        {
            if (networkManager == null) networkManager = NetworkManager.Singleton;
            networkObject = null;
            if (networkManager == null || networkManager.SpawnManager == null) return false;
            NetworkObject found;
            if (!networkManager.SpawnManager.SpawnedObjects.TryGetValue(networkObjectId, out found) || found == null) return false;
            networkObject = found;
            return true;
        }

        public static implicit operator NetworkObjectReference(NetworkObject networkObject)
        {
            return new NetworkObjectReference(networkObject);
        }

        public static implicit operator NetworkObject(NetworkObjectReference networkObjectReference)
        {
            NetworkObject no;
            return networkObjectReference.TryGet(out no) ? no : null;
        }

        public static implicit operator NetworkObjectReference(GameObject gameObject)
        {
            return new NetworkObjectReference(gameObject);
        }
    }
}
