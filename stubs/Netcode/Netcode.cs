// Stand-in for Unity Netcode for GameObjects (Unity.Netcode) and Unity.Collections' Allocator: an in-memory
// session with named messages. Plain behaviour so the plug-in's networking runs here.
// Stand-in only, on NetworkManager:
//   bool StartClient(ulong localClientId = 1)   joins as that client; the server (0) and it are connected.
//   void ConnectClient(ulong clientId)           on the server: a remote client joins.
//   void Deliver(ulong senderClientId, string messageName, byte[] data)   a remote peer's message reaches
//                                                the local handler registered under that name.
//   List<SentMessage> Sent                       every named message sent out: Name, TargetClientId, Data, Delivery.
// Awake makes the manager the Singleton; Shutdown ends the session (IsListening false).
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Temp }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { Reliable, ReliableSequenced }

    public sealed class SentMessage
    {
        public string Name;
        public ulong TargetClientId;
        public byte[] Data;
        public NetworkDelivery Delivery;
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        readonly List<ulong> clients = new List<ulong>();

        public static NetworkManager Singleton { get; private set; }
        public bool IsListening { get; private set; }
        public bool IsServer { get; private set; }
        public ulong LocalClientId { get; private set; }
        public IReadOnlyList<ulong> ConnectedClientsIds => clients;
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public readonly List<SentMessage> Sent = new List<SentMessage>();

        void Awake() => Singleton = this;
        void OnDestroy() { if (ReferenceEquals(Singleton, this)) Singleton = null; }

        public bool StartHost() => Begin(true, ServerClientId);
        public bool StartClient(ulong localClientId = 1) => Begin(false, localClientId);

        bool Begin(bool server, ulong local)
        {
            if (IsListening) return false;
            IsServer = server;
            LocalClientId = local;
            clients.Clear();
            clients.Add(ServerClientId);
            if (local != ServerClientId) clients.Add(local);
            CustomMessagingManager = new CustomMessagingManager(this);
            IsListening = true;
            return true;
        }

        public void ConnectClient(ulong clientId)
        {
            if (!IsListening || !IsServer) throw new InvalidOperationException("Only a listening server accepts clients.");
            if (!clients.Contains(clientId)) clients.Add(clientId);
        }

        public void Deliver(ulong senderClientId, string messageName, byte[] data)
        {
            if (IsListening) CustomMessagingManager.Receive(senderClientId, messageName, data);
        }

        public void Shutdown(bool discardMessageQueue = false)
        {
            IsListening = IsServer = false;
            LocalClientId = 0;
            clients.Clear();
            CustomMessagingManager = null;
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

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced) =>
            manager.Sent.Add(new SentMessage { Name = messageName, TargetClientId = clientId, Data = messageStream.ToArray(), Delivery = networkDelivery });

        public void SendNamedMessage(string messageName, IReadOnlyList<ulong> clientIds, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            foreach (var id in clientIds) SendNamedMessage(messageName, id, messageStream, networkDelivery);
        }

        internal void Receive(ulong sender, string name, byte[] data)
        {
            if (handlers.TryGetValue(name, out var handler)) handler(sender, new FastBufferReader(data, Allocator.Temp));
        }
    }

    // The buffers keep their state in a shared object, as the real ones keep it behind a pointer, so a copy
    // of the struct (a using variable, a parameter) reads and writes the same buffer.
    public struct FastBufferWriter : IDisposable
    {
        sealed class State { public byte[] Bytes; public int Position, Length, Max; public bool Disposed; }
        readonly State state;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            state = new State { Bytes = new byte[size], Max = Math.Max(size, maxSize) };
        }

        public void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            if (state.Disposed) throw new ObjectDisposedException(nameof(FastBufferWriter));
            T copy = value;
            var bytes = MemoryMarshal.AsBytes(MemoryMarshal.CreateReadOnlySpan(ref copy, 1));
            int end = state.Position + bytes.Length;
            if (end > state.Max) throw new OverflowException("Writing past the end of the buffer");
            if (end > state.Bytes.Length) Array.Resize(ref state.Bytes, Math.Min(state.Max, Math.Max(end, state.Bytes.Length * 2)));
            bytes.CopyTo(state.Bytes.AsSpan(state.Position));
            state.Position = end;
            state.Length = Math.Max(state.Length, end);
        }

        public byte[] ToArray() => state.Bytes.AsSpan(0, state.Length).ToArray();
        public void Dispose() => state.Disposed = true;
    }

    public struct FastBufferReader
    {
        sealed class State { public byte[] Bytes; public int Position; }
        readonly State state;

        public FastBufferReader(byte[] buffer, Allocator copyAllocator, int length = -1, int offset = 0)
        {
            state = new State { Bytes = buffer.AsSpan(offset, length < 0 ? buffer.Length - offset : length).ToArray() };
        }

        public bool TryBeginRead(int bytes) => state.Position + bytes <= state.Bytes.Length;

        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            T probe = default;
            int size = MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref probe, 1)).Length;
            if (state.Position + size > state.Bytes.Length) throw new OverflowException("Reading past the end of the buffer");
            value = MemoryMarshal.Read<T>(state.Bytes.AsSpan(state.Position, size));
            state.Position += size;
        }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        // Set by the game stand-in when it spawns an object for a client.
        public ulong OwnerClientId { get; internal set; }

        public bool IsOwner
        {
            get
            {
                var manager = NetworkManager.Singleton;
                return manager && OwnerClientId == manager.LocalClientId;
            }
        }
    }
}
