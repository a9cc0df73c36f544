/*
 * Holds the serialized rules for the bounty single-player mode: the starter ships, map sizes,
 * difficulty levels with their threat levels, bounty tiers and the bounties themselves. Reading
 * the rules also builds BountiesPerTier by filing each bounty under every tier whose base-value
 * range contains it. GenerateBounties walks the built-in ship library and measures each ship's
 * base value through the metrics cache. It then writes the resulting bounty list into the
 * GeneratedBounties node and saves that node's file. Threat levels choose which tiers spawn, with
 * an optional override for the starting node.
 */
using Garvetix.Data;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Garvetix.Graphics;
using static Halfling.App;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.ObjectText;
using Halfling.Geometry;
using Halfling.IO;
using Path = Halfling.IO.Path;
using Halfling.Gui;
using Halfling.Graphics;
using Halfling.Collections;
using Microsoft.Scripting.Hosting;
using System.Collections.Generic;
using Halfling.Logging;
using Halfling.Audio;

namespace Garvetix.Modes.SinglePlayer.Bounty
{
	[ReflectiveSerialization(Explicit = true)]
	class BountyModeRules
	{
		[Serialize] public BountyModeGuiRules Gui;
		[Serialize] public StarterShipRules[] StarterShips;
		[Serialize] public MapSize[] MapSizes;
		[Serialize] public DifficultyLevelRules[] DifficultyLevels;
		[Serialize] public string OldSavedGameDifficulty;
		[Serialize] public int InitNodeMinDistToOtherNodesCount;
		[Serialize] public float InitNodeMinDistToCenterFactor;

		[Serialize] public int BountyShipPlayerIndex;
		/// <summary>
		/// Read from rules data but never written back out, because of Write = false.
		/// </summary>
		[Serialize(Write = false)] public CompiledCode SignificantBountyShipCondition;
		[Serialize] public BountyTierRules[] Tiers;
		[Serialize] public BountyRules[] Bounties;
		[Serialize] public ObjectText.OTListNode GeneratedBounties;
		[Serialize] public PaintScheme[] BountyPaintSchemes;
		[Serialize] public Halfling.Audio.ISoundEffect BountyCompletedSound;
		[Serialize] public ID<ShipRules>[] AllowsBuyShipRulesIDs;
		[Serialize] public ID<AmmoRules> DrainAmmoTypeOfDefeatedBounties;
		/// <summary>
		/// Not serialized; it is filled only by the reading constructor, so it reflects Tiers and
		/// Bounties as they were when the rules were loaded.
		/// </summary>
		public readonly MultiDictionary<BountyTierRules, BountyRules> BountiesPerTier = new MultiDictionary<BountyTierRules, BountyRules>(true);

		[GenericConstructor]
		private BountyModeRules(GenericSerialReader reader, ProgressTracker pt)
		{
			// All serialized fields must be filled before the grouping loop below, which reads
			// Tiers and Bounties.
			reader.ReflectiveRead(this, false, pt);

			foreach (BountyTierRules tier in Tiers)
			{
				foreach (BountyRules bounty in Bounties)
				{
					// Both bounds are inclusive, so overlapping tiers share bounties: with tiers
					// 100..500 and 500..1000, a bounty of value 500 goes into both. A bounty that
					// falls outside every range is in no tier.
					if (bounty.BaseValue >= tier.MinBountyBaseValue && bounty.BaseValue <= tier.MaxBountyBaseValue)
						BountiesPerTier.Add(tier, bounty);
				}
			}
		}

		public void GenerateBounties()
		{
			// The library and the cache are both disposed when generation finishes.
			using (var ships = new ShipLibrary(ShipLibrary.BuiltIn))
			using (var cache = new ShipMetricsCache(ships.Parameters.Folder))
			{
				var bounties = new List<BountyRules>();

				foreach (SavedShip s in ships)
				{
					var bounty = new BountyRules();
					// Only the base value is kept from the metrics; the other three outputs are
					// discarded.
					cache.GetShipInfo(s.FilePath, out bounty.BaseValue, out _, out _, out _);

					// Generated bounties always use a designed ship and never a random one, so
					// their Name comes from the ship's file name.
					bounty.DesignedShip = new LazyShipFile(new AbsolutePath(s.FilePath));
					bounties.Add(bounty);
				}

				// The list is serialized into the GeneratedBounties node, formatted to be
				// human-readable, and the node's root file is saved to disk.
				GameApp.ObjectTextSerializer.Write(GeneratedBounties, bounties);
				GeneratedBounties.Format(ObjectText.OTFormatters.HumanReadable);
				GeneratedBounties.FileRoot.Save();

				// Restart is needed because BountiesPerTier is only built in the constructor, so
				// the running rules never pick up the new list.
				Logger.Log($"Generated {GeneratedBounties.Count} bounties. Restart required.");
			}
		}
	}

