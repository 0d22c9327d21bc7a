// Stand-in for Unity Netcode for GameObjects in one process: this process is one machine, host or client; named messages are recorded (CustomMessagingManager.Sent) and handed in by the host (CustomMessagingManager.Deliver); buffers really write and read bytes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    // Shared by the copies of a writer or reader, as the real structs share their native buffer.
    internal sealed class ByteBuffer
    {
        internal byte[] data;
        internal int pos, length, max;
    }

    public struct FastBufferWriter : IDisposable
    {
        ByteBuffer _b;
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            _b = new ByteBuffer { data = new byte[Math.Max(0, size)], max = Math.Max(size, maxSize) };
        }
        public bool IsInitialized => _b != null && _b.data != null;
        public int Position => _b.pos;
        public int Length => Math.Max(_b.length, _b.pos);

        bool Room(int bytes, bool throwing)
        {
            int need = _b.pos + bytes;
            if (need <= _b.data.Length) return true;
            if (need > _b.max)
            {
                if (throwing) throw new OverflowException("Writing past the end of the buffer");
                return false;
            }
            Array.Resize(ref _b.data, Math.Min(_b.max, Math.Max(need, _b.data.Length * 2)));
            return true;
        }
        public void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            int n = Unsafe.SizeOf<T>();
            Room(n, true);
            Unsafe.WriteUnaligned(ref _b.data[_b.pos], value);
            _b.pos += n;
        }
        public void WriteValue<T>(in T value) where T : unmanaged => WriteValueSafe(value);
        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            WriteValueSafe((uint)s.Length);
            foreach (var ch in s) { if (oneByteChars) WriteValueSafe((byte)ch); else WriteValueSafe((ushort)ch); }
        }
        public void WriteValueSafe<T>(T[] array) where T : unmanaged
        {
            WriteValueSafe(array.Length);
            foreach (var v in array) WriteValueSafe(v);
        }
        public byte[] ToArray() { var a = new byte[Length]; Array.Copy(_b.data, a, a.Length); return a; }
        public void Dispose() { if (_b != null) _b.data = null; }
    }

    public struct FastBufferReader : IDisposable
    {
        ByteBuffer _b;
        public FastBufferReader(byte[] buffer, Allocator copyAllocator, int length = -1, int offset = 0)
        {
            int n = length < 0 ? buffer.Length - offset : length;
            var copy = new byte[n];
            Array.Copy(buffer, offset, copy, 0, n);
            _b = new ByteBuffer { data = copy, length = n, max = n };
        }
        public FastBufferReader(FastBufferWriter writer, Allocator copyAllocator, int length = -1, int offset = 0)
            : this(writer.ToArray(), copyAllocator, length, offset) { }
        public bool IsInitialized => _b != null && _b.data != null;
        public int Position => _b.pos;
        public int Length => _b.length;

        void Need(int bytes) { if (_b.pos + bytes > _b.length) throw new OverflowException("Reading past the end of the buffer"); }
        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            int n = Unsafe.SizeOf<T>();
            Need(n);
            value = Unsafe.ReadUnaligned<T>(ref _b.data[_b.pos]);
            _b.pos += n;
        }
        public void ReadValue<T>(out T value) where T : unmanaged => ReadValueSafe(out value);
        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            ReadValueSafe(out uint n);
            var sb = new StringBuilder();
            for (uint i = 0; i < n; i++)
            {
                if (oneByteChars) { ReadValueSafe(out byte b); sb.Append((char)b); }
                else { ReadValueSafe(out ushort c); sb.Append((char)c); }
            }
            s = sb.ToString();
        }
        public void ReadValueSafe<T>(out T[] array) where T : unmanaged
        {
            ReadValueSafe(out int n);
            if (n < 0 || (long)n * Unsafe.SizeOf<T>() > _b.length - _b.pos) throw new OverflowException("Reading past the end of the buffer");
            array = new T[n];
            for (int i = 0; i < n; i++) ReadValueSafe(out array[i]);
        }
        public byte[] ToArray() { var a = new byte[_b.length]; Array.Copy(_b.data, a, a.Length); return a; }
        public void Dispose() { if (_b != null) _b.data = null; }
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        public sealed class SentMessage
        {
            public string Name;
            public ulong[] To;
            public byte[] Bytes;
            public NetworkDelivery Delivery;
            public override string ToString() => Name + " -> " + string.Join(",", To) + " (" + Bytes.Length + " bytes, " + Delivery + ")";
        }

        readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        // Every named message sent from this machine, in order.
        public readonly List<SentMessage> Sent = new List<SentMessage>();
        readonly NetworkManager _manager;
        internal CustomMessagingManager(NetworkManager manager) { _manager = manager; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => _handlers[name] = callback;
        public void UnregisterNamedMessageHandler(string name) => _handlers.Remove(name);

        /// <summary>
        /// Nothing is sent, and no handler runs on any machine. The writer's bytes up to its Length
        /// are copied into Sent at this call, so later writes to the same writer do not change what
        /// was recorded. Sending while not listening throws InvalidOperationException.
        /// </summary>
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
            => Record(messageName, new[] { clientId }, messageStream, networkDelivery);
        public void SendNamedMessage(string messageName, IReadOnlyList<ulong> clientIds, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
            => Record(messageName, clientIds.ToArray(), messageStream, networkDelivery);

        void Record(string name, ulong[] to, FastBufferWriter w, NetworkDelivery delivery)
        {
            if (!_manager.IsListening) throw new InvalidOperationException("The NetworkManager is not listening.");
            Sent.Add(new SentMessage { Name = name, To = to, Bytes = w.ToArray(), Delivery = delivery });
        }

        // Host side: hands a named message to its registered handler as if it came from the sender.
        // Returns false when nothing is registered under the name.
        public bool Deliver(string messageName, ulong senderClientId, byte[] bytes)
        {
            if (!_handlers.TryGetValue(messageName, out var h)) return false;
            var r = new FastBufferReader(bytes ?? new byte[0], Allocator.Temp);
            try { h(senderClientId, r); }
            finally { r.Dispose(); }
            return true;
        }
    }

    public class NetworkPrefab { public GameObject Prefab; }

    public class NetworkPrefabs
    {
        readonly List<NetworkPrefab> _list = new List<NetworkPrefab>();
        public IReadOnlyList<NetworkPrefab> Prefabs => _list;
        public void Add(NetworkPrefab prefab) => _list.Add(prefab);
        public bool Contains(GameObject prefab) => _list.Any(p => p.Prefab == prefab);
        public void Remove(GameObject prefab) => _list.RemoveAll(p => p.Prefab == prefab);
    }

    public class NetworkConfig { public NetworkPrefabs Prefabs = new NetworkPrefabs(); }

    public class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
        internal ulong next = 1;
    }


    // The host program starts a session with StartHost() or StartClient(id), lets remote clients join a
    // host with AddRemoteClient(id), and ends it with Shutdown().
    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }
        public static event Action<NetworkManager> OnInstantiated;

        public NetworkConfig NetworkConfig = new NetworkConfig();
        public bool IsServer { get; private set; }
        public bool IsHost { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsListening { get; private set; }
        public bool IsConnectedClient { get; private set; }
        public ulong LocalClientId { get; private set; }
        readonly List<ulong> _ids = new List<ulong>();
        public IReadOnlyList<ulong> ConnectedClientsIds => _ids;
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public NetworkSpawnManager SpawnManager { get; private set; } = new NetworkSpawnManager();

        void Awake()
        {
            if (Singleton == null) Singleton = this;
            OnInstantiated?.Invoke(this);
        }

        void OnDestroy()
        {
            if (Singleton == this) Singleton = null;
        }

        void Begin(bool server, ulong id)
        {
            if (IsListening) Shutdown();
            Singleton = this;
            IsServer = IsHost = server;
            IsClient = IsListening = IsConnectedClient = true;
            LocalClientId = id;
            CustomMessagingManager = new CustomMessagingManager(this);
            SpawnManager = new NetworkSpawnManager();
        }

        void Join(ulong id)
        {
            if (_ids.Contains(id)) return;
            _ids.Add(id);
        }

        /// <summary>
        /// This always returns true, where the real StartHost returns false when the start fails.
        /// The host is listed in ConnectedClientsIds under ServerClientId.
        /// </summary>
        public bool StartHost()
        {
            Begin(true, ServerClientId);
            Join(ServerClientId);
            return true;
        }

        public bool StartClient() => StartClient(1);
        /// <summary>
        /// The real library has no overload that takes an id. Here the client is connected as soon
        /// as this returns, with IsConnectedClient already true and the server and itself in
        /// ConnectedClientsIds. In Netcode a client counts as connected only after the server has
        /// approved it.
        /// </summary>
        public bool StartClient(ulong localClientId)
        {
            Begin(false, localClientId);
            Join(ServerClientId);
            Join(localClientId);
            return true;
        }

        public void AddRemoteClient(ulong clientId) => Join(clientId);
        public void RemoveRemoteClient(ulong clientId) => _ids.Remove(clientId);

        public void Shutdown(bool discardMessageQueue = false)
        {
            IsServer = IsHost = IsClient = IsListening = IsConnectedClient = false;
            _ids.Clear();
            CustomMessagingManager = null;
            foreach (var o in SpawnManager.SpawnedObjects.Values.ToList()) if (o != null) o.IsSpawned = false;
            SpawnManager.SpawnedObjects.Clear();
        }

        public void AddNetworkPrefab(GameObject prefab) { if (!NetworkConfig.Prefabs.Contains(prefab)) NetworkConfig.Prefabs.Add(new NetworkPrefab { Prefab = prefab }); }
    }

    public sealed class NetworkObject : MonoBehaviour
    {
        [SerializeField] internal uint GlobalObjectIdHash;
        public ulong NetworkObjectId { get; internal set; }
        public ulong OwnerClientId { get; internal set; }
        public bool IsSpawned { get; internal set; }
        public bool IsOwner => NetworkManager.Singleton != null && NetworkManager.Singleton.IsListening && OwnerClientId == NetworkManager.Singleton.LocalClientId;

        // Takes the next id of this machine's session and joins SpawnedObjects.
        public void Spawn(bool destroyWithScene = false)
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsListening) throw new InvalidOperationException("NetworkManager is not listening, start a server or host before spawning objects");
            if (IsSpawned) return;
            NetworkObjectId = nm.SpawnManager.next++;
            IsSpawned = true;
            nm.SpawnManager.SpawnedObjects[NetworkObjectId] = this;
            foreach (var b in GetComponentsInChildren<NetworkBehaviour>(true)) b.OnNetworkSpawn();
        }
        /// <summary>
        /// The new owner is set with no check, even on a client or for an object that is not
        /// spawned. Netcode allows this only on the server and only for spawned objects, and throws
        /// otherwise.
        /// </summary>
        public void ChangeOwnership(ulong newOwnerClientId) => OwnerClientId = newOwnerClientId;
        void OnDestroy()
        {
            var nm = NetworkManager.Singleton;
            if (IsSpawned && nm != null && nm.SpawnManager.SpawnedObjects.TryGetValue(NetworkObjectId, out var o) && o == this)
                nm.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
        }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>(true);
        public bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
        public bool IsHost => NetworkManager.Singleton != null && NetworkManager.Singleton.IsHost;
        public bool IsClient => NetworkManager.Singleton != null && NetworkManager.Singleton.IsClient;
        public bool IsOwner { get { var o = NetworkObject; return o != null ? o.IsOwner : IsServer; } }
        public bool IsSpawned { get { var o = NetworkObject; return o != null && o.IsSpawned; } }
        public ulong NetworkObjectId { get { var o = NetworkObject; return o != null ? o.NetworkObjectId : 0; } }
        public ulong OwnerClientId { get { var o = NetworkObject; return o != null ? o.OwnerClientId : 0; } }
        public virtual void OnNetworkSpawn() { }
        public virtual void OnDestroy() { }
    }

    public struct NetworkObjectReference : IEquatable<NetworkObjectReference>
    {
        ulong _id;
        public ulong NetworkObjectId { get => _id; set => _id = value; }
        public NetworkObjectReference(NetworkObject networkObject)
        {
            if (networkObject == null) throw new ArgumentNullException(nameof(networkObject));
            if (!networkObject.IsSpawned) throw new ArgumentException("NetworkObjectReference can only be created from spawned NetworkObjects.");
            _id = networkObject.NetworkObjectId;
        }
        public NetworkObjectReference(GameObject gameObject) : this(gameObject != null ? gameObject.GetComponent<NetworkObject>() : null) { }
        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
        {
            networkObject = null;
            var nm = networkManager ?? NetworkManager.Singleton;
            return nm != null && nm.SpawnManager.SpawnedObjects.TryGetValue(_id, out networkObject) && networkObject != null;
        }
        public static implicit operator NetworkObjectReference(NetworkObject o) => new NetworkObjectReference(o);
        public static implicit operator NetworkObject(NetworkObjectReference r) => r.TryGet(out var o) ? o : null;
        public static implicit operator NetworkObjectReference(GameObject g) => new NetworkObjectReference(g);
        public static implicit operator GameObject(NetworkObjectReference r) => r.TryGet(out var o) ? o.gameObject : null;
        public bool Equals(NetworkObjectReference other) => _id == other._id;
        public override bool Equals(object obj) => obj is NetworkObjectReference r && r._id == _id;
        public override int GetHashCode() => _id.GetHashCode();
    }
}
