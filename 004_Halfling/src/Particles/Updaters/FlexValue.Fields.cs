using System.Runtime.InteropServices;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Graphics;

namespace Halfling.Particles.Updaters;

/// <summary>
/// A single value of any particle data type. The fields share storage: only the one that
/// <see cref="Type"/> names holds a value.
/// </summary>
public partial struct FlexValue : IEditable
{
    [FieldOffset(0)] public ParticleDataType Type;

    [FieldOffset(4)] public float FloatValue;
    [FieldOffset(4)] public Angle AngleValue;
    [FieldOffset(4)] public Vector2 Vector2Value;
    [FieldOffset(4)] public Vector3 Vector3Value;
    [FieldOffset(4)] public Vector4 Vector4Value;
    [FieldOffset(4)] public Color ColorValue;
    [FieldOffset(4)] public int IntValue;
    [FieldOffset(4)] public IntVector2 IntVector2Value;
    [FieldOffset(4)] public IntVector3 IntVector3Value;
    [FieldOffset(4)] public IntVector4 IntVector4Value;

    /// <summary>
    /// The active value, boxed.
    /// </summary>
    public readonly object Value => Type switch
    {
        ParticleDataType.Float => FloatValue,
        ParticleDataType.Angle => AngleValue,
        ParticleDataType.Vector2 => Vector2Value,
        ParticleDataType.Vector3 => Vector3Value,
        ParticleDataType.Vector4 => Vector4Value,
        ParticleDataType.Color => ColorValue,
        ParticleDataType.Int => IntValue,
        ParticleDataType.IntVector2 => IntVector2Value,
        ParticleDataType.IntVector3 => IntVector3Value,
        ParticleDataType.IntVector4 => IntVector4Value,
        _ => throw new System.ArgumentOutOfRangeException()
    };
}
