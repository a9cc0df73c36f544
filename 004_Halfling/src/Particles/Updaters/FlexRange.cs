using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Serialization;

namespace Halfling.Particles.Updaters;

/// <summary>
/// A range of values of one particle data type, from <see cref="Min"/> to <see cref="Max"/>; the
/// typed views read both ends as that type.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public class FlexRange
{
    public FlexRange() { }

    public FlexRange(FlexValue min, FlexValue max)
    {
        Min = min;
        Max = max;
    }

    [Serialize(Optional = true)]
    public FlexValue Min { get; set; }

    [Serialize(Optional = true)]
    public FlexValue Max { get; set; }

    /// <summary>
    /// The type of the range: that of <see cref="Min"/>.
    /// </summary>
    public ParticleDataType Type => Min.Type;

    public Range<float> FloatRange => new Range<float>(Min.FloatValue, Max.FloatValue);
    public Range<Angle> AngleRange => new Range<Angle>(Min.AngleValue, Max.AngleValue);
    public Range<Vector2> Vector2Range => new Range<Vector2>(Min.Vector2Value, Max.Vector2Value);
    public Range<Vector3> Vector3Range => new Range<Vector3>(Min.Vector3Value, Max.Vector3Value);
    public Range<Vector4> Vector4Range => new Range<Vector4>(Min.Vector4Value, Max.Vector4Value);
    public Range<Color> ColorRange => new Range<Color>(Min.ColorValue, Max.ColorValue);
    public Range<int> IntRange => new Range<int>(Min.IntValue, Max.IntValue);
    public Range<IntVector2> IntVector2Range => new Range<IntVector2>(Min.IntVector2Value, Max.IntVector2Value);
    public Range<IntVector3> IntVector3Range => new Range<IntVector3>(Min.IntVector3Value, Max.IntVector3Value);
    public Range<IntVector4> IntVector4Range => new Range<IntVector4>(Min.IntVector4Value, Max.IntVector4Value);
}
