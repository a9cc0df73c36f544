using System;

namespace Halfling.Graphics;

/// <summary>
/// How drawing uses the stencil buffer. A pixel is drawn when
/// <c>Reference &amp; TestMask</c> passes <see cref="Comparison"/> against
/// <c>stencil &amp; TestMask</c>; a drawn pixel then applies <see cref="Modification"/> to the
/// bits of <see cref="WriteMask"/>. The default value tests nothing and writes nothing.
/// </summary>
public readonly struct StencilBufferMode : IEquatable<StencilBufferMode>
{
	public byte TestMask { get; }
	public byte WriteMask { get; }
	public byte Reference { get; }
	public StencilComparison Comparison { get; }
	public StencilModification Modification { get; }

	public StencilBufferMode(byte testMask, byte writeMask, byte reference, StencilComparison comparison, StencilModification modification)
	{
		TestMask = testMask;
		WriteMask = writeMask;
		Reference = reference;
		Comparison = comparison;
		Modification = modification;
	}

	/// <summary>
	/// Packs the mode into 32 bits: the three bytes, then 4 bits each for the comparison and the
	/// modification.
	/// </summary>
	public static explicit operator uint(StencilBufferMode mode)
	{
		return mode.TestMask
			| (uint)mode.WriteMask << 8
			| (uint)mode.Reference << 16
			| (uint)mode.Comparison << 24
			| (uint)mode.Modification << 28;
	}

	public bool Equals(StencilBufferMode other) => (uint)this == (uint)other;
	public override bool Equals(object? obj) => obj is StencilBufferMode other && Equals(other);
	public override int GetHashCode() => (int)(uint)this;

	public static bool operator ==(StencilBufferMode a, StencilBufferMode b) => a.Equals(b);
	public static bool operator !=(StencilBufferMode a, StencilBufferMode b) => !a.Equals(b);
}
