/*
 * Presents a crew member floating in space as an ITarget. Every position, motion, drag and
 * ownership query goes to the crew member's own ITarget implementation. Three checks are the
 * wrapper's own: it exists only in the sim the crew member reports, any ship allied with the
 * crew's player can target it, and it never counts as an enemy of a ship.
 */
using Garvetix.Ships;
using Garvetix.Crew;
using Garvetix.Simulation;
using Halfling.Geometry;
using Halfling.Serialization;
using System;

namespace Garvetix.Resources
{
	[ReflectiveSerialization(Explicit = true)]
	internal class MoveCrewTarget : ITarget
	{
		[Serialize]
		public SpaceCrew SpaceCrew { get; private set; }

		Vector2 ITarget.DetWorldCenter => ((ITarget)SpaceCrew).DetWorldCenter;

		Vector2 ITarget.WorldCenter => ((ITarget)SpaceCrew).WorldCenter;

		Direction ITarget.DetWorldRotation => ((ITarget)SpaceCrew).DetWorldRotation;

		Direction ITarget.WorldRotation => ((ITarget)SpaceCrew).WorldRotation;

		Vector2 ITarget.WorldVelocity => ((ITarget)SpaceCrew).WorldVelocity;

		Angle ITarget.AngularVelocity => ((ITarget)SpaceCrew).AngularVelocity;

		Vector2 ITarget.WorldAcceleration => ((ITarget)SpaceCrew).WorldAcceleration;

		Angle ITarget.AngularAcceleration => ((ITarget)SpaceCrew).AngularAcceleration;

		Vector2 ITarget.WorldCenterOfMass => ((ITarget)SpaceCrew).WorldCenterOfMass;

		float ITarget.LinearDrag => ((ITarget)SpaceCrew).LinearDrag;

		float ITarget.AngularDrag => ((ITarget)SpaceCrew).AngularDrag;

		SimRoot? ITarget.Sim => ((ITarget)SpaceCrew).Sim;

		Ship? ITarget.Ship => ((ITarget)SpaceCrew).Ship;

		/// <summary>
		/// The key is the crew member, so every wrapper built for one crew member shares a key.
		/// </summary>
		object? ITarget.OverlappingTargetKey => SpaceCrew;

		/// <summary>
		/// This is read straight from SpaceCrew, not through the ITarget cast the other forwarded
		/// members use.
		/// </summary>
		int? ITarget.IsHiddenToSight => SpaceCrew.IsHiddenToSight;

		public MoveCrewTarget(SpaceCrew spaceCrew)
		{
			if (spaceCrew == null)
			{
				throw new ArgumentNullException("spaceCrew");
			}
			SpaceCrew = spaceCrew;
		}

		bool ITarget.ExistsInSim(SimRoot sim, bool allowNullSim)
		{
			// A null sim passes only when allowNullSim is set, and then the crew member's Sim must
			// also be null.
			if (sim == null && !allowNullSim)
			{
				return false;
			}
			return SpaceCrew.Sim == sim;
		}

		bool ITarget.CanBeAttackedBy(Ship ship, bool allowSelfTarget)
		{
			// Alliance is judged by the player index on the crew member's soul, and
			// allowSelfTarget is ignored. Allied ships are the ones that can target the crew.
			return ship.IsAlliesWith(SpaceCrew.Soul.PlayerIndex);
		}

		bool ITarget.IsEnemiesWith(Ship ship)
		{
			return false;
		}

		bool ITarget.IsWithinSightOfTeam(int team)
		{
			return ((ITarget)SpaceCrew).IsWithinSightOfTeam(team);
		}

		bool ITarget.IsWithinRadarOfTeam(int team)
		{
			return ((ITarget)SpaceCrew).IsWithinRadarOfTeam(team);
		}
	}
}
