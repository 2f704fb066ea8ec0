// Stand-in for Unity Netcode: one process is the host, so an RPC method runs at once where it is
// called, and a network variable is the value itself.
using System;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager Singleton { get; private set; }
        public bool IsListening { get; private set; }
        public bool IsServer { get; private set; }
        public ulong LocalClientId { get; private set; }

        public bool StartHost()
        {
            Singleton = this;
            IsListening = IsServer = true;
            LocalClientId = 0;
            return true;
        }
    }

    public class NetworkObject : MonoBehaviour
    {
        public ulong OwnerClientId { get; private set; }
        public bool IsSpawned { get; private set; }

        /// <summary>
        /// Any caller may change ownership here, spawned or not; in Unity Netcode only the server
        /// may, and only on a spawned object.
        /// </summary>
        public void ChangeOwnership(ulong newOwnerClientId) => OwnerClientId = newOwnerClientId;

        /// <summary>
        /// Marks the object spawned and calls OnNetworkSpawn on its behaviours without checking
        /// that a server is running, which Unity Netcode requires.
        /// </summary>
        public void Spawn()
        {
            IsSpawned = true;
            foreach (var behaviour in GetComponentsInChildren<NetworkBehaviour>(true))
            {
                behaviour.OnNetworkSpawn();
            }
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
        public bool IsServer => NetworkManager != null && NetworkManager.IsServer;
        public bool IsOwner => NetworkManager != null && NetworkObject != null && NetworkObject.OwnerClientId == NetworkManager.LocalClientId;

        public virtual void OnNetworkSpawn()
        {
        }
    }

    public class NetworkVariable<T>
    {
        public NetworkVariable(T value = default)
        {
            Value = value;
        }

        public T Value { get; set; }
    }

    public struct NetworkObjectReference
    {
        private NetworkObject networkObject;

        public static implicit operator NetworkObjectReference(NetworkObject obj) => new NetworkObjectReference { networkObject = obj };

        public bool TryGet(out NetworkObject obj)
        {
            obj = networkObject != null && networkObject.IsSpawned ? networkObject : null;
            return obj != null;
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ServerRpcAttribute : Attribute
    {
        public bool RequireOwnership { get; set; } = true;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ClientRpcAttribute : Attribute
    {
    }
}
