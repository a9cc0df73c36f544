/*
 * A pooled holder for a StringBuilder. Alloc takes one from a shared object pool, optionally
 * seeding text or exposing the builder through an out parameter, and Dispose returns it; the reset
 * step registered with the pool clears the text. It wraps the builder rather than deriving from it
 * because StringBuilder is sealed, and the implicit conversion lets it be passed where a
 * StringBuilder is expected.
 */
using System;
using System.Text;

namespace Halfling.Pooling;

public partial class TempStringBuilder : IDisposable {
    static TempStringBuilder() {
        ObjectPool<TempStringBuilder>.Allocator = () => new TempStringBuilder();
        ObjectPool<TempStringBuilder>.Deinitializer = obj => obj.StringBuilder.Clear();
    }

    private TempStringBuilder() {
        StringBuilder = new StringBuilder();
    }

    /// <summary>
    /// The pooled builder.
    /// </summary>
    public StringBuilder StringBuilder { get; }

    /// <summary>
    /// The length of the text built so far.
    /// </summary>
    public int Length => StringBuilder.Length;

    /// <summary>
    /// Returns the inner builder, so further calls can be chained on it.
    /// </summary>
    public StringBuilder Append(string? value) => StringBuilder.Append(value);

    public static TempStringBuilder Alloc() {
        return ObjectPool<TempStringBuilder>.Alloc();
    }

    public static TempStringBuilder Alloc(string str) {
        var tsb = TempStringBuilder.Alloc();
        tsb.StringBuilder.Append(str);
        return tsb;
    }

    /// <summary>
    /// sb aliases the returned object's builder, so text appended through either one lands in the
    /// same buffer.
    /// </summary>
    public static TempStringBuilder Alloc(out StringBuilder sb) {
        var tsb = ObjectPool<TempStringBuilder>.Alloc();
        sb = tsb.StringBuilder;
        return tsb;
    }

    public static TempStringBuilder Alloc(string str, out StringBuilder sb) {
        var tsb = TempStringBuilder.Alloc();
        sb = tsb.StringBuilder;
        sb.Append(str);
        return tsb;
    }

    public void Dispose() {
        ObjectPool<TempStringBuilder>.Recycle(this);
    }

    public override string ToString() => StringBuilder.ToString();

    public static implicit operator StringBuilder(TempStringBuilder tsb) => tsb.StringBuilder;
}
