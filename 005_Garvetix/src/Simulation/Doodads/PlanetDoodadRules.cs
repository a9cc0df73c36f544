namespace Garvetix.Simulation.Doodads;

using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Generators;
using Garvetix.Generators.Planets;
using Garvetix.Generators.Simulation;
using Garvetix.Modes.Creative.SelectionStates;
using Garvetix.Ships;
using Garvetix.Simulation.MediaEffects;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System;
using System.Collections.Generic;

[SerialDerivedType(TypeName = "Planet")]
[ReflectiveSerialization(Explicit = true)]
// Explicit so that only Portable-Hashed properties will be included in the hash here.
[ReflectivePortableHashing(Explicit = true)]
class PlanetDoodadRules : DoodadRules
{
	[GenericConstructor]
	public PlanetDoodadRules(GenericSerialReader reader, ProgressTracker pt)
		: base(reader, pt) { }

	/// <summary>
	/// Planets never spawn into stasis, whatever the parameters.
	/// </summary>
	public override bool CanSpawnIntoStasis(DoodadParameters parameters) => false;

	/// <param name="scaleFactor">
	/// Scaling factor for randomly rolled <see cref="PlanetDoodad"/> scale.
	/// </param>
	/// <param name="tags">
	/// Tags to associate with this generated object. See <see cref="SimObjectSpawner"/>.
	/// </param>
	public override SimObject SpawnAt(SimRoot sim,
		Vector2 loc, Direction rot, Rand rand,
		DoodadParameters parameters,
		SpawnedObjectCollection? spawnedObjects,
		byte[]? savedData, bool loadInstantly, ObjectID id = default,
		float scaleFactor = 1, HashSet<ID<SimObjectSpawner>>? tags = null)
	{
		// Each roll starts from a copy of the caller's generator, so scale and distance come from
		// the same random state rather than successive draws. The doodad's own seed below is drawn
		// from the original generator.
		Rand r = rand;
		// RandomScaleRange, when present, replaces ScaleRange for the roll only. scaleFactor
		// multiplies the rolled value afterwards.
		float scale = (r.Single(RandomScaleRange ?? ScaleRange)) * scaleFactor;

		r = rand;
		float distance = r.Single(RandomDistanceRange ?? DistanceRange);

		// Layer depth shrinks with smaller scale and greater distance, capped at 1. For example,
		// scale 50 with DefaultScale 100 and distance 200 with DefaultDistance 100 gives 0.5 * 0.5
		// = 0.25. When DistanceRange.Min is 0 or less, distance is ignored.
		float layerDepth = Mathx.Min(scale / DefaultScale *
			(DistanceRange.Min > 0 ? DefaultDistance / distance : 1), 1);

		var doodad = new PlanetDoodad(this, rand.UInt32(), loc, scale, distance, loadInstantly, false, layerDepth, id, tags)
		{
			Rotation = rot,
		};
		// The doodad is added to the sim before it is returned, so callers get an object that is
		// already live.
		sim.Doodads.Add(doodad);
		return doodad;
	}

	/// <summary>
	/// Creates an <see cref="ISelectionState"/> which allows for
	/// the user to place the resulting doodad into their game world.
	/// </summary>
	public override ISelectionState CreateSpawnerSelectionState(GameRoot game) =>
		new PlacePlanetDoodadState(game, this);

	[Serialize]
	public ID<PlanetStyleRules> StyleID;

	[Serialize]
	public IntVector2 TextureSize;

	[Serialize]
	public Range<float> ScaleRange;

	[Serialize]
	public float DefaultScale;

	[Serialize(Optional = true)]
	public Range<float>? RandomScaleRange;

	/// <summary>
	/// Dependency: <see cref="DefaultDistance"/>.
	/// </summary>
	[Serialize(Optional = true)]
	public Range<float> DistanceRange;

	[Serialize(Optional = true)]
	public Range<float>? RandomDistanceRange;

	/// <summary>
	/// Dependency: <see cref="DistanceRange"/>.
	/// </summary>
	[Serialize(Optional = true)]
	public float DefaultDistance;

	public enum PlanetRenderStage
	{
		Lower,
		Upper
	}

	[Serialize(Optional = true)]
	public PlanetRenderStage RenderStage;

	[Serialize(Optional = true)]
	public bool IsLightSource;

	[Serialize(Optional = true)]
	public Color MinimapColorScale = Color.White;

	/// <summary>
	/// This is the only field here marked for portable hashing. With explicit hashing, the other
	/// rules fields stay out of the hash.
	/// </summary>
	[Serialize(Optional = true)]
	[PortableHash]
	public ProximityDamageRules ProximityDamage;

	[ReflectiveSerialization(Explicit = true)]
	[ReflectivePortableHashing(Explicit = true)]
	public class ProximityDamageRules
	{
		/// <summary>
		/// Any ship will die instantly
		/// if it either collides with the center of the doodad or
		/// is within <see cref="InstantKillRadius"/> of the doodad's surface.
		/// </summary>
		[Serialize(Optional = true)]
		[PortableHash]
		public float? InstantKillRadius;

		/// <summary>
		/// Distance within which any ship will suffer raycast damage.
		/// </summary>
		[Serialize(Optional = true)]
		[PortableHash]
		public float? RaycastDamageRadius;

		[Serialize(Optional = true)]
		[PortableHash]
		public float RaycastsPerDiameterPerSecond;

		[Serialize(Optional = true)]
		[PortableHash]
		public Range<float> RaycastDamage;

		[Serialize(Optional = true)]
		[PortableHash]
		public ID<DamageType> DamageType = Garvetix.DamageType.Default;

		/// <summary>
		/// Use this to make the raycast damage weaker as distance increases. 1 means
		/// a linear relationship between damage and distance. Higher values
		/// will fall off faster at first, while lower values at last.
		/// </summary>
		[Serialize(Optional = true)]
		[PortableHash]
		public float RaycastDamageDistanceExponent = 1;

		[Serialize(Optional = true)]
		[PortableHash]
		public HashSet<ID<ShipRules>>? IgnoreShipTypes;

		/// <summary>
		/// This field and the circle renderers below carry no PortableHash, so they never affect
		/// the hash.
		/// </summary>
		[Serialize(Optional = true)]
		public MultiMediaEffectRules? RaycastDamageMediaEffects;

		/// <summary>
		/// Draws a circle marking the area of possible RaycastDamage.
		/// </summary>
		[Serialize(Optional = true)]
		public CircleRenderer? RaycastDamageCircle;

		[Serialize(Optional = true)]
		public float RaycastDamageCircleThicknessZoomExponent = 1;

		/// <summary>
		/// Draws a circle on the minimap marking the area of possible RaycastDamage.
		/// </summary>
		[Serialize(Optional = true)]
		public CircleRenderer? RaycastDamageMinimapCircle;
	}
}
