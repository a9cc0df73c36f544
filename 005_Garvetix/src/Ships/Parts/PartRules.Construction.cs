using Garvetix.Data;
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
