// Stand-in for Unity Netcode: a host session with spawned objects by id, named messages and byte buffers.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Temp }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { ReliableSequenced }

    public struct NetworkTime
    {
        public double Time => UnityEngine.Time.time;
    }

    public class NetworkPrefabs : List<GameObject>
    {
    }

    public class NetworkConfig
    {
        public NetworkPrefabs Prefabs = new NetworkPrefabs();
    }

    public class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
        internal ulong LastId;
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }
        public bool IsHost { get; private set; }
        public ulong LocalClientId { get; private set; }
        public readonly List<ulong> ConnectedClientsIds = new List<ulong>();
        // A host session's server clock is the host's own clock.
        public NetworkTime ServerTime => default;
        public readonly NetworkConfig NetworkConfig = new NetworkConfig();
        public readonly NetworkSpawnManager SpawnManager = new NetworkSpawnManager();
        public CustomMessagingManager CustomMessagingManager { get; private set; }

        public bool StartHost()
        {
            Singleton = this;
            IsHost = true;
            LocalClientId = ServerClientId;
            ConnectedClientsIds.Add(LocalClientId);
            CustomMessagingManager = new CustomMessagingManager(this);
            return true;
        }

        public void AddNetworkPrefab(GameObject prefab)
        {
            NetworkConfig.Prefabs.Add(prefab);
        }
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        readonly NetworkManager manager;
        readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager manager)
        {
            this.manager = manager;
        }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback)
        {
            handlers[name] = callback;
        }

        public void SendNamedMessage(string name, ulong clientId, FastBufferWriter writer, NetworkDelivery delivery = NetworkDelivery.ReliableSequenced)
        {
            if (clientId != manager.LocalClientId && manager.ConnectedClientsIds.Contains(clientId))
                Deliver(name, writer);
        }

        public void SendNamedMessageToAll(string name, FastBufferWriter writer, NetworkDelivery delivery = NetworkDelivery.ReliableSequenced)
        {
            foreach (ulong id in manager.ConnectedClientsIds)
            {
                if (id != manager.LocalClientId)
                    Deliver(name, writer);
            }
        }

        // Every peer runs in this process, so a peer's copy of the message reaches the handler registered here.
        void Deliver(string name, FastBufferWriter writer)
        {
            if (!handlers.TryGetValue(name, out var handler))
                return;
            using var reader = new FastBufferReader(writer, Allocator.Temp);
            handler(manager.LocalClientId, reader);
        }
    }

    public class NetworkObject : MonoBehaviour
    {
        public uint GlobalObjectIdHash;
        public bool AutoObjectParentSync = true;
        public ulong NetworkObjectId { get; private set; }
        public bool IsSpawned { get; private set; }

        public void Spawn(bool destroyWithScene = false)
        {
            var spawned = NetworkManager.Singleton.SpawnManager;
            // Spawning an object that is already spawned gives it a new id in this stub and leaves
            // its old id still mapped to it in SpawnedObjects, unlike Netcode, which throws for an
            // object that is already spawned.
            NetworkObjectId = ++spawned.LastId;
            IsSpawned = true;
            spawned.SpawnedObjects[NetworkObjectId] = this;
        }

        public void Despawn(bool destroy = true)
        {
            Unregister();
            if (destroy)
                Destroy(gameObject);
        }

        void OnDestroy()
        {
            Unregister();
        }

        void Unregister()
        {
            if (IsSpawned)
                NetworkManager.Singleton.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
            IsSpawned = false;
        }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
        public ulong NetworkObjectId => NetworkObject.NetworkObjectId;
        public bool IsHost => NetworkManager.Singleton != null && NetworkManager.Singleton.IsHost;
        public bool IsOwner => IsHost;

        public virtual void OnDestroy()
        {
        }
    }

    public struct NetworkObjectReference
    {
        public ulong NetworkObjectId;

        public bool TryGet(out NetworkObject networkObject)
        {
            return NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(NetworkObjectId, out networkObject);
        }

        public static implicit operator NetworkObjectReference(NetworkObject networkObject)
        {
            // A null object throws a NullReferenceException and an unspawned one gives a reference
            // with id 0 in this stub, unlike Netcode, which rejects both with an argument
            // exception.
            return new NetworkObjectReference { NetworkObjectId = networkObject.NetworkObjectId };
        }
    }

    public class FastBufferWriter : IDisposable
    {
        readonly byte[] buffer;

        public int Length { get; private set; }

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            buffer = new byte[Math.Max(size, maxSize)];
        }

        public void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            int end = Length + Unsafe.SizeOf<T>();
            if (end > buffer.Length)
                throw new OverflowException("Buffer full");
            MemoryMarshal.Write(buffer.AsSpan(Length), in value);
            Length = end;
        }

        public byte[] ToArray()
        {
            return buffer.AsSpan(0, Length).ToArray();
        }

        /// <summary>
        /// Nothing is freed because the buffer is a managed array, whereas Netcode's writer
        /// releases native memory here.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class FastBufferReader : IDisposable
    {
        readonly byte[] data;
        int position;

        public FastBufferReader(FastBufferWriter writer, Allocator allocator)
        {
            data = writer.ToArray();
        }

        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            int end = position + Unsafe.SizeOf<T>();
            if (end > data.Length)
                throw new OverflowException("Read past end");
            value = MemoryMarshal.Read<T>(data.AsSpan(position));
            position = end;
        }

        public void Dispose()
        {
        }
    }
}
