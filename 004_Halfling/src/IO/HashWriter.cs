using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Halfling.IO;

/// <summary>
/// A binary writer whose only output is a hash of what was written: write the values a cache key
/// depends on, then take <see cref="ComputeHashString"/>. The same values in the same order give the
/// same hash on every run and machine.
/// </summary>
public class HashWriter : BinaryWriter {
    private readonly MemoryStream _stream;

    public HashWriter() : this(new MemoryStream()) { }

    private HashWriter(MemoryStream stream) : base(stream, Encoding.UTF8, leaveOpen: false) {
        _stream = stream;
    }

    /// <summary>
    /// Writes a string; unlike <see cref="BinaryWriter"/>, null is allowed and hashes differently
    /// from every string, the empty one included.
    /// </summary>
    public override void Write(string? value) {
        if (value == null) {
            base.Write(false);
            return;
        }

        base.Write(true);
        base.Write(value);
    }

    /// <summary>
    /// The SHA-256 hash of everything written so far, as 64 lowercase hex digits (safe as a file
    /// name).
    /// </summary>
    public string ComputeHashString() {
        Flush();
        byte[] hash = SHA256.HashData(_stream.GetBuffer().AsSpan(0, (int)_stream.Length));
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
