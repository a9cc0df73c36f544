/*
 * Describes one nebula type: its ID, HUD and tooltip presentation, feather distances, thresholds
 * for hiding ships and radar, sight, radar and damping factors, active effects, buffs, FTL
 * thresholds, pathfinding cost and rendering materials. Fields marked PortableHash also feed the
 * portable hash. Materials, icons, tooltips and media effects are serialized only. As each
 * instance is read, it registers itself by ID in a dictionary that is shared through the current
 * serialization operation.
 */
#nullable enable
using System;
using System.Collections.Generic;
using Garvetix.Localization;
using Garvetix.Simulation.MediaEffects;
using Halfling;
using Halfling.Graphics;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Nebulas;
[ReflectiveSerialization(Explicit = true), ReflectivePortableHashing(Explicit = true)]
internal class NebulaTypeRules
{
	[Serialize(Optional = false), PortableHash]
	public Data.ID<NebulaTypeRules> ID;

	[Serialize(Optional = true)]
	public KeyString ToolTipKey;

	[Serialize(Optional = true)]
	public ISprite HudIcon;

	[Serialize(Optional = true)]
	public ISprite? HudHiddenIcon;

	[Serialize(Optional = true)]
	public string? HudTextKey;

	[Serialize(Optional = true), PortableHash]
	public float DefaultLogicalFeather;

	[Serialize(Optional = true)]
	public Range<float> DefaultVisualFeather;

	[Serialize(Optional = true)]
	public Range<float> DefaultVisualFeatherOverZoom = (Range<float>)1f;

	[Serialize(Optional = true)]
	public float DefaultVisualFeatherOverZoomExponent = 1f;

	[Serialize(Optional = false)]
	public int SharpCurveEdges;

	[Serialize(Optional = false)]
	public int DullCurveEdges;

	/// <summary>
	/// Nullable thresholds keep "not set" apart from a value of 0.
	/// </summary>
	[Serialize(Optional = true), PortableHash]
	public float? HidesToOutsideObserversThreshold;

	[Serialize(Optional = true), PortableHash]
	public float? HidesRadarToOutsideObserversThreshold;

	[Serialize(Optional = true), PortableHash]
	public float SightRangeFactor = 1f;

	[Serialize(Optional = true), PortableHash]
	public float RadarRangeFactor = 1f;

	[Serialize(Optional = true), PortableHash]
	public float LinearDampingFactor = 1f;

	[Serialize(Optional = true), PortableHash]
	public float AngularDampingFactor = 1f;

	/// <summary>
	/// Each entry is a subtype of NebulaActiveEffectRules, chosen by its serialized type name.
	/// </summary>
	[Serialize(Optional = true), PortableHash]
	public NebulaActiveEffectRules[]? ActiveEffects;

	[Serialize(Optional = true), PortableHash]
	public NebulaBuffRules[]? Buffs;

	[Serialize(Optional = true), PortableHash]
	public float? ProhibitFtlJumpInThreshold;

	[Serialize(Optional = true), PortableHash]
	public float? ProhibitFtlJumpOutThreshold;

	[Serialize(Optional = true), PortableHash]
	public float PathfindTravelCost = 1f;

	/// <summary>
	/// When unset, GetDefaultFeatherDistance returns DefaultLogicalFeather for AvoidDistance, while
	/// NebulaRules.MaxDefaultAvoidDistance ignores this type.
	/// </summary>
	[Serialize(Optional = true), PortableHash]
	public float? DefaultAvoidDistance;

	[Serialize(Optional = true), PortableHash]
	public bool AIShouldAvoid;

	[Serialize(Optional = true)]
	public IMaterial? MaterialLow;

	[Serialize(Optional = true)]
	public IMaterial? DiffuseMaterialLow;

	[Serialize(Optional = true)]
	public IMaterial? NormalsMaterialLow;

	[Serialize(Optional = true)]
	public IMaterial? SimpleMaterialLow;

	[Serialize(Optional = true)]
	public IMaterial? MaterialMiddle;

	[Serialize(Optional = true)]
	public IMaterial? DiffuseMaterialMiddle;

	[Serialize(Optional = true)]
	public IMaterial? NormalsMaterialMiddle;

	[Serialize(Optional = true)]
	public IMaterial? SimpleMaterialMiddle;

	[Serialize(Optional = true)]
	public IMaterial? MaterialHigh;

	[Serialize(Optional = true)]
	public IMaterial? DiffuseMaterialHigh;

	[Serialize(Optional = true)]
	public IMaterial? NormalsMaterialHigh;

	[Serialize(Optional = true)]
	public IMaterial? SimpleMaterialHigh;

	[Serialize(Optional = true)]
	public IMaterial? MaterialMinimap;

	[Serialize(Optional = true)]
	public MultiMediaEffectRules? AmbientMediaEffects;

	[Serialize(Optional = true)]
	public float LodBias = 1f;

	[GenericConstructorAttribute]
	protected NebulaTypeRules(GenericSerialReader reader, ProgressTracker pt)
	{
		reader.ReflectiveRead(this, throwOnError: false, pt);
		// The dictionary comes from the current serialization operation, so every type read in
		// that operation shares it. The lock keeps concurrent Adds on it apart.
		Dictionary<Data.ID<NebulaTypeRules>, NebulaTypeRules> customObject = SerialState.CurrentOperation.GetCustomObject<Dictionary<Data.ID<NebulaTypeRules>, NebulaTypeRules>>();
		lock (customObject)
		{
			// This runs after ReflectiveRead, so the ID is set. Dictionary.Add throws
			// ArgumentException out of this constructor if the ID is already present.
			customObject.Add(ID, this);
		}
	}

	/// <summary>
	/// LogicalFeather returns DefaultLogicalFeather. AvoidDistance returns DefaultAvoidDistance, or
	/// the logical feather when unset: with a feather of 20 and no avoid distance, it gives 20. Any
	/// other value throws ArgumentOutOfRangeException.
	/// </summary>
	public float GetDefaultFeatherDistance(NebulaFeatherType featherType) => featherType switch
	{
		NebulaFeatherType.LogicalFeather => DefaultLogicalFeather, 
		NebulaFeatherType.AvoidDistance => DefaultAvoidDistance.GetValueOrDefault(DefaultLogicalFeather), 
		_ => throw new ArgumentOutOfRangeException("featherType", featherType, null), 
	};
}
