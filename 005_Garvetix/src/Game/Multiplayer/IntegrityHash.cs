/*
 * Accumulates a pooled, reference-counted checksum for one point in a simulation tick, so two
 * peers can compare the state they computed. Instances come from the object pool through Alloc,
 * which sets the reference count to one. Initialize stamps the tick, input tick, phase and bucket
 * and clears the running value. AddHash then folds each int in, optionally checking it against a
 * validator and copying it into an in-memory byte recording. Equality and GetHashCode use only the
 * five serialized properties, so comparing a deserialized copy with a local one ignores the
 * recording.
 */
using System;
using System.IO;
using Halfling.Pooling;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Game.Multiplayer;

[ReflectiveSerialization(Explicit = true)]
internal class IntegrityHash : ReferenceCounted, IEquatable<IntegrityHash>
{
    [Serialize]
    public int Hash { get; private set; } = 17;

    [Serialize]
    public int Tick { get; private set; }

    [Serialize]
    public int InputTick { get; private set; }

    [Serialize]
    public IntegrityHashPhase Phase { get; private set; }

    [Serialize]
    public int Bucket { get; private set; }

    private readonly BinaryWriter _writer;
    /// <summary>
    /// Holds the raw ints passed to AddHash while recording is on; it is reused by the pooled
    /// instance and truncated in Initialize and Destroy.
    /// </summary>
    private readonly MemoryStream _ms = new MemoryStream();
    private bool _recordHashes;
    private IntegrityHashValidator _validator;

    protected IntegrityHash()
    {
        this._writer = new BinaryWriter(this._ms);
    }

    static IntegrityHash()
    {
        // Lets the pool create instances through the protected constructor.
        ObjectPool<IntegrityHash>.Allocator = new Allocator<IntegrityHash>(() => new IntegrityHash());
    }

    [GenericConstructor]
    private static IntegrityHash ReadFrom(GenericSerialReader reader)
    {
        // Deserialized hashes also come from the pool, so they follow the same Retain and Release
        // lifetime as local ones; ReadContent then fills the serialized properties.
        var hash = Alloc();
        reader.ReadContent(hash);
        return hash;
    }

    public static IntegrityHash Alloc()
    {
        var hash = ObjectPool<IntegrityHash>.Alloc();
        // The caller owns this single reference and is responsible for releasing it.
        hash._refCount = 1;
        return hash;
    }
    
    public static IntegrityHash Alloc(int tick, int inputTick, IntegrityHashPhase phase, int bucket, bool recordHashes, IntegrityHashValidator validator)
    {
        var hash = Alloc();
        hash.Initialize(tick, inputTick, phase, bucket, recordHashes, validator);
        return hash;
    }

    public void AddHash(int hash)
    {
        if (_validator != null)
        {
            // The check runs before folding, so a rejected value neither changes Hash nor reaches
            // the recording.
            if (!_validator(hash, out var expectedHash))
            {
                throw new Exception($"Hash recording validation failed!\n" +
                                    $"Expected: {expectedHash}\n" +
                                    $"Actual: {hash}");
            }
        }
        
        // The fold depends on order and wraps on int overflow; from 0, adding 5 then 7 gives 5 and
        // then 5*23+7 = 122, while adding 7 then 5 gives 166.
        Hash = (Hash * 23) + hash;

        if (_recordHashes)
        {
            // BinaryWriter stores each value as four little-endian bytes.
            _writer.Write(hash);
        }
    }

    public override string ToString()
    {
        // Bucket names are only looked up for FixedUpdate; other phases show just the number.
        string bucketName = Phase == IntegrityHashPhase.FixedUpdate ? FixedUpdateBuckets.GetBucketName(Bucket) : "";
        return $"{GetType().Name}\n" +
               $"\tTick: {Tick}\n" +
               $"\tInput Tick: {InputTick}\n" +
               $"\tPhase: {Phase}\n" +
               $"\tBucket: {bucketName} ({Bucket})\n" +
               $"\tHash: {Hash}";
    }

    public bool Equals(IntegrityHash other)
    {
        if (other is null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        // The recorded bytes are left out, so two hashes with the same fold over different inputs
        // count as equal.
        return Tick == other.Tick &&
               InputTick == other.InputTick &&
               Phase == other.Phase &&
               Bucket == other.Bucket &&
               Hash == other.Hash;
    }

    public override bool Equals(object obj)
    {
        return obj is IntegrityHash other && Equals(other);
    }

    public override int GetHashCode()
    {
        var hashCode = this.Tick;
        hashCode = (hashCode * 397) ^ this.InputTick;
        hashCode = (hashCode * 397) ^ (int)this.Phase;
        hashCode = (hashCode * 397) ^ this.Bucket;
        hashCode = (hashCode * 397) ^ this.Hash;
        return hashCode;
    }

    public byte[] GetHashRecordingBytes()
    {
        // Returns a copy of everything written since the last Initialize or Destroy; it is empty
        // when recording was off.
        return _ms.ToArray();
    }

    protected void Initialize(int tick, int inputTick, IntegrityHashPhase phase, int bucket, bool recordHashes, IntegrityHashValidator validator)
    {
        this.Tick = tick;
        this.InputTick = inputTick;
        this.Phase = phase;
        this.Bucket = bucket;
        this.Hash = 0;
        this._recordHashes = recordHashes;
        // Rewinding and truncating drops any bytes left from earlier use of this pooled instance.
        this._ms.Position = 0;
        this._ms.SetLength(0);
        this._validator = validator;
    }

    protected override void Destroy()
    {
        this.Tick = 0;
        this.InputTick = 0;
        this.Phase = IntegrityHashPhase.None;
        this.Bucket = 0;
        this.Hash = 0;
        this._recordHashes = false;
        this._ms.Position = 0;
        this._ms.SetLength(0);
        this._validator = null;
    }
}
