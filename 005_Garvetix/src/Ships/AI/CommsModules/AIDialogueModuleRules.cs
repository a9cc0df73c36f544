/*
 * Holds the tunable chances and ranges for dialogue modules. Each CreateModule call makes a new
 * AIDialogueModule that shares this instance as its Rules. Every field is serialized and included
 * in the portable hash.
 */
using Garvetix.Ships;
using Garvetix.Ships.AI;
using Halfling;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.AI.CommsModules
{
	[ReflectiveSerialization(Explicit = true)]
	[ReflectivePortableHashing(Explicit = true)]
	[SerialDerivedType(TypeName = "Dialogue")]
	internal class AIDialogueModuleRules : AICommsModuleRules
	{
		/// <summary>
		/// Used only when a ShipAI has no parameters, and read through
		/// GetChanceToSurrenderToPlayer.
		/// </summary>
		[Serialize]
		[PortableHash]
		public float DefaultChanceToConsiderSurrenderingToPlayer;

		/// <summary>
		/// These chances are compared against FastRand.Single draws. A value of 0 or less skips the
		/// draw and leaves the flag false.
		/// </summary>
		[Serialize]
		[PortableHash]
		public float ChanceToConsiderAcceptingSurrenderFromPlayer;

		[Serialize]
		[PortableHash]
		public float ChanceToConsiderOfferingSurrender;

		[Serialize]
		[PortableHash]
		public float ChanceToConsiderDemandingSurrender;

		/// <summary>
		/// The range from which each ship's ValueRatioDifferenceToSurrender is drawn.
		/// </summary>
		[Serialize]
		[PortableHash]
		public Range<float> ValueRatioDifferenceRangeToSurrender;

		[Serialize]
		[PortableHash]
		public float PlayerSurrenderPayoutMultiple;

		[Serialize]
		[PortableHash]
		public float AISurrenderPayoutMultiple;

		public override AICommsModule CreateModule(AIParameters parameters)
		{
			return new AIDialogueModule(this);
		}
	}
}
