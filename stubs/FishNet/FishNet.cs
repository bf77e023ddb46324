// Stand-in for the FishNet networking library (manager, server/client managers, broadcasts, network objects): plain
// in-process replacement, not FishNet's code. Nothing leaves the process: a broadcast is delivered straight back (loopback).
using System;
using System.Collections.Generic;
using FishNet.Broadcast;
using FishNet.Managing;
using FishNet.Managing.Client;
using FishNet.Managing.Server;
using FishNet.Object;
using FishNet.Transporting;
using UnityEngine;

namespace FishNet
{
    public static class InstanceFinder
    {
        // The manager that ran Awake last, else any active one in the loaded scenes.
        public static NetworkManager NetworkManager =>
            NetworkManager.Current != null ? NetworkManager.Current : UnityEngine.Object.FindObjectOfType<NetworkManager>();
        public static ServerManager ServerManager => NetworkManager != null ? NetworkManager.ServerManager : null;
        public static bool IsServer => NetworkManager != null && NetworkManager.IsServer;
        public static bool IsClient => NetworkManager != null && NetworkManager.IsClient;
    }
}

namespace FishNet.Transporting
{
    public enum Channel : byte { Reliable = 0, Unreliable = 1 }
}

namespace FishNet.Broadcast
{
    public interface IBroadcast { }
}

namespace FishNet.Managing
{
    // The host gives it its roles: a lobby host is server and client, a joined player only client.
    public class NetworkManager : MonoBehaviour
    {
        internal static NetworkManager Current;
        private ServerManager _server;
        private ClientManager _client;

        public bool IsServer { get; set; }
        public bool IsClient { get; set; }
        public ServerManager ServerManager => _server ??= new ServerManager(this);
        public ClientManager ClientManager => _client ??= new ClientManager(this);

        private void Awake() => Current = this;
    }
}

namespace FishNet.Managing.Client
{
    public sealed class ClientManager
    {
        private readonly Dictionary<Type, List<Delegate>> _handlers = new Dictionary<Type, List<Delegate>>();
        public NetworkManager NetworkManager { get; }

        internal ClientManager(NetworkManager manager) => NetworkManager = manager;

        public void RegisterBroadcast<T>(Action<T> handler) where T : struct, IBroadcast
        {
            if (!_handlers.TryGetValue(typeof(T), out var list)) _handlers[typeof(T)] = list = new List<Delegate>();
            list.Add(handler);
        }

        internal void Receive<T>(T message)
        {
            if (!_handlers.TryGetValue(typeof(T), out var list)) return;
            foreach (Action<T> handler in list.ToArray()) handler(message);
        }
    }
}

namespace FishNet.Managing.Server
{
    public sealed class ServerManager
    {
        public NetworkManager NetworkManager { get; }

        internal ServerManager(NetworkManager manager) => NetworkManager = manager;

        // Loopback: the message reaches the handlers of this manager's own client side when it is a client.
        public void Broadcast<T>(T message, bool requireAuthenticated = true, Channel channel = Channel.Reliable) where T : struct, IBroadcast
        {
            if (NetworkManager != null && NetworkManager.IsClient) NetworkManager.ClientManager.Receive(message);
        }

        // A game object without a NetworkObject gets one, as every spawned object needs it.
        public void Spawn(GameObject go)
        {
            var nob = go.GetComponent<NetworkObject>();
            Spawn(nob != null ? nob : go.AddComponent<NetworkObject>());
        }

        public void Spawn(NetworkObject nob)
        {
            if (nob == null || nob.IsSpawned) return;
            nob.SpawnedId = nob.GetInstanceID();
            var behaviours = nob.GetComponentsInChildren<NetworkBehaviour>(true);
            if (NetworkManager.IsServer) foreach (var b in behaviours) b.OnStartServer();
            if (NetworkManager.IsClient) foreach (var b in behaviours) b.OnStartClient();
        }
    }
}

namespace FishNet.Object
{
    public class NetworkObject : MonoBehaviour
    {
        // Spawn state is tied to the instance id, so an Instantiate copy of a spawned object starts unspawned.
        internal int SpawnedId;

        public bool IsSpawned => this != null && SpawnedId != 0 && SpawnedId == GetInstanceID();
        // Set by the host for objects placed in a map rather than spawned at run time.
        public bool IsSceneObject { get; set; }
        // Set by the host on the local player's objects.
        public bool IsOwner { get; set; }

        public void Despawn()
        {
            if (this == null) return;
            if (IsSpawned && InstanceFinder.IsClient)
                foreach (var b in GetComponentsInChildren<NetworkBehaviour>(true)) b.OnStopClient();
            SpawnedId = 0;
            Destroy(gameObject);
        }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();

        // Read from the NetworkObject; setting it adds one when missing.
        public bool IsOwner
        {
            get => NetworkObject is { } nob && nob != null && nob.IsOwner;
            set
            {
                var nob = NetworkObject;
                (nob != null ? nob : gameObject.AddComponent<NetworkObject>()).IsOwner = value;
            }
        }

        public bool IsSpawned => NetworkObject is { } nob && nob != null && nob.IsSpawned;

        public virtual void OnStartServer() { }
        public virtual void OnStartClient() { }
        public virtual void OnStopClient() { }

        public void Despawn()
        {
            var nob = NetworkObject;
            if (nob != null) nob.Despawn();
            else Destroy(gameObject);
        }
    }
}
