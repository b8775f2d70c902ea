// Stand-in for FishNet's FishNet.Serializing.Writer, PooledWriter and WriterPool (FishNet runtime): real little-endian binary writing.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using UnityEngine;

namespace FishNet.Serializing
{
    // Format shared with Reader: fixed-width little-endian numbers; strings, byte arrays, arrays and lists
    // are an Int32 count (-1 for null) then the items; custom types go through GenericWriter<T>.
    public class Writer
    {
        private byte[] _buffer = new byte[64];
        public int Position;
        public int Length { get; private set; }
        public NetworkManager NetworkManager;

        public void Reset(NetworkManager networkManager = null) { Position = 0; Length = 0; NetworkManager = networkManager; }
        public ArraySegment<byte> GetArraySegment() => new ArraySegment<byte>(_buffer, 0, Length);

        private Span<byte> Take(int count)
        {
            int end = Position + count;
            if (end > _buffer.Length) Array.Resize(ref _buffer, Math.Max(end, _buffer.Length * 2));
            Span<byte> span = _buffer.AsSpan(Position, count);
            Position = end;
            if (end > Length) Length = end;
            return span;
        }

        public void WriteUInt8Unpacked(byte value) => Take(1)[0] = value;
        public void WriteInt8Unpacked(sbyte value) => Take(1)[0] = (byte)value;
        public void WriteBoolean(bool value) => Take(1)[0] = value ? (byte)1 : (byte)0;
        public void WriteInt16(short value) => BinaryPrimitives.WriteInt16LittleEndian(Take(2), value);
        public void WriteUInt16(ushort value) => BinaryPrimitives.WriteUInt16LittleEndian(Take(2), value);
        public void WriteInt32(int value) => BinaryPrimitives.WriteInt32LittleEndian(Take(4), value);
        public void WriteUInt32(uint value) => BinaryPrimitives.WriteUInt32LittleEndian(Take(4), value);
        public void WriteInt64(long value) => BinaryPrimitives.WriteInt64LittleEndian(Take(8), value);
        public void WriteUInt64(ulong value) => BinaryPrimitives.WriteUInt64LittleEndian(Take(8), value);
        public void WriteSingle(float value) => BinaryPrimitives.WriteSingleLittleEndian(Take(4), value);
        public void WriteDouble(double value) => BinaryPrimitives.WriteDoubleLittleEndian(Take(8), value);
        public void WriteChar(char value) => WriteUInt16(value);
        public void WriteDateTime(DateTime value) => WriteInt64(value.ToBinary());

        public void WriteString(string value)
        {
            if (value == null) { WriteInt32(-1); return; }
            int count = Encoding.UTF8.GetByteCount(value);
            WriteInt32(count);
            Encoding.UTF8.GetBytes(value, Take(count));
        }

        public void WriteUInt8ArrayAndSize(byte[] value)
        {
            if (value == null) { WriteInt32(-1); return; }
            WriteInt32(value.Length);
            value.CopyTo(Take(value.Length));
        }

        public void WriteVector2(Vector2 value) { WriteSingle(value.x); WriteSingle(value.y); }
        public void WriteVector3(Vector3 value) { WriteSingle(value.x); WriteSingle(value.y); WriteSingle(value.z); }

        // Network objects go by object id (-1 for none), a behaviour by its object's id and its index there,
        // a connection by client id; the reader finds them among the spawned objects/clients.
        public void WriteNetworkObject(NetworkObject value) => WriteInt32(value != null && value.IsSpawned ? value.ObjectId : -1);

        public void WriteNetworkBehaviour(NetworkBehaviour value)
        {
            NetworkObject nob = value != null ? value.NetworkObject : null;
            WriteNetworkObject(nob);
            if (nob != null && nob.IsSpawned) WriteUInt8Unpacked((byte)Array.IndexOf(nob.NetworkBehaviours, value));
        }

        public void WriteNetworkConnection(NetworkConnection value) => WriteInt32(value != null ? value.ClientId : -1);

        public void WriteArray<T>(T[] value)
        {
            if (value == null) { WriteInt32(-1); return; }
            WriteInt32(value.Length);
            foreach (T item in value) Write(item);
        }

        public void WriteList<T>(List<T> value)
        {
            if (value == null) { WriteInt32(-1); return; }
            WriteInt32(value.Count);
            foreach (T item in value) Write(item);
        }

        public void WriteDictionary<TKey, TValue>(Dictionary<TKey, TValue> value)
        {
            if (value == null) { WriteInt32(-1); return; }
            WriteInt32(value.Count);
            foreach (KeyValuePair<TKey, TValue> pair in value) { Write(pair.Key); Write(pair.Value); }
        }

        public void Write<T>(T value) => Serializers.WriterOf<T>()(this, value);
    }

    public class PooledWriter : Writer
    {
        public void Store() => WriterPool.Store(this);
    }

    public static class WriterPool
    {
        private static readonly Stack<PooledWriter> _pool = new Stack<PooledWriter>();

        public static PooledWriter Retrieve(NetworkManager networkManager = null)
        {
            PooledWriter writer;
            lock (_pool) writer = _pool.Count > 0 ? _pool.Pop() : new PooledWriter();
            writer.Reset(networkManager);
            return writer;
        }

        public static void Store(PooledWriter writer)
        {
            if (writer == null) return;
            writer.Reset();
            lock (_pool) if (!_pool.Contains(writer)) _pool.Push(writer);
        }
    }
}
