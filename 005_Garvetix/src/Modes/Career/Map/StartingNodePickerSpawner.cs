/*
 * Chooses the career starting node, marks it with IsInitNode, and can force its tier range and
 * sector type. DoSpawn first drops nodes that fail the faction, tier and connection filters. It
 * then runs up to four sort-and-truncate steps in a fixed order, each keeping the best N of what
 * the previous step left. A random survivor is chosen, and if none remain it throws.
 */
using Garvetix.Generators.Galaxies;
using Garvetix.GalaxyMap;
using Halfling;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Serialization;
using System;
using System.Collections.Generic;
using Garvetix.Data;
using Garvetix.Factions;

namespace Garvetix.Modes.Career.Map;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "StartingNodePicker")]
[TrackMultipleReferences]
[ReflectivePortableHashing(Explicit = true)]
internal class StartingNodePickerSpawner : GalaxySpawner {
	[Serialize(Optional = true), PortableHash]
	public HashSet<ID<FactionRules>> AllowedFactions;
	[Serialize(Optional = true), PortableHash]
	public int MinTier = 0;
	[Serialize(Optional = true), PortableHash]
	public int MaxTier = Int32.MaxValue;
	[Serialize(Optional = true), PortableHash]
	public int MinConnections = 0;
	[Serialize(Optional = true), PortableHash]
	public int MaxConnections = Int32.MaxValue;
	[Serialize(Optional = true), PortableHash]
	public int CandidatesClosestToCenter;
	[Serialize(Optional = true), PortableHash]
	public int CandidatesFarthestFromCenter;
	[Serialize(Optional = true), PortableHash]
	public (int, HashSet<ID<FactionRules>>)? CandidatesClosestToFactions;
	[Serialize(Optional = true), PortableHash]
	public (int, HashSet<ID<FactionRules>>)? CandidatesFarthestFromFactions;
	[Serialize(Optional = true), PortableHash]
	public Range<int>? SetTierRangeTo;
	[Serialize(Optional = true), PortableHash]
	public ID<SectorTypeRules>? SetSectorTypeTo;
	
	protected override void DoSpawn(MapRoot map, Rand rand, Action<MapNode> onNodeCreated)
	{
		if (!(map.Game.Mode is CareerGameModeManager mode)) {
			return;
		}

		var nodes = new List<MapNode>(map.Nodes);
		if (AllowedFactions != null) {
			// When a faction set is given, nodes with no controlling faction are always dropped.
			nodes.RemoveAll(n => n.ControllingFaction == null || !AllowedFactions.Contains(n.ControllingFaction.Value));
		}
		if (MinTier > 0) {
			// Whenever either tier filter is active, nodes with no tier range are dropped by it.
			nodes.RemoveAll(n => (mode.GetMapNodeData(n).TierRange?.Min ?? Int32.MinValue) < MinTier);
		}
		if (MaxTier < Int32.MaxValue) {
			nodes.RemoveAll(n => (mode.GetMapNodeData(n).TierRange?.Max ?? Int32.MaxValue) > MaxTier);
		}
		if (MinConnections > 0) {
			nodes.RemoveAll(n => n.Connections.Count < MinConnections);
		}
		if (MaxConnections < Int32.MaxValue) {
			nodes.RemoveAll(n => n.Connections.Count > MaxConnections);
		}
		
		void _Truncate(int count)
		{
			if (nodes.Count > count) {
				nodes.RemoveRange(count, nodes.Count - count);
			}
		}

		// The steps run in this order: closest to center, farthest from center, farthest from
		// factions, closest to factions. Example: keeping 10 closest to center and then 3 farthest
		// from factions yields the 3 of those 10 that lie farthest from the factions.
		if (CandidatesClosestToCenter > 0) {
			nodes.Sort((n1, n2) => n1.Location.Length.CompareTo(n2.Location.Length));
			_Truncate(CandidatesClosestToCenter);
		}
		if (CandidatesFarthestFromCenter > 0) {
			nodes.Sort((n1, n2) => n2.Location.Length.CompareTo(n1.Location.Length));
			_Truncate(CandidatesFarthestFromCenter);
		}
		if (CandidatesFarthestFromFactions.HasValue) {
			// The cache lives for one sort because the comparer asks for each node's distance many
			// times.
			var distanceCache = new Dictionary<MapNode, float>();
			nodes.Sort((n1, n2) => GetDistanceToFactions(n2, CandidatesFarthestFromFactions.Value.Item2, map, distanceCache)
				.CompareTo(GetDistanceToFactions(n1, CandidatesFarthestFromFactions.Value.Item2, map, distanceCache)));
			_Truncate(CandidatesFarthestFromFactions.Value.Item1);
		}
		if (CandidatesClosestToFactions.HasValue) {
			var distanceCache = new Dictionary<MapNode, float>();
			nodes.Sort((n1, n2) => GetDistanceToFactions(n1, CandidatesClosestToFactions.Value.Item2, map, distanceCache)
				.CompareTo(GetDistanceToFactions(n2, CandidatesClosestToFactions.Value.Item2, map, distanceCache)));
			_Truncate(CandidatesClosestToFactions.Value.Item1);
		}

		// A count of 0 in a faction tuple truncates the list to nothing and ends here.
		if (nodes.Count == 0) {
			throw new InvalidOperationException($"No map nodes match all starting node criteria.");
		}
		
		MapNode chosenNode = rand.SelectElement(nodes);
		var chosenNodeData = mode.GetMapNodeData(chosenNode);
		chosenNodeData.IsInitNode = true;
		if (SetTierRangeTo != null) {
			chosenNodeData.TierRange = SetTierRangeTo;
		}
		if (SetSectorTypeTo != null) {
			chosenNodeData.SectorTypeID = SetSectorTypeTo;
		}
	}

	/// <summary>
	/// Returns the distance of the first node yielded by SearchAllNodesFrom that one of the
	/// factions controls. With no such node it returns infinity, which sorts last for closest and
	/// first for farthest.
	/// </summary>
	private static float GetDistanceToFactions(
		MapNode node,
		HashSet<ID<FactionRules>> factions,
		MapRoot map,
		Dictionary<MapNode, float> distanceCache)
	{
		if (distanceCache.TryGetValue(node, out float dist)) {
			return dist;
		}
		dist = Single.PositiveInfinity;
		foreach (var (n, d) in map.Nodes.SearchAllNodesFrom(node, false)) {
			if (n.ControllingFaction != null && factions.Contains(n.ControllingFaction.Value)) {
				dist = d;
				break;
			}
		}
		distanceCache.Add(node, dist);
		return dist;
	}
}
