using Garvetix.Game.Multiplayer;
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
	}
}
