/*
 * Reads ParticleDataType values from object text by name. Six vector type names map to their Float
 * and Int counterparts, and any other name is parsed as an enum member.
 */
using Halfling.ObjectText;
using Halfling.Particles;
using Halfling.Serialization;
using Halfling.Serialization.Base;
using Halfling.Serialization.ObjectText;
using System;
using System.Reflection;

namespace Garvetix.Simulation.MediaEffects;

[DefaultSerializer(Order = int.MinValue)]
class ParticleDataTypeDeserializer : IObjectTextDeserializer
{
    public bool CanRead(Type type)
    {
        return type == typeof(ParticleDataType);
    }


    public object Read(
        ObjectTextSerializer s, IOTNode source, Type type,
        ProgressTracker progressTracker, MemberInfo member)
    {
        // The value is read as a plain string first.
        var str = s.Read<string>(source, default, null, member);

        // The game relies on this special casing
        // so that the engine normalizes certain engine inconsistency
        switch (str)
        {
            case nameof(ParticleDataType.Vector2D):
                return ParticleDataType.Float2;
            case nameof(ParticleDataType.Vector3D):
                return ParticleDataType.Float3;
            case nameof(ParticleDataType.Vector4D):
                return ParticleDataType.Float4;
            case nameof(ParticleDataType.IntVector2D):
                return ParticleDataType.Int2;
            case nameof(ParticleDataType.IntVector3D):
                return ParticleDataType.Int3;
            case nameof(ParticleDataType.IntVector4D):
                return ParticleDataType.Int4;
            default:
                // Enum.Parse throws for any name that is not a member of the type.
                return Enum.Parse(type, str);
        }
    }
}
