/*
 * Spreads tier ranges outward from the starting node across map connections in career mode, so
 * tiers change in controlled steps from node to node. DoSpawn keeps one FIFO queue per rule
 * priority and always expands the lowest-numbered queue that is not empty. Each expanded node
 * applies every DesiredTierDeltaRules entry whose source range holds its current low tier, and
 * GetBestAdjNode picks one neighbour to retier. usedNodes records which priority claimed each
 * node, and -1 once the node is expanded. A rule with a lower priority number may reclaim a node
 * and move it into its own queue.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Garvetix.Generators.Galaxies;
using Garvetix.GalaxyMap;
using Halfling;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Utilities;

namespace Garvetix.Modes.Career.Map;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "ProgressionNodeTiers")]
[TrackMultipleReferences]
[ReflectivePortableHashing(Explicit = true)]
internal class ProgressionNodeTiersSpawner : GalaxySpawner {
	/// <summary>
	/// One spreading rule. From a source whose low tier lies in SourceLowTierRange, one neighbour
	/// is retiered to the source tier plus SourceLowTierDelta. A lower Priority is expanded first
	/// and can take over nodes claimed by higher numbers. Priority also indexes the queues, so it
	/// must lie from 0 to one less than the number of rules.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	[ReflectivePortableHashing(Explicit = true)]
	public class DesiredTierDeltaRules {
		[Serialize, PortableHash]
		public int SourceLowTierDelta;
		[Serialize(Optional = true), PortableHash]
		public Range<int> SourceLowTierRange = new Range<int>(0, Int32.MaxValue);
		[Serialize, PortableHash]
		public int Priority;
		[Serialize(Optional = true), PortableHash]
		public int HighTierSpread;
		/// <summary>
		/// Cap on the free-connection score used when ranking neighbours. At the default 0 every
		/// candidate scores 0, so only closeness to the desired tier decides.
		/// </summary>
		[Serialize(Optional = true), PortableHash]
		public int PreferredAvailableConnections;
	}
	
	[Serialize] [PortableHash]
	public DesiredTierDeltaRules[] DesiredTierDeltas;
	/// <summary>The maximum raw tier that low-tier nodes can have.</summary>
	[Serialize] [PortableHash]
	public int MaxLowTier;
	/// <summary>The minimum raw tier that low-tier nodes can have.</summary>
	[Serialize(Optional = true), PortableHash]
	public int MinLowTier = 1;
	/// <summary>The maximum raw tier that high-tier nodes can have.</summary>
	[Serialize(Optional = true), PortableHash]
	public int MaxHighTier = Int32.MaxValue;
	/// <summary>Only nodes whose original tier lies between this value and
	/// <see cref="MaxChangeableLowTier"/> inclusive can have their tiers reassigned.</summary>
	[Serialize(Optional = true), PortableHash]
	public int MinChangeableLowTier;
	[Serialize(Optional = true), PortableHash]
	public int MaxChangeableLowTier = Int32.MaxValue;


	protected override void DoSpawn(MapRoot map, Rand rand, Action<MapNode> onNodeCreated)
	{
		if (!(map.Game.Mode is CareerGameModeManager mode)) {
			return;
		}

		// This snapshot is taken before any reassignment, so ranking and the changeable-tier
		// filter use the tiers nodes had before this spawner ran. A node without a range counts as
		// -1.
		var originalTiers = new Dictionary<MapNode, int>();
		foreach (var n in map.Nodes) {
			originalTiers.Add(n, mode.GetMapNodeData(n).TierRange?.Min ?? -1);
		}

		MapNode init = map.Nodes.FirstOrDefault(n => mode.GetMapNodeData(n).IsInitNode);
		if (init == null) {
			init = map.Nodes.GetNodeClosestTo(Vector2.Zero);
		}

		var usedNodes = new Dictionary<MapNode, int>();
		// Index 0 is seeded with the start node, so at least one rule is required.
		var queuesByPriority = new List<MapNode>[DesiredTierDeltas.Length];
		for (int i = 0; i < queuesByPriority.Length; i++) {
			queuesByPriority[i] = new List<MapNode>();
		}
		queuesByPriority[0].Add(init);
		
		while (TryDequeueHighestPriorityNode(out var n)) {
			// -1 is below any valid priority, so an expanded node can never be reclaimed or queued
			// again.
			usedNodes[n] = -1;
			
			// Keeps two rules of the same source from picking the same neighbour.
			using var recentlyUsedNodes = TempHashSet<MapNode>.Alloc();
			
			int nTier = mode.GetMapNodeData(n).TierRange?.Min ?? -1;
			foreach (var dtd in DesiredTierDeltas) {
				if (nTier >= dtd.SourceLowTierRange.Min && nTier <= dtd.SourceLowTierRange.Max) {
					int desiredAdjTier = nTier + dtd.SourceLowTierDelta;
					if (desiredAdjTier < MinLowTier || desiredAdjTier > MaxLowTier) {
						continue;
					}
					
					MapNode bestAdjNode = GetBestAdjNode(n, desiredAdjTier, dtd, usedNodes, recentlyUsedNodes, originalTiers, mode);
					if (bestAdjNode != null) {
						recentlyUsedNodes.Add(bestAdjNode);
						
						// The neighbour found may already sit at the desired tier without being
						// claimable. It still fills this rule's slot, but its tier is left alone.
						if (!usedNodes.TryGetValue(bestAdjNode, out int oldPriority) || dtd.Priority < oldPriority) {
							// Use priority-allotted connection
							int adjNodeHighTier = Mathx.Min(desiredAdjTier + dtd.HighTierSpread, MaxHighTier);
							// Example: desired 3, spread 2 and MaxHighTier 4 give a high of 4 and
							// a low of 2. Clamping the top shifts the whole range down until
							// MinLowTier stops it.
							int adjNodeLowTier = Mathx.Max(adjNodeHighTier - dtd.HighTierSpread, MinLowTier);
							mode.GetMapNodeData(bestAdjNode).TierRange = new Range<int>(adjNodeLowTier, adjNodeHighTier);

							usedNodes[bestAdjNode] = dtd.Priority;
							// Removing first keeps a reclaimed node in exactly one queue, the one
							// for its new priority.
							RemoveNodeIfQueued(bestAdjNode);
							queuesByPriority[dtd.Priority].Add(bestAdjNode);
						}
					}
				}
			}
		}

		// Takes the oldest entry of the first non-empty queue, so nodes of equal priority expand
		// in the order they were claimed.
		bool TryDequeueHighestPriorityNode([MaybeNullWhen(false)] out MapNode n)
		{
			for (int i = 0; i < queuesByPriority.Length; i++) {
				List<MapNode> queue = queuesByPriority[i];
				if (queue.Count > 0) {
					n = queue[0];
					queue.RemoveAt(0);
					return true;
				}
			}
			n = null;
			return false;
		}

		void RemoveNodeIfQueued(MapNode node)
		{
			for (int i = 0; i < queuesByPriority.Length; i++) {
				if (queuesByPriority[i].Remove(node)) {
					return;
				}
			}
		}
	}
	/// <summary>
	/// Returns the chosen neighbour, or null when none qualifies. Neighbours are skipped if their
	/// original tier is outside the changeable range or this source already picked them. Claimable
	/// ones rank by capped free connections, then by distance from their original tier to the
	/// desired one. An unclaimable neighbour already at the desired low tier outranks them all.
	/// </summary>
	private MapNode? GetBestAdjNode(
		MapNode node,
		int desiredAdjTier,
		DesiredTierDeltaRules dtdr,
		Dictionary<MapNode, int> usedNodes,
		HashSet<MapNode> recentlyUsedNodes,
		Dictionary<MapNode, int> originalTiers,
		CareerGameModeManager mode)
	{
		MapNode best = null;
		int bestAvailableConnections = Int32.MinValue;
		int bestTierDist = Int32.MaxValue;
		// Prefer nodes with more available connections, then the smallest distance to the desired tier
			bool _IsBetter(int availableConnections, int tierDist)
			{
				if (availableConnections != bestAvailableConnections) {
					return availableConnections > bestAvailableConnections;
				}
				return tierDist < bestTierDist;
			}

		foreach (var adjNode in node.Connections) {
			void _UpdateBest(int availableConnections, int tierDist)
			{
				if (_IsBetter(availableConnections, tierDist)) {
					best = adjNode;
					bestAvailableConnections = availableConnections;
					bestTierDist = tierDist;
				}
			}

			int adjNodeOldTier = originalTiers[adjNode];
			if (adjNodeOldTier < MinChangeableLowTier || adjNodeOldTier > MaxChangeableLowTier) {
				continue;
			}
				
			if (recentlyUsedNodes.Contains(adjNode)) {
				continue;
			}

			if (!usedNodes.TryGetValue(adjNode, out var oldAdjPriority) || dtdr.Priority < oldAdjPriority) {
				// Example with a cap of 2: neighbours with 5 and 3 free connections both score 2,
				// so the one whose original tier is closer to the desired tier wins.
				int availableConnections = Mathx.Min(
					CountAvailableConnections(adjNode, dtdr.Priority, usedNodes),
					dtdr.PreferredAvailableConnections
				);
				int tierDist = Mathx.Abs(desiredAdjTier - adjNodeOldTier);
				_UpdateBest(availableConnections, tierDist);
			} else if (desiredAdjTier == (mode.GetMapNodeData(adjNode).TierRange?.Min ?? -1)) {
				// A node already at the desired tier is the best possible choice
				// There should only be one connection with int.MaxValue anyways
				int availableConnections = int.MaxValue;
				int tierDist = -1;
				_UpdateBest(availableConnections, tierDist);
			}
		}
		return best;
	}

	/// <summary>
	/// Counts neighbours that a rule of this priority could still claim, meaning unclaimed ones or
	/// ones held by a higher priority number. Expanded nodes, stored as -1, never count.
	/// </summary>
	private static int CountAvailableConnections(MapNode node, int priority, Dictionary<MapNode, int> usedNodes)
	{
		int c = 0;
		foreach (var adjNode in node.Connections) {
			if (!usedNodes.TryGetValue(adjNode, out var oldPriority) || priority < oldPriority) {
				c++;
			}
		}
		return c;
	}
}
