/*
 * Maps each particle's float input through an evenly spaced gradient of Colors and writes the
 * blended color into a Color data stream, reading the input as 1 - t when Invert is set.
 */
using System;
using System.Numerics;
using Halfling.Graphics;
using Halfling.Serialization;

namespace Halfling.Particles.Updaters;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "ColorRamp")]
public class ParticleColorRamp : BaseParticleDataUpdater
{
    [Serialize(Optional = true)]
    public ParticleDataID LerpIn { get; set; }

    [Serialize(Optional = true)]
    public ParticleDataID ColorOut { get; set; }

    [Serialize(Optional = true)]
    public bool Invert { get; set; }

    [Serialize(Optional = true)]
    public Color[] Colors { get; set; } = null!;

    protected override unsafe void UpdateParticles(ParticleSystemState state, float dt, int startIndex, int count)
    {
        // Both streams are offset by startIndex, so index i below addresses particle startIndex +
        // i.
        var lerpIn = (float*)state.GetParticleData(LerpIn, ParticleDataType.Float) + startIndex;
        var colorOut = (Vector4*)state.GetParticleData(ColorOut, ParticleDataType.Color) + startIndex;

        fixed (void* ptr = Colors)
        {
            // The pinned Color array is read as Vector4 elements, the same element type used for
            // the output stream.
            var p = (Vector4*)ptr;
            if (Invert)
                for (var i = 0; i < count; ++i)
                {
                    var t = 1f - (*(lerpIn + i));
                    // Example with three colors: t = 0.75 scales to 1.5, giving i1 = 1, i2 = 2 and
                    // weight 0.5; t = 1 scales to 2, so Math.Min makes i2 equal i1 = 2 and the
                    // last color is returned.
                    t *= Colors.Length - 1;
                    var i1 = (int)t;
                    var i2 = Math.Min(i1 + 1, Colors.Length - 1);
                    t -= i1;

                    *(colorOut + i) = *(p + i1) * (1f - t) + *(p + i2) * t;
                }
            else
                for (var i = 0; i < count; ++i)
                {
                    var t = *(lerpIn + i);
                    t *= Colors.Length - 1;
                    var i1 = (int)t;
                    var i2 = Math.Min(i1 + 1, Colors.Length - 1);
                    t -= i1;

                    *(colorOut + i) = *(p + i1) * (1f - t) + *(p + i2) * t;
                }
        }
    }
}
