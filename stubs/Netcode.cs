// Stand-in for Netcode for GameObjects, as one machine sees it: a NetworkManager started as host
// or client, named messages that are recorded when sent and handed to their handler when the host
// side delivers one from another machine, joins that run the approval callback, and spawned objects.
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public class NetworkConfig
    {
        public byte[] ConnectionData = new byte[0];
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        public static NetworkManager Singleton { get; private set; }

        public NetworkConfig NetworkConfig { get; } = new NetworkConfig();
        public bool IsServer { get; private set; }
        public bool IsListening { get; private set; }
        public ulong LocalClientId { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public NetworkSpawnManager SpawnManager { get; } = new NetworkSpawnManager();
        public List<ulong> ConnectedClientsIds { get; } = new List<ulong>();
        /// <summary>The host side: each client removed by DisconnectClient, with the reason given.</summary>
        public List<(ulong ClientId, string Reason)> Removed { get; } = new List<(ulong, string)>();

        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;
        public Action<ConnectionApprovalRequest, ConnectionApprovalResponse> ConnectionApprovalCallback;

        private void Awake() => Singleton = this;

        public bool StartHost()
        {
            Listen(true, ServerClientId);
            // The host's own client is added without raising OnClientConnectedCallback here,
            // unlike Netcode, whose StartHost raises it for the host's id.
            ConnectedClientsIds.Add(ServerClientId);
            return true;
        }

        /// <summary>Joins a host; the id is the one the host gives this client.</summary>
        public bool StartClient(ulong clientId = 1)
        {
            Listen(false, clientId);
            return true;
        }

        private void Listen(bool server, ulong clientId)
        {
            IsServer = server;
            IsListening = true;
            LocalClientId = clientId;
            CustomMessagingManager = new CustomMessagingManager();
        }

        /// <summary>The host side: a client asks to join with its connection data; the approval
        /// callback decides, and an approved client is connected.</summary>
        public ConnectionApprovalResponse ConnectClient(ulong clientId, byte[] payload)
        {
            var response = new ConnectionApprovalResponse { Approved = true, CreatePlayerObject = true };
            if (ConnectionApprovalCallback != null)
            {
                response.Approved = false;
                ConnectionApprovalCallback(new ConnectionApprovalRequest { ClientNetworkId = clientId, Payload = payload }, response);
            }
            if (response.Approved)
            {
                ConnectedClientsIds.Add(clientId);
                OnClientConnectedCallback?.Invoke(clientId);
            }
            return response;
        }

        public void DisconnectClient(ulong clientId, string reason)
        {
            Removed.Add((clientId, reason));
            ClientLeft(clientId);
        }

        /// <summary>The host side: a client's connection ends.</summary>
        public void ClientLeft(ulong clientId)
        {
            if (ConnectedClientsIds.Remove(clientId))
                OnClientDisconnectCallback?.Invoke(clientId);
        }

        public void Shutdown(bool discardMessageQueue = false)
        {
            IsListening = false;
            IsServer = false;
            ConnectedClientsIds.Clear();
        }

        public struct ConnectionApprovalRequest
        {
            public byte[] Payload;
            public ulong ClientNetworkId;
        }

        public class ConnectionApprovalResponse
        {
            public bool Approved;
            public bool CreatePlayerObject;
            public string Reason;
        }
    }

    public class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
    }

    public class NetworkObject : MonoBehaviour
    {
        private static ulong lastId;

        public ulong NetworkObjectId { get; private set; }

        public void Spawn()
        {
            // Spawning here needs no listening server; Netcode's Spawn throws when the
            // NetworkManager is not listening or is not the server.
            NetworkObjectId = ++lastId;
            NetworkManager.Singleton.SpawnManager.SpawnedObjects[NetworkObjectId] = this;
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public ulong NetworkObjectId => GetComponent<NetworkObject>().NetworkObjectId;
    }

    /// <summary>A message as it left this machine: its name, to whom (null: everyone) and its bytes.</summary>
    public record SentMessage(string Name, ulong? To, byte[] Bytes);

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        public List<SentMessage> Sent { get; } = new List<SentMessage>();

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;

        /// <summary>
        /// Both sends only record the message in Sent and ignore the delivery mode; nothing reaches
        /// another machine, unlike Netcode, which hands the message to the transport.
        /// </summary>
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream,
            NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
            => Sent.Add(new SentMessage(messageName, clientId, messageStream.ToArray()));

        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream,
            NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
            => Sent.Add(new SentMessage(messageName, null, messageStream.ToArray()));

        /// <summary>The host side: a message arrives from another machine; false when no handler
        /// has that name.</summary>
        public bool Receive(string messageName, ulong senderClientId, byte[] bytes)
        {
            if (!handlers.TryGetValue(messageName, out HandleNamedMessageDelegate handler)) return false;
            handler(senderClientId, new FastBufferReader(bytes));
            return true;
        }
    }

    public sealed class FastBufferWriter : IDisposable
    {
        private readonly List<byte> bytes = new List<byte>();
        private readonly int maxSize;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
            => this.maxSize = Math.Max(size, maxSize);

        public void WriteValueSafe(in int value) => Write(BitConverter.GetBytes(value));
        public void WriteValueSafe(in ulong value) => Write(BitConverter.GetBytes(value));
        public void WriteValueSafe(in float value) => Write(BitConverter.GetBytes(value));

        private void Write(byte[] value)
        {
            if (bytes.Count + value.Length > maxSize) throw new OverflowException("Writing past the end of the buffer.");
            bytes.AddRange(value);
        }

        public byte[] ToArray() => bytes.ToArray();

        public void Dispose() { }
    }

    public sealed class FastBufferReader
    {
        private readonly byte[] bytes;
        private int position;

        public FastBufferReader(byte[] bytes) => this.bytes = bytes;

        public void ReadValueSafe(out int value) => value = BitConverter.ToInt32(Take(4), 0);
        public void ReadValueSafe(out ulong value) => value = BitConverter.ToUInt64(Take(8), 0);
        public void ReadValueSafe(out float value) => value = BitConverter.ToSingle(Take(4), 0);

        private byte[] Take(int count)
        {
            if (position + count > bytes.Length) throw new OverflowException("Reading past the end of the buffer.");
            var part = new byte[count];
            Array.Copy(bytes, position, part, 0, count);
            position += count;
            return part;
        }
    }
}
