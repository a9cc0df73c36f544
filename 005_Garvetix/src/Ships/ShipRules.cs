/*
 * Holds one ship type's rules and turns the read data into lookups. The generic constructor first
 * fills the fields by reflective reading and checks the ID's form. It then registers the rules
 * under every ID in a dictionary shared across the read. From there it indexes parts and doors,
 * builds category limits, crew speed bounds, sprite atlases, ghost materials, ordered render layer
 * lists and default job priorities. Last, it walks the ammo and resource supply chains between
 * parts. ShipFtlEffectRules is plain read-only data for the FTL visuals that ShipRules.FtlEffects
 * holds.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using Garvetix.Data;
using Garvetix.Localization;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Fire;
using Garvetix.Resources;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Rendering;
using Garvetix.Ships.Roles;

namespace Garvetix.Ships {
	[ReflectiveSerialization(Explicit = true), TrackMultipleReferences]
	[ReflectivePortableHashing(Explicit = true)]
	class ShipRules {
		[Serialize, PortableHash]
		public ID<ShipRules> ID;
		[Serialize(Optional = true), PortableHash]
		public ID<ShipRules>[] OtherIDs;
		[Serialize]
		public KeyString NameKey;
		[Serialize, PortableHash]
		public PartRules[] Parts;
		[Serialize, PortableHash]
		public DoorRules[] Doors;
		[Serialize, PortableHash]
		public ID<DoorRules> DefaultDoorID;
		[Serialize, PortableHash]
		public ID<DoorRules>? HoleDoorID;
		[Serialize]
		public ExternalWallRules ExternalWalls, ExternalRoofWalls;
		[Serialize, PortableHash]
		public IntRect MaxBorders;
		[Serialize, PortableHash]
		public float MaxAbsLinearVelocity;
		[Serialize, PortableHash]
		public float MaxAbsAngularVelocity;
		[Serialize]
		public Dictionary<ID<ShipRenderLayerRules>, ShipRenderLayerRules> RenderLayers;

		[Serialize]
		public ShipBlueprintRules Blueprints;
		[Serialize]
		public ShipRedprintRules Redprints;
		[Serialize]
		public Shader PartsGhostShader;

		[Serialize, PortableHash]
		public float BaseLinearDamping = 0;
		[Serialize, PortableHash]
		public float LinearDampingFactorPerSpeed = 0;
		[Serialize, PortableHash]
		public float LinearDampingFactorPerSpeedExponent;
		[Serialize, PortableHash]
		public float MinLinearDamping = 0;
		[Serialize, PortableHash]
		public float BaseAngularDamping = 0;
		[Serialize, PortableHash]
		public float AngularDampingFactorPerSpeed = 0;
		[Serialize, PortableHash]
		public float AngularDampingFactorPerSpeedExponent;
		[Serialize, PortableHash]
		public float MinAngularDamping = 0;

		[Serialize(Optional = true), PortableHash]
		public float RotationalInertiaFactor = 1;
		[Serialize, PortableHash]
		public float Restitution;
		[Serialize, PortableHash]
		public int ThrusterSolverIterations;
		[Serialize, PortableHash]
		public Vector3 ThrusterSRFFactors;
		[Serialize, PortableHash]
		public Time UncommandedThrusterShutdownDelay;

		[Serialize, PortableHash]
		public float TargetReachedDistanceSizeRatio;
		[Serialize, PortableHash]
		public float TargetResetDistanceSizeRatio;
		[Serialize, PortableHash]
		public float AdjustRotationVelocity;
		[Serialize, PortableHash]
		public float VelocityCalculateFactor;
		[Serialize, PortableHash]
		public float AngularVelocityCalculateFactor;
		[Serialize, PortableHash]
		public float RetroVelocityCalculateFactor;
		[Serialize, PortableHash]
		public float RetroAngularVelocityCalculateFactor;
		[Serialize, PortableHash]
		public Range<Angle> AngleSatisfiedThreshold;
		[Serialize, PortableHash]
		public Range<float> HorizontalSatisfiedThreshold;
		[Serialize, PortableHash]
		public int ForwardThrustRatioHistoryCount;
		[Serialize, PortableHash]
		public float ArrivalTimeOptimisticBuffer = 0;
		[Serialize, PortableHash]
		public float ArrivalTimeRampDown = 0;
		[Serialize, PortableHash]
		public float OrbitModeRadiusFactor;

		[Serialize, PortableHash]
		public int MaxPartSearchIterations;
		[Serialize, PortableHash]
		public Time SupplierSearchInterval;
		[Serialize, PortableHash]
		public float SelfDestructForce;

		[Serialize, PortableHash]
		public float BaseSightRadius;
		[Serialize, PortableHash]
		public float DefaultTargetingRangeFactor;

		[Serialize, PortableHash]
		public float FtlFuelCostPerMass;
		[Serialize, PortableHash]
		public float FtlFuelCostPerMassDistance;
		[Serialize, PortableHash]
		public float FtlDistanceExponent;
		[Serialize, PortableHash]
		public Range<float> FtlEfficiencyFactorRange;

		[Serialize, PortableHash]
		public ShipRoofRules Roofs;
		[Serialize]
		public ShipFtlEffectRules FtlEffects;

		[Serialize, PortableHash]
		public FireRules Fire;

		/// <summary>
		/// The resources parts and repairs are paid in, in the order they are spent.
		/// </summary>
		[Serialize(Optional = true), PortableHash]
		public List<ID<ResourceRules>> ConstructionResources = new List<ID<ResourceRules>>();
		[Serialize(Optional = true), PortableHash]
		public int ConstructionResourceSearchesPerTick = 1;
		[Serialize(Optional = true), PortableHash]
		public int ConstructionNuggetSinkSearchesPerTick = 1;
		/// <summary>
		/// How long building or repairing takes per point of the part's health, when the part's
		/// rules give no time of their own.
		/// </summary>
		[Serialize(Optional = true), PortableHash]
		public Time DefaultConstructionDurationPerHealth, DefaultRepairDurationPerHealth;

		// The crew's default priority for each kind of job, and the part whose priority list shows
		// it (none: the job is not listed).
		[Serialize(Optional = true), PortableHash]
		public int DefaultConstructPriority, DefaultDeconstructPriority, DefaultRepairPriority, DefaultSalvagePriority,
			DefaultCollectNuggetPriority, DefaultEjectNuggetPriority;
		[Serialize(Optional = true), PortableHash]
		public ID<PartRules>? AssociateConstructJobWithPart, AssociateDeconstructJobWithPart, AssociateRepairJobWithPart,
			AssociateSalvageJobWithPart, AssociateCollectNuggetJobWithPart, AssociateEjectNuggetJobWithPart;

		/// <summary>
		/// The shortest jump a ship of these rules makes within a sector.
		/// </summary>
		[Serialize(Optional = true), PortableHash]
		public float LocalJumpMinDistance;
		/// <summary>
		/// The size of a cell of these ships against the standard cell.
		/// </summary>
		[Serialize(Optional = true), PortableHash]
		public float ShipScale = 1;
		[Serialize(Optional = true), PortableHash]
		public bool IsAsteroid;
		[Serialize(Optional = true), PortableHash]
		public bool ImmuneToEnvDamage;
		/// <summary>
		/// Whether a ship that cannot be salvaged also drops no resources when destroyed.
		/// </summary>
		[Serialize(Optional = true), PortableHash]
		public bool SalvagingDisabledSuppressesResourceDrops;

		/// <summary>
		/// The rules of the ships players build: the first ship rules, as a ship file that names
		/// none is loaded with.
		/// </summary>
		public static ShipRules Player => GameApp.Rules.Ships[0];

		/// <summary>
		/// The defaults here, 0 and int.MaxValue, match the fallbacks in GetCategoryMin and
		/// GetCategoryMax. A listed category with no bounds therefore acts like an unlisted one.
		/// </summary>
		[ReflectiveSerialization(Explicit = true), ReflectivePortableHashing(Explicit = true)]
		private class CategoryLimit {
			[Serialize, PortableHash]
			public readonly ID<PartCategory> Category;
			[Serialize(Optional = true, DefaultValue = 0), PortableHash]
			public readonly int Min;
			[Serialize(Optional = true, DefaultValue = int.MaxValue), PortableHash]
			public readonly int Max;
		}
		/// <summary>
		/// Read under the name CategoryLimits. A category listed twice makes the constructor throw
		/// on the second Dictionary.Add.
		/// </summary>
		[Serialize(Alias = "CategoryLimits"), PortableHash]
		CategoryLimit[] _categoryLimits;
		/// <summary>
		/// Both are filled once in the constructor from _categoryLimits.
		/// </summary>
		public Dictionary<ID<PartCategory>, int> CategoryMinimums { get; }
		public Dictionary<ID<PartCategory>, int> CategoryMaximums { get; }

		/// <summary>
		/// Not hashed, since nouns only change displayed text; looked up by a linear search in the
		/// noun getters.
		/// </summary>
		[ReflectiveSerialization(Explicit = true)]
		private class CategoryNounData {
			[Serialize]
			public readonly ID<PartCategory> Category;
			[Serialize]
			public readonly KeyString SingularKey;
			[Serialize]
			public readonly KeyString PluralKey;
		}
		/// <summary>
		/// If a category appears more than once, the getters use the first entry.
		/// </summary>
		[Serialize(Alias = "CategoryNouns")]
		CategoryNounData[] _categoryNouns;

		/// <summary>
		/// Read-only wrappers around dictionaries built once in the constructor, keyed by every ID
		/// of each part or door.
		/// </summary>
		public ReadOnlyDictionary<ID<PartRules>, PartRules> PartsByID { get; }
		public ReadOnlyDictionary<ID<DoorRules>, DoorRules> DoorsByID { get; }

		/// <summary>
		/// Null for a DefaultDoorID that is not indexed, whereas HoleDoor
		/// uses the indexer and throws for an unknown ID.
		/// </summary>
		public DoorRules DefaultDoor => DoorsByID.TryGetValue(DefaultDoorID, out var defaultDoor) ? defaultDoor : null;
		/// <summary>
		/// The cast assumes HoleDoorID is set; the indexer throws KeyNotFoundException when no door
		/// carries that ID.
		/// </summary>
		public DoorRules HoleDoor => HoleDoorID == null ? null : DoorsByID[(ID<DoorRules>)HoleDoorID];

		/// <summary>
		/// Max and min over all parts, computed in the constructor; an empty Parts array makes
		/// Enumerable.Max throw there.
		/// </summary>
		public float FastestCrewSpeedFactor { get; }
		public float SlowestCrewSpeedFactor { get; }

		/// <summary>
		/// Each list holds the layers of one ShipRenderStage, kept in order by the default comparer
		/// of ShipRenderLayerRules through binary-search insertion.
		/// </summary>
		public readonly List<ShipRenderLayerRules> LowestRenderLayers = new List<ShipRenderLayerRules>();
		public readonly List<ShipRenderLayerRules> LowerRenderLayers = new List<ShipRenderLayerRules>();
		public readonly List<ShipRenderLayerRules> UpperRenderLayers = new List<ShipRenderLayerRules>();
		public readonly List<ShipRenderLayerRules> IndicatorsRenderLayers = new List<ShipRenderLayerRules>();
		/// <summary>
		/// Filled from every part's PriorityInfos; when two parts give the same key, the later
		/// part's default wins.
		/// </summary>
		public readonly Dictionary<PriorityKey, int> DefaultPriorities = new Dictionary<PriorityKey, int>();

		[GenericConstructor]
		ShipRules(GenericSerialReader reader, ProgressTracker pt) {
			// Every step below reads these fields, so the read must come first.
			reader.ReflectiveRead(this, progressTracker: pt);
			// Only the first '.' is checked. For example, "a.b" gives index 1, which is under
			// length-1 = 2, so it passes; "a.b.c" also passes. ".b" (index 0), "a." (index 1, not
			// below 1) and "ab" (index -1) all throw.
			var idIndex = ID.ToString().IndexOf('.');
			if (idIndex < 1 || idIndex >= ID.ToString().Length - 1)
				throw new Exception($"Ship ID '{ID}' must be in the form of 'author_name.ship_name'.");

			// The dictionary is shared by the whole read, so Add throws if two ship rules, or an
			// alias, claim the same ID.
			var allShips = SerialState.CurrentOperation.GetCustomObject<Dictionary<ID<ShipRules>, ShipRules>>();
			allShips.Add(ID, this);
			if (OtherIDs != null)
				foreach (var otherId in OtherIDs)
					allShips.Add(otherId, this);

			var dictParts = new Dictionary<ID<PartRules>, PartRules>();
			foreach (var part in Parts)
				foreach (var id in part.GetAllIDs())
					if (dictParts.ContainsKey(id))
						throw new InvalidOperationException($"Duplicate part ID: {id}");
					else
						dictParts.Add(id, part);
			PartsByID = new ReadOnlyDictionary<ID<PartRules>, PartRules>(dictParts);

			var dictDoors = new Dictionary<ID<DoorRules>, DoorRules>();
			foreach (var door in Doors)
				foreach (var id in door.GetAllIDs())
					if (dictDoors.ContainsKey(id))
						throw new InvalidOperationException($"Duplicate door ID: {id}");
					else
						dictDoors.Add(id, door);
			DoorsByID = new ReadOnlyDictionary<ID<DoorRules>, DoorRules>(dictDoors);

			// One Add per listed category, so a repeated category throws here.
			CategoryMinimums = new Dictionary<ID<PartCategory>, int>();
			CategoryMaximums = new Dictionary<ID<PartCategory>, int>();
			foreach (var l in _categoryLimits) {
				CategoryMinimums.Add(l.Category, l.Min);
				CategoryMaximums.Add(l.Category, l.Max);
			}

			FastestCrewSpeedFactor = Parts.Max(p => p.GetMaxCrewSpeedFactor());
			SlowestCrewSpeedFactor = Parts.Min(p => p.GetMinCrewSpeedFactor(false));

			// Marks part, and every part that can feed it, as lying downstream of upstreamType.
			// Example: part A supplies X and takes Y, and part B supplies Y. The walk marks A for
			// X, then B for X. Recursion stops at a part that can itself take neededType. It also
			// stops when the HashSet already held upstreamType, so each part is expanded at most
			// once per upstream type.
			void _MarkDownstreamSuppliers(PartRules part, ID<AmmoRules> upstreamType, ID<AmmoRules> neededType) {
				if (part.CanBeAmmoSupplierTargetForType(neededType))
					return; // Don't allow loops
				part.IsDownstreamAmmoSupplierForTypes ??= new HashSet<ID<AmmoRules>>();
				if (part.IsDownstreamAmmoSupplierForTypes.Add(upstreamType) && part.CanBeAmmoSupplierTargetForTypes != null) {
					foreach (var targetType in part.CanBeAmmoSupplierTargetForTypes)
						foreach (var p in Parts)
							if (p.CanBeAmmoSupplierForType(targetType))
								_MarkDownstreamSuppliers(p, upstreamType, targetType);
				}
			}

			// Back-references from each part and door to these rules.
			foreach (var p in Parts)
				p.ShipRules = this;
			foreach (var d in Doors)
				d.ShipRules = this;

			// One atlas set per render layer, from the sprites GetAtlasSprites yields. This needs
			// Parts, Doors, both external wall rules and Fire already read.
			foreach (var (layerId, layer) in RenderLayers)
				layer.AtlasTextures = AtlasTools.BuildAtlases(GetAtlasSprites(layerId), layer.AtlasTextureParams);
			Blueprints.AtlasTextures = AtlasTools.BuildAtlases(GetBlueprintsAtlasSprites(), Blueprints.AtlasTextureParams);
			// Redprints reuse the blueprint atlases and only build their own for repair
			// indicators.
			Redprints.AtlasTextures = Blueprints.AtlasTextures;
			Redprints.IndicatorsAtlasTextures = AtlasTools.BuildAtlases(Redprints.GetIndicatorsAtlasSprites(), Redprints.RepairIndicatorAtlasTextureParams);

			// Only layers drawn with the ship ghost get a ghost material: a separate Material made
			// from the layer's own, with its shader set to PartsGhostShader.
			foreach (var layer in RenderLayers.Values)
				if (layer.DrawWithShipGhost) {
					layer.GhostMaterial = new Material(layer.Material);
					layer.GhostMaterial.Shader = PartsGhostShader;
				}

			// Sorted insertion: when no equal item exists, BinarySearch returns the complement of
			// the insertion point, so ~index recovers it. Example: inserting between items at 0
			// and 1 returns -2, and ~(-2) = 1. A stage outside the four known ones throws.
			foreach (var rl in RenderLayers.Values) {
				int index;
				switch (rl.RenderStage) {
				case ShipRenderStage.Lowest:
					index = LowestRenderLayers.BinarySearch(rl);
					if (index < 0)
						index = ~index;
					LowestRenderLayers.Insert(index, rl);
					break;
				case ShipRenderStage.Lower:
					index = LowerRenderLayers.BinarySearch(rl);
					if (index < 0)
						index = ~index;
					LowerRenderLayers.Insert(index, rl);
					break;
				case ShipRenderStage.Upper:
					index = UpperRenderLayers.BinarySearch(rl);
					if (index < 0)
						index = ~index;
					UpperRenderLayers.Insert(index, rl);
					break;
				case ShipRenderStage.Indicators:
					index = IndicatorsRenderLayers.BinarySearch(rl);
					if (index < 0)
						index = ~index;
					IndicatorsRenderLayers.Insert(index, rl);
					break;
				default:
					throw new NotSupportedException($"Unknown ShipRenderStage '{rl.RenderStage}'.");
				}
			}

			// This runs before DefaultPriorities is filled, so the extinguish job's default
			// priority is recorded too. Insert at 0 puts it first in the part's list. An ID that
			// no part carries makes the indexer throw.
			if (Fire.AssociateFireExtinguishJobWithPart != null) {
				var part = PartsByID[(ID<PartRules>)Fire.AssociateFireExtinguishJobWithPart];
				var priorityKey = new PriorityKey(part.ID, FireExtinguishJob.FakeComponentID);
				part.PriorityInfos.Insert(0, new PriorityInfo(priorityKey, Strings.KeyString("JobNames/ExtinguishFire"), Fire.DefaultFireExtinguishPriority, -1));
			}

			foreach (var part in Parts)
				foreach (var priorityInfo in part.PriorityInfos)
					DefaultPriorities[priorityInfo.Key] = priorityInfo.DefaultPriority;

			// Starts one walk per ammo type each part can supply, with that type as both upstream
			// and needed type.
			foreach (var part in Parts)
				if (part.CanBeAmmoSupplierForTypes != null)
					foreach (var type in part.CanBeAmmoSupplierForTypes)
						_MarkDownstreamSuppliers(part, type, type);

			// The same walk for resources, and the parts that supply or take each resource type.
			void _MarkDownstreamResourceSuppliers(PartRules part, ID<ResourceRules> upstreamType, ID<ResourceRules> neededType) {
				// Same stopping rules as the ammo walk: a part that can take neededType ends the
				// walk, and a type already in the set is not expanded again.
				if (part.CanBeResourceSupplierTargetForType(neededType))
					return; // Don't allow loops
				part.IsDownstreamResourceSupplierForTypes ??= new HashSet<ID<ResourceRules>>();
				if (part.IsDownstreamResourceSupplierForTypes.Add(upstreamType) && part.CanBeResourceSupplierTargetForTypes != null) {
					foreach (var targetType in part.CanBeResourceSupplierTargetForTypes)
						foreach (var p in Parts)
							if (p.CanBeResourceSupplierForType(targetType))
								_MarkDownstreamResourceSuppliers(p, upstreamType, targetType);
				}
			}
			// The same loop also files each part under every resource type it supplies or takes.
			// The two dictionaries are field initializers, so they exist before this body runs.
			foreach (var part in Parts) {
				if (part.CanBeResourceSupplierForTypes != null) {
					foreach (var type in part.CanBeResourceSupplierForTypes) {
						_MarkDownstreamResourceSuppliers(part, type, type);
						AddPartByType(SupplierPartsByType, type, part);
					}
				}
				if (part.CanBeResourceSupplierTargetForTypes != null)
					foreach (var type in part.CanBeResourceSupplierTargetForTypes)
						AddPartByType(ConsumerPartsByType, type, part);
			}

			// Creates a type's list on first use, then appends; a part is listed once per type it
			// names.
			static void AddPartByType(Dictionary<ID<ResourceRules>, List<PartRules>> byType, ID<ResourceRules> type, PartRules part) {
				if (!byType.TryGetValue(type, out var parts))
					byType.Add(type, parts = new List<PartRules>());
				parts.Add(part);
			}
		}

		/// <summary>
		/// The parts that can supply (or take) each resource type.
		/// </summary>
		public readonly Dictionary<ID<ResourceRules>, List<PartRules>> SupplierPartsByType = new Dictionary<ID<ResourceRules>, List<PartRules>>();
		public readonly Dictionary<ID<ResourceRules>, List<PartRules>> ConsumerPartsByType = new Dictionary<ID<ResourceRules>, List<PartRules>>();

		/// <summary>
		/// A category with no listed limit has no maximum.
		/// </summary>
		public int GetCategoryMax(ID<PartCategory> category) {
			if (CategoryMaximums.TryGetValue(category, out var max))
				return max;
			return int.MaxValue;
		}
		/// <summary>
		/// A category with no listed limit has a minimum of 0.
		/// </summary>
		public int GetCategoryMin(ID<PartCategory> category) {
			if (CategoryMinimums.TryGetValue(category, out var min))
				return min;
			return 0;
		}

		/// <summary>
		/// When no noun entry names the category, ?. yields null and the category ID's own text is
		/// shown instead.
		/// </summary>
		public Halfling.Gui.Components.Text.ITextProvider GetCategorySingularNoun(ID<PartCategory> category) {
			Halfling.Gui.Components.Text.ITextProvider provider = _categoryNouns.FirstOrDefault(cnd => cnd.Category == category)?.SingularKey;
			return provider ?? new Halfling.Gui.Components.Text.SimpleTextProvider(category.ToString());
		}
		/// <summary>
		/// Same lookup and fallback as the singular form, using PluralKey.
		/// </summary>
		public Halfling.Gui.Components.Text.ITextProvider GetCategoryPluralNoun(ID<PartCategory> category) {
			Halfling.Gui.Components.Text.ITextProvider provider = _categoryNouns.FirstOrDefault(cnd => cnd.Category == category)?.PluralKey;
			return provider ?? new Halfling.Gui.Components.Text.SimpleTextProvider(category.ToString());
		}

		/// <summary>
		/// Yields lazily in a fixed order: parts, doors, external walls, external roof walls, then
		/// fire. The constructor uses this to build each layer's atlases.
		/// </summary>
		public IEnumerable<AtlasSprite> GetAtlasSprites(ID<ShipRenderLayerRules> layerID) {
			foreach (var sprite in Parts.SelectMany(p => p.GetAtlasSprites(layerID)))
				yield return sprite;
			foreach (var sprite in Doors.SelectMany(d => d.GetAtlasSprites(layerID)))
				yield return sprite;
			foreach (var sprite in ExternalWalls.GetAtlasSprites(layerID))
				yield return sprite;
			foreach (var sprite in ExternalRoofWalls.GetAtlasSprites(layerID))
				yield return sprite;
			foreach (var sprite in Fire.GetAtlasSprites(layerID))
				yield return sprite;
		}

		/// <summary>
		/// Uses the blueprint rules' own external walls, not the ship's ExternalWalls, and draws no
		/// fire sprites.
		/// </summary>
		public IEnumerable<AtlasSprite> GetBlueprintsAtlasSprites() {
			foreach (var sprite in Parts.SelectMany(p => p.GetBlueprintsAtlasSprites()))
				yield return sprite;
			foreach (var sprite in Doors.SelectMany(d => d.GetBlueprintsAtlasSprites()))
				yield return sprite;
			foreach (var sprite in Blueprints.ExternalWalls.GetAtlasSprites())
				yield return sprite;
		}
	}

	/// <summary>
	/// Read-only data with no PortableHash marks, so none of it feeds the portable hash.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	class ShipFtlEffectRules {
		[Serialize]
		public readonly Time TotalDuration;
		[Serialize]
		public readonly Range<Time> CropTime;
		[Serialize]
		public readonly ISprite CropSprite;
		[Serialize]
		public readonly Vector2 CropSizeFactor;
		[Serialize]
		public readonly float CropPulseInterval, CropAlphaPulse, CropWidthPulse, CropHeightPulse;
		[Serialize]
		public readonly float CropZeroAlphaSize, CropFullAlphaSize;

		[Serialize]
		public readonly Range<Time> WarpEffectIn, WarpEffectOut;
		[Serialize]
		public readonly Shader WarpEffectShader;
		[Serialize]
		public readonly Texture WarpEffectTexture;

		[Serialize]
		public readonly Simulation.MediaEffects.MultiMediaEffectRules JumpOutMediaEffects, JumpInMediaEffects;
	}
}
