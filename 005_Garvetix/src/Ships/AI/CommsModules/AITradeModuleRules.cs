/*
 * Holds the four flags AITradeModule reads. Every module created from this entry shares this
 * instance, and each flag is serialized and included in the portable hash.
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
	[SerialDerivedType(TypeName = "Trade")]
	internal class AITradeModuleRules : AICommsModuleRules
	{
		[Serialize]
		[PortableHash]
		public bool AllowHumanTrade;

		[Serialize]
		[PortableHash]
		public bool AllowNpcTrade;

		/// <summary>
		/// Unlike the two trade flags above, this one and AllowO2Refill are marked Optional, so
		/// rules entries may leave them out.
		/// </summary>
		[Serialize(Optional = true)]
		[PortableHash]
		public bool HelpWithConstruction;

		[Serialize(Optional = true)]
		[PortableHash]
		public bool AllowO2Refill;

		public override AICommsModule CreateModule(AIParameters parameters)
		{
			return new AITradeModule(this);
		}
	}
}
