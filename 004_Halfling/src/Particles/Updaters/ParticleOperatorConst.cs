/*
 * Combines one particle data stream with a constant Value using the chosen Operator and writes the
 * result to a second stream for the particles from startIndex to startIndex + count - 1.
 * UpdateParticles picks a per-type routine from Value.Type. Each routine gets raw pointers for AIn
 * and ResultOut from the ParticleSystemState, moves them to startIndex and runs one loop for the
 * selected operator. The float and Vector2 routines read the memory as Vector4 so one operation
 * covers several particles, then handle the particles left over. The IEditable members show Value
 * in the editor before the other members.
 */
using System;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Gui.Quick;
using Halfling.Serialization;

namespace Halfling.Particles.Updaters;

/// <summary>
/// Applies an <see cref="Operator"/> between a particle data value and a constant value.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "OperatorConst")]
public partial class ParticleOperatorConst : BaseParticleDataUpdater, IEditable
{
    /// <summary>
    /// the data to get particle specific value from
    /// </summary>
    [Serialize(Optional = true)]
    public ParticleDataID AIn { get; set; }

    /// <summary>
    /// Specifies the result of the operation with the particle specific value.
    /// </summary>
    [Serialize(Optional = true)]
    public ParticleDataID ResultOut { get; set; }


    /// <summary>
    /// Type of the operation
    /// </summary>
    [Serialize(Optional = true)]
    public Operator Operator { get; set; }

