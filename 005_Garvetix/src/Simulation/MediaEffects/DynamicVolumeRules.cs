/*
 * Holds serialized distance and zoom falloff settings for media-effect volume and precomputes
 * lookup tables from them. ComputeLookupTables must run after the fields are read, or both tables
 * stay null.
 */
using System;
using Halfling;
using Halfling.Performance;
using Halfling.Serialization;
using Garvetix.Ships.Buffs;

namespace Garvetix.Simulation.MediaEffects
{
	[ReflectiveSerialization(Explicit = true)]
	class DynamicVolumeRules
	{
		[Serialize(Optional = true)] public float MaxDistance = float.MaxValue;
		/// <summary>
		/// Both distance bounds, and both zoom bounds below, default to float.MaxValue.
		/// </summary>
		[Serialize(Optional = true)] public float MinDistance = float.MaxValue;
		[Serialize(Optional = true)] public float DistanceFalloff = 1f;
		[Serialize(Optional = true)] public bool UseCustomShapeForDistance;
		[Serialize(Optional = true)] public float MaxZoom = float.MaxValue;
		[Serialize(Optional = true)] public float MinZoom = float.MaxValue;
		[Serialize(Optional = true)] public float ZoomFalloff = 2f;
		[Serialize(Optional = true)] public bool PlayAtZeroVolume;
		[Serialize(Optional = true)] public BuffableFloat ExteriorVolume = 1.0f;

		public FloatLookupTable DistanceLookupTable;
		public FloatLookupTable ZoomLookupTable;

		public void ComputeLookupTables()
		{
			// Each table samples (1 − t)^falloff 100 times over its min–max range. At t = 0.5,
			// distance falloff 1 gives 0.5 and the default zoom falloff 2 gives 0.25.
			DistanceLookupTable = new FloatLookupTable(MinDistance, MaxDistance, 100, new Func<float, float>(t => Mathx.Pow(1f - t, DistanceFalloff)));
			ZoomLookupTable = new FloatLookupTable(MinZoom, MaxZoom, 100, new Func<float, float>(t => Mathx.Pow(1f - t, ZoomFalloff)));
		}
	}
}
