/*
 * Writes a blend between the two ends of Range into the DataOut stream for count particles from
 * startIndex, each particle using its own t read from the float array t. GetEnds first orders the
 * ends by Invert, then each Do method gets the stream of the matching type and blends every
 * component as from + (to - from) * t. The float forms give exact blends, while the int forms cut
 * the scaled difference to an int before adding it to from. Range must not be null when these
 * methods run.
 */
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Serialization;

namespace Halfling.Particles.Updaters;

public partial class ParticleLerp : IEditable
{
    /// <summary>
    /// The values written for t = 0 (Min) to t = 1 (Max); its type picks the stream type of
    /// DataOut.
    /// </summary>
    [Serialize(Optional = true)]
    public FlexRange? Range { get; set; }

    /// <summary>
    /// The ends of the range in the order t runs from: swapped when inverted.
    /// </summary>
    void GetEnds<T>(Range<T> range, out T from, out T to)
    {
        // With Invert set, t = 0 gives Max and t = 1 gives Min, so every stream type reverses the
        // same way.
        from = Invert ? range.Max : range.Min;
        to = Invert ? range.Min : range.Max;
    }

    unsafe void DoVector2(ParticleSystemState state, float* t, int startIndex, int count)
    {
        // The pointer is typed as Vector2, so adding startIndex moves it by whole particles, not
        // by floats.
        var data = (Vector2*)state.GetParticleData(DataOut, ParticleDataType.Vector2) + startIndex;
        GetEnds(Range!.Vector2Range, out Vector2 from, out Vector2 to);
        for (var i = 0; i < count; ++i)
        {
            float ti = *(t + i);
            data[i] = new Vector2(from.X + (to.X - from.X) * ti, from.Y + (to.Y - from.Y) * ti);
        }
    }

    unsafe void DoVector3(ParticleSystemState state, float* t, int startIndex, int count)
    {
        var data = (System.Numerics.Vector3*)state.GetParticleData(DataOut, ParticleDataType.Vector3) + startIndex;
        GetEnds(Range!.Vector3Range, out Vector3 from, out Vector3 to);
        // Copying the ends into System.Numerics vectors lets the loop below blend all three
        // components in one vector expression.
        var a = new System.Numerics.Vector3(from.X, from.Y, from.Z);
        var b = new System.Numerics.Vector3(to.X, to.Y, to.Z);
        for (var i = 0; i < count; ++i)
            data[i] = a + (b - a) * *(t + i);
    }

    /// <summary>
    /// Vector4 and Color streams are both four floats.
    /// </summary>
    unsafe void DoVector4Color(ParticleSystemState state, float* t, int startIndex, int count)
    {
        var data = (System.Numerics.Vector4*)state.GetParticleData(DataOut, ParticleDataType.Vector4) + startIndex;
        System.Numerics.Vector4 a, b;
        if (Range!.Type == ParticleDataType.Color)
        {
            GetEnds(Range.ColorRange, out var from, out var to);
            a = *(System.Numerics.Vector4*)&from;
            b = *(System.Numerics.Vector4*)&to;
        }
        else
        {
            GetEnds(Range.Vector4Range, out var from, out var to);
            a = *(System.Numerics.Vector4*)&from;
            b = *(System.Numerics.Vector4*)&to;
        }
        for (var i = 0; i < count; ++i)
            data[i] = a + (b - a) * *(t + i);
    }

    /// <summary>
    /// Each component is truncated toward the starting end, as in DoInt.
    /// </summary>
    unsafe void DoIntVector2(ParticleSystemState state, float* t, int startIndex, int count)
    {
        // The stream is read as plain ints, so startIndex is multiplied by the component count to
        // reach the first component of the first particle.
        var data = (int*)state.GetParticleData(DataOut, ParticleDataType.IntVector2) + startIndex * 2;
        GetEnds(Range!.IntVector2Range, out IntVector2 from, out IntVector2 to);
        // The local ends are passed by address as arrays of two ints, so one loop serves all int
        // vector sizes.
        LerpInts((int*)&from, (int*)&to, 2, t, data, count);
    }

    unsafe void DoIntVector3(ParticleSystemState state, float* t, int startIndex, int count)
    {
        var data = (int*)state.GetParticleData(DataOut, ParticleDataType.IntVector3) + startIndex * 3;
        GetEnds(Range!.IntVector3Range, out IntVector3 from, out IntVector3 to);
        LerpInts((int*)&from, (int*)&to, 3, t, data, count);
    }

    unsafe void DoIntVector4(ParticleSystemState state, float* t, int startIndex, int count)
    {
        var data = (int*)state.GetParticleData(DataOut, ParticleDataType.IntVector4) + startIndex * 4;
        GetEnds(Range!.IntVector4Range, out IntVector4 from, out IntVector4 to);
        LerpInts((int*)&from, (int*)&to, 4, t, data, count);
    }

    static unsafe void LerpInts(int* from, int* to, int components, float* t, int* data, int count)
    {
        // Components sit next to each other, one particle after another, and every component of
        // particle i uses the same t[i]. For example, from (0, 10) to (4, 0) with t = 0.3 gives 0
        // + (int)1.2 = 1 and 10 + (int)(-3.0) = 7, which is (1, 7).
        for (var i = 0; i < count; ++i)
            for (var c = 0; c < components; ++c)
                data[i * components + c] = from[c] + (int)((to[c] - from[c]) * t[i]);
    }
}
