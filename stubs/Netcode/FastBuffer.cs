// Stand-in for Unity Netcode's FastBufferWriter/FastBufferReader (Unity.Netcode) and Unity.Collections'
// Allocator: values written and read as little-endian bytes.
using System;
using System.Buffers.Binary;
using System.IO;
using Unity.Collections;
using UnityEngine;

namespace Unity.Collections
{
    /// <summary>
    /// Only Temp is defined here, unlike Unity.Collections, which also has TempJob and Persistent.
    /// Both buffers here ignore the allocator, where Netcode allocates native memory with it.
    /// </summary>
    public enum Allocator { Temp }
}

namespace Unity.Netcode
{
    public struct FastBufferWriter : IDisposable
    {
        readonly MemoryStream data;
        readonly int maxSize;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            data = new MemoryStream(size);
            this.maxSize = Math.Max(size, maxSize);
        }

        void Put(ReadOnlySpan<byte> bytes)
        {
            if (data.Length + bytes.Length > maxSize) throw new OverflowException("Writing past the end of the buffer");
            data.Write(bytes);
        }

        public void WriteValueSafe(in ulong value)
        {
            Span<byte> b = stackalloc byte[8];
            BinaryPrimitives.WriteUInt64LittleEndian(b, value);
            Put(b);
        }

        public void WriteValueSafe(in Vector3 value)
        {
            Span<byte> b = stackalloc byte[12];
            BinaryPrimitives.WriteSingleLittleEndian(b, value.x);
            BinaryPrimitives.WriteSingleLittleEndian(b[4..], value.y);
            BinaryPrimitives.WriteSingleLittleEndian(b[8..], value.z);
            Put(b);
        }

        public byte[] ToArray() => data.ToArray();

        public void Dispose() => data?.Dispose();
    }

    /// <summary>
    /// Unlike Netcode's reader, this one is not IDisposable and reads from a managed copy of the
    /// bytes, so there is nothing to dispose.
    /// </summary>
    public struct FastBufferReader
    {
        readonly byte[] data;
        int position;

        public FastBufferReader(byte[] buffer, Allocator allocator)
        {
            data = (byte[])buffer.Clone();
            position = 0;
        }

        ReadOnlySpan<byte> Take(int count)
        {
            if (position + count > data.Length) throw new OverflowException("Reading past the end of the buffer");
            position += count;
            return data.AsSpan(position - count, count);
        }

        public void ReadValueSafe(out ulong value) => value = BinaryPrimitives.ReadUInt64LittleEndian(Take(8));

        public void ReadValueSafe(out Vector3 value)
        {
            var b = Take(12);
            value = new Vector3(BinaryPrimitives.ReadSingleLittleEndian(b), BinaryPrimitives.ReadSingleLittleEndian(b[4..]),
                BinaryPrimitives.ReadSingleLittleEndian(b[8..]));
        }
    }
}
