using System;
using System.Runtime.CompilerServices;
using Garvetix.Ships.Parts;
using Halfling.Geometry;

namespace Garvetix.Ships.Crew;

/// <summary>
/// A (possibly) known position and a part nearby it.
/// </summary>
readonly struct Destination : IEquatable<Destination>
{
	public readonly Part Part;

	/// <summary>
	/// A point near the the part. This value *may* be null if the part is fairly small, or the user didn't specify a
	/// more precise point for us to altar. Alternatively, the destination may just be uncertain and should then be
	/// re-evaluated later.
	/// </summary>
	public readonly Vector2? Point;

	/// <summary>
	/// A default-constructed value has no part and counts as no destination; the constructor never
	/// allows a null part.
	/// </summary>
	public bool HasDestination
	{
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		get => this.Part != null;
	}

	public Destination(Part part, Vector2? point = null)
	{
		if (part == null) throw new ArgumentNullException(nameof(part));
		this.Part = part;
		this.Point = point;
	}

	/// <summary>
	/// Part is compared by Equals, and two destinations with the same part but one with no point
	/// are not equal.
	/// </summary>
	public bool Equals(Destination other) =>
		Equals(this.Part, other.Part) &&
		this.Point.Equals(other.Point);

	public override bool Equals(object obj) =>
		obj is Destination other &&
		this.Equals(other);

	public override int GetHashCode() => HashCode.Combine(this.Part, this.Point);

	/// <summary>
	/// Prints as {part: point} or just {part} when there is no point.
	/// </summary>
	public override string ToString() =>
		this.Point.HasValue ?
		$@"{{{this.Part}: {this.Point}}}" :
		$@"{{{this.Part}}}";

	public static bool operator ==(Destination left, Destination right) => left.Equals(right);
	public static bool operator !=(Destination left, Destination right) => !left.Equals(right);
}
