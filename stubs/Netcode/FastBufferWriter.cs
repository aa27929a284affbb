// Replacement for Unity Netcode's FastBufferWriter (Unity.Netcode). Working: values are really
// serialised into a managed byte array (little-endian, unmanaged values by their memory layout,
// Vector3 as three floats, strings as a uint length and then 2-byte UTF-16 chars, or 1 byte per
// char with oneByteChars). The buffer starts at `size` bytes and grows up to `maxSize` (never
// below `size`); writing past that throws OverflowException, as Netcode does. A class rather
// than Netcode's struct: copies share one buffer either way.
using System;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode;

public sealed class FastBufferWriter : IDisposable
{
    private byte[] buffer;
    private int position;

    public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
    {
        if (size < 0) throw new ArgumentOutOfRangeException(nameof(size));
        buffer = new byte[size];
        MaxCapacity = Math.Max(size, maxSize);
    }

    /// <summary>The most the buffer may grow to.</summary>
    private int MaxCapacity { get; }

    /// <summary>Bytes written so far.</summary>
    public int Length => position;

    /// <summary>A copy of the bytes written.</summary>
    public byte[] ToArray()
    {
        Check();
        var copy = new byte[Length];
        Buffer.BlockCopy(buffer, 0, copy, 0, copy.Length);
        return copy;
    }

    public void Dispose() => buffer = null;

    /// <summary>Writes any unmanaged value (primitives, enums, plain structs) by its bytes.</summary>
    public void WriteValueSafe<T>(in T value) where T : unmanaged
    {
        T copy = value;
        WriteBytes(MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref copy, 1)));
    }

    public void WriteValueSafe(in Vector3 value)
    {
        WriteValueSafe(value.x);
        WriteValueSafe(value.y);
        WriteValueSafe(value.z);
    }

    /// <summary>A uint char count, then each char in two bytes (one with oneByteChars).</summary>
    public void WriteValueSafe(string s, bool oneByteChars = false)
    {
        if (s == null) throw new ArgumentNullException(nameof(s));
        WriteValueSafe((uint)s.Length);
        foreach (char c in s)
        {
            if (oneByteChars) WriteValueSafe((byte)c);
            else WriteValueSafe((ushort)c);
        }
    }

    private void WriteBytes(ReadOnlySpan<byte> bytes)
    {
        Check();
        int end = position + bytes.Length;
        if (end > buffer.Length) Grow(end);
        bytes.CopyTo(new Span<byte>(buffer, position, bytes.Length));
        position = end;
    }

    private void Grow(int needed)
    {
        if (needed > MaxCapacity)
            throw new OverflowException($"Writing past the end of the buffer (needs {needed} bytes, at most {MaxCapacity})");
        int size = Math.Max(buffer.Length, 1);
        while (size < needed) size *= 2;
        Array.Resize(ref buffer, Math.Min(size, MaxCapacity));
    }

    private void Check()
    {
        if (buffer == null) throw new ObjectDisposedException(nameof(FastBufferWriter));
    }
}
