/*
 * Holds four border widths, each optional when deserialized, and a Zero value whose sides are all
 * 0.
 */
using Halfling.Serialization;

namespace Halfling.Gui;

public partial struct Borders
{
	/// <summary>No border on any side.</summary>
	public static readonly Borders Zero;

	[Serialize(Optional = true)] public float Left;
	[Serialize(Optional = true)] public float Top;
	[Serialize(Optional = true)] public float Right;
	[Serialize(Optional = true)] public float Bottom;
}
