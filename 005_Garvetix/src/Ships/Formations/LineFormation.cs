/*
 * Arranges ships as two wings that trail off a leader. The ships are sorted, the first becomes the
 * leader, and the rest alternate between the wings. Each ship is placed at a growing distance
 * along a wing angle measured from the leader's flight direction. The result is one composite
 * input holding the leader's input followed by all of the follow commands.
 */
using System;
using Halfling;
using Halfling.Geometry;
using PortableHashing = Halfling.PortableHashing.ReflectivePortableHashingAttribute;
using Emitter = Halfling.Serialization.ReflectiveSerializationAttribute;
using Serialization = Halfling.Serialization;
using Garvetix.Ships;
using Garvetix.Ships.Commands;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Game.Multiplayer;
using System.Collections.Generic;
using Halfling.Pooling;
using Halfling.PortableHashing;

namespace Garvetix.Ships.Formations;

[Emitter(Explicit = true)]
[Serialization.SerialDerivedType(TypeName = "Line")]
[PortableHashing(Explicit = true)]
internal class LineFormation : BuiltInFormation
{
	/// <summary>
	/// Optional, so data lacking the field keeps the default of Up.
	/// </summary>
	[Serialization.Serialize(Optional = true)]
	[PortableHash]
	public Direction LeftWingAngle = Direction.Up;

	[Serialization.Serialize(Optional = true)]
	[PortableHash]
	public Direction RightWingAngle = Direction.Down;

	/// <summary>
	/// Extra gap between neighbours on a wing, as a multiple of the larger of their two bounding
	/// radii; at 0, neighbouring bounding circles just touch.
	/// </summary>
	[Serialization.Serialize, PortableHash]
	public float RadiusFactor;

	public override MPInput MakeFormationInput(IEnumerable<Ship> ships, Func<CommandID> allocCommandID, bool collisionAvoidance, bool playSound)
	{
		int _CompareShips(Ship s1, Ship s2)
		{
			// Number one rule: Just respect FormationOrder if it's different.
			int thing = s1.Metadata.FormationOrder.CompareTo(s2.Metadata.FormationOrder);

			if (thing != 0)
			{
				return thing;
			}

			// Number two rule: The more massive ships should be before the smaller ships
			thing = s2.Parts.Mass.CompareTo(s1.Parts.Mass);

			if (thing != 0)
			{
				return thing;
			}

			// Loser rule: The ship with the lower UniqueID comes first.
			return s1.UniqueID.CompareTo(s2.UniqueID);
		}

		if (ships == null)
		{
			throw new ArgumentNullException(nameof(ships));
		}

		var multiInput = new MPMultiInput();

		using TempList<Ship> shipsSorted = TempList<Ship>.Alloc();
		shipsSorted.AddRange(ships);

		// Zero or one ship: an empty composite is returned and no leader input is made.
		if (shipsSorted.Count <= 1)
		{
			return multiInput;
		}

		shipsSorted.Sort(_CompareShips);

		Ship leader = shipsSorted[0];

		// The leader drops any follow command it shows; otherwise it is made a lead ship.
		if (leader.Commands.CurDisplayedCommand is FollowCommand)
		{
			multiInput.SubInputs.Add(MPRemoveCommandInput.ClearCommands(leader));
		}
		else
		{
			multiInput.SubInputs.Add(new MPMakeLeadShipInput(leader));
		}

		// Each wing tracks the bounding radius of its last placed ship, starting with the
		// leader's, and its total distance from the leader.
		float leftWingRadius = leader.Parts.BoundingRadius;
		float rightWingRadius = leader.Parts.BoundingRadius;

		float leftWingRadiusAcc = 0;
		float rightWingRadiusAcc = 0;
		var cmdsInput = new MPEnqueueCommandsInput(false, playSound);

		for (int i = 1; i < shipsSorted.Count; i++)
		{
			// Odd positions use the left accumulators and even positions the right, so the wings
			// alternate and differ in length by at most one ship.
			bool isLeftWing = (i % 2) == 1;
			Ship s = shipsSorted[i];
			float myRadius = s.Parts.BoundingRadius;
			float otherRadius = isLeftWing ? leftWingRadius : rightWingRadius;

			// For example, with a leader of radius 10 and RadiusFactor 0.5, a first ship of radius
			// 6 sits at 6+10+5=21. A third ship of radius 5 adds 5+6+3=14 to that wing, for a
			// total of 35.
			float inbetweenSpace = myRadius + otherRadius + RadiusFactor * Mathx.Max(myRadius, otherRadius);

			if (isLeftWing)
			{
				leftWingRadiusAcc += inbetweenSpace;
			}
			else
			{
				rightWingRadiusAcc += inbetweenSpace;
			}

			// Odd positions take RightWingAngle and even ones LeftWingAngle, each offset by the
			// leader's flight direction. The rotation keeps each ship's current heading relative
			// to the leader.
			var cmd = new FollowCommand(s, allocCommandID(), leader, collisionAvoidance)
			{
				FollowRadius = isLeftWing ? leftWingRadiusAcc : rightWingRadiusAcc,
				FollowAngle = (isLeftWing ? RightWingAngle : LeftWingAngle) + (Angle)leader.FlightDirection,
				Rotation = leader.FlightDirection - (Angle)s.FlightDirection,
				RotationMode = FollowRotationMode.TargetRotationRelative
			};

			cmdsInput.Commands.Add(cmd);

			// This ship becomes the neighbour that the next ship on the same wing is spaced from.
			if (isLeftWing)
			{
				leftWingRadius = myRadius;
			}
			else
			{
				rightWingRadius = myRadius;
			}
		}

		multiInput.SubInputs.Add(cmdsInput);
		return multiInput;
	}
}
