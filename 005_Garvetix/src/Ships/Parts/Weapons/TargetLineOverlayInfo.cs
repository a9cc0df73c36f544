/*
 * An immutable pair of a segment and the capped line to draw it with. The constructor rejects a
 * null line, and object equality returns false for null or other types before deferring to the
 * typed Equals.
 */
using System;
using Garvetix.Simulation.Overlays;
using Halfling.Geometry;

namespace Garvetix.Ships.Parts.Weapons;

internal readonly partial struct TargetLineOverlayInfo : IEquatable<TargetLineOverlayInfo>
{
	public readonly Segment Segment;

	public readonly CappedLine CappedLine;

	public TargetLineOverlayInfo(Segment segment, CappedLine cappedLine)
	{
		if (cappedLine == null)
		{
			throw new ArgumentNullException("cappedLine");
		}
		Segment = segment;
		CappedLine = cappedLine;
	}

	public override bool Equals(object obj)
	{
		if (obj == null)
		{
			return false;
		}
		if (obj is TargetLineOverlayInfo)
		{
			TargetLineOverlayInfo other = (TargetLineOverlayInfo)obj;
			return Equals(other);
		}
		return false;
	}
}
