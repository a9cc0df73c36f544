#nullable enable
using Garvetix.Data;
using Garvetix.Factions;
using Halfling.ObjectText;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.ObjectText;
using System;
using System.Collections.Generic;

namespace Garvetix.Generators.Simulation
{
	[ReflectiveSerialization(Explicit = true)]
	[ReflectivePortableHashing(Explicit = true)]
	class SpawnedObjectSearch
	{
		/// <summary>
		/// Tags to lookup objects by. Comparison is by <see cref="SimObjectSpawner.ID"/>.
		/// </summary>
		[Serialize, PortableHash]
		public ID<SimObjectSpawner> Tag { get; set; }

		/// <summary>
		/// If not null, only objects whose generating spawner has created by a specific faction, are queried
		/// </summary>
		[Serialize(Optional = true), PortableHash]
		public HashSet<ID<FactionRules>>? OnlyFactions { get; set; }
		/// <summary>
		/// If the generating spawner used the ResolveWithFactions spawner, then the objects will have three possible creators, Default, Attaching, and Opposing.
		/// If marked true, only opposing objects will be returned, overriding <see cref="OnlyFactions"/>.
		/// </summary>
		[Serialize(Optional = true), PortableHash]
		public bool OnlyOpposingFactions { get; set; } = false;

		/// <summary>
		/// If specified, the search will be narrowed down to one result, based on this value.
		/// If no results exist, this property has no effect
		/// </summary>
		[Serialize(Optional = true), PortableHash]
		public SpawnedObjectSearchMode Mode { get; set; } = SpawnedObjectSearchMode.Latest;

		/// <summary>
		/// Built from object text; the node may be a single value or a full object.
		/// </summary>
		[ObjectTextConstructor]
		protected SpawnedObjectSearch(ObjectTextSerializer s, IOTNode node)
		{
			// A bare field node is read as just the spawner tag, so the short form sets only Tag
			// and leaves the other properties at their defaults; any other node is read field by
			// field.
			if (node is OTFieldNode otField)
				Tag = s.Read<ID<SimObjectSpawner>>(otField);
			else
				s.ReflectiveRead(node, this);
		}

		public override string ToString()
		{
			// OnlyFactions is not included in this text.
			return $"{{{nameof(Mode)}: {Mode}, {nameof(Tag)}: {Tag}, {nameof(OnlyOpposingFactions)}: {OnlyOpposingFactions}}}";
		}
	}
}
