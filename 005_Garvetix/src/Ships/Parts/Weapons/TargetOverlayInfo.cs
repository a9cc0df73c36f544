/*
 * Dictionary key for one target marker: a target plus the nine-slice, circle and reticle assets
 * used to draw it. The constructor rejects any null. Equality compares all four with ==, and the
 * hash mixes their identity hashes, so GetTargetInfo collapses repeats of the same target drawn
 * with the same assets into one entry.
 */
using Garvetix.Ships.Commands;
using Garvetix.Simulation;
using Garvetix.Simulation.Overlays;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Network;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using System;
using System.Runtime.CompilerServices;

namespace Garvetix.Ships.Parts.Weapons;

internal struct TargetOverlayInfo : IEquatable<TargetOverlayInfo>
{
	public readonly ITarget Target;
	public readonly NineSlice NineSlice;
	public readonly CircleRenderer Circle;
	public readonly ISprite ReticleSprite;

	public TargetOverlayInfo(ITarget target, NineSlice nineSlice, CircleRenderer circle, ISprite reticleSprite)
	{
		if (target == null)
		{
			throw new ArgumentNullException(nameof(target));
		}

		if (nineSlice == null)
		{
			throw new ArgumentNullException(nameof(nineSlice));
		}

		if (circle == null)
		{
			throw new ArgumentNullException(nameof(circle));
		}

		if (reticleSprite == null)
		{
			throw new ArgumentNullException(nameof(reticleSprite));
		}

		Target = target;
		NineSlice = nineSlice;
		Circle = circle;
		ReticleSprite = reticleSprite;
	}

	public readonly bool Equals(TargetOverlayInfo other)
	{
		return
			Target == other.Target &&
			NineSlice == other.NineSlice &&
			Circle == other.Circle &&
			ReticleSprite == other.ReticleSprite;
	}

	/// <summary>
	/// A boxed TargetOverlayInfo compares field by field; null or any other type is unequal.
	/// </summary>
	public override readonly bool Equals(object? obj)
	{
		if (obj == null)
		{
			return false;
		}

		if (obj is TargetOverlayInfo targetRenderInfo)
		{
			return Equals(targetRenderInfo);
		}

		return false;
	}

	public override readonly int GetHashCode()
	{
		// RuntimeHelpers.GetHashCode ignores GetHashCode overrides and hashes object identity;
		// each step multiplies by 397 and XORs in the next field.
		var hashCode = RuntimeHelpers.GetHashCode(Target);
		hashCode = (hashCode * 397) ^ RuntimeHelpers.GetHashCode(NineSlice);
		hashCode = (hashCode * 397) ^ RuntimeHelpers.GetHashCode(Circle);
		hashCode = (hashCode * 397) ^ RuntimeHelpers.GetHashCode(ReticleSprite);
		return hashCode;
	}
}
