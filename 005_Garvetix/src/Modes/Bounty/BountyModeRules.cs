/*
 * Holds the bounty-mode rule data read through reflective serialization. The constructor reads the
 * marked fields and then files each bounty under every tier whose base-value range contains it, so
 * a bounty can sit in several tiers or in none. GenerateBounties rebuilds a bounty list from the
 * built-in ship library and saves it into the GeneratedBounties node. That node is read only in
 * developer mode and only when the data has it, so GenerateBounties depends on that read having
 * happened. The other classes hold GUI, starter-ship, difficulty, threat-level, tier and
 * per-bounty settings.
 */
using Garvetix.Data;
using Garvetix.Generators.Ships;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Ships.AI;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Paint;
using Halfling;
using Halfling.Audio;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.IO;
using Halfling.Logging;
using Halfling.ObjectText;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Microsoft.Scripting.Hosting;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvetix.Modes.Bounty
{
	[ReflectiveSerialization(Explicit = true)]
	class BountyModeRules
	{
		[Serialize]
		public BountyModeGuiRules Gui;
		[Serialize]
		public StarterShipRules[] StarterShips;
		[Serialize]
		public MapSize[] MapSizes;
		[Serialize]
		public DifficultyLevelRules[] DifficultyLevels;
		[Serialize]
		public String OldSavedGameDifficulty;
		[Serialize]
		public int InitNodeMinDistToOtherNodesCount;
		[Serialize]
		public float InitNodeMinDistToCenterFactor;
		[Serialize]
		public int BountyShipPlayerIndex;
		/// <summary>
		/// Marked Write = false, so the compiled condition is read in but never written back out.
		/// </summary>
		[Serialize(Write = false)]
		public CompiledCode SignificantBountyShipCondition;
		[Serialize]
		public BountyTierRules[] Tiers;
		[Serialize]
		public BountyRules[] Bounties;

		[Serialize]
		public PaintScheme[] BountyPaintSchemes;
		[Serialize]
		public ISoundEffect BountyCompletedSound;

		[Serialize]
		public ID<ShipRules>[] AllowsBuyShipRulesIDs;
		/// <summary>
		/// Filled only by the constructor from Tiers and Bounties. Duplicates are allowed, so
		/// repeated entries in Bounties stay separate.
		/// </summary>
		public readonly MultiDictionary<BountyTierRules, BountyRules> BountiesPerTier = new MultiDictionary<BountyTierRules, BountyRules>(allowDuplicates: true);
		[Serialize]
		public ID<AmmoRules> DrainAmmoTypeOfDefeatedBounties;

		/// <summary>
		/// Has no Serialize attribute, so the reflective read skips it. It stays null unless the
		/// constructor reads it by path.
		/// </summary>
		public Halfling.ObjectText.OTListNode GeneratedBounties;

		[GenericConstructor]
		private BountyModeRules(GenericSerialReader reader, ProgressTracker pt)
		{
			// Must run before the grouping loop, which walks the Tiers and Bounties this call
			// fills in.
			reader.ReflectiveRead(this, false, pt);
			if (GameApp.IsDeveloperMode && reader.HasValueAt("GeneratedBounties"))
			{
				GeneratedBounties = reader.ReadFromPath<Halfling.ObjectText.OTListNode>("GeneratedBounties");
			}

			// Both bounds are inclusive. With tiers 0–500 and 500–900, a bounty with BaseValue 500
			// is added to both tiers, and one with BaseValue 950 is added to neither.
			foreach (BountyTierRules tier in Tiers)
			{
				foreach (BountyRules bounty in Bounties)
				{
					if (bounty.BaseValue >= tier.MinBountyBaseValue
	 && bounty.BaseValue <= tier.MaxBountyBaseValue)
					{
						BountiesPerTier.Add(tier, bounty);
					}
				}
			}
		}

		public void GenerateBounties()
		{
			// Looks up an existing bounty whose designed ship has the same file path. The
			// regenerated entry keeps that bounty's UseOriginalPaintScheme flag, or gets false
			// when there is no match.
			bool _GetUseOriginalPaintScheme(AbsolutePath filepath)
			{
				var bounty = Bounties.FirstOrDefault(m => m.DesignedShip != null && (FilePath)m.DesignedShip.Filepath == (FilePath)filepath);
				if (bounty == null)
				{
					return false;
				}
				return bounty.UseOriginalPaintScheme;
			}

			using (ShipLibrary shipLibrary = new ShipLibrary(ShipLibrary.BuiltIn))
			using (ShipMetricsCache cache = new ShipMetricsCache(shipLibrary.Parameters.Folder))
			{
				var newBounties = new List<BountyRules>();
				foreach (SavedShip sShip in shipLibrary)
				{
					var lShip = new BountyRules();
					int ignore;
					string dontCare1, dontCare2;
					// Only the base value from the metrics cache is kept. The other three outputs
					// are discarded.
					cache.GetShipInfo(sShip.FilePath, out lShip.BaseValue, out ignore, out dontCare1, out dontCare2);
					lShip.DesignedShip = new LazyShipFile(new AbsolutePath(sShip.FilePath));
					lShip.UseOriginalPaintScheme = _GetUseOriginalPaintScheme(sShip.FilePath);

					newBounties.Add(lShip);
				}

				// The generated list is written to the node and saved to its file. The in-memory
				// Bounties and BountiesPerTier are left unchanged, which is why the log asks for a
				// restart.
				App.ObjectTextSerializer.Write(GeneratedBounties, newBounties);
				GeneratedBounties.Format(Halfling.ObjectText.OTFormatters.HumanReadable);
				GeneratedBounties.FileRoot.Save();
				Logger.Log($"Generated {GeneratedBounties.Count} bounties. Restart required.");
			}
		}
	}

	[ReflectiveSerialization(Explicit = true)]
	class BountyModeGuiRules
	{
		[Serialize]
		public Halfling.Graphics.ISprite BuyShipSprite;
		[Serialize]
		public Halfling.Graphics.ISprite FriendliesPresentSprite;
		[Serialize]
		public Vector2 FriendliesPresentSpriteOffset;
	}

	[ReflectiveSerialization(Explicit = true)]
	class StarterShipRules
	{
		[Serialize]
		public Ships.LazyShipFile Ship;
		[Serialize]
		public Localization.KeyString DescriptionKey;
	}

	[ReflectiveSerialization(Explicit = true)]
	class DifficultyLevelRules
	{
		[Serialize]
		public String ID;
		[Serialize]
		public KeyString NameKey;
		[Serialize]
		public KeyString TipKey;
		[Serialize]
		public int StartingMoney;
		[Serialize]
		public int StartingFuel;
		[Serialize]
		public float EnemyCombatNoBuildRadius;
		[Serialize]
		public float EnemyCombatNoBuildDuration;
		[Serialize]
		public float MoneyCostPerFuel;
		[Serialize]
		public ThreatLevelRules[] ThreatLevels;
		[Serialize]
		public int ThreatLevelClustering;
		[Serialize]
		public float FractionalSaleRefund;
		[Serialize]
		public bool AllowRepairDebt;
	}

	[ReflectiveSerialization(Explicit = true)]
	class ThreatLevelRules
	{
		[Serialize]
		public KeyString NameKey;
		[Serialize]
		public int[] TiersToSpawn;
		/// <summary>
		/// Optional, so it stays null when absent, and GetTiersToSpawn then falls back to
		/// TiersToSpawn.
		/// </summary>
		[Serialize(Optional = true)]
		public int[] TiersToSpawnIfStartingNode;
		[Serialize]
		public float MinBountySpawnDistanceFromPlayer;
		[Serialize]
		public float MaxBountySpawnDistanceFromPlayer;
		[Serialize]
		public float MinDistanceBetweenBounties;
		[Serialize]
		public float RewardMoneyAsFractionOfShipValue;
		[Serialize]
		public float RewardFuelAsFractionOfShipMass;
		[Serialize]
		public ID<ShipAIRules> BountyShipAI;
		[Serialize(Optional = true)]
		public float FleetChance;
		[Serialize(Optional = true)]
		public int MaxShipsInFleet;

		[Serialize]
		public ISprite ThreatLevelSprite;
		[Serialize]
		public Vector2 ThreatLevelSpriteOffset;
		[Serialize]
		public ISprite FlyOutThreatLevelSprite;

		/// <summary>
		/// For a starting node, the override list is returned when one was given. In every other
		/// case the regular TiersToSpawn is returned.
		/// </summary>
		public int[] GetTiersToSpawn(bool isStartingNode)
		{
			if (isStartingNode && TiersToSpawnIfStartingNode != null)
			{
				return TiersToSpawnIfStartingNode;
			}
			return TiersToSpawn;
		}
	}

	[ReflectiveSerialization(Explicit = true)]
	class BountyTierRules
	{
		/// <summary>
		/// With both bounds left at their defaults, a tier accepts every non-negative base value,
		/// up to int.MaxValue.
		/// </summary>
		[Serialize(Optional = true)]
		public int MinBountyBaseValue = 0;
		[Serialize(Optional = true)]
		public int MaxBountyBaseValue = int.MaxValue;
		[Serialize(Optional = true)]
		public bool UseOriginalPaintScheme = false;
	}

	[ReflectiveSerialization(Explicit = true)]
	class BountyRules
	{
		[Serialize]
		public int BaseValue;
		[Serialize(Optional = true)]
		public LazyShipFile DesignedShip;
		[Serialize(Optional = true)]
		public ShipGenerator RandomShip;
		[Serialize(Optional = true)]
		public bool UseOriginalPaintScheme = false;

		/// <summary>
		/// When DesignedShip is set, the name comes from its file path and RandomShip is not
		/// consulted.
		/// </summary>
		public String Name
		{
			get
			{
				if (DesignedShip != null)
				{
					return Ship.GetNameFromFilename(DesignedShip.Filepath);
				}
				return RandomShip.ShipName;
			}
		}
	}
}
