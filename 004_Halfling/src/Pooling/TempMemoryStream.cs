using System.IO;

namespace Halfling.Pooling;

public partial class TempMemoryStream : MemoryStream {
    /// <summary>
    /// Pooled MemoryStream. The deinitializer rewinds it and truncates it to zero length, so a
    /// reused stream starts empty.
    /// </summary>
    static TempMemoryStream() {
        ObjectPool<TempMemoryStream>.Allocator = () => new TempMemoryStream();
        ObjectPool<TempMemoryStream>.Deinitializer = obj => { obj.Position = 0; obj.SetLength(0); };
    }

    private TempMemoryStream() {
        // Writer and Reader are created once per stream and stay bound to it across reuses.
        Writer = new BinaryWriter(this);
        Reader = new BinaryReader(this);
    }

    /// <summary>
    /// Writes to this stream at its position.
    /// </summary>
    public BinaryWriter Writer { get; }

    /// <summary>
    /// Reads from this stream at its position.
    /// </summary>
    public BinaryReader Reader { get; }

    public static TempMemoryStream Alloc() {
        var stream = ObjectPool<TempMemoryStream>.Alloc();
        return stream;
    }

    /// <summary>
    /// Returns the stream to the pool instead of closing it, so the stream and its Writer and
    /// Reader stay usable for the next user.
    /// </summary>
    protected override void Dispose(bool disposing) {
        ObjectPool<TempMemoryStream>.Recycle(this);
    }
}
