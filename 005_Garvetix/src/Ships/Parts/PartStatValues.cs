/*
 * Stores a part stat as one or more float values, and groups stats by stat ID under a localized
 * name key. The ObjectText constructor turns a scalar or reference node into a one-element array
 * and reads any other node as a float array.
 */
using System.Collections.Generic;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Localization;
using Halfling.ObjectText;
using Halfling.Serialization;
using Halfling.Serialization.ObjectText;

namespace Garvetix.Ships.Parts;

internal class PartStatValues
{
	public readonly float[] Values;

	public PartStatValues(params float[] values)
	{
		Values = values;
	}

	[ObjectTextConstructor]
	public PartStatValues(ObjectTextSerializer s, IOTNode node)
	{
		if (node is OTFieldNode or OTReferenceNode)
		{
			// A single value in data, such as 5, becomes { 5 }, so single-valued and multi-valued
			// stats share one array shape.
			Values = new float[] { s.Read<float>(node) };
			return;
		}
		Values = s.Read<float[]>(node);
	}
}

[ReflectiveSerialization(Explicit = true)]
internal class PartStatsCategory
{
	[Serialize]
	public KeyString NameKey;

	[Serialize]
	public Dictionary<ID<PartStatRules>, PartStatValues> Stats;
}
