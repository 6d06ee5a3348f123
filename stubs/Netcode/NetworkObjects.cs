// Stand-in for Unity Netcode for GameObjects (Unity.Netcode): NetworkObject spawning, NetworkBehaviour, NetworkVariable,
// NetworkList and the RPC attributes. Values are local; nothing is replicated and RPC methods are plain calls.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public sealed class NetworkObject : MonoBehaviour
    {
        NetworkManager manager;
        readonly List<NetworkBehaviour> spawnedBehaviours = new List<NetworkBehaviour>();

        public ulong NetworkObjectId { get; private set; }
        public ulong OwnerClientId { get; private set; }
        public bool IsSpawned { get; private set; }
        public NetworkManager NetworkManager => manager ? manager : NetworkManager.Singleton;
        public bool IsOwner { get { var m = NetworkManager; return m && OwnerClientId == m.LocalClientId; } }

        /// <summary>
        /// Both spawn methods ignore destroyWithScene, unlike Netcode for GameObjects, which uses
        /// it to decide whether the object is destroyed when its scene unloads.
        /// </summary>
        public void Spawn(bool destroyWithScene = false) => SpawnAs(NetworkManager.ServerClientId);
        public void SpawnWithOwnership(ulong clientId, bool destroyWithScene = false) => SpawnAs(clientId);

        void SpawnAs(ulong owner)
        {
            var m = ServerManager();
            if (IsSpawned) throw new SpawnStateException("Object is already spawned");
            manager = m;
            NetworkObjectId = m.SpawnManager.NextId();
            OwnerClientId = owner;
            IsSpawned = true;
            m.SpawnManager.SpawnedObjects[NetworkObjectId] = this;
            spawnedBehaviours.Clear();
            foreach (var b in GetComponentsInChildren<NetworkBehaviour>(true))
                if (b.NetworkObject == this) spawnedBehaviours.Add(b);
            foreach (var b in spawnedBehaviours.ToArray())
            {
                try { b.OnNetworkSpawn(); }
                catch (Exception error) { Debug.LogException(error); }
            }
        }

        /// <summary>Calls OnNetworkDespawn and, when destroy is true, destroys the GameObject.</summary>
        public void Despawn(bool destroy = true)
        {
            ServerManager();
            if (!IsSpawned) throw new SpawnStateException("Object is not spawned");
            Unspawn();
            if (destroy) Destroy(gameObject);
        }

        NetworkManager ServerManager()
        {
            var m = NetworkManager;
            if (!m || !m.IsListening) throw new NotListeningException("NetworkManager is not listening, start a server or host before spawning objects");
            if (!m.IsServer) throw new NotServerException("Only server can spawn or despawn NetworkObjects");
            return m;
        }

        internal void Unspawn()
        {
            if (!IsSpawned) return;
            foreach (var b in spawnedBehaviours.ToArray())
            {
                try { b.OnNetworkDespawn(); }
                catch (Exception error) { Debug.LogException(error); }
            }
            IsSpawned = false;
            if (manager && manager.SpawnManager.SpawnedObjects.TryGetValue(NetworkObjectId, out var o) && ReferenceEquals(o, this))
                manager.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
        }

        // Destroying a spawned object despawns it.
        void OnDestroy() => Unspawn();
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        NetworkObject networkObject;
        public NetworkObject NetworkObject => networkObject ? networkObject : networkObject = GetComponentInParent<NetworkObject>();
        public NetworkManager NetworkManager { get { var o = NetworkObject; return o ? o.NetworkManager : NetworkManager.Singleton; } }
        public bool IsSpawned { get { var o = NetworkObject; return o && o.IsSpawned; } }
        public ulong OwnerClientId { get { var o = NetworkObject; return o ? o.OwnerClientId : NetworkManager.ServerClientId; } }
        public ulong NetworkObjectId { get { var o = NetworkObject; return o ? o.NetworkObjectId : 0; } }
        public bool IsOwner { get { var m = NetworkManager; return m && OwnerClientId == m.LocalClientId; } }
        public bool IsServer { get { var m = NetworkManager; return m && m.IsServer; } }
        public bool IsHost { get { var m = NetworkManager; return m && m.IsHost; } }
        public bool IsClient { get { var m = NetworkManager; return m && m.IsClient; } }

        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
    }

    public enum NetworkVariableReadPermission { Everyone, Owner }
    public enum NetworkVariableWritePermission { Server, Owner }

    public abstract class NetworkVariableBase : IDisposable
    {
        public const NetworkVariableReadPermission DefaultReadPerm = NetworkVariableReadPermission.Everyone;
        public const NetworkVariableWritePermission DefaultWritePerm = NetworkVariableWritePermission.Server;
        public readonly NetworkVariableReadPermission ReadPerm;
        public readonly NetworkVariableWritePermission WritePerm;
        protected NetworkVariableBase(NetworkVariableReadPermission readPerm = DefaultReadPerm, NetworkVariableWritePermission writePerm = DefaultWritePerm)
        {
            ReadPerm = readPerm; WritePerm = writePerm;
        }
        public virtual void Dispose() { }
        /// <summary>The copy an instantiated object gets: a variable is serialized by value, without its listeners.</summary>
        internal virtual NetworkVariableBase Copy() => (NetworkVariableBase)MemberwiseClone();
    }

    public class NetworkVariable<T> : NetworkVariableBase
    {
        public delegate void OnValueChangedDelegate(T previousValue, T newValue);
        /// <summary>Raised with the old and new value whenever Value changes.</summary>
        public OnValueChangedDelegate OnValueChanged;
        T value;

        public NetworkVariable(T value = default, NetworkVariableReadPermission readPerm = DefaultReadPerm, NetworkVariableWritePermission writePerm = DefaultWritePerm)
            : base(readPerm, writePerm) { this.value = value; }

        public virtual T Value
        {
            get => value;
            // The setter checks no write permission, unlike Netcode for GameObjects, which throws
            // when a peer without write permission sets the value of a spawned variable.
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                var previous = this.value;
                this.value = value;
                OnValueChanged?.Invoke(previous, value);
            }
        }
        public override string ToString() => value?.ToString() ?? "";
        internal override NetworkVariableBase Copy() { var copy = (NetworkVariable<T>)MemberwiseClone(); copy.OnValueChanged = null; return copy; }
    }

    /// <summary>
    /// The list raises no OnListChanged event, unlike Netcode for GameObjects, whose NetworkList
    /// reports each add, insert, remove, set and clear through that event.
    /// </summary>
    public class NetworkList<T> : NetworkVariableBase, IEnumerable<T> where T : unmanaged, IEquatable<T>
    {
        readonly List<T> items = new List<T>();

        public NetworkList() { }
        public NetworkList(IEnumerable<T> values = default, NetworkVariableReadPermission readPerm = DefaultReadPerm, NetworkVariableWritePermission writePerm = DefaultWritePerm)
            : base(readPerm, writePerm) { if (values != null) items.AddRange(values); }

        public int Count => items.Count;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public void Add(T item) => items.Add(item);
        public void Insert(int index, T item) => items.Insert(index, item);
        public bool Remove(T item) => items.Remove(item);
        public void RemoveAt(int index) => items.RemoveAt(index);
        public void Clear() => items.Clear();
        public bool Contains(T item) => items.Contains(item);
        public int IndexOf(T item) => items.IndexOf(item);
        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public enum RpcDelivery { Reliable, Unreliable }

    [AttributeUsage(AttributeTargets.Method)]
    public class ServerRpcAttribute : Attribute
    {
        /// <summary>
        /// The attribute only stores RequireOwnership and nothing enforces it. In Netcode for
        /// GameObjects, a ServerRpc that requires ownership is not run when a client that does not
        /// own the object invokes it.
        /// </summary>
        public bool RequireOwnership = true;
        public RpcDelivery Delivery = RpcDelivery.Reliable;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ClientRpcAttribute : Attribute
    {
        public RpcDelivery Delivery = RpcDelivery.Reliable;
    }
}
