/*
 * Wraps a nugget and the resource sink meant to receive it, so the pair can be passed around as a
 * single ITarget. Every position, motion, drag, ownership and visibility query goes to the
 * nugget's own ITarget implementation, so the wrapper moves and is seen exactly as the nugget is.
 * The wrapper adds checks that involve both objects. It exists in a sim only when the nugget and
 * the sink are both in that sim. It can be targeted only by the sink's ship, and only while a
 * confirmed transfer job into that same sink exists.
 */
using Garvetix.Game.Multiplayer;
using Garvetix.Ships;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Ships.Resources;
using Garvetix.Simulation;
using Halfling.Geometry;
using Halfling.Serialization;
using System;
using System.Linq;

namespace Garvetix.Resources
{
	/// <summary>
	/// Nugget and Sink are the only members marked Serialize; every ITarget value is derived from
	/// them each time it is read.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	internal class CollectNuggetTarget : ITarget
	{
		[Serialize]
		public Nugget Nugget { get; private set; }

		[Serialize]
		public IResourceSink Sink { get; private set; }

		Vector2 ITarget.DetWorldCenter => ((ITarget)Nugget).DetWorldCenter;

		Vector2 ITarget.WorldCenter => ((ITarget)Nugget).WorldCenter;

		Direction ITarget.DetWorldRotation => ((ITarget)Nugget).DetWorldRotation;

		Direction ITarget.WorldRotation => ((ITarget)Nugget).WorldRotation;

		Vector2 ITarget.WorldVelocity => ((ITarget)Nugget).WorldVelocity;

		Angle ITarget.AngularVelocity => ((ITarget)Nugget).AngularVelocity;

		Vector2 ITarget.WorldAcceleration => ((ITarget)Nugget).WorldAcceleration;

		Angle ITarget.AngularAcceleration => ((ITarget)Nugget).AngularAcceleration;

		Vector2 ITarget.WorldCenterOfMass => ((ITarget)Nugget).WorldCenterOfMass;

		float ITarget.LinearDrag => ((ITarget)Nugget).LinearDrag;

		float ITarget.AngularDrag => ((ITarget)Nugget).AngularDrag;

		SimRoot? ITarget.Sim => ((ITarget)Nugget).Sim;

		Ship? ITarget.Ship => ((ITarget)Nugget).Ship;

		int? ITarget.IsHiddenToSight => ((ITarget)Nugget).IsHiddenToSight;

		/// <summary>
		/// The key is the nugget, not this wrapper, so two wrappers built for one nugget share a
		/// key even when their sinks differ.
		/// </summary>
		object? ITarget.OverlappingTargetKey => Nugget;

		public CollectNuggetTarget(Nugget nugget, IResourceSink sink)
		{
			// Both references are required because the ITarget members dereference Nugget or Sink
			// without any null check.
			if (nugget == null)
			{
				throw new ArgumentNullException("nugget");
			}
			if (sink == null)
			{
				throw new ArgumentNullException("sink");
			}
			Nugget = nugget;
			Sink = sink;
		}

		bool ITarget.ExistsInSim(SimRoot sim, bool allowNullSim)
		{
			if (sim == null && !allowNullSim)
			{
				return false;
			}
			// Example: with the nugget and the sink both in sim A, a query for A gives true, but
			// if the sink is in sim B it gives false. With a null sim and allowNullSim true, both
			// must report a null Sim.
			if (Nugget.Sim == sim)
			{
				return Sink.Sim == sim;
			}
			return false;
		}

		bool ITarget.CanBeAttackedBy(Ship ship, bool allowSelfTarget)
		{
			if (Sink.Ship == ship)
			{
				// allowSelfTarget is ignored. Owning the sink is not enough, because a confirmed
				// transfer job for this nugget must also point at this exact sink.
				return ResourceTransferJob.GetTransferJobsFor(Nugget, MPValueType.Confirmed).Any((ResourceTransferJob rtj) => rtj.Sink == Sink);
			}
			return false;
		}

		bool ITarget.IsEnemiesWith(Ship ship)
		{
			return ((ITarget)Nugget).IsEnemiesWith(ship);
		}

		bool ITarget.IsWithinSightOfTeam(int team)
		{
			return ((ITarget)Nugget).IsWithinSightOfTeam(team);
		}

		bool ITarget.IsWithinRadarOfTeam(int team)
		{
			return ((ITarget)Nugget).IsWithinRadarOfTeam(team);
		}
	}
}
