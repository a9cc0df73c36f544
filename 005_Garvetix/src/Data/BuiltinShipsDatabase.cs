/*
 * Holds every built-in ship in load order and answers lookups and filtered queries over them. The
 * constructor reads the list, then indexes each ship under its ID and every alternate ID in one
 * dictionary, failing on any clash. Count, the int indexer and enumeration all go over the list,
 * so alternate IDs never make a ship appear twice. The random and looping-index pickers both
 * collect matches through GetMatchingShips into a pooled temporary list.
 */
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using Garvetix.Factions;
using Halfling;
using Halfling.Pooling;
using Halfling.IO;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Geometry;

namespace Garvetix.Data;

[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
class BuiltinShipsDatabase
	: IEnumerable<BuiltinShipRules>
{
	[Serialize(Alias = ""), ParallelDeserialize, PortableHash]
	readonly List<BuiltinShipRules> _ships;
	/// <summary>
	/// Maps primary and alternate IDs to the same rules object. The ID indexer throws for an
	/// unknown ID, while TryGetShip returns false instead.
	/// </summary>
	readonly Dictionary<ID<BuiltinShipRules>, BuiltinShipRules> _shipsByID = new();

	public BuiltinShipRules this[ID<BuiltinShipRules> id]
		=> _shipsByID[id];

	public BuiltinShipRules this[int index]
		=> _ships[index];

	public int Count => _ships.Count;

	[GenericConstructor]
	protected BuiltinShipsDatabase(GenericSerialReader reader, ProgressTracker? pt)
	{
		reader.ReflectiveRead(this);

		foreach (var bsr in _ships)
		{
			// TryAdd fails on any repeat: two primary IDs, two alternate IDs, or one of each.
			if (!_shipsByID.TryAdd(bsr.ID, bsr))
			{
				throw new DeserializeException($"Duplicate built-in ship ID '{bsr.ID}'.");
			}

			if (bsr.OtherIDs is not null)
			{
				foreach (var other_id in bsr.OtherIDs)
				{
					if (!_shipsByID.TryAdd(other_id, bsr))
					{
						throw new DeserializeException($"Duplicate built-in ship ID '{bsr.ID}'.");
					}
				}
			}
		}
	}

	public bool HasShip(ID<BuiltinShipRules> id)
		=> _shipsByID.ContainsKey(id);

	public bool TryGetShip(ID<BuiltinShipRules> id, [MaybeNullWhen(false)] out BuiltinShipRules bsr)
		=> _shipsByID.TryGetValue(id, out bsr);

	/// <summary>
	/// Appends to the caller's list without clearing it, and each non-null filter must pass. A
	/// ship's faction must equal one of those listed, so an empty list matches nothing and a ship
	/// without a faction never matches. At least one listed tag must be present on the ship.
	/// </summary>
	public void GetMatchingShips(List<BuiltinShipRules> ships, IEnumerable<ID<FactionRules>>? factions = null, Range<int>? tier = null, Range<int>? difficulty = null, IEnumerable<ID<BuiltinShipTag>>? tags = null)
	{
		if (ships == null)
		{
			throw new ArgumentNullException(nameof(ships));
		}

		for (int i = 0; i < _ships.Count; i++)
		{
			var bsr = _ships[i];
			if (factions is not null)
			{
				bool faction_matches = false;
				foreach (var faction in factions)
				{
					if (bsr.Faction == faction)
					{
						faction_matches = true;
						break;
					}
				}
				if (!faction_matches)
				{
					continue;
				}
			}
			// SpawnTier overrides Tier for filtering. If both are null, the lifted comparisons are
			// false and the ship passes any tier range. The same holds for a null Difficulty
			// below.
			var bsr_tier = bsr.SpawnTier ?? bsr.Tier;
			if (tier.HasValue)
			{
				if (bsr_tier < tier.Value.Min)
				{
					continue;
				}
				if (bsr_tier > tier.Value.Max)
				{
					continue;
				}
			}
			if (difficulty.HasValue)
			{
				if (bsr.Difficulty < difficulty.Value.Min)
				{
					continue;
				}
				if (bsr.Difficulty > difficulty.Value.Max)
				{
					continue;
				}
			}
			if (tags is not null)
			{
				bool tag_matches = false;
				if (bsr.Tags is not null)
				{
					foreach (var tag in tags)
					{
						if (bsr.Tags.Contains(tag))
						{
							tag_matches = true;
							break;
						}
					}
				}
				if (!tag_matches)
				{
					continue;
				}
			}
			ships.Add(bsr);
		}
	}

	/// <summary>
	/// Uses the same filters as GetMatchingShips but returns at the first match. Here every listed
	/// tag must be present, and an empty tag list passes.
	/// </summary>
	public bool HasMatchingShips(IEnumerable<ID<FactionRules>>? factions = null, Range<int>? tier = null, Range<int>? difficulty = null, IEnumerable<ID<BuiltinShipTag>>? tags = null)
	{
		for (int i = 0; i < _ships.Count; i++)
		{
			var bsr = _ships[i];
			if (factions is not null)
			{
				bool faction_matches = false;
				foreach (var faction in factions)
				{
					if (bsr.Faction == faction)
					{
						faction_matches = true;
						break;
					}
				}
				if (!faction_matches)
				{
					continue;
				}
			}
			var bsr_tier = bsr.SpawnTier ?? bsr.Tier;
			if (tier.HasValue)
			{
				if (bsr_tier < tier.Value.Min)
				{
					continue;
				}
				if (bsr_tier > tier.Value.Max)
				{
					continue;
				}
			}
			if (difficulty.HasValue)
			{
				if (bsr.Difficulty < difficulty.Value.Min)
				{
					continue;
				}
				if (bsr.Difficulty > difficulty.Value.Max)
				{
					continue;
				}
			}
			if (tags is not null)
			{
				bool tag_doesnt_match = false;
				foreach (var tag in tags)
				{
					if (bsr.Tags == null || !bsr.Tags.Contains(tag))
					{
						tag_doesnt_match = true;
						break;
					}
				}
				if (tag_doesnt_match)
				{
					continue;
				}
			}
			return true;
		}
		return false;
	}

	public BuiltinShipRules? GetRandomMatchingShip(
		Rand rand,
		IEnumerable<ID<FactionRules>>? factions = null,
		Range<int>? tier = null,
		Range<int>? difficulty = null,
		IEnumerable<ID<BuiltinShipTag>>? tags = null)
	{
		if (rand == null)
		{
			throw new ArgumentNullException(nameof(rand));
		}

		// The pooled list is disposed on return, and only the chosen element leaves the method. No
		// match gives null.
		using var matchingShips = TempList<BuiltinShipRules>.Alloc();
		GetMatchingShips(matchingShips, factions, tier, difficulty, tags);
		if (matchingShips.Count > 0)
		{
			return rand.SelectElement(matchingShips);
		}
		return null;
	}

	public BuiltinShipRules? GetMatchingShipAtLoopingIndex(
		int index,
		IEnumerable<ID<FactionRules>>? factions = null,
		Range<int>? tier = null,
		Range<int>? difficulty = null,
		IEnumerable<ID<BuiltinShipTag>>? tags = null)
	{
		using var matchingShips = TempList<BuiltinShipRules>.Alloc();
		GetMatchingShips(matchingShips, factions, tier, difficulty, tags);
		if (matchingShips.Count > 0)
		{
			// The index is wrapped into 0 to Count-1 so it always selects among the current
			// matches, which keep list order.
			return matchingShips[index.Wrap(0, matchingShips.Count - 1)];
		}
		return null;
	}

	IEnumerator IEnumerable.GetEnumerator()
		=> _ships.GetEnumerator();

	public IEnumerator<BuiltinShipRules> GetEnumerator()
		=> _ships.GetEnumerator();
}
