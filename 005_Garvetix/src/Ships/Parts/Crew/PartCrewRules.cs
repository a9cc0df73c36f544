/*
 * Deserializable settings for PartCrew. The generic constructor reads the fields, derives the
 * PriorityKey, and makes sure the PartRules being deserialized lists a PriorityInfo for that key.
 */
using System.Linq;
using Garvetix.Data;
using Garvetix.Localization;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Ships.Roles;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.Ships.Parts.Crew {
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "PartCrew")]
	[ReflectivePortableHashing(Explicit = true)]
	internal class PartCrewRules : PartComponentRules {
		[Serialize, PortableHash]
		public int Crew;
		[Serialize, PortableHash]
		public int DefaultPriority;
		/// <summary>
		/// Lets several components share one priority entry; when null, the key uses this
		/// component's own ID.
		/// </summary>
		[Serialize(Optional = true), PortableHash]
		public ID<PartComponentRules>? OverridePriorityKey;
		/// <summary>
		/// When null, the entry is named from the localized JobNames/PartCrew string.
		/// </summary>
		[Serialize(Optional = true), PortableHash]
		public KeyString? OverridePriorityName;

		[Serialize(Optional = true), PortableHash]
		public ID<PartComponentRules>[]? PrerequisitesBeforeCrewing;

		[Serialize(Optional = true), PortableHash]
		public ID<PartComponentRules>[]? HighPriorityPrerequisites;
		
		[Serialize(Optional = true), PortableHash]
		public Vector2[]? CrewDestinations;
		[Serialize(Optional = true), PortableHash]
		public ID<PartComponentRules>[]? CrewLocations;
		[Serialize(Optional = true), PortableHash]
		public bool AbandonWhenOnFire;
		[Serialize(Optional = true), PortableHash]
		public Time PrerequisitesUnmetAbandonDelay = (Time)1.5;

		public readonly PriorityKey PriorityKey;

		public override bool CanBeCrewSourceTarget => true;

		[GenericConstructor]
		public PartCrewRules(GenericSerialReader reader) {
			reader.ReflectiveRead(this);
			this.PriorityKey = new PriorityKey(PartRules.ID, this.OverridePriorityKey ?? this.ID);
			// A PartRules must be registered as the current serial operation's custom object, so
			// these rules can only be built while their part rules are being read.
			var partRules = SerialState.CurrentOperation.GetCustomObject<PartRules>();
			// Only the first component with a given key adds an entry. A later one with the same
			// OverridePriorityKey reuses that entry, which keeps the first DefaultPriority rather
			// than its own.
			if (partRules.PriorityInfos.All(pi => pi.Key != this.PriorityKey)) {
				partRules.PriorityInfos.Add(new PriorityInfo(
					this.PriorityKey,
					this.OverridePriorityName ?? Strings.KeyString($"JobNames/{nameof(PartCrew)}"),
					DefaultPriority,
					0)); //IDs are resolved in the order parts were defined, so we can always just append instead of inserting.
			}
		}
		public override PartComponent CreateComponent()
			=> new PartCrew(this);
	}
}
