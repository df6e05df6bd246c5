// Stand-in for Unity Netcode for GameObjects (Unity.Netcode): the network manager, spawn manager and
// named messages, over a loopback transport inside this one process.
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }

        public bool IsServer { get; private set; }
        public bool IsHost { get; private set; }
        public bool IsClient { get; private set; }
        public ulong LocalClientId { get; private set; }
        readonly List<ulong> clients = new();
        public IReadOnlyList<ulong> ConnectedClientsIds => clients;
        public NetworkSpawnManager SpawnManager { get; } = new();
        public CustomMessagingManager CustomMessagingManager { get; private set; }

        void Awake() => Singleton = this;

        // This process is the host: server and client 0.
        public bool StartHost() => Begin(ServerClientId, true, ServerClientId);

        // This process is client 1 of a host (client 0) elsewhere; for tests.
        public bool StartClient() => Begin(1, false, ServerClientId, 1);

        bool Begin(ulong local, bool server, params ulong[] connected)
        {
            LocalClientId = local;
            IsServer = IsHost = server;
            IsClient = true;
            clients.Clear();
            clients.AddRange(connected);
            CustomMessagingManager ??= new CustomMessagingManager(this);
            return true;
        }

        // Runs a delivery as the receiving peer would see it, then restores this process's view.
        internal void RunAs(ulong peer, Action action)
        {
            var (server, host, client, local) = (IsServer, IsHost, IsClient, LocalClientId);
            IsServer = IsHost = peer == ServerClientId;
            IsClient = true;
            LocalClientId = peer;
            try { action(); }
            finally { (IsServer, IsHost, IsClient, LocalClientId) = (server, host, client, local); }
        }
    }

    public class NetworkSpawnManager
    {
        public Dictionary<ulong, NetworkObject> SpawnedObjects { get; } = new();
        internal ulong nextId = 1;
    }

    public enum NetworkDelivery { ReliableSequenced }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        readonly NetworkManager manager;
        readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new();

        internal CustomMessagingManager(NetworkManager manager) => this.manager = manager;

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;

        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream,
            NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
            => SendNamedMessage(messageName, new[] { clientId }, messageStream, networkDelivery);

        // Loopback: each target's copy of the bytes goes to the handler under that name, run as that peer.
        public void SendNamedMessage(string messageName, IReadOnlyList<ulong> clientIds, FastBufferWriter messageStream,
            NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            byte[] bytes = messageStream.ToArray();
            ulong sender = manager.LocalClientId;
            foreach (ulong target in clientIds)
                if (handlers.TryGetValue(messageName, out var handler))
                    manager.RunAs(target, () => handler(sender, new FastBufferReader(bytes, Allocator.Temp)));
        }
    }
}
