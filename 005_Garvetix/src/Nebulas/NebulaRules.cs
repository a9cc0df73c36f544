/*
 * Top-level nebula settings read from serialized data: every nebula type plus triangle, region,
 * pathfinding and tooltip settings. After the read, the constructor derives the largest default
 * avoid distance over all types.
 */
#nullable enable
using System.Collections.Generic;
using Garvetix.Localization;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Nebulas;
[ReflectiveSerialization(Explicit = true), ReflectivePortableHashing(Explicit = true)]
internal class NebulaRules
{
	[Serialize(Optional = false), PortableHash]
	public float DefaultTriangleSize;

	[Serialize(Optional = false), PortableHash]
	public IntVector2 RegionSize;

	[Serialize(Optional = false), PortableHash]
	public int MaxPathfindIterations;

	[Serialize(Optional = false), PortableHash]
	public int MaxStasisPathfindsPerTick;

	[Serialize(Optional = false)]
	public float MinToolTipZoom;

	[Serialize(Optional = false), PortableHash]
	public HashSet<Data.ID<NebulaTypeRules>> StasisIgnoredNebulaTypes;

	[Serialize(Optional = false), PortableHash]
	public NebulaTypeRules[] NebulaTypes;

	/// <summary>
	/// Not serialized. It starts at 0, so it stays 0 when no type sets an avoid distance or all set
	/// values are negative.
	/// </summary>
	public float MaxDefaultAvoidDistance { get; }

	[GenericConstructorAttribute]
	public NebulaRules(GenericSerialReader reader, ProgressTracker pt)
	{
		reader.ReflectiveRead(this, throwOnError: false, pt);
		NebulaTypeRules[] nebulaTypes = NebulaTypes;
		for (int i = 0; i < nebulaTypes.Length; i++)
		{
			NebulaTypeRules nebulaTypeRules = nebulaTypes[i];
			// Only types that set an avoid distance count here, even though
			// GetDefaultFeatherDistance falls back to the logical feather for the others. For
			// example, types with 50, unset and 120 give 120.
			if (nebulaTypeRules.DefaultAvoidDistance.HasValue)
			{
				float value = nebulaTypeRules.DefaultAvoidDistance.GetValueOrDefault();
				MaxDefaultAvoidDistance = Mathx.Max(MaxDefaultAvoidDistance, value);
			}
		}
	}
}
