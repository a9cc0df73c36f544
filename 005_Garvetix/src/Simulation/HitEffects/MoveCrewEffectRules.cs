using Garvetix.Game.Multiplayer;
using Garvetix.Resources;
using Garvetix.Ships;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Crew;
using Halfling;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Simulation.HitEffects
{
	/// <summary>
	/// Tuning for pulling crew toward a destination; the fields match CollectNuggetEffectRules.
	/// DoorOpenDistance is optional, so it stays 0 when it is not given.
	/// </summary>
	[ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "MoveCrew"), ReflectivePortableHashing(Explicit = true)]
	internal class MoveCrewEffectRules : HitEffectRules
	{
		[Serialize, PortableHash]
		public Range<float> AccelerationOverDistance;

		[Serialize, PortableHash]
		public Range<float> DampingOverDistance;

		[Serialize, PortableHash]
		public Range<float> OverDistance;

		[Serialize, PortableHash]
		public float DeliveryDistance;

		/// <summary>
		///		Once a crew member is within this distance of a door, the door will open.
		/// </summary>
		[Serialize(Optional = true), PortableHash]
		public float DoorOpenDistance;

		/// <summary>
		/// Pulls the targeted crew member in space toward where it is heading (the airlock it makes
		/// for, or its point in space), as <see cref="CollectNuggetEffectRules"/> pulls a nugget:
		/// pull and damping by distance, times the effect scale. Within
		/// <see cref="DeliveryDistance"/> the crew member is left to make its own way in.
		/// </summary>
		public override void DoEffect(HitEffectParams effectParams)
		{
			if (effectParams.Target is not MoveCrewTarget target || !((ITarget)target).ExistsInSim(effectParams.Sim, false))
				return;

			var crew = target.SpaceCrew;
			if (crew.DetNextDestination is not Vector2 dest)
				return;

			Vector2 toDest = dest - crew.DetWorldLocation;
			float distance = toDest.Length;
			if (distance <= DeliveryDistance)
				return;

			float t = Mathx.InverseLerp(OverDistance, distance);
			float scale = effectParams.EffectScale;
			Vector2 velocity = crew.Physics.LinearVelocity;
			velocity *= Mathx.Max(0f, 1f - Mathx.Lerp(DampingOverDistance, t) * scale);
			velocity += toDest / distance * (Mathx.Lerp(AccelerationOverDistance, t) * scale);
			crew.Physics.LinearVelocity = velocity;
		}
	}
}