    /// <inheritdoc />
    protected override void UpdateParticles(ParticleSystemState state,
        float dt, int startIndex, int count)
    {
        // Value.Type picks the routine, so the constant's type, not AIn's, decides how the raw
        // stream memory is read. Float and Angle share the float routine, and Vector4 and Color
        // share the four-float routine. Any other type throws.
        switch (Value.Type)
        {
            case ParticleDataType.Float:
            case ParticleDataType.Angle:
                DoFloat(state, dt, startIndex, count);
                break;
            case ParticleDataType.Vector2:
                DoVector2(state, dt, startIndex, count);
                break;
            case ParticleDataType.Vector3:
                DoVector3(state, dt, startIndex, count);
                break;
            case ParticleDataType.Vector4:
            case ParticleDataType.Color:
                DoVector4Color(state, dt, startIndex, count);
                break;
            case ParticleDataType.Int:
                DoInt(state, dt, startIndex, count);
                break;
            case ParticleDataType.IntVector2:
                DoIntVector2(state, dt, startIndex, count);
                break;
            case ParticleDataType.IntVector3:
                DoIntVector3(state, dt, startIndex, count);
                break;
            case ParticleDataType.IntVector4:
                DoIntVector4(state, dt, startIndex, count);
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// Most operators process four particles per step through a Vector4 view, then handle the
    /// remainder one float at a time. SubtractDt, MultiplyPowDt, Modulus and InvModulus have no
    /// Vector4 form here and loop per float over the whole range.
    /// </summary>
    private unsafe void DoFloat(ParticleSystemState state, float dt, int startIndex, int count)
    {
        const int floatSize = sizeof(float);
        const int floatsPerVector = 4;

        // The offset is added in bytes before the cast. Adding startIndex to a Vector4 pointer
        // would instead move 16 bytes per step and skip particles. Example: startIndex 3 gives a
        // 12-byte offset, so ain[0] covers particles 3 to 6.
        var ain = (System.Numerics.Vector4*)((byte*)state.GetParticleData(AIn, ParticleDataType.Float) + startIndex * floatSize);
        var res = (System.Numerics.Vector4*)((byte*)state.GetParticleData(ResultOut, ParticleDataType.Float) + startIndex * floatSize);
        // The constant fills every lane, so one Vector4 operation applies it to four particles at
        // once.
        var vecVal = new System.Numerics.Vector4(Value.FloatValue, Value.FloatValue, Value.FloatValue, Value.FloatValue);

        // Whole Vector4s first, then the floats that are left over one by one
        var vecCount = count / floatsPerVector;
        switch (Operator)
        {
            case Operator.Add:
                for (var i = 0; i < vecCount; i++)
                {
                    // Each element is read and written at the same index, so AIn and ResultOut may
                    // name the same stream and the update then happens in place.
                    res[i] = ain[i] + vecVal;
                }

                // Starts at the first float the Vector4 loop did not reach. With count 10,
                // vecCount is 2 and this loop handles indexes 8 and 9. With count 3 it handles all
                // three, and with count 0 neither loop runs.
                for (var i = vecCount * floatsPerVector; i < count; i++)
                {
                    ((float*)res)[i] = ((float*)ain)[i] + Value.FloatValue;
                }

                break;
            case Operator.AddDt:
            {
                // The constant is scaled by dt once, outside the loops. Example: Value 2 with dt
                // 0.5 adds 1 to each particle.
                System.Numerics.Vector4 v = vecVal * dt;
                for (var i = 0; i < vecCount; i++)
                {
                    res[i] = ain[i] + v;
                }

                float vfdt = Value.FloatValue * dt;
                for (var i = vecCount * floatsPerVector; i < count; i++)
                {
                    ((float*)res)[i] = ((float*)ain)[i] + vfdt;
                }

                break;
            }
            case Operator.Subtract:
                for (var i = 0; i < vecCount; i++)
                {
                    res[i] = ain[i] - vecVal;
                }

                for (var i = vecCount * floatsPerVector; i < count; i++)
                {
                    ((float*)res)[i] = ((float*)ain)[i] - Value.FloatValue;
                }

                break;
            // Computed per float over the whole range without the Vector4 split. The result equals
            // Subtract with Value * dt.
            case Operator.SubtractDt:
            {
                float v = Value.FloatValue;
                for (var i = 0; i < count; i++)
                {
                    ((float*)res)[i] = ((float*)ain)[i] - v * dt;
                }

                break;
            }
            // Operand order is reversed, so the result is the constant minus the particle value:
            // Value 1 and a particle at 0.25 give 0.75.
            case Operator.InvSubtract:
                for (var i = 0; i < vecCount; i++)
                {
                    res[i] = vecVal - ain[i];
                }

                for (var i = vecCount * floatsPerVector; i < count; i++)
                {
                    ((float*)res)[i] = Value.FloatValue - ((float*)ain)[i];
                }

                break;
            case Operator.Multiply:
                for (var i = 0; i < vecCount; i++)
                {
                    res[i] = ain[i] * vecVal;
                }

                for (var i = vecCount * floatsPerVector; i < count; i++)
                {
                    ((float*)res)[i] = ((float*)ain)[i] * Value.FloatValue;
                }

                break;
            // Multiplies by Value raised to dt on each update, so the total factor over a span of
            // time does not depend on how that span is split into frames. Example: Value 0.5 over
            // two updates of dt 0.5 gives 0.5^0.5 * 0.5^0.5 = 0.5, the same as one update with dt
            // 1.
            case Operator.MultiplyPowDt:
            {
                float v = Value.FloatValue;
                for (var i = 0; i < count; i++)
                {
                    ((float*)res)[i] = ((float*)ain)[i] * Mathx.Pow(v, dt);
                }

                break;
            }
            // Float division by a zero Value does not throw; it yields infinities or NaN.
            case Operator.Divide:
                for (var i = 0; i < vecCount; i++)
                {
                    res[i] = ain[i] / vecVal;
                }

                for (var i = vecCount * floatsPerVector; i < count; i++)
                {
                    ((float*)res)[i] = ((float*)ain)[i] / Value.FloatValue;
                }

                break;
            // Divides the constant by each particle value, so a particle at zero gives an infinity
            // or NaN.
            case Operator.InvDivide:
                for (var i = 0; i < vecCount; i++)
                {
                    res[i] = vecVal / ain[i];
                }

                for (var i = vecCount * floatsPerVector; i < count; i++)
                {
                    ((float*)res)[i] = Value.FloatValue / ((float*)ain)[i];
                }

                break;
            // The C# float remainder keeps the sign of the particle value, so -5.5 % 2 is -1.5. A
            // zero Value gives NaN.
            case Operator.Modulus:
            {
                float v = Value.FloatValue;
                for (var i = 0; i < count; i++)
                {
                    ((float*)res)[i] = ((float*)ain)[i] % v;
                }

                break;
            }
            // The constant is the dividend here, so a particle value of zero gives NaN.
            case Operator.InvModulus:
            {
                float v = Value.FloatValue;
                for (var i = 0; i < count; i++)
                {
                    ((float*)res)[i] = v % ((float*)ain)[i];
                }

                break;
            }
            // Min limits every particle to at most Value, and Max below raises every particle to
            // at least Value.
            case Operator.Min:
                for (var i = 0; i < vecCount; i++)
                {
                    res[i] = System.Numerics.Vector4.Min(ain[i], vecVal);
                }

                for (var i = vecCount * floatsPerVector; i < count; i++)
                {
                    ((float*)res)[i] = Mathx.Min(((float*)ain)[i], Value.FloatValue);
                }

                break;
            case Operator.Max:
                for (var i = 0; i < vecCount; i++)
                {
                    res[i] = System.Numerics.Vector4.Max(ain[i], vecVal);
                }

                for (var i = vecCount * floatsPerVector; i < count; i++)
                {
                    ((float*)res)[i] = Mathx.Max(((float*)ain)[i], Value.FloatValue);
                }

                break;
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// One Vector4 holds two Vector2 particles, so the main loops handle pairs and an odd count
    /// leaves one particle over. MultiplyPowDt, Modulus and InvModulus work per component and loop
    /// per particle over the whole range.
    /// </summary>
    private unsafe void DoVector2(ParticleSystemState state, float dt, int startIndex, int count)
    {
        const int vector2Size = sizeof(float) * 2;
        const int particlesPerVector = 2;

        // The offset is 8 bytes per particle and is applied before the cast, so the first Vector4
        // starts exactly at particle startIndex and also holds the particle after it.
        var ain = (System.Numerics.Vector4*)((byte*)state.GetParticleData(AIn, ParticleDataType.Vector2) + startIndex * vector2Size);
        var res = (System.Numerics.Vector4*)((byte*)state.GetParticleData(ResultOut, ParticleDataType.Vector2) + startIndex * vector2Size);
        // The constant's X and Y are repeated as X, Y, X, Y so that each lane lines up with the
        // matching component of its particle.
        var vecVal = new System.Numerics.Vector4(Value.Vector2Value.X, Value.Vector2Value.Y, Value.Vector2Value.X, Value.Vector2Value.Y);
        var vec2Val = (System.Numerics.Vector2)Value.Vector2Value;

        // Example: count 5 gives vecCount 2, so the pair loop covers particles 0 to 3 and the
        // check after it handles particle 4. With count 4 that check is false.
        var vecCount = count / particlesPerVector;
        switch (Operator)
        {
            case Operator.Add:
                for (var i = 0; i < vecCount; i++)
                {
                    res[i] = ain[i] + vecVal;
                }

                // The last particle doesn't fill a whole Vector4, so it is done as a single Vector2
                if (vecCount * 2 < count)
                {
                    // When count is odd, count - 1 is the one particle the pair loop missed. It is
                    // indexed from the same base pointer read as Vector2.
                    int i = count - 1;
                    ((System.Numerics.Vector2*)res)[i] = ((System.Numerics.Vector2*)ain)[i] + vec2Val;
                }

                break;
            case Operator.AddDt:
            {
                // The constant is scaled by dt once for the pair loop. The leftover particle uses
                // vec2Val * dt, which is the same amount.
                System.Numerics.Vector4 v = vecVal * dt;
                for (var i = 0; i < vecCount; i++)
                {
                    res[i] = ain[i] + v;
                }

                if (vecCount * 2 < count)
                {
                    int i = count - 1;
                    ((System.Numerics.Vector2*)res)[i] = ((System.Numerics.Vector2*)ain)[i] + vec2Val * dt;
                }

                break;
            }
            case Operator.Subtract:
                for (var i = 0; i < vecCount; i++)
                {
                    res[i] = ain[i] - vecVal;
                }

                if (vecCount * 2 < count)
                {
                    int i = count - 1;
                    ((System.Numerics.Vector2*)res)[i] = ((System.Numerics.Vector2*)ain)[i] - vec2Val;
                }

                break;
            case Operator.SubtractDt:
            {
                System.Numerics.Vector4 vfdt = vecVal * dt;
                for (var i = 0; i < vecCount; i++)
                {
                    res[i] = ain[i] - vfdt;
                }

                if (vecCount * 2 < count)
                {
                    int i = count - 1;
                    ((System.Numerics.Vector2*)res)[i] = ((System.Numerics.Vector2*)ain)[i] - vec2Val * dt;
                }

                break;
            }
            case Operator.InvSubtract:
                for (var i = 0; i < vecCount; i++)
                {
                    res[i] = vecVal - ain[i];
                }

                if (vecCount * 2 < count)
                {
                    int i = count - 1;
                    ((System.Numerics.Vector2*)res)[i] = vec2Val - ((System.Numerics.Vector2*)ain)[i];
                }

                break;
            case Operator.Multiply:
                for (var i = 0; i < vecCount; i++)
                {
                    res[i] = ain[i] * vecVal;
                }

                if (vecCount * 2 < count)
                {
                    int i = count - 1;
                    ((System.Numerics.Vector2*)res)[i] = ((System.Numerics.Vector2*)ain)[i] * vec2Val;
                }

                break;
            // Each component gets its own factor: X is multiplied by Value.X^dt and Y by
            // Value.Y^dt, computed again for every particle.
            case Operator.MultiplyPowDt:
                for (var i = 0; i < count; i++)
                {
                    ((Vector2*)res)[i].X = ((Vector2*)ain)[i].X * Mathx.Pow(vec2Val.X, dt);
                    ((Vector2*)res)[i].Y = ((Vector2*)ain)[i].Y * Mathx.Pow(vec2Val.Y, dt);
                }

                break;
            case Operator.Divide:
                for (var i = 0; i < vecCount; i++)
                {
                    res[i] = ain[i] / vecVal;
                }

                if (vecCount * 2 < count)
                {
                    int i = count - 1;
                    ((System.Numerics.Vector2*)res)[i] = ((System.Numerics.Vector2*)ain)[i] / vec2Val;
                }

                break;
            case Operator.InvDivide:
                for (var i = 0; i < vecCount; i++)
                {
                    res[i] = vecVal / ain[i];
                }

                if (vecCount * 2 < count)
                {
                    int i = count - 1;
                    ((System.Numerics.Vector2*)res)[i] = vec2Val / ((System.Numerics.Vector2*)ain)[i];
                }

                break;
            // The remainder is taken per component and keeps the sign of the particle component. A
            // zero constant component gives NaN in that component.
            case Operator.Modulus:
                for (var i = 0; i < count; i++)
                {
                    ((Vector2*)res)[i].X = ((Vector2*)ain)[i].X % vec2Val.X;
                    ((Vector2*)res)[i].Y = ((Vector2*)ain)[i].Y % vec2Val.Y;
                }

                break;
            case Operator.InvModulus:
                for (var i = 0; i < count; i++)
                {
                    ((Vector2*)res)[i].X = vec2Val.X % ((Vector2*)ain)[i].X;
                    ((Vector2*)res)[i].Y = vec2Val.Y % ((Vector2*)ain)[i].Y;
                }

                break;
            // X and Y are compared with the constant's X and Y separately, so a result can mix
            // components from the particle and from the constant.
            case Operator.Min:
                for (var i = 0; i < vecCount; i++)
                {
                    res[i] = System.Numerics.Vector4.Min(ain[i], vecVal);
                }

                if (vecCount * 2 < count)
                {
                    int i = count - 1;
                    ((System.Numerics.Vector2*)res)[i] = System.Numerics.Vector2.Min(((System.Numerics.Vector2*)ain)[i], vec2Val);
                }

                break;
            case Operator.Max:
                for (var i = 0; i < vecCount; i++)
                {
                    res[i] = System.Numerics.Vector4.Max(ain[i], vecVal);
                }

                if (vecCount * 2 < count)
                {
                    int i = count - 1;
                    ((System.Numerics.Vector2*)res)[i] = System.Numerics.Vector2.Max(((System.Numerics.Vector2*)ain)[i], vec2Val);
                }

                break;
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// Handles one Vector3 per step with no chunking. Pointer arithmetic on Vector3* moves 12 bytes
    /// per element, so adding startIndex lands on particle startIndex.
    /// </summary>
    private unsafe void DoVector3(ParticleSystemState state, float dt, int startIndex, int count)
    {
        System.Numerics.Vector3* ain = (System.Numerics.Vector3*)state.GetParticleData(AIn, ParticleDataType.Vector3) +
                                               startIndex;
        System.Numerics.Vector3* res = (System.Numerics.Vector3*)state.GetParticleData(ResultOut, ParticleDataType.Vector3) +
                                        startIndex;
        var vec3Val = (System.Numerics.Vector3)Value.Vector3Value;
        switch (Operator)
        {
            case Operator.Add:
                for (var i = 0; i < count; i++)
                {
                    res[i] = ain[i] + vec3Val;
                }

                break;
            case Operator.AddDt:
            {
                // Value * dt is computed once outside the loop. Example: (2, 0, 4) with dt 0.25
                // adds (0.5, 0, 1).
                System.Numerics.Vector3 v = vec3Val * dt;
                for (var i = 0; i < count; i++)
                {
                    res[i] = ain[i] + v;
                }

                break;
            }
            case Operator.Subtract:
                for (var i = 0; i < count; i++)
                {
                    res[i] = ain[i] - vec3Val;
                }

                break;
            case Operator.SubtractDt:
            {
                
                System.Numerics.Vector3 v = vec3Val * dt;
                for (var i = 0; i < count; i++)
                {
                    res[i] = ain[i] - v;
                }

                break;
            }
            case Operator.InvSubtract:
                for (var i = 0; i < count; i++)
                {
                    res[i] = vec3Val - ain[i];
                }

                break;
            case Operator.Multiply:
                for (var i = 0; i < count; i++)
                {
                    res[i] = ain[i] * vec3Val;
                }

                break;
            // Each component has its own base. Example: Value (0.5, 1, 2) with dt 1 halves X,
            // keeps Y and doubles Z.
            case Operator.MultiplyPowDt:
                for (var i = 0; i < count; i++)
                {
                    System.Numerics.Vector3 v = ain[i];
                    v.X *= Mathx.Pow(Value.Vector3Value.X, dt);
                    v.Y *= Mathx.Pow(Value.Vector3Value.Y, dt);
                    v.Z *= Mathx.Pow(Value.Vector3Value.Z, dt);
                    res[i] = v;
                }

                break;
            case Operator.Divide:
                for (var i = 0; i < count; i++)
                {
                    res[i] = ain[i] / vec3Val;
                }

                break;
            case Operator.InvDivide:
                for (var i = 0; i < count; i++)
                {
                    res[i] = vec3Val / ain[i];
                }

                break;
            case Operator.Modulus:
                for (var i = 0; i < count; i++)
                {
                    System.Numerics.Vector3 v = ain[i];
                    v.X %= Value.Vector3Value.X;
                    v.Y %= Value.Vector3Value.Y;
                    v.Z %= Value.Vector3Value.Z;
                    res[i] = v;
                }

                break;
            // Each constant component is divided by the particle component, so any particle
            // component of zero gives NaN there.
            case Operator.InvModulus:
                for (var i = 0; i < count; i++)
                {
                    System.Numerics.Vector3 v = ain[i];
                    v.X = Value.Vector3Value.X % v.X;
                    v.Y = Value.Vector3Value.Y % v.Y;
                    v.Z = Value.Vector3Value.Z % v.Z;
                    res[i] = v;
                }

                break;
            case Operator.Min:
                for (var i = 0; i < count; i++)
                {
                    res[i] = System.Numerics.Vector3.Min(ain[i], vec3Val);
                }

                break;
            case Operator.Max:
                for (var i = 0; i < count; i++)
                {
                    res[i] = System.Numerics.Vector3.Max(ain[i], vec3Val);
                }

                break;
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// Each particle is one Vector4, so every operator uses one vector operation per particle and
    /// needs no remainder step. Color streams are sent here too, and their data is requested with
    /// the Vector4 type.
    /// </summary>
    private unsafe void DoVector4Color(ParticleSystemState state, float dt, int startIndex, int count)
    {
        System.Numerics.Vector4* ain = (System.Numerics.Vector4*)state.GetParticleData(AIn, ParticleDataType.Vector4) +
                                               startIndex;
        System.Numerics.Vector4* res = (System.Numerics.Vector4*)state.GetParticleData(ResultOut, ParticleDataType.Vector4) +
                                        startIndex;
        var vec4Val = (System.Numerics.Vector4)Value.Vector4Value;
        switch (Operator)
        {
            case Operator.Add:
                for (var i = 0; i < count; i++)
                {
                    res[i] = ain[i] + vec4Val;
                }

                break;
            case Operator.AddDt:
            {
                System.Numerics.Vector4 v = vec4Val * dt;
                for (var i = 0; i < count; i++)
                {
                    res[i] = ain[i] + v;
                }

                break;
            }
            case Operator.Subtract:
                for (var i = 0; i < count; i++)
                {
                    res[i] = ain[i] - vec4Val;
                }

                break;
            case Operator.SubtractDt:
            {
                System.Numerics.Vector4 v = vec4Val * dt;
                for (var i = 0; i < count; i++)
                {
                    res[i] = ain[i] - v;
                }

                break;
            }
            case Operator.InvSubtract:
                for (var i = 0; i < count; i++)
                {
                    res[i] = vec4Val - ain[i];
                }

                break;
            case Operator.Multiply:
                for (var i = 0; i < count; i++)
                {
                    res[i] = ain[i] * vec4Val;
                }

                break;
            // Each of X, Y, Z and W is multiplied by its own constant component raised to dt.
            case Operator.MultiplyPowDt:
                for (var i = 0; i < count; i++)
                {
                    System.Numerics.Vector4 v = ain[i];
                    v.X *= Mathx.Pow(Value.Vector4Value.X, dt);
                    v.Y *= Mathx.Pow(Value.Vector4Value.Y, dt);
                    v.Z *= Mathx.Pow(Value.Vector4Value.Z, dt);
                    v.W *= Mathx.Pow(Value.Vector4Value.W, dt);
                    res[i] = v;
                }

                break;
            case Operator.Divide:
                for (var i = 0; i < count; i++)
                {
                    res[i] = ain[i] / vec4Val;
                }

                break;
            case Operator.InvDivide:
                for (var i = 0; i < count; i++)
                {
                    res[i] = vec4Val / ain[i];
                }

                break;
            case Operator.Modulus:
                for (var i = 0; i < count; i++)
                {
                    System.Numerics.Vector4 v = ain[i];
                    v.X %= Value.Vector4Value.X;
                    v.Y %= Value.Vector4Value.Y;
                    v.Z %= Value.Vector4Value.Z;
                    v.W %= Value.Vector4Value.W;
                    res[i] = v;
                }

                break;
            // The constant is the dividend for each component, so a zero particle component gives
            // NaN there.
            case Operator.InvModulus:
                for (var i = 0; i < count; i++)
                {
                    System.Numerics.Vector4 v = ain[i];
                    v.X = Value.Vector4Value.X % v.X;
                    v.Y = Value.Vector4Value.Y % v.Y;
                    v.Z = Value.Vector4Value.Z % v.Z;
                    v.W = Value.Vector4Value.W % v.W;
                    res[i] = v;
                }


                break;
            case Operator.Min:
                for (var i = 0; i < count; i++)
                {
                    res[i] = System.Numerics.Vector4.Min(ain[i], vec4Val);
                }

                break;
            case Operator.Max:
                for (var i = 0; i < count; i++)
                {
                    res[i] = System.Numerics.Vector4.Max(ain[i], vec4Val);
                }

                break;
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    #region Int

    /// <summary>
    /// All arithmetic is in integers. Divide and Modulus with a zero Value, and InvDivide and
    /// InvModulus with a zero particle value, throw DivideByZeroException. In the default unchecked
    /// context, Add, Subtract and Multiply wrap around on overflow.
    /// </summary>
    private unsafe void DoInt(ParticleSystemState state, float dt, int startIndex, int count)
    {
        int* ain = (int*)state.GetParticleData(AIn, ParticleDataType.Int) + startIndex;
        int* res = (int*)state.GetParticleData(ResultOut, ParticleDataType.Int) + startIndex;
        switch (Operator)
        {
            case Operator.Add:
                for (var i = 0; i < count; i++)
                {
                    res[i] = ain[i] + Value.IntValue;
                }

                break;
            case Operator.AddDt:
            {
                // The step is truncated toward zero once, before the loop. Value 10 with dt 0.016
                // gives 0.16, which becomes 0, so nothing is added. Value 100 with the same dt
                // adds 1.
                var vfdt = (int)(Value.IntValue * dt);
                for (var i = 0; i < count; i++)
                {
                    res[i] = ain[i] + vfdt;
                }

                break;
            }
            case Operator.Subtract:
                for (var i = 0; i < count; i++)
                {
                    res[i] = ain[i] - Value.IntValue;
                }

                break;
            case Operator.SubtractDt:
            {
                // Truncated toward zero in the same way as AddDt, so steps smaller than 1 subtract
                // nothing.
                var vfdt = (int)(Value.IntValue * dt);
                for (var i = 0; i < count; i++)
                {
                    res[i] = ain[i] - vfdt;
                }

                break;
            }
            case Operator.InvSubtract:
                for (var i = 0; i < count; i++)
                {
                    res[i] = Value.IntValue - ain[i];
                }

                break;
            case Operator.Multiply:
                for (var i = 0; i < count; i++)
                {
                    res[i] = ain[i] * Value.IntValue;
                }

                break;
            case Operator.MultiplyPowDt:
                for (var i = 0; i < count; i++)
                {
                    // The product is computed as a float and then truncated toward zero: 7 * 0.5 =
                    // 3.5 stores 3.
                    res[i] = (int)(ain[i] * Mathx.Pow(Value.IntValue, dt));
                }

                break;
            case Operator.Divide:
                for (var i = 0; i < count; i++)
                {
                    // Integer division truncates toward zero, so -7 / 2 gives -3.
                    res[i] = ain[i] / Value.IntValue;
                }

                break;
            case Operator.InvDivide:
                for (var i = 0; i < count; i++)
                {
                    res[i] = Value.IntValue / ain[i];
                }

                break;
            case Operator.Modulus:
                for (var i = 0; i < count; i++)
                {
                    // The C# int remainder keeps the sign of the dividend, so -7 % 3 gives -1.
                    res[i] = ain[i] % Value.IntValue;
                }

                break;
            case Operator.InvModulus:
                for (var i = 0; i < count; i++)
                {
                    res[i] = Value.IntValue % ain[i];
                }

                break;
            case Operator.Min:
                for (var i = 0; i < count; i++)
                {
                    res[i] = Mathx.Min(ain[i], Value.IntValue);
                }

                break;
            case Operator.Max:
                for (var i = 0; i < count; i++)
                {
                    res[i] = Mathx.Max(ain[i], Value.IntValue);
                }

                break;
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    #endregion

    /// <summary>
    /// Layout is left to the factory, which is given this object's runtime type.
    /// </summary>
    EditorFormFactor IEditable.GetEditorFormFactor(EditorFactory ef, System.Reflection.MemberInfo member,
        string curPath, EditorFlags flags)
    {
        return ef.GetEditorFormFactor(GetType(), member, this, curPath, flags);
    }

    /// <summary>
    /// Shows Value first with the FlexValue editor under the path curPath + "/Value" and stores
    /// what it returns back into Value. It then shows the remaining members and returns this, so
    /// the caller keeps the same instance.
    /// </summary>
    object IEditable.OnEditorGui(QuickGui gui, EditorFactory ef, System.Reflection.MemberInfo member,
        string curPath, EditorFlags flags)
    {
        Value = (FlexValue)ef.OnEditorGui(gui, typeof(FlexValue), null, Value, curPath + "/Value", flags);
        ef.OnEditorGui(gui, GetType(), member, this, curPath, flags, false, true);
        return this;
    }
}
