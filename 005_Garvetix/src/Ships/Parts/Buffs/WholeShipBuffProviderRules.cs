using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System.Collections.Generic;

namespace Garvetix.Ships.Parts.Buffs
{
	[SerialDerivedType(TypeName = "WholeShipProvider")]
	[ReflectiveSerialization(Explicit = true)]
	[ReflectivePortableHashing(Explicit = true)]
	class WholeShipBuffProviderRules : BasePartBuffProviderRules
	{
		[PortableHash]
		public RelativePartCriteria[] Criterias;

		[Serialize(Optional = true)]
		[PortableHash]
		public bool BuffsSelf = false;

		[GenericConstructor]
		protected WholeShipBuffProviderRules(GenericSerialReader reader, ProgressTracker pt)
			: base(reader, pt)
		{
		}

		/// <summary>
		/// Every cell a ship can have.
		/// </summary>
		public override IntRect GetApproximateArea(PartInfo provider) => provider.Rules.ShipRules.MaxBorders;

		public override void GetExactArea(PartInfo provider, ICollection<IntVector2> cells)
		{
			// Don't need to do anything here, because all cells of the ship are buffed
		}

		public bool CanBuffCell(PartInfo provider, IntVector2 cell) => true;

		public override bool ShouldBuff(PartInfo provider, PartInfo receiver)
		{
			// This is checked first so that no criterion can make the provider buff itself unless
			// BuffsSelf is set.
			if (!this.BuffsSelf && provider == receiver)
				return false;

			// Null buffs every part, but an empty array matches nothing and so buffs none.
			if (this.Criterias != null)
			{
				// Criteria are alternatives, so any single match is enough.
				foreach (var c in this.Criterias)
				{
					if (c.IsMatch(provider, receiver))
						return true;
				}

				return false;
			}
			else
			{
				// No criteria -> all parts are buffed
				return true;
			}
		}
	}
}
