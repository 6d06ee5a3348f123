// Stand-in for Unity Netcode for GameObjects (Unity.Netcode): NetworkManager, connected clients, the spawn table and
// named messages, simulated in one process. The local peer is a host (or a client); remote peers are simulated by the
// host program: ConnectClient/DisconnectClient, Receive for their messages, and the Sent outbox for what goes to them.
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public class NotServerException : Exception { public NotServerException(string message) : base(message) { } }
    public class NotListeningException : Exception { public NotListeningException(string message) : base(message) { } }
    public class SpawnStateException : Exception { public SpawnStateException(string message) : base(message) { } }

    public class NetworkClient
    {
        public ulong ClientId;
    }

    public class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
        ulong lastId;
        internal ulong NextId() => ++lastId;
    }

    /// <summary>A named message that left the local peer for a remote (simulated) one.</summary>
    public sealed class SentMessage
    {
        public string Name;
        public ulong Sender, Target;
        public byte[] Payload;
        public NetworkDelivery Delivery;
        /// <summary>Reads the payload as one string written with WriteValueSafe.</summary>
        public string ReadString(bool oneByteChars = false)
        {
            new FastBufferReader(Payload, Allocator.Temp).ReadValueSafe(out string s, oneByteChars);
            return s;
        }
        public override string ToString() => Name + " " + Sender + "->" + Target + " (" + Payload.Length + " bytes)";
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);
        // Largest payload a delivery other than ReliableFragmentedSequenced can carry in one packet.
        public const int UnfragmentedMaxSize = 1300;
        readonly NetworkManager manager;
        readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        internal CustomMessagingManager(NetworkManager manager) { this.manager = manager; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;
        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            var bytes = messageStream.ToArray();
            if (networkDelivery != NetworkDelivery.ReliableFragmentedSequenced && bytes.Length > UnfragmentedMaxSize)
                throw new OverflowException("Given message size (" + bytes.Length + " bytes) is greater than the maximum allowed for the selected delivery method ("
                    + UnfragmentedMaxSize + " bytes). Try using ReliableFragmentedSequenced delivery method instead.");
            if (!manager.IsListening) throw new NotListeningException("NetworkManager is not listening.");
            if (clientId == manager.LocalClientId) { Deliver(messageName, manager.LocalClientId, bytes); return; }
            // A server reaches its connected clients; a client reaches only the server. Anything else goes nowhere.
            if (manager.IsServer ? !manager.clients.ContainsKey(clientId) : clientId != NetworkManager.ServerClientId) return;
            manager.Sent.Add(new SentMessage { Name = messageName, Sender = manager.LocalClientId, Target = clientId, Payload = bytes, Delivery = networkDelivery });
        }

        // Runs the handler at once; like a message received from the transport, a handler's exception is logged.
        internal bool Deliver(string name, ulong sender, byte[] payload)
        {
            if (!handlers.TryGetValue(name, out var handler) || handler == null) return false;
            var reader = new FastBufferReader(payload, Allocator.Temp);
            try { handler(sender, reader); }
            catch (Exception error) { Debug.LogException(error); }
            finally { reader.Dispose(); }
            return true;
        }
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }

        internal readonly Dictionary<ulong, NetworkClient> clients = new Dictionary<ulong, NetworkClient>();
        readonly List<ulong> clientIds = new List<ulong>();

        public bool IsListening { get; private set; }
        public bool IsServer { get; private set; }
        public bool IsHost { get; private set; }
        public bool IsClient { get; private set; }
        public ulong LocalClientId { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public NetworkSpawnManager SpawnManager { get; } = new NetworkSpawnManager();
        public Dictionary<ulong, NetworkClient> ConnectedClients => IsServer ? clients : throw new NotServerException("ConnectedClients should only be accessed on server.");
        public IReadOnlyList<ulong> ConnectedClientsIds => IsServer ? clientIds : throw new NotServerException("ConnectedClientsIds should only be accessed on server.");

        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;

        /// <summary>Messages this peer sent to remote (simulated) peers, oldest first.</summary>
        public readonly List<SentMessage> Sent = new List<SentMessage>();

        void Awake() => Singleton = this;
        void OnDestroy()
        {
            if (IsListening) Shutdown();
            if (ReferenceEquals(Singleton, this)) Singleton = null;
        }

        public bool StartHost()
        {
            if (IsListening) { Debug.LogWarning("Cannot start host while an instance is already running."); return false; }
            Begin(0, true);
            AddClient(0);
            return true;
        }

        /// <summary>Starts as a plain client that the (simulated) server has given the id localClientId.</summary>
        public bool StartClient(ulong localClientId = 1)
        {
            if (IsListening) { Debug.LogWarning("Cannot start client while an instance is already running."); return false; }
            if (localClientId == ServerClientId) throw new ArgumentException("A client cannot have the server's id.", nameof(localClientId));
            Begin(localClientId, false);
            OnClientConnectedCallback?.Invoke(localClientId);
            return true;
        }

        void Begin(ulong localId, bool server)
        {
            Singleton = this;
            LocalClientId = localId;
            IsServer = IsHost = server;
            IsListening = IsClient = true;
            CustomMessagingManager = new CustomMessagingManager(this);
        }

        public void Shutdown()
        {
            if (!IsListening) return;
            foreach (var obj in new List<NetworkObject>(SpawnManager.SpawnedObjects.Values))
            {
                obj.Unspawn();
                if (obj) Destroy(obj.gameObject);
            }
            SpawnManager.SpawnedObjects.Clear();
            clients.Clear(); clientIds.Clear();
            IsListening = IsServer = IsHost = IsClient = false;
            CustomMessagingManager = null;
        }

        /// <summary>Host program: a simulated remote client joins; raises OnClientConnectedCallback.</summary>
        public NetworkClient ConnectClient(ulong clientId)
        {
            if (!IsListening || !IsServer) throw new NotServerException("Only a listening server accepts clients.");
            if (clients.ContainsKey(clientId)) throw new ArgumentException("Client " + clientId + " is already connected.", nameof(clientId));
            return AddClient(clientId);
        }

        NetworkClient AddClient(ulong clientId)
        {
            var client = new NetworkClient { ClientId = clientId };
            clients[clientId] = client; clientIds.Add(clientId);
            OnClientConnectedCallback?.Invoke(clientId);
            return client;
        }

        /// <summary>A remote client leaves: it is removed, OnClientDisconnectCallback is raised, then the objects it owned are despawned and destroyed.</summary>
        public void DisconnectClient(ulong clientId)
        {
            if (!IsListening || !IsServer) throw new NotServerException("Only the server can disconnect clients.");
            if (clientId == LocalClientId) throw new ArgumentException("The host cannot disconnect itself; use Shutdown.", nameof(clientId));
            if (!clients.Remove(clientId)) return;
            clientIds.Remove(clientId);
            OnClientDisconnectCallback?.Invoke(clientId);
            foreach (var obj in new List<NetworkObject>(SpawnManager.SpawnedObjects.Values))
                if (obj.OwnerClientId == clientId && obj.IsSpawned) obj.Despawn(true);
        }

        /// <summary>Host program: a named message from a remote peer arrives and goes to its handler; false if none is registered.</summary>
        public bool Receive(string name, ulong sender, byte[] payload)
        {
            if (!IsListening) throw new NotListeningException("NetworkManager is not listening.");
            if (IsServer ? sender == LocalClientId || !clients.ContainsKey(sender) : sender != ServerClientId)
                throw new ArgumentException("No connected peer " + sender + " can send to this one.", nameof(sender));
            return CustomMessagingManager.Deliver(name, sender, (byte[])payload.Clone());
        }
        public bool Receive(string name, ulong sender, FastBufferWriter payload) => Receive(name, sender, payload.ToArray());
        /// <summary>Host program: a remote peer sends one string (as WriteValueSafe writes it).</summary>
        public bool Receive(string name, ulong sender, string text)
        {
            using var writer = new FastBufferWriter(FastBufferWriter.GetWriteSize(text), Allocator.Temp);
            writer.WriteValueSafe(text);
            return Receive(name, sender, writer);
        }
    }
}
