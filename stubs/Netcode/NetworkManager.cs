// Stand-in for Unity Netcode's NetworkManager and CustomMessagingManager: named messages over loopback TCP.
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    // Sockets are read on background threads; every callback and handler runs from Update on the main thread.
    [DefaultExecutionOrder(-1000)]
    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        static NetworkManager singleton;
        public static NetworkManager Singleton => singleton ? singleton : null;

        // Settings given by the host: the address to listen on (host) or connect to (client), and the port.
        // A host on port 0 gets a free port, written back to Port once listening.
        public string Address;
        /// <summary>
        /// Unity Netcode's NetworkManager has no address or port fields; they live in the transport
        /// component's connection data.
        /// </summary>
        public int Port;

        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsHost { get; private set; }
        public bool IsListening { get; private set; }
        public ulong LocalClientId { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public event Action<ulong> OnClientConnectedCallback, OnClientDisconnectCallback;
        // Server side only (the host's own id 0 included); empty on a client.
        public IReadOnlyList<ulong> ConnectedClientsIds => ids;
        /// <summary>
        /// On a client this returns an empty dictionary. Unity Netcode throws instead when
        /// ConnectedClients is read anywhere but on the server.
        /// </summary>
        public IReadOnlyDictionary<ulong, NetworkClient> ConnectedClients => clients;

        readonly List<ulong> ids = new List<ulong>();
        readonly Dictionary<ulong, NetworkClient> clients = new Dictionary<ulong, NetworkClient>();
        Session session;

        const byte Hello = 0, Message = 1;
        enum Kind { Connected, Disconnected, Message }
        sealed class Peer { public TcpClient Tcp; public NetworkStream Stream; public ulong Id; }
        sealed class Session
        {
            public readonly ConcurrentQueue<(Kind Kind, ulong Id, string Name, byte[] Data)> Queue = new ConcurrentQueue<(Kind, ulong, string, byte[])>();
            public readonly ConcurrentDictionary<ulong, Peer> Peers = new ConcurrentDictionary<ulong, Peer>(); // a client's only peer is the server (0)
            public TcpListener Listener;
            public bool Server;
            public ulong LocalId;
            public long NextId;
            public volatile bool Closed;
        }

        void Awake() { if (!singleton) singleton = this; }
        void OnEnable() { if (!singleton) singleton = this; }
        void OnDestroy()
        {
            Shutdown();
            if (ReferenceEquals(singleton, this)) singleton = null;
        }

        public bool StartHost()
        {
            if (IsListening || !HasAddress()) return false;
            var s = new Session { Server = true };
            try
            {
                s.Listener = new TcpListener(IPAddress.TryParse(Address, out var ip) ? ip : Dns.GetHostAddresses(Address)[0], Port);
                s.Listener.Start();
            }
            catch (Exception e) { Debug.LogError("NetworkManager: cannot listen on " + Address + ":" + Port + ": " + e.Message); return false; }
            Port = ((IPEndPoint)s.Listener.LocalEndpoint).Port;
            Begin(s, true);
            ids.Add(ServerClientId);
            clients[ServerClientId] = new NetworkClient(ServerClientId);
            s.Queue.Enqueue((Kind.Connected, ServerClientId, null, null));
            new Thread(() => AcceptLoop(s)) { IsBackground = true, Name = "NetworkManager accept" }.Start();
            return true;
        }

        // Connects and waits for the server to assign this client's id, so LocalClientId is known on return.
        public bool StartClient()
        {
            // Unlike Unity Netcode, where StartClient returns at once and the connection completes
            // later, this call blocks until the id frame arrives. That read times out after ten
            // seconds.
            if (IsListening || !HasAddress()) return false;
            var tcp = new TcpClient { NoDelay = true };
            var server = new Peer { Tcp = tcp, Id = ServerClientId };
            ulong id;
            try
            {
                tcp.Connect(Address, Port);
                tcp.ReceiveTimeout = 10000;
                server.Stream = tcp.GetStream();
                var hello = ReadFrame(server.Stream);
                if (hello.Kind != Hello) throw new IOException("unexpected first frame");
                id = BinaryPrimitives.ReadUInt64LittleEndian(hello.Data);
                tcp.ReceiveTimeout = 0;
            }
            catch (Exception e) { tcp.Close(); Debug.LogError("NetworkManager: cannot connect to " + Address + ":" + Port + ": " + e.Message); return false; }
            var s = new Session { LocalId = id };
            s.Peers[ServerClientId] = server;
            Begin(s, false);
            LocalClientId = id;
            s.Queue.Enqueue((Kind.Connected, id, null, null));
            new Thread(() => ReadLoop(s, server)) { IsBackground = true, Name = "NetworkManager client" }.Start();
            return true;
        }

        public void Shutdown()
        {
            var s = session;
            session = null;
            if (s != null)
            {
                s.Closed = true;
                s.Listener?.Stop();
                foreach (var peer in s.Peers.Values) peer.Tcp.Close();
            }
            IsServer = IsClient = IsHost = IsListening = false;
            LocalClientId = 0;
            ids.Clear();
            clients.Clear();
            CustomMessagingManager = null;
        }

        bool HasAddress()
        {
            if (!string.IsNullOrEmpty(Address)) return true;
            Debug.LogError("NetworkManager: set Address and Port before starting.");
            return false;
        }

        void Begin(Session s, bool server)
        {
            session = s;
            IsServer = IsHost = server;
            IsClient = IsListening = true;
            CustomMessagingManager = new CustomMessagingManager(this);
        }

        void Update()
        {
            var s = session;
            // Only what is queued now: messages sent to oneself during the drain wait for the next frame.
            for (var n = s?.Queue.Count ?? 0; n > 0 && s == session && s.Queue.TryDequeue(out var e); n--)
            {
                try { Dispatch(e.Kind, e.Id, e.Name, e.Data); }
                catch (Exception exception) { Debug.LogError(exception); }
            }
        }

        void Dispatch(Kind kind, ulong id, string name, byte[] data)
        {
            if (kind == Kind.Message) { CustomMessagingManager?.Invoke(name, id, data); return; }
            if (kind == Kind.Connected)
            {
                if (IsServer && !clients.ContainsKey(id)) { ids.Add(id); clients[id] = new NetworkClient(id); }
                OnClientConnectedCallback?.Invoke(id);
                return;
            }
            ids.Remove(id);
            clients.Remove(id);
            OnClientDisconnectCallback?.Invoke(id);
            if (!IsServer) Shutdown(); // a client that lost its server stops
        }

        internal void Send(string name, ulong clientId, byte[] data)
        {
            var s = session;
            if (s == null) return;
            if (clientId == LocalClientId) { s.Queue.Enqueue((Kind.Message, clientId, name, data)); return; }
            if (!s.Server && clientId != ServerClientId) { Debug.LogWarning("NetworkManager: a client sends only to the server"); return; }
            if (s.Peers.TryGetValue(clientId, out var peer))
                try { WriteFrame(peer, Message, LocalClientId, name, data); }
                catch (Exception) { } // a closed connection is reported by its reader
        }

        void AcceptLoop(Session s)
        {
            while (!s.Closed)
            {
                TcpClient tcp;
                try { tcp = s.Listener.AcceptTcpClient(); }
                catch (Exception) { return; } // listener stopped
                try
                {
                    tcp.NoDelay = true;
                    var peer = new Peer { Tcp = tcp, Stream = tcp.GetStream(), Id = (ulong)Interlocked.Increment(ref s.NextId) };
                    var id = new byte[8];
                    BinaryPrimitives.WriteUInt64LittleEndian(id, peer.Id);
                    WriteFrame(peer, Hello, ServerClientId, "", id);
                    s.Peers[peer.Id] = peer;
                    s.Queue.Enqueue((Kind.Connected, peer.Id, null, null));
                    if (s.Closed) tcp.Close();
                    new Thread(() => ReadLoop(s, peer)) { IsBackground = true, Name = "NetworkManager peer " + peer.Id }.Start();
                }
                catch (Exception) { tcp.Close(); }
            }
        }

        // The server takes the sender from the connection, never from the frame.
        static void ReadLoop(Session s, Peer peer)
        {
            try
            {
                while (true)
                {
                    var frame = ReadFrame(peer.Stream);
                    if (frame.Kind == Message) s.Queue.Enqueue((Kind.Message, s.Server ? peer.Id : frame.Sender, frame.Name, frame.Data));
                }
            }
            catch (Exception) { }
            peer.Tcp.Close();
            s.Peers.TryRemove(peer.Id, out _);
            if (!s.Closed) s.Queue.Enqueue((Kind.Disconnected, s.Server ? peer.Id : s.LocalId, null, null));
        }

        // Frame: int32 length of the rest, kind byte, uint64 sender, name (length-prefixed UTF-8), payload bytes.
        static void WriteFrame(Peer peer, byte kind, ulong sender, string name, byte[] data)
        {
            var body = new MemoryStream();
            using (var writer = new BinaryWriter(body))
            {
                writer.Write(0);
                writer.Write(kind);
                writer.Write(sender);
                writer.Write(name);
                writer.Write(data);
            }
            var bytes = body.ToArray();
            BinaryPrimitives.WriteInt32LittleEndian(bytes, bytes.Length - 4);
            lock (peer) peer.Stream.Write(bytes, 0, bytes.Length);
        }

        static (byte Kind, ulong Sender, string Name, byte[] Data) ReadFrame(Stream stream)
        {
            var head = new byte[4];
            stream.ReadExactly(head);
            var body = new byte[BinaryPrimitives.ReadInt32LittleEndian(head)];
            stream.ReadExactly(body);
            using var reader = new BinaryReader(new MemoryStream(body));
            var kind = reader.ReadByte();
            var sender = reader.ReadUInt64();
            var name = reader.ReadString();
            return (kind, sender, name, reader.ReadBytes(body.Length - (int)reader.BaseStream.Position));
        }
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);
        readonly NetworkManager manager;
        readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        internal CustomMessagingManager(NetworkManager manager) { this.manager = manager; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;
        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);

        // A server sends to any connected client id; a client only to the server (0); one's own id delivers locally.
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced) =>
            manager.Send(messageName, clientId, messageStream.ToArray());

        internal void Invoke(string name, ulong sender, byte[] data)
        {
            if (handlers.TryGetValue(name, out var handler))
                using (var reader = new FastBufferReader(data, Allocator.Temp)) handler(sender, reader);
        }
    }
}
