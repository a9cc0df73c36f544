/*
 * Exposes the ship renderer's roof opacity as a component value, remapped from an input range to
 * an output range. The value is read fresh on every access and no change event is raised, so only
 * consumers that read it directly can use it.
 */
using System;
using System.Runtime.CompilerServices;
using Garvetix.Ships.Parts.Logic;
using Halfling;
using Halfling.Gui.Quick;

namespace Garvetix.Ships.Parts.Graphics;

internal class PartRoofOpacityValue : PartComponent, IPartComponentValue
{
	public PartRoofOpacityValueRules Rules
	{
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		get
		{
			return Unsafe.As<PartRoofOpacityValueRules>(base.Rules);
		}
	}

	public float Value
	{
		get
		{
			// With no ship, the opacity counts as 0.
			float roofOpacity = base.Ship?.Renderer.RoofOpacity ?? 0f;
			// Example: input (0,1), output (0.2,0.8) and opacity 0.5 give t 0.5 and a value of
			// 0.5.
			float t = Mathx.InverseLerp(Rules.InputRange, roofOpacity);
			return Mathx.Lerp(Rules.OutputRange, t);
		}
	}

	public event EventHandler<EventArgs> ValueChanged
	{
		add
		{
			// Subscribing throws, so any component that listens for ValueChanged, such as a
			// resource sprite speed factor, fails when pointed at this one.
			throw new NotSupportedException("RoofOpacity components cannot be used by component types that require value change notifications.");
		}
		remove
		{
			throw new NotSupportedException("RoofOpacity components cannot be used by component types that require value change notifications.");
		}
	}

	public PartRoofOpacityValue(PartRoofOpacityValueRules rules)
		: base(rules)
	{
	}
}
