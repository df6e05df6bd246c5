// Stand-in for Unity Netcode for GameObjects (Unity.Netcode): network objects, behaviours and references.
using System;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkObject : MonoBehaviour
    {
        public bool AutoObjectParentSync = true;
        public ulong NetworkObjectId { get; private set; }
        public bool IsSpawned { get; private set; }
        public ulong OwnerClientId { get; private set; }
        NetworkSpawnManager spawnedIn;

        /// <summary>
        /// Netcode lets only the server spawn and throws on a client. This stub spawns from any
        /// peer, ignores destroyWithScene and only assigns the next id and registers the object.
        /// </summary>
        public void Spawn(bool destroyWithScene = false)
        {
            if (IsSpawned) throw new InvalidOperationException($"{name} is already spawned");
            spawnedIn = NetworkManager.Singleton.SpawnManager;
            NetworkObjectId = spawnedIn.nextId++;
            IsSpawned = true;
            spawnedIn.SpawnedObjects[NetworkObjectId] = this;
        }

        /// <summary>
        /// There is no server or spawned check here, unlike Netcode, which throws when a client or
        /// an unspawned object changes ownership.
        /// </summary>
        public void ChangeOwnership(ulong newOwnerClientId) => OwnerClientId = newOwnerClientId;


        void OnDestroy() => Leave();

        void Leave()
        {
            if (!IsSpawned) return;
            spawnedIn.SpawnedObjects.Remove(NetworkObjectId);
            IsSpawned = false;
        }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        NetworkObject networkObject;
        public NetworkObject NetworkObject => networkObject ? networkObject : (networkObject = GetComponentInParent<NetworkObject>(true));
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public ulong NetworkObjectId => NetworkObject.NetworkObjectId;
        public bool IsSpawned => NetworkObject && NetworkObject.IsSpawned;
        public bool IsServer => NetworkManager && NetworkManager.IsServer;
        public bool IsOwner => NetworkObject && NetworkManager && NetworkObject.OwnerClientId == NetworkManager.LocalClientId;
    }

    public struct NetworkObjectReference
    {
        public ulong NetworkObjectId { get; set; }

        public NetworkObjectReference(NetworkObject networkObject)
        {
            if (networkObject == null) throw new ArgumentNullException(nameof(networkObject));
            if (!networkObject.IsSpawned) throw new ArgumentException($"{networkObject.name} is not spawned", nameof(networkObject));
            NetworkObjectId = networkObject.NetworkObjectId;
        }

        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
        {
            if (networkManager == null) networkManager = NetworkManager.Singleton;
            networkObject = null;
            return networkManager != null && networkManager.SpawnManager.SpawnedObjects.TryGetValue(NetworkObjectId, out networkObject);
        }

        public static implicit operator NetworkObjectReference(NetworkObject networkObject) => new(networkObject);
    }
}
