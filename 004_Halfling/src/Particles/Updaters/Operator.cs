namespace Halfling.Particles.Updaters;

/// <summary>
/// The operation <see cref="ParticleOperatorConst"/> applies between a particle value (a) and its
/// constant (v). The Dt forms scale by the step length, so they act as rates per second; the Inv
/// forms swap the operands.
/// </summary>
public enum Operator
{
    /// <summary>a + v</summary>
    Add,
    /// <summary>a + v * dt</summary>
    AddDt,
    /// <summary>a - v</summary>
    Subtract,
    /// <summary>a - v * dt</summary>
    SubtractDt,
    /// <summary>v - a</summary>
    InvSubtract,
    /// <summary>a * v</summary>
    Multiply,
    /// <summary>a * v^dt (v is the factor per second)</summary>
    MultiplyPowDt,
    /// <summary>a / v</summary>
    Divide,
    /// <summary>v / a</summary>
    InvDivide,
    /// <summary>a % v</summary>
    Modulus,
    /// <summary>v % a</summary>
    InvModulus,
    /// <summary>the smaller of a and v</summary>
    Min,
    /// <summary>the larger of a and v</summary>
    Max
}
