// Stand-in for Unity.Netcode (FastBufferWriter / FastBufferReader): byte buffers that really
// serialise values. Unmanaged values are copied as their raw bytes; strings are a uint length then
// the characters (two bytes each, or one with oneByteChars). Writing past the maximum size and
// reading past the end throw.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections;

namespace Unity.Netcode
{
    /// <summary>
    /// A writer. It is a struct, like the real one, so its state lives in a shared handle: copies
    /// (passing it to SendNamedMessage, a using variable) all see the same bytes.
    /// </summary>
    public struct FastBufferWriter : IDisposable
    {
        private sealed class Handle
        {
            internal byte[] Buffer;
            internal int Position;
            internal int MaxCapacity;
            internal bool Disposed;
        }

        private Handle handle;

        /// <summary>size bytes to start with; it grows up to maxSize (maxSize below size means size).</summary>
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            if (size < 0) throw new ArgumentOutOfRangeException("size");
            handle = new Handle
            {
                Buffer = new byte[size],
                MaxCapacity = maxSize < size ? size : maxSize,
            };
        }

        private Handle H
        {
            get
            {
                if (handle == null) throw new InvalidOperationException("The FastBufferWriter was not initialised.");
                if (handle.Disposed) throw new ObjectDisposedException("FastBufferWriter");
                return handle;
            }
        }

        public void Dispose()
        {
            if (handle != null) handle.Disposed = true;
        }

        /// <summary>The written bytes, copied.</summary>
        public byte[] ToArray()
        {
            Handle h = H;
            byte[] result = new byte[h.Position];
            Array.Copy(h.Buffer, result, result.Length);
            return result;
        }

        /// <summary>True when bytes more bytes fit (growing the buffer if it may).</summary>
        public bool TryBeginWrite(int bytes)
        {
            Handle h = H;
            int needed = h.Position + bytes;
            if (needed <= h.Buffer.Length) return true;
            if (needed > h.MaxCapacity) return false;
            int grown = Math.Min(h.MaxCapacity, Math.Max(needed, h.Buffer.Length * 2));
            byte[] bigger = new byte[grown];
            Array.Copy(h.Buffer, bigger, h.Buffer.Length);
            h.Buffer = bigger;
            return true;
        }

        private Span<byte> Reserve(int bytes)
        {
            if (!TryBeginWrite(bytes))
            {
                Handle full = H;
                throw new OverflowException("Writing " + bytes + " bytes at position " + full.Position
                    + " goes past the buffer's maximum size of " + full.MaxCapacity + " bytes.");
            }
            Handle h = H;
            Span<byte> span = new Span<byte>(h.Buffer, h.Position, bytes);
            h.Position += bytes;
            return span;
        }

        public void WriteByteSafe(byte value)
        {
            Reserve(1)[0] = value;
        }

        /// <summary>Writes the value's raw bytes (bool, byte, int, ulong, float, Vector3, ...).</summary>
        public void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            MemoryMarshal.Write(Reserve(Unsafe.SizeOf<T>()), in value);
        }

        /// <summary>A uint character count, then each character as two bytes (one with oneByteChars).</summary>
        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            if (s == null) throw new ArgumentNullException("s");
            Span<byte> span = Reserve(GetWriteSize(s, oneByteChars));
            uint count = (uint)s.Length;
            MemoryMarshal.Write(span, in count);
            span = span.Slice(sizeof(uint));
            if (oneByteChars)
            {
                for (int i = 0; i < s.Length; i++) span[i] = (byte)s[i];
            }
            else
            {
                MemoryMarshal.AsBytes(s.AsSpan()).CopyTo(span);
            }
        }

        /// <summary>The bytes WriteValueSafe(s, oneByteChars) takes.</summary>
        public static int GetWriteSize(string s, bool oneByteChars = false)
        {
            return sizeof(uint) + s.Length * (oneByteChars ? 1 : sizeof(char));
        }
    }

    /// <summary>A reader over a copy of some bytes; like the writer, copies share one read position.</summary>
    public struct FastBufferReader : IDisposable
    {
        private sealed class Handle
        {
            internal byte[] Buffer;
            internal int Position;
            internal bool Disposed;
        }

        private Handle handle;

        /// <summary>Reads length bytes (all after offset when -1) of buffer, copied.</summary>
        public FastBufferReader(byte[] buffer, Allocator allocator, int length = -1, int offset = 0)
        {
            if (buffer == null) throw new ArgumentNullException("buffer");
            if (length < 0) length = buffer.Length - offset;
            byte[] copy = new byte[length];
            Array.Copy(buffer, offset, copy, 0, length);
            handle = new Handle { Buffer = copy };
        }

        public int Length
        {
            get { return H.Buffer.Length; }
        }

        public int Position
        {
            get { return H.Position; }
        }

        private Handle H
        {
            get
            {
                if (handle == null) throw new InvalidOperationException("The FastBufferReader was not initialised.");
                if (handle.Disposed) throw new ObjectDisposedException("FastBufferReader");
                return handle;
            }
        }

        public void Dispose()
        {
            if (handle != null) handle.Disposed = true;
        }

        public byte[] ToArray()
        {
            return (byte[])H.Buffer.Clone();
        }

        private ReadOnlySpan<byte> Take(int bytes)
        {
            Handle h = H;
            if (bytes < 0 || h.Position + bytes > h.Buffer.Length)
                throw new OverflowException("Reading " + bytes + " bytes at position " + h.Position
                    + " goes past the end of the " + h.Buffer.Length + "-byte buffer.");
            ReadOnlySpan<byte> span = new ReadOnlySpan<byte>(h.Buffer, h.Position, bytes);
            h.Position += bytes;
            return span;
        }

        public void ReadByteSafe(out byte value)
        {
            value = Take(1)[0];
        }

        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            value = MemoryMarshal.Read<T>(Take(Unsafe.SizeOf<T>()));
        }

        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            uint count;
            ReadValueSafe(out count);
            if (count > int.MaxValue) throw new OverflowException("The string length read is too large.");
            int n = (int)count;
            ReadOnlySpan<byte> bytes = Take(checked(n * (oneByteChars ? 1 : sizeof(char))));
            if (oneByteChars)
            {
                char[] chars = new char[n];
                for (int i = 0; i < n; i++) chars[i] = (char)bytes[i];
                s = new string(chars);
            }
            else
            {
                s = new string(MemoryMarshal.Cast<byte, char>(bytes));
            }
        }
    }
}
