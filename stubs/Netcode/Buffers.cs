// Stand-in for Unity Netcode for GameObjects (Unity.Netcode): FastBufferWriter and FastBufferReader over managed byte
// arrays. Strings are a 4-byte little-endian length followed by the chars (2 bytes each, or 1 with oneByteChars).
using System;
using System.Buffers.Binary;
using Unity.Collections;

namespace Unity.Netcode
{
    public struct FastBufferWriter : IDisposable
    {
        // The state lives in a shared object so that copies of the struct (e.g. a `using` local) write to one buffer.
        sealed class State { public byte[] bytes; public int position, length, maxCapacity; }
        State state;

        /// <summary>
        /// The allocator is ignored and the buffer is a managed array, unlike Netcode for
        /// GameObjects, which allocates the buffer's memory with the given allocator.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            if (size < 0) throw new ArgumentOutOfRangeException(nameof(size));
            state = new State { bytes = new byte[size], maxCapacity = Math.Max(size, maxSize) };
        }

        State S => state?.bytes != null ? state : throw new InvalidOperationException(state == null ? "The FastBufferWriter is not initialized." : "The FastBufferWriter has been disposed.");
        public bool IsInitialized => state?.bytes != null;
        public int Capacity => S.bytes.Length;
        public int MaxCapacity => S.maxCapacity;
        public int Position => S.position;
        public int Length => Math.Max(S.length, S.position);

        public static int GetWriteSize(string s, bool oneByteChars = false) => sizeof(uint) + s.Length * (oneByteChars ? 1 : 2);

        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            var st = Reserve(GetWriteSize(s, oneByteChars));
            BinaryPrimitives.WriteUInt32LittleEndian(st.bytes.AsSpan(st.position), (uint)s.Length);
            st.position += sizeof(uint);
            foreach (char c in s)
            {
                if (oneByteChars) st.bytes[st.position++] = (byte)c;
                else { BinaryPrimitives.WriteUInt16LittleEndian(st.bytes.AsSpan(st.position), c); st.position += 2; }
            }
            st.length = Math.Max(st.length, st.position);
        }

        State Reserve(int count)
        {
            var st = S;
            int needed = st.position + count;
            if (needed <= st.bytes.Length) return st;
            if (needed > st.maxCapacity) throw new OverflowException("Writing past the end of the buffer");
            Array.Resize(ref st.bytes, Math.Min(st.maxCapacity, Math.Max(needed, st.bytes.Length * 2)));
            return st;
        }

        public byte[] ToArray() => S.bytes.AsSpan(0, Length).ToArray();
        public void Dispose() { if (state != null) state.bytes = null; }
    }

    public struct FastBufferReader : IDisposable
    {
        sealed class State { public byte[] bytes; public int position; }
        State state;

        /// <summary>
        /// The copy allocator is ignored, and the bytes from offset (length of them, or the rest
        /// when length is negative) are copied into a managed array, unlike Netcode for
        /// GameObjects, which allocates its copy with that allocator.
        /// </summary>
        public FastBufferReader(byte[] buffer, Allocator copyAllocator, int length = -1, int offset = 0)
        {
            if (buffer == null) throw new ArgumentNullException(nameof(buffer));
            state = new State { bytes = buffer.AsSpan(offset, length < 0 ? buffer.Length - offset : length).ToArray() };
        }
        public FastBufferReader(FastBufferWriter writer, Allocator copyAllocator, int length = -1, int offset = 0)
            : this(writer.ToArray(), copyAllocator, length, offset) { }

        State S => state?.bytes != null ? state : throw new InvalidOperationException(state == null ? "The FastBufferReader is not initialized." : "The FastBufferReader has been disposed.");
        public bool IsInitialized => state?.bytes != null;
        public int Length => S.bytes.Length;
        public int Position => S.position;

        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            var st = Take(sizeof(uint));
            long count = BinaryPrimitives.ReadUInt32LittleEndian(st.bytes.AsSpan(st.position - sizeof(uint)));
            long size = count * (oneByteChars ? 1 : 2);
            if (size > st.bytes.Length - st.position) throw new OverflowException("Reading past the end of the buffer");
            var chars = new char[count];
            for (int i = 0; i < chars.Length; i++)
            {
                if (oneByteChars) chars[i] = (char)st.bytes[st.position++];
                else { chars[i] = (char)BinaryPrimitives.ReadUInt16LittleEndian(st.bytes.AsSpan(st.position)); st.position += 2; }
            }
            s = new string(chars);
        }

        State Take(int count)
        {
            var st = S;
            if (count > st.bytes.Length - st.position) throw new OverflowException("Reading past the end of the buffer");
            st.position += count;
            return st;
        }

        public byte[] ToArray() => (byte[])S.bytes.Clone();
        public void Dispose() { if (state != null) state.bytes = null; }
    }
}
