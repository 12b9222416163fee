/*
 * STAND-IN for Unity Netcode for GameObjects (Unity.Netcode), which no registry serves. This process
 * is always the host and the only peer: a server or client RPC is a plain method call, a network
 * variable is a value that reports its changes, Spawn gives an object its id and calls
 * OnNetworkSpawn, and Despawn calls OnNetworkDespawn and destroys it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public enum NetworkVariableReadPermission { Everyone, Owner }
    public enum NetworkVariableWritePermission { Server, Owner }

    [AttributeUsage(AttributeTargets.Method)]
    public class ServerRpcAttribute : Attribute
    {
        public bool RequireOwnership = true;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ClientRpcAttribute : Attribute { }

    public struct ServerRpcReceiveParams
    {
        public ulong SenderClientId;
    }

    public struct ServerRpcParams
    {
        public ServerRpcReceiveParams Receive;
    }

    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager Singleton { get; private set; }
        public bool IsServer { get; private set; }
        public bool IsHost { get; private set; }
        public ulong LocalClientId => 0;

        public bool StartHost()
        {
            Singleton = this;
            IsServer = IsHost = true;
            return true;
        }
    }

    public class NetworkVariable<T>
    {
        public delegate void OnValueChangedDelegate(T previousValue, T newValue);

        public OnValueChangedDelegate OnValueChanged;
        private T value;

        /// <summary>
        /// The permissions are neither kept nor checked, so any code may write Value, whereas
        /// Netcode refuses a write from a peer that lacks write permission.
        /// </summary>
        public NetworkVariable(T value = default, NetworkVariableReadPermission readPerm = NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission writePerm = NetworkVariableWritePermission.Server)
        {
            this.value = value;
        }

        public T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                T was = this.value;
                this.value = value;
                OnValueChanged?.Invoke(was, value);
            }
        }
    }

    public class NetworkObject : MonoBehaviour
    {
        internal static readonly Dictionary<ulong, NetworkObject> Spawned = new();
        private static ulong nextId = 1;

        internal uint GlobalObjectIdHash;
        [NonSerialized] private ulong id;
        [NonSerialized] private bool spawned;

        public ulong NetworkObjectId => id;
        public bool IsSpawned => spawned && this != null;

        public void Spawn(bool destroyWithScene = false)
        {
            if (spawned) return;
            id = nextId++;
            spawned = true;
            Spawned[id] = this;
            foreach (NetworkBehaviour b in GetComponentsInChildren<NetworkBehaviour>(true)) b.OnNetworkSpawn();
        }

        public void Despawn(bool destroy = true)
        {
            if (!spawned) return;
            Despawned();
            if (destroy) Destroy(gameObject);
        }

        internal void Despawned()
        {
            spawned = false;
            Spawned.Remove(id);
            foreach (NetworkBehaviour b in GetComponentsInChildren<NetworkBehaviour>(true)) b.OnNetworkDespawn();
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
        public bool IsHost => IsServer;
        public bool IsOwner => true;
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;

        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
    }

    public struct NetworkObjectReference
    {
        private readonly ulong id;

        /// <summary>
        /// A null, destroyed or unspawned object gives a reference that TryGet never resolves,
        /// because id 0 and ids already despawned are never handed out again. Netcode's constructor
        /// throws for such an object instead.
        /// </summary>
        public NetworkObjectReference(NetworkObject networkObject) { id = networkObject != null ? networkObject.NetworkObjectId : 0; }

        public static implicit operator NetworkObjectReference(NetworkObject networkObject) => new(networkObject);

        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null) =>
            NetworkObject.Spawned.TryGetValue(id, out networkObject) && networkObject != null;
    }
}
