using System.Collections.Generic;
using Garvetix.Data;
using Garvetix.Resources;
using Garvetix.Localization;
using Garvetix.Simulation.MediaEffects;
using Halfling.Graphics;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Ships.Parts
{
	/// <summary>
	/// Building, repairing, salvaging and crew-job settings of a part type.
	/// </summary>
	partial class PartRules
	{
		/// <summary>Time to build the part; when unset, the ship rules' time per health point times MaxHealth.</summary>
		[Serialize(Optional = true)]
		[PortableHash]
		public Time? ConstructionDuration;

		/// <summary>Time to repair the part; when unset, the ship rules' time per health point times MaxHealth.</summary>
		[Serialize(Optional = true)]
		[PortableHash]
		public Time? RepairDuration;

		/// <summary>Wait between a finished construction and the swap to the real part.</summary>
		[Serialize(Optional = true)]
		[PortableHash]
		public Time ConstructionSwapDelay;

		[Serialize(Optional = true)]
		public MultiMediaEffectRules? ConstructionFinishedMediaEffects;

		/// <summary>Plays while crew build the part, and stops once no crew renewed it for <see cref="ConstructionProgressMediaEffectsTimeout"/>.</summary>
		[Serialize(Optional = true)]
		public MultiMediaEffectRules? ConstructionProgressMediaEffects;

		[Serialize(Optional = true)]
		public Time ConstructionProgressMediaEffectsTimeout;

		/// <summary>Part laid under this one as a whole while it is built (none by default).</summary>
		[Serialize(Optional = true)]
		[PortableHash]
		public ID<PartRules> UnderlyingPart;

		/// <summary>Part laid under each tile of this one while it is built (none by default).</summary>
		[Serialize(Optional = true)]
		[PortableHash]
		public ID<PartRules> UnderlyingPartPerTile;

		/// <summary>Stand-in part put on each tile while this one is under construction (none by default).</summary>
		[Serialize(Optional = true)]
		[PortableHash]
		public ID<PartRules> TempConstructionPartPerTile;

		/// <summary>The resources building the part takes (and deconstructing it gives back), by type,
		/// its underlying parts' included.</summary>
		[Serialize(Optional = true)]
		[PortableHash]
		public (ID<ResourceRules>, int)[] Resources = System.Array.Empty<(ID<ResourceRules>, int)>();

		Dictionary<ID<ResourceRules>, int>? _resourcesByType, _resourcesMinusUnderlying;

		/// <summary><see cref="Resources"/> summed by type.</summary>
		public IReadOnlyDictionary<ID<ResourceRules>, int> ResourcesByType
		{
			get
			{
				if (_resourcesByType == null)
				{
					var byType = new Dictionary<ID<ResourceRules>, int>();
					foreach (var (type, count) in Resources)
						byType.AddCount(type, count);
					_resourcesByType = byType;
				}
				return _resourcesByType;
			}
		}

		/// <summary>The resources of the part itself: <see cref="ResourcesByType"/> without those of the
		/// part laid under it (once, or once per tile).</summary>
		public IReadOnlyDictionary<ID<ResourceRules>, int> ResourcesMinusUnderlying
		{
			get
			{
				if (_resourcesMinusUnderlying == null)
				{
					var own = new Dictionary<ID<ResourceRules>, int>(ResourcesByType);
					var (underlying, times) = GetUnderlying();
					if (underlying != null)
					{
						foreach (var (type, count) in underlying.ResourcesByType)
							own.AddCount(type, -count * times);
					}
					_resourcesMinusUnderlying = own;
				}
				return _resourcesMinusUnderlying;
			}
		}

		/// <summary>The cost of the part itself, without that of the part laid under it.</summary>
		public int CostMinusUnderlying
		{
			get
			{
				var (underlying, times) = GetUnderlying();
				return underlying == null ? Cost : Cost - underlying.Cost * times;
			}
		}

		/// <summary>
		/// The part laid under this one and how many of it: one for <see cref="UnderlyingPart"/>,
		/// one per tile of the physical size for <see cref="UnderlyingPartPerTile"/>; none when
		/// neither is set.
		/// </summary>
		(PartRules? Rules, int Count) GetUnderlying()
		{
			if (UnderlyingPart != default)
				return (ShipRules.PartsByID[UnderlyingPart], 1);
			if (UnderlyingPartPerTile != default)
			{
				var tiles = GetPhysicalSize(0);
				return (ShipRules.PartsByID[UnderlyingPartPerTile], tiles.X * tiles.Y);
			}
			return (null, 0);
		}

		/// <summary>Whether this part lies under others (floors and the like) rather than beside them.</summary>
		[Serialize(Optional = true)]
		[PortableHash]
		public bool IsUnderlying;

		/// <summary>The prohibition categories that keep this part from being placed.</summary>
		[Serialize(Optional = true)]
		[PortableHash]
		public ID<ProhibitCategory>[] ProhibitedBy = System.Array.Empty<ID<ProhibitCategory>>();

		/// <summary>Deconstruction of this part waits until no higher-priority construction is left.</summary>
		[Serialize(Optional = true)]
		[PortableHash]
		public bool IsLowPriorityDeconstruction;

		[Serialize(Optional = true)]
		[PortableHash]
		public bool IsCrewSalvageable = true;

		[Serialize(Optional = true)]
		public bool IsFlippable;

		[Serialize(Optional = true)]
		[PortableHash]
		public int MaxDoors = int.MaxValue;

		[Serialize(Optional = true)]
		[PortableHash]
		public int CommandPointsProvided;

		[Serialize(Optional = true)]
		[PortableHash]
		public int CommandPointsUsed;

		/// <summary>Scales the damage the part deals to itself when it self-destructs.</summary>
		[Serialize(Optional = true)]
		[PortableHash]
		public float SelfDestructDamageMultiplier = 1f;

		/// <summary>Icon of the part's jobs in the role editor; the editor icon when unset.</summary>
		[Serialize(Optional = true)]
		public ISprite? JobsIcon;

		/// <summary>Name of the part's jobs in the role editor; the part's name when unset.</summary>
		[Serialize(Optional = true)]
		public KeyString? JobsNameKey;
	}
}
