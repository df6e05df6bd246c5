/*
 * Carries named messages whose payload is a network object id and a Vector3. On a client, Send
 * goes to the server. The server's handler applies the message and rebroadcasts it to the other
 * clients, which only apply it. A server sending directly applies locally and broadcasts. Handlers
 * added with On are bound to the CustomMessagingManager by RegisterAll, which needs the manager to
 * exist. Messages for an unknown name or an id that isn't spawned are dropped.
 */
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace LootMod;

// Named messages through the CustomMessagingManager. Clients send up,
// server applies and broadcasts down so everyone matches.
internal static class ItemNet
{
    static readonly Dictionary<string, Action<NetworkObject, Vector3>> handlers = new();

    internal static void On(string msg, Action<NetworkObject, Vector3> handler)
    {
        // Registering the same name again replaces the earlier handler.
        handlers[msg] = handler; // re-registered each connect
    }

    internal static void RegisterAll()
    {
        var nm = NetworkManager.Singleton;
        if (nm == null || nm.CustomMessagingManager == null) return;
        foreach (var kv in handlers)
        {
            string msg = kv.Key;
            // Unregistering first lets RegisterAll run again without leaving a stale binding.
            nm.CustomMessagingManager.UnregisterNamedMessageHandler(msg);
            nm.CustomMessagingManager.RegisterNamedMessageHandler(msg,
                (sender, r) =>
                {
                    r.ReadValueSafe(out ulong id);
                    r.ReadValueSafe(out Vector3 v);
                    // The server applies and relays through Broadcast, which runs the handler
                    // locally first.
                    if (NetworkManager.Singleton.IsServer) Broadcast(msg, id, v);
                    else Run(msg, id, v);
                });
        }
    }

    internal static void Send(string msg, NetworkObject no, Vector3 v)
    {
        var nm = NetworkManager.Singleton;
        if (nm == null || no == null) return;
        // The server does not message itself. It applies and broadcasts directly.
        if (nm.IsServer) { Broadcast(msg, no.NetworkObjectId, v); return; }
        using var w = Writer(no.NetworkObjectId, v);
        nm.CustomMessagingManager.SendNamedMessage(msg, NetworkManager.ServerClientId, w, NetworkDelivery.ReliableSequenced);
    }

    static FastBufferWriter Writer(ulong id, Vector3 v)
    {
        // The payload is 8 bytes of id plus 12 bytes of Vector3, well within 64.
        var w = new FastBufferWriter(64, Allocator.Temp);
        w.WriteValueSafe(in id);
        w.WriteValueSafe(in v);
        return w;
    }

    static void Broadcast(string msg, ulong id, Vector3 v)
    {
        var nm = NetworkManager.Singleton;
        Run(msg, id, v);
        // Everyone but us (already applied locally)
        var targets = new List<ulong>();
        foreach (var c in nm.ConnectedClientsIds)
            if (c != nm.LocalClientId) targets.Add(c);
        // With no remote clients, the local Run is the whole effect.
        if (targets.Count == 0) return;
        using var w = Writer(id, v);
        nm.CustomMessagingManager.SendNamedMessage(msg, targets, w, NetworkDelivery.ReliableSequenced);
    }

    static void Run(string msg, ulong id, Vector3 v)
    {
        // If either the handler or the spawned object is missing, the message is ignored.
        if (handlers.TryGetValue(msg, out var h) &&
            NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(id, out var no))
            h(no, v);
    }
}
