// Stand-in for Unity Netcode's FastBufferWriter/Reader, NetworkDelivery and Unity.Collections.Allocator: real little-endian bytes.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Unity.Collections
{
    /// <summary>
    /// Only Temp exists here. Unity.Collections also has TempJob, Persistent and other allocators.
    /// </summary>
    public enum Allocator { Temp }
}

namespace Unity.Netcode
{
    using Unity.Collections;

    /// <summary>
    /// Only ReliableSequenced exists, and SendNamedMessage here ignores the value. Unity Netcode
    /// has other delivery modes.
    /// </summary>
    public enum NetworkDelivery { ReliableSequenced }

    public class FastBufferWriter : IDisposable
    {
        byte[] buffer;
        readonly int maxSize;
        public int Position { get; private set; }
        public int Length { get; private set; }

        // Grows up to maxSize (default: size); writing past that throws.
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            buffer = new byte[size];
            this.maxSize = Math.Max(size, maxSize);
        }

        // Memory bytes of the value (little-endian on every supported host); takes `ref` or `in` arguments.
        public void WriteValueSafe<T>(ref readonly T value) where T : unmanaged
        {
            var bytes = MemoryMarshal.AsBytes(new ReadOnlySpan<T>(in value));
            var end = Position + bytes.Length;
            if (end > buffer.Length)
            {
                if (end > maxSize) throw new OverflowException("Writing past the end of the buffer");
                Array.Resize(ref buffer, Math.Min(maxSize, Math.Max(end, buffer.Length * 2)));
            }
            bytes.CopyTo(buffer.AsSpan(Position));
            Position = end;
            Length = Math.Max(Length, end);
        }

        public byte[] ToArray() => buffer.AsSpan(0, Length).ToArray();
        /// <summary>
        /// Frees nothing, since this writer holds no native memory.
        /// </summary>
        public void Dispose() { }
    }

    public class FastBufferReader : IDisposable
    {
        readonly byte[] buffer;
        public int Length => buffer.Length;
        public int Position { get; private set; }

        public FastBufferReader(byte[] buffer, Allocator allocator) { this.buffer = buffer; }

        public bool TryBeginRead(int bytes) => Position + bytes <= Length;

        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            var size = Unsafe.SizeOf<T>();
            if (Position + size > Length) throw new OverflowException("Reading past the end of the buffer");
            value = MemoryMarshal.Read<T>(buffer.AsSpan(Position, size));
            Position += size;
        }

        public void Dispose() { }
    }
}
