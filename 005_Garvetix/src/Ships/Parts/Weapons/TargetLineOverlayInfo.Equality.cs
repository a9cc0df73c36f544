using System;

namespace Garvetix.Ships.Parts.Weapons;

internal readonly partial struct TargetLineOverlayInfo
{
	/// <summary>
	/// The same segment drawn with the same line.
	/// </summary>
	public bool Equals(TargetLineOverlayInfo other) => Segment.Equals(other.Segment) && CappedLine.Equals(other.CappedLine);

	public override int GetHashCode() => HashCode.Combine(Segment, CappedLine);
}
