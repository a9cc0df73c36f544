using System;

using Halfling.Geometry;

namespace Halfling.Windows;

/// <summary>
/// A display mode of a monitor: resolution and refresh rate. Used for exclusive full screen.
/// The default value (0x0 at 0 Hz) means "no mode chosen".
/// </summary>
public struct ScreenMode : IEquatable<ScreenMode>, IComparable<ScreenMode>
{
	/// <summary>
	/// The size of the screen, in pixels.
	/// </summary>
	public IntVector2 Resolution { get; set; }
	/// <summary>
	/// The refresh rate, in whole hertz.
	/// </summary>
	public int RefreshRate { get; set; }

	public readonly int Width => Resolution.X;
	public readonly int Height => Resolution.Y;

	public ScreenMode(int width, int height, int refreshRate)
		: this(new IntVector2(width, height), refreshRate)
	{}

	public ScreenMode(IntVector2 resolution, int refreshRate)
	{
		Resolution = resolution;
		RefreshRate = refreshRate;
	}

	public readonly bool Equals(ScreenMode other) => Resolution == other.Resolution && RefreshRate == other.RefreshRate;
	public override readonly bool Equals(object? obj) => obj is ScreenMode other && Equals(other);
	public override readonly int GetHashCode() => HashCode.Combine(Resolution.X, Resolution.Y, RefreshRate);

	/// <summary>
	/// Orders by width, then height, then refresh rate, so a sorted list runs from the smallest
	/// mode to the largest.
	/// </summary>
	public readonly int CompareTo(ScreenMode other)
	{
		int c = Width.CompareTo(other.Width);
		if(c != 0) return c;
		c = Height.CompareTo(other.Height);
		if(c != 0) return c;
		return RefreshRate.CompareTo(other.RefreshRate);
	}

	public static bool operator ==(ScreenMode a, ScreenMode b) => a.Equals(b);
	public static bool operator !=(ScreenMode a, ScreenMode b) => !a.Equals(b);

	public override readonly string ToString() => $"{Width}x{Height} @ {RefreshRate} Hz";
}
