/*
 * Holds the serialized settings for bounty mode: the starting ship and money, the map generator,
 * bounty counts, spawn distances, rewards, and the pools of bounty ships and tiers. Loading goes
 * through the generic constructor. It fills the marked fields reflectively, then files each bounty
 * under every tier whose base-value range contains it.
 */
using Garvetix.Ships;
using Halfling.IO;
using Halfling.Serialization;
using Microsoft.Scripting.Hosting;
using Garvetix.Generators.Galaxies;
using Garvetix.Generators.Ships;
using Halfling;
using Halfling.Audio;
using Halfling.Graphics;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using Halfling.Collections;

namespace Garvetix.Game.BountyMode
{
	[ReflectiveSerializable(Explicit = true)]
	class BountyModeRules
	{
		[Serial]
		public BountyModeGuiRules Gui;

		[Serial]
		public ShipFile StartingShip;
		[Serial]
		public GalaxyGenerator MapGenerator;
		[Serial]
		public int StartingMoney;
		[Serial]
		public int InitialBounties;
		[Serial]
		public int AdditionalBountiesPerCompletion;
		[Serial]
		public int MaxBounties;
		[Serial]
		public float EnemyCloseNoBuildRadius;
		[Serial]
		public float EnemyCombatNoBuildDuration;
		[Serial]
		public float MinBountySpawnDistanceFromPlayer;
		[Serial]
		public float MaxBountySpawnDistanceFromPlayer;
		[Serial]
		public float RewardMoneyAsFractionOfShipValue;
		[Serial]
		public int BountyShipPlayerIndex;
		/// <summary>
		/// Read from the data but not written back when saving.
		/// </summary>
		[Serial(Write=false)]
		public CompiledCode SignificantBountyShipCondition;
		[Serial]
		public Time BountySelfDestructDuration;
		[Serial]
		public string BountyShipAI;
		[Serial]
		public BountyTierRules[] Tiers;
		[Serial]
		public AbsolutePath BountyShipsFolder;
		[Serial]
		public BountyRules[] Bounties;
		[Serial]
		public PaintScheme[] BountyPaintSchemes;
		[Serial]
		public ISoundEffect BountyCompletedSound;
		[Serial]
		public string[] AllowsBuyShipRulesIDs;

		/// <summary>
		/// Not serialized; it is filled only by the constructor, after Tiers and Bounties have been
		/// read.
		/// </summary>
		public readonly MultiDictionary<BountyTierRules, BountyRules> BountiesPerTier = new MultiDictionary<BountyTierRules, BountyRules>(true);

		[GenericConstructor]
		private BountyModeRules(GenericSerialReader reader, ProgressTracker pt)
		{
			reader.ReflectiveRead(this, false, pt);
			// Both bounds are inclusive, so a bounty with BaseValue 200 goes into a tier spanning
			// 100 to 200 and also into one spanning 200 to 300. A bounty that matches no tier is
			// left out.
			foreach (var tier in Tiers)
			{
				foreach (var bounty in Bounties)
				{
					if (bounty.BaseValue >= tier.MinBountyBaseValue && bounty.BaseValue <= tier.MaxBountyBaseValue)
						BountiesPerTier.Add(tier, bounty);
				}
			}
		}
	}

	[ReflectiveSerializable(Explicit = true)]
	class BountyModeGuiRules
	{
		[Serial]
		public ISprite BuyShipSprite;
	}

	[ReflectiveSerializable(Explicit = true)]
	class BountyRules
	{
		[Serial]
		public int BaseValue;

		public string Name {
			get {
				var designedShip = DesignedShip;
				// A designed ship file named Raider.ship gives the name Raider. When no designed
				// ship is set, the name comes from the random generator.
				return designedShip?.Filepath.FilenameWithoutExtension ?? RandomShip.ShipName;
			}
		}

		[Serial(Optional = true)]
		public LazyShipFile DesignedShip;
		[Serial(Optional = true)]
		public ShipGenerator RandomShip;
	}

	[ReflectiveSerializable(Explicit = true)]
	class BountyTierRules
	{
		/// <summary>
		/// A limit left out of the data keeps its default. The minimum base value becomes 0, and
		/// the other limits span the whole int range.
		/// </summary>
		[Serial(Optional = true)]
		public int MinBountyBaseValue;
		[Serial(Optional = true)]
		public int MinPlayerValue = int.MinValue;
		[Serial(Optional = true)]
		public int MaxPlayerValue = int.MaxValue;
		[Serial(Optional = true)]
		public int MaxBountyBaseValue = int.MaxValue;
	}
}
