/*
 * Describes the cells a buff-providing part affects: a rough bounding rectangle, an exact cell set
 * added to the caller's collection, or membership tests for a rectangle or a cell.
 */
using System.Collections.Generic;
using Halfling.Geometry;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Buffs
{
	[SerialBaseType(ValueFieldName = "", Explicit = true)]
	internal interface IBuffRegion
	{
		IntRect GetApproximateArea(PartInfo provider);

		void GetExactArea(PartInfo provider, ICollection<IntVector2> cells);

		bool IsInRegion(PartInfo provider, IntRect receiverRect);

		bool IsInRegion(PartInfo provider, IntVector2 cell);
	}
}
