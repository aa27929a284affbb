// Replacement for Unity Netcode's FastBufferReader (Unity.Netcode). Working: reads back what
// FastBufferWriter wrote, in the same formats, from its own copy of the bytes. Reading past the
// end throws OverflowException, as Netcode does. A class rather than Netcode's struct: copies
// share one read position either way.
using System;
using System.Runtime.InteropServices;
using System.Text;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode;

public sealed class FastBufferReader : IDisposable
{
    private byte[] buffer;
    private int position;

    /// <summary>Copies the writer's bytes (from offset, length bytes or all of them).</summary>
    public FastBufferReader(FastBufferWriter writer, Allocator allocator, int length = -1, int offset = 0)
        : this(writer.ToArray(), allocator, length, offset) { }

    /// <summary>Copies the array's bytes (from offset, length bytes or the rest).</summary>
    public FastBufferReader(byte[] buffer, Allocator allocator, int length = -1, int offset = 0)
    {
        if (buffer == null) throw new ArgumentNullException(nameof(buffer));
        if (length < 0) length = buffer.Length - offset;
        this.buffer = new byte[length];
        Buffer.BlockCopy(buffer, offset, this.buffer, 0, length);
    }

    public void Dispose() => buffer = null;

    /// <summary>Reads any unmanaged value (primitives, enums, plain structs) from its bytes.</summary>
    public void ReadValueSafe<T>(out T value) where T : unmanaged
    {
        value = default;
        ReadBytes(MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref value, 1)));
    }

    public void ReadValueSafe(out Vector3 value)
    {
        ReadValueSafe(out float x);
        ReadValueSafe(out float y);
        ReadValueSafe(out float z);
        value = new Vector3(x, y, z);
    }

    public void ReadValueSafe(out string s, bool oneByteChars = false)
    {
        ReadValueSafe(out uint count);
        var sb = new StringBuilder((int)Math.Min(count, 4096u));
        for (uint i = 0; i < count; i++)
        {
            if (oneByteChars) { ReadValueSafe(out byte b); sb.Append((char)b); }
            else { ReadValueSafe(out ushort c); sb.Append((char)c); }
        }
        s = sb.ToString();
    }

    private void ReadBytes(Span<byte> into)
    {
        if (buffer == null) throw new ObjectDisposedException(nameof(FastBufferReader));
        if (position + into.Length > buffer.Length)
            throw new OverflowException($"Reading past the end of the buffer ({position} + {into.Length} > {buffer.Length})");
        new ReadOnlySpan<byte>(buffer, position, into.Length).CopyTo(into);
        position += into.Length;
    }
}
