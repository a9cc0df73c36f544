namespace Halfling.Particles;

/// <summary>
/// The element type of a particle data stream. Streams requested under types of the same size
/// share their storage (Color and Vector4, Float and Angle).
/// </summary>
public enum ParticleDataType
{
    Float,
    Angle,
    Vector2,
    Vector3,
    Vector4,
    Color,
    Int,
    IntVector2,
    IntVector3,
    IntVector4,

    // Older names of the types above, still found in data.
    Integer = Int,
    Float2 = Vector2,
    Float3 = Vector3,
    Float4 = Vector4,
    Int2 = IntVector2,
    Int3 = IntVector3,
    Int4 = IntVector4,

    // Double-precision vectors of the Vector2D era.
    Vector2D = 100,
    Vector3D,
    Vector4D,
    IntVector2D,
    IntVector3D,
    IntVector4D
}
