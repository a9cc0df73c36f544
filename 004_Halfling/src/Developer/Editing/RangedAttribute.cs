using System;

namespace Halfling.Developer.Editing;

/// <summary>
/// The range a numeric member is edited within.
/// </summary>
[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public class RangedAttribute : Attribute
{
	public double Min { get; }
	public double Max { get; }

	/// <summary>
	/// Shows a slider beside the number.
	/// </summary>
	public bool HasSlider { get; set; }

	/// <summary>
	/// The step the slider moves in; 0 for any value.
	/// </summary>
	public double SliderInterval { get; set; }

	public RangedAttribute(double min, double max)
	{
		Min = min;
		Max = max;
	}
}
