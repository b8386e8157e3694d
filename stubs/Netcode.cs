// Stand-in for Unity's netcode (Unity.Netcode): a host and its clients in one process. Spawning on
// the host makes each client a copy of the same network prefab under the same id, which follows
// the host's copy; named messages carry their bytes to every client's handler. No sockets. Not the
// real netcode: written from what src/ calls. StartHost, ConnectClient, Run, Spawn and Deliver are
// the host's part.
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    public enum NetworkDelivery { Reliable }

    public class NetworkManager
    {
        public const ulong ServerClientId = 0;

        /// <summary>The peer whose code is running.</summary>
        public static NetworkManager Singleton { get; private set; }

        public bool IsServer { get; }
        public ulong LocalClientId { get; }
        public CustomMessagingManager CustomMessagingManager { get; }
        public NetworkSpawnManager SpawnManager { get; } = new NetworkSpawnManager();
        /// <summary>The host and its connected clients, in connection order.</summary>
        internal readonly List<NetworkManager> peers;
        internal ulong nextObjectId = 1;

        private NetworkManager(bool server, ulong clientId, List<NetworkManager> peers)
        {
            IsServer = server;
            LocalClientId = clientId;
            CustomMessagingManager = new CustomMessagingManager(this);
            this.peers = peers;
            peers.Add(this);
        }

        public static NetworkManager StartHost() => Singleton = new NetworkManager(true, ServerClientId, new List<NetworkManager>());

        public NetworkManager ConnectClient() => new NetworkManager(false, (ulong)peers.Count, peers);

        /// <summary>Runs code as this peer: Singleton is this peer until it returns.</summary>
        public void Run(Action action)
        {
            NetworkManager previous = Singleton;
            Singleton = this;
            try { action(); }
            finally { Singleton = previous; }
        }
    }

    public class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly NetworkManager manager;
        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager manager) => this.manager = manager;

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;

        /// <summary>From the server to every client, the host's own client too.</summary>
        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream, NetworkDelivery networkDelivery)
        {
            if (!manager.IsServer) throw new InvalidOperationException("Only the server can send to all.");
            byte[] bytes = messageStream.ToArray();
            foreach (NetworkManager peer in manager.peers.ToArray())
                peer.CustomMessagingManager.Deliver(messageName, manager.LocalClientId, bytes);
        }

        /// <summary>Hands a message that arrived from a sender to this peer's handler.</summary>
        public void Deliver(string messageName, ulong senderClientId, byte[] bytes)
        {
            if (handlers.TryGetValue(messageName, out HandleNamedMessageDelegate handler))
                manager.Run(() => handler(senderClientId, new FastBufferReader(bytes)));
        }
    }

    public sealed class FastBufferWriter : IDisposable
    {
        private readonly byte[] buffer;
        private int length;

        public FastBufferWriter(int size, Allocator allocator) => buffer = new byte[size];

        public void WriteValueSafe(in byte value) => Write(new[] { value });
        public void WriteValueSafe(in ulong value) => Write(BitConverter.GetBytes(value));

        private void Write(byte[] bytes)
        {
            if (length + bytes.Length > buffer.Length) throw new OverflowException("Writing past the end of the buffer");
            bytes.CopyTo(buffer, length);
            length += bytes.Length;
        }

        public byte[] ToArray() => buffer.AsSpan(0, length).ToArray();
        public void Dispose() { }
    }

    public sealed class FastBufferReader
    {
        private readonly byte[] buffer;
        private int position;

        public FastBufferReader(byte[] bytes) => buffer = bytes;

        public void ReadValueSafe(out byte value) => value = Read(1)[0];
        public void ReadValueSafe(out ulong value) => value = BitConverter.ToUInt64(Read(8), 0);

        private byte[] Read(int count)
        {
            if (position + count > buffer.Length) throw new OverflowException("Reading past the end of the buffer");
            position += count;
            return buffer.AsSpan(position - count, count).ToArray();
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public bool IsServer => gameObject.peer != null && gameObject.peer.IsServer;
        public NetworkObject NetworkObject => GetComponent<NetworkObject>();
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;
    }

    public class NetworkObject : MonoBehaviour
    {
        /// <summary>The network prefab this object was made from.</summary>
        [NonSerialized] internal GameObject prefab;
        /// <summary>On a client's copy: the host's object it follows.</summary>
        [NonSerialized] private NetworkObject hostObject;
        [NonSerialized] private readonly List<NetworkObject> clientCopies = new List<NetworkObject>();

        [field: NonSerialized] public ulong NetworkObjectId { get; private set; }
        [field: NonSerialized] public bool IsSpawned { get; private set; }

        /// <summary>On the host: registers the object and makes each client's copy.</summary>
        public void Spawn()
        {
            NetworkManager host = gameObject.peer;
            NetworkObjectId = host.nextObjectId++;
            IsSpawned = true;
            host.SpawnManager.SpawnedObjects[NetworkObjectId] = this;
            foreach (NetworkManager client in host.peers)
                if (client != host)
                    client.Run(() =>
                    {
                        var copy = Instantiate(prefab, transform.position, transform.rotation, null).GetComponent<NetworkObject>();
                        copy.NetworkObjectId = NetworkObjectId;
                        copy.IsSpawned = true;
                        copy.hostObject = this;
                        client.SpawnManager.SpawnedObjects[NetworkObjectId] = copy;
                        clientCopies.Add(copy);
                    });
        }

        public void Despawn(bool destroy = true)
        {
            IsSpawned = false;
            gameObject.peer.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
            foreach (NetworkObject copy in clientCopies) copy.Despawn(destroy);
            if (destroy) Destroy(gameObject);
        }

        private void Update()
        {
            if (hostObject != null)
            {
                transform.position = hostObject.transform.position;
                transform.rotation = hostObject.transform.rotation;
            }
        }
    }
}
