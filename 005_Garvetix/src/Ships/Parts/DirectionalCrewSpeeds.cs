/*
 * Holds a crew walking-speed factor for each of a part's four local directions and returns the
 * factor for a world-relative travel direction. The ObjectText constructor builds it from data:
 * either one number used for all four directions, or a node with Left, Right, Up and Down. It
 * rejects negative values and requires zero to appear in all directions or in none. IsZero and
 * IsNonZero depend on that rule, and GetSpeed rotates the requested direction into the part's
 * frame before picking a field.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Garvetix.Ships.Crew;
using Halfling.ObjectText;
using Halfling.Serialization.ObjectText;

namespace Garvetix.Ships.Parts;

/// <summary>
/// If any direction is 0, then all directions are imputed couldn't walk for the part.
/// </summary>
[SuppressMessage("ReSharper", "UnusedMember.Local")]
[SuppressMessage("ReSharper", "UnusedMember.Global")]
[SuppressMessage("ReSharper", "CompareOfFloatsByEqualityOperator")]
[SuppressMessage("ReSharper", "NotAccessedField.Global")]
[SuppressMessage("ReSharper", "MemberCanBePrivate.Global")]
internal struct DirectionalCrewSpeeds
{
	public float Left;
	public float Right;
	public float Up;
	public float Down;

	/// <summary>
	/// Checking Left alone is enough because the constructor only accepts data where all directions
	/// are zero together; speeds 0,0,0,0 report true.
	/// </summary>
	public readonly bool IsZero => Left.Equals(0f);
	public readonly bool IsNonZero => !Left.Equals(0f);

	[ObjectTextConstructor]
	private DirectionalCrewSpeeds(ObjectTextSerializer s, IOTNode node)
	{
		if (node is OTFieldNode fieldNode)
		{
			// A bare number such as 0.8 fills all four directions with 0.8.
			float speed = s.Read<float>(fieldNode);
			if (speed < 0f)
			{
				throw new InvalidOperationException("Crew speed factor cannot be less than 0.");
			}
			Left = Right = Up = Down = speed;
			return;
		}
		Left = s.ReadFromPath<float>(node, "Left");
		if (Left < 0f)
		{
			throw new InvalidOperationException("Crew speed factor (left) cannot be less than 0.");
		}
		Right = s.ReadFromPath<float>(node, "Right");
		if (Right < 0f)
		{
			throw new InvalidOperationException("Crew speed factor (right) cannot be less than 0.");
		}
		Up = s.ReadFromPath<float>(node, "Up");
		if (Up < 0f)
		{
			throw new InvalidOperationException("Crew speed factor (up) cannot be less than 0.");
		}
		Down = s.ReadFromPath<float>(node, "Down");
		if (Down < 0f)
		{
			throw new InvalidOperationException("Crew speed factor (down) cannot be less than 0.");
		}
		// Each direction's zero-ness must match Left's: Left 1, Right 0.5, Up 1, Down 2 passes,
		// while Left 0, Right 1 throws.
		if (Right.Equals(0f) != Left.Equals(0f) || Up.Equals(0f) != Left.Equals(0f) || Down.Equals(0f) != Left.Equals(0f))
		{
			throw new InvalidOperationException("If one travel direction is zero, then all must be zero.");
		}
	}

	/// <param name="travelDir">World-relative travel direction</param>
	public readonly float GetSpeed(TravelDirection travelDir, int partRot)
	{
		// Rotating by the negative part rotation turns the world direction into the part's own
		// frame, so the matching local field is returned.
		travelDir = travelDir.Rotate(-partRot);
		return travelDir switch
		{
			TravelDirection.Up => Up,
			TravelDirection.Left => Left,
			TravelDirection.Right => Right,
			TravelDirection.Down => Down,
			_ => throw new ArgumentOutOfRangeException(nameof(travelDir), travelDir, null)
		};
	}
}
