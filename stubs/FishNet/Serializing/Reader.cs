// Stand-in for FishNet's FishNet.Serializing.Reader, PooledReader and ReaderPool (FishNet runtime): real little-endian binary reading.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using UnityEngine;

namespace FishNet.Serializing
{
    // Reads what Writer writes (see the format note there).
    public class Reader
    {
        private byte[] _buffer = Array.Empty<byte>();
        private int _offset;
        public int Position;
        public int Length { get; private set; }
        public int Remaining => Length - Position;
        // Where network objects and connections are looked up (the one NetworkManager when not given).
        public NetworkManager NetworkManager;

        public void Initialize(ArraySegment<byte> segment, NetworkManager networkManager = null)
        {
            _buffer = segment.Array ?? Array.Empty<byte>();
            _offset = segment.Offset;
            Length = segment.Count;
            Position = 0;
            NetworkManager = networkManager;
        }

        private NetworkManager Manager => NetworkManager != null ? NetworkManager : InstanceFinder.NetworkManager;

        private ReadOnlySpan<byte> Take(int count)
        {
            if (count < 0 || count > Remaining)
                throw new EndOfStreamException($"Reader: {count} byte(s) asked at position {Position}, {Remaining} remaining of {Length}.");
            ReadOnlySpan<byte> span = _buffer.AsSpan(_offset + Position, count);
            Position += count;
            return span;
        }

        public byte ReadUInt8Unpacked() => Take(1)[0];
        public sbyte ReadInt8Unpacked() => (sbyte)Take(1)[0];
        public bool ReadBoolean() => Take(1)[0] != 0;
        public short ReadInt16() => BinaryPrimitives.ReadInt16LittleEndian(Take(2));
        public ushort ReadUInt16() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
        public int ReadInt32() => BinaryPrimitives.ReadInt32LittleEndian(Take(4));
        public uint ReadUInt32() => BinaryPrimitives.ReadUInt32LittleEndian(Take(4));
        public long ReadInt64() => BinaryPrimitives.ReadInt64LittleEndian(Take(8));
        public ulong ReadUInt64() => BinaryPrimitives.ReadUInt64LittleEndian(Take(8));
        public float ReadSingle() => BinaryPrimitives.ReadSingleLittleEndian(Take(4));
        public double ReadDouble() => BinaryPrimitives.ReadDoubleLittleEndian(Take(8));
        public char ReadChar() => (char)ReadUInt16();
        public DateTime ReadDateTime() => DateTime.FromBinary(ReadInt64());

        private int ReadCount()
        {
            int count = ReadInt32();
            if (count < -1 || count > Remaining)
                throw new InvalidDataException($"Reader: bad count {count} at position {Position - 4} ({Remaining} byte(s) remaining).");
            return count;
        }

        public string ReadStringAllocated()
        {
            int count = ReadCount();
            return count < 0 ? null : Encoding.UTF8.GetString(Take(count));
        }

        public byte[] ReadUInt8ArrayAndSizeAllocated()
        {
            int count = ReadCount();
            return count < 0 ? null : Take(count).ToArray();
        }

        public Vector2 ReadVector2() => new Vector2(ReadSingle(), ReadSingle());
        public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());

        /// <summary>
        /// This stub looks an object id up only in ServerManager.Objects.Spawned, and
        /// ReadNetworkBehaviour below does the same, while FishNet's reader also searches the
        /// client's spawned objects when running as a client.
        /// </summary>
        public NetworkObject ReadNetworkObject()
        {
            int id = ReadInt32();
            if (id < 0) return null;
            NetworkManager manager = Manager;
            return manager != null && manager.ServerManager.Objects.Spawned.TryGetValue(id, out NetworkObject nob) ? nob : null;
        }

        public NetworkBehaviour ReadNetworkBehaviour()
        {
            int id = ReadInt32();
            if (id < 0) return null;
            int index = ReadUInt8Unpacked();
            NetworkManager manager = Manager;
            if (manager == null || !manager.ServerManager.Objects.Spawned.TryGetValue(id, out NetworkObject nob)) return null;
            NetworkBehaviour[] behaviours = nob.NetworkBehaviours;
            return index < behaviours.Length ? behaviours[index] : null;
        }

        public NetworkConnection ReadNetworkConnection()
        {
            int clientId = ReadInt32();
            NetworkManager manager = Manager;
            if (clientId < 0 || manager == null) return NetworkManager.EmptyConnection;
            return manager.ServerManager.Clients.TryGetValue(clientId, out NetworkConnection conn) ? conn : NetworkManager.EmptyConnection;
        }

        public T[] ReadArrayAllocated<T>()
        {
            int count = ReadCount();
            if (count < 0) return null;
            T[] result = new T[count];
            for (int i = 0; i < count; i++) result[i] = Read<T>();
            return result;
        }

        public List<T> ReadList<T>()
        {
            int count = ReadCount();
            if (count < 0) return null;
            List<T> result = new List<T>(count);
            for (int i = 0; i < count; i++) result.Add(Read<T>());
            return result;
        }

        public Dictionary<TKey, TValue> ReadDictionary<TKey, TValue>()
        {
            int count = ReadCount();
            if (count < 0) return null;
            Dictionary<TKey, TValue> result = new Dictionary<TKey, TValue>(count);
            for (int i = 0; i < count; i++) { TKey key = Read<TKey>(); result[key] = Read<TValue>(); }
            return result;
        }

        public T Read<T>() => Serializers.ReaderOf<T>()(this);
    }

    public class PooledReader : Reader
    {
        public void Store() => ReaderPool.Store(this);
    }

    public static class ReaderPool
    {
        private static readonly Stack<PooledReader> _pool = new Stack<PooledReader>();

        public static PooledReader Retrieve(ArraySegment<byte> segment, NetworkManager networkManager = null)
        {
            PooledReader reader;
            lock (_pool) reader = _pool.Count > 0 ? _pool.Pop() : new PooledReader();
            reader.Initialize(segment, networkManager);
            return reader;
        }

        public static PooledReader Retrieve(byte[] bytes, NetworkManager networkManager = null) => Retrieve(new ArraySegment<byte>(bytes ?? Array.Empty<byte>()), networkManager);

        public static void Store(PooledReader reader)
        {
            if (reader == null) return;
            reader.Initialize(default);
            lock (_pool) if (!_pool.Contains(reader)) _pool.Push(reader);
        }
    }
}
