/*
 * Assigns career-mode tier ranges to galaxy map nodes based on how strongly each configured
 * faction is present on them. DoSpawn does nothing unless the game runs a CareerGameModeManager.
 * Otherwise it walks the Factions rules in array order and writes a tier range into the career
 * data of every node where that faction has positive strength. The first rule to reach a node sets
 * the range outright, and each later rule merges into it with its own CombineMode, so the order of
 * rules changes the result.
 */
using System;
using Garvetix.Data;
using Garvetix.Factions;
using Garvetix.Generators.Galaxies;
using Garvetix.GalaxyMap;
using Halfling;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Serialization;

namespace Garvetix.Modes.Career.Map
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType("FactionNodeTiers")]
	[TrackMultipleReferences]
	[ReflectivePortableHashing(Explicit = true)]
    class FactionNodeTiersSpawner : GalaxySpawner
    {
		/// <summary>
		/// Picks how a rule's tiers merge with a range that an earlier rule already wrote to the
		/// same node.
		/// </summary>
		public enum CombineMode
		{
			Max,
			Min,
			Sum
		}

		[ReflectiveSerialization(Explicit = true)]
		[ReflectivePortableHashing(Explicit = true)]
		public class FactionTiersRules
		{
			[Serialize]
			[PortableHash]
			public ID<FactionRules> FactionID;

			[Serialize]
			[PortableHash]
			public Range<int> TierRangeLow;

			[Serialize]
			[PortableHash]
			public Range<int> TierRangeHigh;

			[Serialize(Optional = true)]
			[PortableHash]
			public Range<float> FactionStrengthRange = new Range<float>(0f, 1f);

			[Serialize(Optional = true)]
			[PortableHash]
			public CombineMode CombineMode = CombineMode.Max;
		}

		protected override void DoSpawn(MapRoot map, Rand rand, Action<MapNode> onNodeCreated)
		{
			CareerGameModeManager mode = map.Game.Mode as CareerGameModeManager;
			if (mode == null) return;

			foreach (FactionTiersRules ftr in Factions)
			{
				foreach (MapNode node in map.Nodes)
				{
					float strength = node.GetFactionStrength(ftr.FactionID);
					if (strength <= 0) continue; //don't set tiers of nodes that don't interact with this faction
					// The strength is placed as a fraction within FactionStrengthRange, and that
					// fraction then picks a point in both tier ranges. With the default 0..1
					// range, strength 0.5, TierRangeLow 2..4 and TierRangeHigh 4..8 give tiers 3
					// and 6.
					float lerpAmount = Halfling.Mathx.InverseLerp(ftr.FactionStrengthRange, strength);
					int tierLow = Halfling.Mathx.Lerp(ftr.TierRangeLow, lerpAmount);
					int tierHigh = Halfling.Mathx.Lerp(ftr.TierRangeHigh, lerpAmount);

					CareerGameModeManager.MapNodeData data = mode.GetMapNodeData(node);
					if (data.TierRange.HasValue)
					{
						Range<int> range = data.TierRange.Value;

						// The incoming rule's mode decides the merge. Merging a new 3..4 into an
						// existing 2..5 gives 3..5 with Max, 2..4 with Min and 5..9 with Sum.
						switch (ftr.CombineMode)
						{
							case CombineMode.Max:
								data.TierRange = new Range<int>(
									Mathx.Max(range.Min, tierLow),
									Mathx.Max(range.Max, tierHigh)
								);
								break;
							case CombineMode.Min:
								data.TierRange = new Range<int>(
									Mathx.Min(range.Min, tierLow),
									Mathx.Min(range.Max, tierHigh)
								);
								break;
							case CombineMode.Sum:
								data.TierRange = new Range<int>(
									range.Min + tierLow,
									range.Max + tierHigh
								);
								break;
							default:
								throw new ArgumentOutOfRangeException();
						}
					}
					else
					{
						data.TierRange = new Range<int>(tierLow, tierHigh);
					}
				}
			}
		}

		/// <summary>
		/// Evaluated in array order.
		/// </summary>
		[Serialize]
		[PortableHash]
		public FactionTiersRules[] Factions;
    }
}
