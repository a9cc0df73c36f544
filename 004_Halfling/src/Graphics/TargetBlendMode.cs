using System;

namespace Halfling.Graphics;

/// <summary>
/// How drawn colors combine with the colors already in the render target: the result is
/// <c>source * SourceFactor (operator) destination * DestFactor</c>, separately for the color
/// channels and the alpha channel.
/// </summary>
public readonly struct TargetBlendMode : IEquatable<TargetBlendMode>
{
	/// <summary>
	/// Ordinary transparency: the source is laid over the destination by its alpha.
	/// </summary>
	public static readonly TargetBlendMode AlphaBlend = new(BlendFactor.SourceAlpha, BlendFactor.InverseSourceAlpha, BlendOperator.Add,
		BlendFactor.One, BlendFactor.InverseSourceAlpha, BlendOperator.Add);
	/// <summary>
	/// The source replaces the destination.
	/// </summary>
	public static readonly TargetBlendMode ReplaceNoBlend = new(BlendFactor.One, BlendFactor.Zero, BlendOperator.Add,
		BlendFactor.One, BlendFactor.Zero, BlendOperator.Add);
	/// <summary>
	/// Each channel keeps the larger of source and destination.
	/// </summary>
	public static readonly TargetBlendMode Max = new(BlendFactor.One, BlendFactor.One, BlendOperator.Maximum,
		BlendFactor.One, BlendFactor.One, BlendOperator.Maximum);

	public BlendFactor SourceRgbFactor { get; }
	public BlendFactor DestRgbFactor { get; }
	public BlendOperator RgbOperator { get; }
	public BlendFactor SourceAlphaFactor { get; }
	public BlendFactor DestAlphaFactor { get; }
	public BlendOperator AlphaOperator { get; }

	public TargetBlendMode(BlendFactor sourceRgbFactor, BlendFactor destRgbFactor, BlendOperator rgbOperator,
		BlendFactor sourceAlphaFactor, BlendFactor destAlphaFactor, BlendOperator alphaOperator)
	{
		SourceRgbFactor = sourceRgbFactor;
		DestRgbFactor = destRgbFactor;
		RgbOperator = rgbOperator;
		SourceAlphaFactor = sourceAlphaFactor;
		DestAlphaFactor = destAlphaFactor;
		AlphaOperator = alphaOperator;
	}

	/// <summary>
	/// Packs the mode into 22 bits (4 bits a factor, 3 bits an operator), one value per mode, for
	/// use as a cache key.
	/// </summary>
	public static explicit operator uint(TargetBlendMode tbm)
	{
		return (uint)tbm.SourceRgbFactor
			| (uint)tbm.DestRgbFactor << 4
			| (uint)tbm.RgbOperator << 8
			| (uint)tbm.SourceAlphaFactor << 11
			| (uint)tbm.DestAlphaFactor << 15
			| (uint)tbm.AlphaOperator << 19;
	}

	public bool Equals(TargetBlendMode other) => (uint)this == (uint)other;
	public override bool Equals(object? obj) => obj is TargetBlendMode other && Equals(other);
	public override int GetHashCode() => (int)(uint)this;

	public static bool operator ==(TargetBlendMode a, TargetBlendMode b) => a.Equals(b);
	public static bool operator !=(TargetBlendMode a, TargetBlendMode b) => !a.Equals(b);

	public override string ToString()
		=> $"RGB: {SourceRgbFactor} {RgbOperator} {DestRgbFactor}, Alpha: {SourceAlphaFactor} {AlphaOperator} {DestAlphaFactor}";
}
