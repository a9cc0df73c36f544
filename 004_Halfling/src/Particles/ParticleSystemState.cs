using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Halfling.Particles;

/// <summary>
/// The data of the live particles of one system: one stream (an array of one element type) per
/// <see cref="ParticleDataID"/>, each holding <see cref="ParticleCount"/> elements from index 0.
/// A stream is created, zero-filled, the first time it is asked for.
/// </summary>
public sealed unsafe class ParticleSystemState
{
    /// <summary>
    /// Seconds since each particle was emitted.
    /// </summary>
    public static readonly ParticleDataID AgeID = ParticleDataID.Allocate("age");

    /// <summary>
    /// Seconds each particle lives; it expires once its age reaches this.
    /// </summary>
    public static readonly ParticleDataID LifetimeID = ParticleDataID.Allocate("lifetime");

    /// <summary>
    /// Age over lifetime: 0 when emitted, 1 when expiring (the usual input of lerps and ramps).
    /// </summary>
    public static readonly ParticleDataID LifeID = ParticleDataID.Allocate("life");

    private readonly List<Stream?> _streams = new List<Stream?>();

    public int ParticleCount { get; private set; }

    /// <summary>
    /// How many particles the streams have room for before they grow.
    /// </summary>
    public int Capacity { get; private set; }

    /// <summary>
    /// The first element of the stream; element i belongs to particle i. The type must have the
    /// element size the stream was created with.
    /// </summary>
    public void* GetParticleData(ParticleDataID id, ParticleDataType type)
    {
        int size = GetElementSize(type);
        while (_streams.Count <= id.Index)
            _streams.Add(null);

        Stream? stream = _streams[id.Index];
        if (stream == null)
            _streams[id.Index] = stream = new Stream(size, Capacity);
        else if (stream.ElementSize != size)
            throw new InvalidOperationException($"Particle data '{id}' holds {stream.ElementSize}-byte elements and cannot be read as {type}.");
        return stream.Pointer;
    }

    /// <summary>
    /// The size in bytes of one element of the type.
    /// </summary>
    public static int GetElementSize(ParticleDataType type)
    {
        switch (type)
        {
            case ParticleDataType.Float:
            case ParticleDataType.Angle:
            case ParticleDataType.Int:
                return 4;
            case ParticleDataType.Vector2:
            case ParticleDataType.IntVector2:
            case ParticleDataType.IntVector2D:
                return 8;
            case ParticleDataType.Vector3:
            case ParticleDataType.IntVector3:
            case ParticleDataType.IntVector3D:
                return 12;
            case ParticleDataType.Vector4:
            case ParticleDataType.Color:
            case ParticleDataType.IntVector4:
            case ParticleDataType.IntVector4D:
            case ParticleDataType.Vector2D:
                return 16;
            case ParticleDataType.Vector3D:
                return 24;
            case ParticleDataType.Vector4D:
                return 32;
            default:
                throw new ArgumentOutOfRangeException(nameof(type));
        }
    }

    /// <summary>
    /// Adds count zero-filled particles at the end and returns the index of the first.
    /// </summary>
    internal int Add(int count)
    {
        int start = ParticleCount;
        int required = start + count;
        if (required > Capacity)
        {
            // Doubling keeps a steady emission from growing the streams every step.
            int capacity = Math.Max(required, Math.Max(32, Capacity * 2));
            foreach (Stream? stream in _streams)
                stream?.Resize(capacity, ParticleCount);
            Capacity = capacity;
        }
        foreach (Stream? stream in _streams)
            stream?.Clear(start, count);
        ParticleCount = required;
        return start;
    }

    /// <summary>
    /// Removes count particles from startIndex; the later particles move down in order.
    /// </summary>
    internal void Remove(int startIndex, int count)
    {
        int tail = ParticleCount - startIndex - count;
        foreach (Stream? stream in _streams)
            stream?.Move(startIndex + count, startIndex, tail);
        ParticleCount -= count;
    }

    internal void Clear()
    {
        ParticleCount = 0;
    }

    /// <summary>
    /// Gives the memory of the streams back while there are no particles.
    /// </summary>
    internal void DeallocUnusedData()
    {
        if (ParticleCount > 0)
            return;
        for (int i = 0; i < _streams.Count; i++)
            _streams[i]?.Resize(0, 0);
        Capacity = 0;
    }

    private sealed class Stream
    {
        private byte[] _data;

        public Stream(int elementSize, int capacity)
        {
            ElementSize = elementSize;
            _data = Allocate(elementSize * capacity);
        }

        public int ElementSize { get; }

        // The array is pinned, so its address stays valid while it is in use.
        public void* Pointer => Unsafe.AsPointer(ref MemoryMarshal.GetArrayDataReference(_data));

        public void Resize(int capacity, int keep)
        {
            byte[] data = Allocate(ElementSize * capacity);
            Array.Copy(_data, data, ElementSize * Math.Min(keep, capacity));
            _data = data;
        }

        public void Clear(int start, int count) => Array.Clear(_data, start * ElementSize, count * ElementSize);

        public void Move(int from, int to, int count) => Array.Copy(_data, from * ElementSize, _data, to * ElementSize, count * ElementSize);

        private static byte[] Allocate(int bytes) => GC.AllocateArray<byte>(bytes, pinned: true);
    }
}
