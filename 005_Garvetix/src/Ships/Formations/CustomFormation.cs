/*
 * Records the follow relationships among a group of ships as an ordered list of slots, then
 * replays them onto a group of ships as multiplayer inputs. CreateFrom sorts the ships and stores
 * one slot per ship. A slot holds the ship that fills it, the ship it follows, and its follow
 * offsets. Offsets are made relative to the target's flight direction except where the command
 * works in world terms. MakeFormationInput walks the slots in order and assigns a ship to each. It
 * looks for each slot's target among ships already assigned, then turns the stored offsets back
 * into absolute directions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Garvetix.Game.Multiplayer;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Ships.Commands;
using Halfling.Geometry;
using Halfling.Pooling;
using CSourceAttribute=System.Runtime.CompilerServices.CallerFilePathAttribute;
using CLineAttribute=System.Runtime.CompilerServices.CallerLineNumberAttribute;
using Emitter=Halfling.Serialization.ReflectiveSerializationAttribute;
using Serialization=Halfling.Serialization;
using PortableHashing=Halfling.PortableHashing.ReflectivePortableHashingAttribute;
using PrettyPrinting=Halfling.PrettyPrinting.ReflectivePrettyPrintingAttribute;

namespace Garvetix.Ships.Formations;

[Emitter(Explicit = true)]
internal class CustomFormation : Formation
{
	/// <summary>
	/// One entry per ship, in the order CreateFrom sorted them; MakeFormationInput consumes entries
	/// in this order, so a target can only be found if its entry comes earlier.
	/// </summary>
	[Serialization.Serialize(Alias = "Ships", ReadContentOnly = true)]
	private readonly List<ShipInfo> _ships = new();

	[Emitter(Explicit = true)]
	private struct ShipInfo
	{
		[Serialization.Serialize] public readonly Game.ObjectID PreferredShipID;
		/// <summary>
		/// The target is looked up by this ID first; FollowsIndex is the fallback, and both being
		/// null marks a lead slot.
		/// </summary>
		[Serialization.Serialize] public readonly Game.ObjectID? FollowsID;
		[Serialization.Serialize] public readonly int? FollowsIndex;
		[Serialization.Serialize] public readonly float FollowRadius;
		[Serialization.Serialize] public readonly bool UseWorldRelativeFollowAngle;
		/// <summary>
		/// Relative to the target's flight direction unless UseWorldRelativeFollowAngle is set.
		/// </summary>
		[Serialization.Serialize] public readonly Direction FollowAngle;
		[Serialization.Serialize] public readonly FollowRotationMode FollowRotationMode;
		/// <summary>
		/// Relative to the target's flight direction only when FollowRotationMode is
		/// TargetRotationRelative.
		/// </summary>
		[Serialization.Serialize] public readonly Direction FollowRotation;

		public ShipInfo(Game.ObjectID preferredShipID, Game.ObjectID? followsID, int? followsIndex, float followRadius, bool useWorldRelativeFollowAngle, Direction followAngle, FollowRotationMode followRotationMode, Direction followRot)
		{
			PreferredShipID = preferredShipID;
			FollowsID = followsID;
			FollowsIndex = followsIndex;
			FollowRadius = followRadius;
			UseWorldRelativeFollowAngle = useWorldRelativeFollowAngle;
			FollowAngle = followAngle;
			FollowRotation = followRot;
			FollowRotationMode = followRotationMode;
		}
	}

	public override MPInput MakeFormationInput(IEnumerable<Ship> ships, Func<CommandID> allocCommandID, bool collisionAvoidance, bool playSound)
	{
		// Heaviest first, with ties broken by ascending UniqueID, so the fallback in
		// _PullRemainingShip takes the heaviest unassigned ship.
		int _CompareShips(Ship s1, Ship s2)
		{
			int thing = s2.Parts.Mass.CompareTo(s1.Parts.Mass);

			if (thing != 0)
			{
				return thing;
			}

			return s1.UniqueID.CompareTo(s2.UniqueID);
		}

		MPMultiInput multiInput = new();
		TempList<Ship> remaining = TempList<Ship>.Alloc();
		TempList<Ship> added = TempList<Ship>.Alloc();

		Ship _PullRemainingShip(Game.ObjectID preferredShipID)
		{
			int idx = remaining.FindIndex((s) => s.UniqueID == preferredShipID);

			// If the preferred ship is not in this group, the first remaining ship, which is the
			// heaviest, takes the slot instead.
			if (idx < 0)
			{
				idx = 0;
			}

			Ship ship = remaining[idx];

			remaining.RemoveAt(idx);
			added.Add(ship);
			return ship;
		}

		Ship? _GetTargetShip(Game.ObjectID? id, int? index)
		{
			if (id.HasValue)
			{
				// Only ships assigned to earlier slots are searched, so a follower never resolves
				// to a ship whose slot comes later.
				Ship? found = added.Find((s) => s.UniqueID == id.Value);

				if (found != null)
				{
					return found;
				}
			}

			// The index counts assignment order, so FollowsIndex 0 means the ship pulled for the
			// first slot; an out-of-range index yields null and the ship is treated as a leader.
			if (index.HasValue && index.Value < added.Count)
			{
				return added[index.Value];
			}

			return null;
		}

		try
		{

			remaining.AddRange(ships);

			// With zero or one ship there is nothing to arrange, and the empty composite is
			// returned; the finally block still returns both lists.
			if (remaining.Count <= 1)
			{
				return multiInput;
			}

			remaining.Sort(_CompareShips);

			MPEnqueueCommandsInput cmdsInput = new(false, playSound);
			MPMultiInput removeCommandsInput = new();

			// Stops when either slots or ships run out, so ships beyond the slot count receive no
			// input.
			for (int i = 0; i < _ships.Count && remaining.Count > 0; i++)
			{
				ShipInfo info = _ships[i];
				Ship me = _PullRemainingShip(info.PreferredShipID);
				Ship? target = _GetTargetShip(info.FollowsID, info.FollowsIndex);

				if (target != null)
				{
					// Adding the target's current flight direction undoes the subtraction made in
					// CreateFrom, so stored relative offsets follow the target's present heading.
					FollowCommand cmd = new(me, allocCommandID(), target, collisionAvoidance, false)
					{
						FollowRadius = info.FollowRadius,
						UseWorldRelativeFollowAngle = info.UseWorldRelativeFollowAngle,
						FollowAngle = info.UseWorldRelativeFollowAngle ? info.FollowAngle : info.FollowAngle + (Angle)target.FlightDirection,
						RotationMode = info.FollowRotationMode,
						Rotation = info.FollowRotationMode == FollowRotationMode.TargetRotationRelative ? info.FollowRotation + (Angle)target.FlightDirection : info.FollowRotation
					};
					cmdsInput.Commands.Add(cmd);
				}
				else
				{
					// A leader that currently shows a follow command has its commands cleared; any
					// other leader is made a lead ship.
					if (me.Commands.CurDisplayedCommand is FollowCommand)
					{
						removeCommandsInput.SubInputs.Add(MPRemoveCommandInput.ClearCommands(me));
					}
					else
					{
						multiInput.SubInputs.Add(new MPMakeLeadShipInput(me));
					}
				}
			}

			// Lead-ship inputs were added inside the loop, so the composite holds them first, then
			// the clears, then the follow commands; empty groups are left out.
			if (!removeCommandsInput.IsEmpty)
			{
				multiInput.SubInputs.Add(removeCommandsInput);
			}

			if (!cmdsInput.IsEmpty)
			{
				multiInput.SubInputs.Add(cmdsInput);
			}

			return multiInput;
		}
		finally
		{
			added.Dispose();
			remaining.Dispose();
		}
	}

	public static CustomFormation? CreateFrom(IEnumerable<Ship> ships)
	{
		// Puts a ship after any ship it is displayed as following in formation, then orders by
		// FormationOrder, mass descending, and UniqueID.
		int _CompareShips(Ship s1, Ship s2)
		{
			// Ensure that all lead commands are before follow commands
			if (s1.Commands.IsFollowingInFormationDisplayed(s2))
			{
				return 1;
			}

			if (s2.Commands.IsFollowingInFormationDisplayed(s1))
			{
				return -1;
			}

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

		using TempList<Ship> shipsSorted = TempList<Ship>.Alloc();

		shipsSorted.AddRange(ships);

		// Fewer than two ships produce no formation.
		if (shipsSorted.Count <= 1)
		{
			return null;
		}

		shipsSorted.Sort(_CompareShips);
		CustomFormation formation = new();

		for (int i = 0; i < shipsSorted.Count; i++)
		{
			Ship s = shipsSorted[i];

			// Only formation follow commands whose target is in this same group are recorded as
			// following; every other ship gets a lead slot.
			if (s.Commands.CurDisplayedCommand is FollowCommand followCmd && followCmd.IsFormation && shipsSorted.Contains(followCmd.Target))
			{
				// The index is the target's position in shipsSorted, which matches slot order
				// because every sorted ship gets a slot. An absolute angle A against target flight
				// direction D is stored as A minus D.
				ShipInfo info = new(
					s.UniqueID,
					followCmd.Target.UniqueID,
					shipsSorted.IndexOf(followCmd.Target),
					followCmd.FollowRadius,
					followCmd.UseWorldRelativeFollowAngle,
					followCmd.UseWorldRelativeFollowAngle ? followCmd.FollowAngle!.Value : followCmd.FollowAngle!.Value - (Angle)followCmd.Target.FlightDirection,
					followCmd.RotationMode,
					followCmd.RotationMode == FollowRotationMode.TargetRotationRelative ? followCmd.Rotation!.Value - (Angle)followCmd.Target.FlightDirection : followCmd.Rotation!.Value
				);
				formation._ships.Add(info);
			}
			else
			{
				// Lead slot: no target, so the zero radius and angles are not used when the slot
				// is replayed.
				ShipInfo info = new(
					s.UniqueID,
					null,
					null,
					0,
					false,
					Direction.Zero,
					FollowRotationMode.TargetRotationRelative,
					Direction.Zero
				);
				formation._ships.Add(info);
			}
		}

		return formation;
	}
}
