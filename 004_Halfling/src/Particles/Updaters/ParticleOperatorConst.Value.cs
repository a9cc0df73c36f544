/*
 * Applies Operator between each component of the int vector stream AIn and the matching component
 * of the constant Value, and writes the results to ResultOut for count particles from startIndex.
 * Each DoIntVectorN method copies Value into a local and passes the address of its components to
 * DoInts as an int pointer.
 */
using System;
using Halfling.Serialization;

namespace Halfling.Particles.Updaters;

public partial class ParticleOperatorConst
{
    /// <summary>
    /// The constant operand; its type picks the stream type of AIn and ResultOut.
    /// </summary>
    [Serialize(Optional = true)]
    public FlexValue Value { get; set; }

    private unsafe void DoIntVector2(ParticleSystemState state, float dt, int startIndex, int count)
    {
        // The value is copied into a local because a property's result has no address; the pointer
        // stays valid only during this call.
        FlexValue value = Value;
        DoInts(state, ParticleDataType.IntVector2, (int*)&value.IntVector2Value, 2, dt, startIndex, count);
    }

    private unsafe void DoIntVector3(ParticleSystemState state, float dt, int startIndex, int count)
    {
        FlexValue value = Value;
        DoInts(state, ParticleDataType.IntVector3, (int*)&value.IntVector3Value, 3, dt, startIndex, count);
    }

    private unsafe void DoIntVector4(ParticleSystemState state, float dt, int startIndex, int count)
    {
        FlexValue value = Value;
        DoInts(state, ParticleDataType.IntVector4, (int*)&value.IntVector4Value, 4, dt, startIndex, count);
    }

    /// <summary>
    /// Applies the operator to each component, with the same int rules as DoInt (the Dt forms
    /// truncate the scaled constant once).
    /// </summary>
    private unsafe void DoInts(ParticleSystemState state, ParticleDataType type, int* v, int components, float dt, int startIndex, int count)
    {
        int* ain = (int*)state.GetParticleData(AIn, type) + startIndex * components;
        int* res = (int*)state.GetParticleData(ResultOut, type) + startIndex * components;
        // The loop walks the flat run of components, and i % components picks the matching
        // component of the constant. With three components, i = 7 is component 1 of the third
        // particle in the range.
        for (var i = 0; i < count * components; i++)
        {
            int a = ain[i];
            int c = v[i % components];
            // Results are cut to int. AddDt with c = 3 and dt = 0.5 adds (int)1.5 = 1. Divide and
            // Modulus with a zero constant component throw DivideByZeroException, as int division
            // does. The Inv forms throw the same way when a is zero.
            res[i] = Operator switch
            {
                Operator.Add => a + c,
                Operator.AddDt => a + (int)(c * dt),
                Operator.Subtract => a - c,
                Operator.SubtractDt => a - (int)(c * dt),
                Operator.InvSubtract => c - a,
                Operator.Multiply => a * c,
                Operator.MultiplyPowDt => (int)(a * Mathx.Pow(c, dt)),
                Operator.Divide => a / c,
                Operator.InvDivide => c / a,
                Operator.Modulus => a % c,
                Operator.InvModulus => c % a,
                Operator.Min => Mathx.Min(a, c),
                Operator.Max => Mathx.Max(a, c),
                _ => throw new ArgumentOutOfRangeException()
            };
        }
    }
}
