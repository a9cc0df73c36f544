/*
 * Defines a target fixed at a point in a ship's local coordinates and tied to one of that ship's
 * parts. World position comes from transforming that local point through the ship, while velocity,
 * acceleration and rotation are read from the ship's physics body and thrusters. Existence,
 * attack, enemy and visibility checks are passed to the part. Two targets are equal when they
 * share the part and the local point.
 */
using Garvetix.Simulation;
using Garvetix.Ships.Parts;
using Halfling.Geometry;
using Halfling.Serialization;
using System;

namespace Garvetix.Ships
{
	[ReflectiveSerialization(Explicit = true)]
	internal class ShipRelativeTarget : ITarget, IEquatable<ShipRelativeTarget>
	{
		[Serialize]
		public Part Part { get; private set; }

		public Ship Ship => Part?.Ship;

		[Serialize]
		public Vector2 ShipLoc { get; private set; }

		/// <summary>
		/// One world position is transformed through Ship.Physics and the other through Ship
		/// itself, so the two can differ.
		/// </summary>
		Vector2 ITarget.DetWorldCenter => Ship.Physics.TransformPointToWorld(ShipLoc);
		Vector2 ITarget.WorldCenter => Ship.TransformPointToWorld(ShipLoc);

		Direction ITarget.DetWorldRotation => Ship.Physics.Rotation;
		Direction ITarget.WorldRotation => Ship.WorldRotation;

		Vector2 ITarget.WorldVelocity => Ship.Physics.Body.LinearVelocity;
		Angle ITarget.AngularVelocity => Ship.Physics.Body.AngularVelocity;

		Vector2 ITarget.WorldAcceleration => Ship.Thrusters.WorldLinearAcceleration;
		Angle ITarget.AngularAcceleration => Ship.Thrusters.AngularAcceleration;

		Vector2 ITarget.WorldCenterOfMass => Ship.Physics.Body.WorldCenter;

		/// <summary>
		/// Damping counts as drag only while the thrusters give zero thrust; otherwise both drags
		/// are reported as 0.
		/// </summary>
		float ITarget.LinearDrag => Ship.Thrusters.HasZeroThrust ? Ship.Physics.Body.LinearDamping : 0;
		float ITarget.AngularDrag => Ship.Thrusters.HasZeroThrust ? Ship.Physics.Body.AngularDamping : 0;

		SimRoot ITarget.Sim => Ship?.Sim;
		/// <summary>
		/// Through the interface this reports no ship, even though the public Ship property returns
		/// the part's ship.
		/// </summary>
		Ship ITarget.Ship => null;

		public ShipRelativeTarget(Part part, Vector2 shipLoc)
		{
			// A null part is rejected here, so Ship and the delegated checks have a part to read.
			Part = part ?? throw new ArgumentNullException(nameof(part));
			ShipLoc = shipLoc;
		}

		public bool Equals(ShipRelativeTarget other)
		{
			if (other == null) return false;
			if (ReferenceEquals(this, other)) return true;
			return Equals(Part, other.Part) && ShipLoc.Equals(other.ShipLoc);
		}

		public override bool Equals(object obj)
		{
			if (obj == null) return false;
			if (ReferenceEquals(this, obj)) return true;
			// The exact type must match, so an instance of a subclass never equals a
			// ShipRelativeTarget.
			if (obj.GetType() != GetType()) return false;
			return Equals((ShipRelativeTarget)obj);
		}

		public override int GetHashCode()
		{
			// The hash uses the same two fields as Equals, so equal targets get equal hashes.
			return System.HashCode.Combine(Part, ShipLoc);
		}
		public static bool operator ==(ShipRelativeTarget left, ShipRelativeTarget right) => Equals(left, right);
		public static bool operator !=(ShipRelativeTarget left, ShipRelativeTarget right) => !Equals(left, right);

		/// <summary>
		/// Returns false if Part is null instead of throwing.
		/// </summary>
		bool ITarget.ExistsInSim(SimRoot sim, bool allowNullSim) => Part?.ExistsInSim(sim, allowNullSim) ?? false;
		bool ITarget.CanBeAttackedBy(Ship ship, bool allowSelfTarget) => ((ITarget)Part).CanBeAttackedBy(ship, allowSelfTarget);
		bool ITarget.IsEnemiesWith(Ship ship) => ((ITarget)Part).IsEnemiesWith(ship);

		bool ITarget.IsWithinSightOfTeam(int team) => Part.IsWithinSightOfTeam(team);
		bool ITarget.IsWithinRadarOfTeam(int team) => ((ITarget)Part).IsWithinRadarOfTeam(team);
	}
}