	[ReflectiveSerialization(Explicit = true)]
	class BountyModeGuiRules
	{
		[Serialize] public ISprite BuyShipSprite;
		[Serialize] public ISprite FriendliesPresentSprite;
		[Serialize] public Vector2D FriendliesPresentSpriteOffset;
	}

	[ReflectiveSerialization(Explicit = true)]
	class StarterShipRules
	{
		[Serialize] public LazyShipFile Ship;
		[Serialize] public KeyString DescriptionKey;
	}

	[ReflectiveSerialization(Explicit = true)]
	class DifficultyLevelRules
	{
		[Serialize] public string ID;
		[Serialize] public KeyString NameKey;
		[Serialize] public KeyString TipKey;
		[Serialize] public int StartingMoney;
		[Serialize] public int StartingFuel;
		[Serialize] public float EnemyCloseNoBuildRadius;
		[Serialize] public float EnemyCombatNoBuildDuration;
		[Serialize] public float MoneyCostPerFuel;

		[Serialize] public ThreatLevelRules[] ThreatLevels;
		[Serialize] public int ThreatLevelClustering;
	}

	[ReflectiveSerialization(Explicit = true)]
	class ThreatLevelRules
	{
		[Serialize] public KeyString NameKey;
		[Serialize] public int[] TiersToSpawn;
		[Serialize(Optional = true)] public int[] TiersToSpawnIfStartingNode;
		[Serialize] public float MinBountySpawnDistanceFromPlayer;
		[Serialize] public float MaxBountySpawnDistanceFromPlayer;
		[Serialize] public float MinDistanceBetweenBounties;
		[Serialize] public float RewardMoneyAsFractionOfShipValue;
		[Serialize] public float RewardFuelAsFractionOfShipMass;
		[Serialize] public string BountyShipAI;
		[Serialize(Optional = true)] public float FleetChance;
		[Serialize(Optional = true)] public int MaxShipsInFleet;
		[Serialize] public ISprite ThreatLevelSprite;
		[Serialize] public Vector2D ThreatLevelSpriteOffset;
		[Serialize] public ISprite FlyOutThreatLevelSprite;

		/// <summary>
		/// Returns the starting-node override only when both apply: the node is the starting node
		/// and the optional override was given. Otherwise it returns TiersToSpawn.
		/// </summary>
		public int[] GetTiersToSpawn(bool isStartingNode)
		{
			if(isStartingNode && TiersToSpawnIfStartingNode != null)
				return TiersToSpawnIfStartingNode;
			return TiersToSpawn;
		}
	}

	[ReflectiveSerialization(Explicit = true)]
	class BountyTierRules
	{
		/// <summary>
		/// When a bound is absent from the data these defaults apply, and a tier with neither bound
		/// accepts every non-negative base value.
		/// </summary>
		[Serialize(Optional = true)] public int MinBountyBaseValue = 0;
		[Serialize(Optional = true)] public int MaxBountyBaseValue = int.MaxValue;
		[Serialize(Optional = true)] public bool UseOriginalPaintScheme;
	}

	[ReflectiveSerialization(Explicit = true)]
	class BountyRules
	{
		[Serialize] public int BaseValue;
		[Serialize(Optional = true)] public LazyShipFile DesignedShip;
		[Serialize(Optional = true)] public Generators.Ships.ShipGenerator RandomShip;
		[Serialize(Optional = true)] public bool UseOriginalPaintScheme;

		/// <summary>
		/// Prefers the name taken from the designed ship's file name, and uses the random
		/// generator's ship name only when no designed ship is set.
		/// </summary>
		public string Name
		{
			get
			{
				if (DesignedShip != null)
					return Ship.GetNameFromFilename(DesignedShip.Filepath);
				else
					return RandomShip.ShipName;
			}
		}
	}
}
