/*
 * Runs the bounty game mode inside one simulation. On init it reseeds the sim's random generator
 * from the map node's seed, then for each tier the threat level asks for it spawns either a single
 * bounty or a fleet of bounties. Each Update ticks every bounty, and a completed one is paid out,
 * removed, and reported to the game mode with the node's bounty count updated. The base-manager
 * overrides decide ship significance, per-ship construction legality near fighting enemies,
 * allegiance for reduced ships and mouse-over reward text. The bounty list is written and read
 * under the "Bounties" path.
 */
using System;
using System.Collections.Generic;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Formations;
using Garvetix.Ships.Parts.Weapons;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Components.DataBinding;
using Halfling.Gui.Quick;
using Halfling.Input;
using Halfling.Pooling;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships;
using Garvetix.Simulation;
using Garvetix.Ships.Parts;
using Garvetix.Game;
using System.Linq;
using System.Runtime.CompilerServices;
using Halfling.Graphics;

namespace Garvetix.Modes.SinglePlayer.Bounty
{
	[ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "BountyMode")]
	internal class BountySimModeManager : SimModeManager
	{
		/// <summary>
		/// This ConditionalWeakTable maps ships to info on those ships, to speed up things like LINQ queries
		/// </summary>
		private class CachedShipData
		{
			private CachedShipData()
			{
			}

			/// <summary>
			/// Holds one entry per ship; the table keys ships weakly, so an entry lasts only as
			/// long as its ship is otherwise referenced.
			/// </summary>
			static readonly ConditionalWeakTable<Ship, CachedShipData> s_data = new ConditionalWeakTable<Ship, CachedShipData>();

			public static CachedShipData GetFor(Ship ship)
			{
				if (ship == null) throw new ArgumentNullException(nameof(ship));

				// A new entry starts with a false result stamped at Time.MinValue.
				if (!s_data.TryGetValue(ship, out var value))
					s_data.Add(ship, value = new CachedShipData());
				return value;
			}

			public bool ConstructionLegalCheckResult = false;
			public Time LastConstructionLegalCheckTime = Time.MinValue;
		}

		public BountyModeRules Rules { get { return GameApp.Rules.BountyMode; } }

		public DifficultyLevelRules DifficultyRules { get { return GameMode.DifficultyRules; } }
		/// <summary>
		/// Looked up on every access for the sim's current map node.
		/// </summary>
		public ThreatLevelRules ThreatLevelRules { get { return GameMode.GetNodeThreatLevelRules(Sim.MapNode); } } 

		public BountyGameModeManager GameMode { get { return (BountyGameModeManager)Game.Mode; } }

		public IDataSource<Bounty> BountiesDataSource { get { return _bounties; } }

		#region Constructors
		public BountySimModeManager(SimRoot sim) : base(sim)
		{
		}

		[GenericConstructor]
		protected BountySimModeManager(GenericSerialReader reader)
			: base(SerialState.CurrentOperation.GetCustomObject<SimRoot>())
		{
			// While this manager's fields and bounties are read, it is set as the current custom
			// object, the same way the base constructor gets the SimRoot from the outer operation.
			using (var state = SerialState.BeginOperation())
			{
				state.SetCustomObject(this);

				reader.ReflectiveRead(this);
				// Matches WriteTo, which stores the list separately under "Bounties" rather than
				// through reflective fields.
				_bounties.AddRange(reader.ReadFromPath<Bounty[]>("Bounties"));
			}
		}
		#endregion

		public override void InitSimRoot()
		{
			// Collects the bounty rules spawned so far in this init, so AddBountyForTier avoids
			// repeating one until a tier's choices run out.
			using (var availRules = TempList<BountyRules>.Alloc())
			{
				var mapNodeData = GameMode.GetMapNodeData(Sim.MapNode);
				// Reseeding from the node's stored seed makes the same node produce the same
				// bounty rolls.
				Sim.Rand.Reseed(mapNodeData.RandomSeed);
				// Create some bounties
				foreach (int tier in ThreatLevelRules.GetTiersToSpawn(mapNodeData.IsInitNode))
				{
					// A FleetChance of 0 skips the random draw entirely. With a FleetChance of
					// 0.25, a draw of 0.2 spawns a fleet and a draw of 0.3 spawns one bounty.
					if (ThreatLevelRules.FleetChance > 0 && Sim.Rand.Single() <= ThreatLevelRules.FleetChance)
						AddFleetForTier(tier, ThreatLevelRules.MaxShipsInFleet, Sim.Rand);
					else
						AddBountyForTier(tier, Sim.Rand, availRules);
				}
			}
		}

		public override void Update()
		{
			foreach (Bounty bounty in _bounties)
			{
				bool complete;
				bounty.Update(out complete);
				if (complete)
					_completedBounty = bounty;
			}

			// The completion may come from the loop above or from the debug "Complete Bounty"
			// menu. Removal is done here, after the loop, so the list is not changed while it is
			// being enumerated.
			if (_completedBounty != null)
			{
				GameMode.AnimateBountyCompletion(_completedBounty.RewardMoney);

				// We got rewards for completing the task
				_completedBounty.GiveRewards();

				// Remove the task
				_bounties.Remove(_completedBounty);
				GameMode.GetMapNodeData(Sim.MapNode).NumBounties = _bounties.Count;
				GameMode.OnBountyCompleted(_completedBounty);
				_completedBounty = null;
			}			
		}

		/// <summary>
		/// Local player ships use the base rule, and any other ship is significant only if some
		/// bounty claims it.
		/// </summary>
		public override bool IsShipSignificant(Ship ship)
		{
			if (ship.IsLocalPlayerShip)
				return base.IsShipSignificant(ship);

			return _bounties.Any((b) => b.IsShipSignificant(ship));
		}

		public override bool IsConstructionLegalFor(Ship ship)
		{
			if (ship == null) throw new ArgumentNullException(nameof(ship));

			var cachedShip = CachedShipData.GetFor(ship);
			// A legal (true) result is recomputed at any later logical time, so at most once per
			// tick, while an illegal result is kept for EnemyCombatNoBuildDuration. For example,
			// with a duration of 5 and an illegal check at time 10, it stays illegal until time
			// 15.
			if ((cachedShip.ConstructionLegalCheckResult && Sim.LogicalTime > cachedShip.LastConstructionLegalCheckTime) ||
				(!cachedShip.ConstructionLegalCheckResult && Sim.LogicalTime >= cachedShip.LastConstructionLegalCheckTime + DifficultyRules.EnemyCombatNoBuildDuration)) // Cache for some amount of time
			{
				var radius = ship.Parts.BoundingRadius + DifficultyRules.EnemyCloseNoBuildRadius;
				var shape = new Circle(ship.WorldCenter, radius);
				using (var closeShips = TempList<Ship>.Alloc())
				{
					// Only enemies within the ship's bounding radius plus EnemyCloseNoBuildRadius
					// count, and only if they fired a weapon within the last
					// EnemyCombatNoBuildDuration.
					Sim.Ships.FindIntersectingWith(shape, excludeDestroyed: true, results: closeShips, shiftForRenderSize: true, predicate: (s) =>
					{
						return s.IsEnemiesWith(ship) && // We're enemies with them
							s.Weapons.LastWeaponFireTime + DifficultyRules.EnemyCombatNoBuildDuration >= Sim.LogicalTime; // They're actually in combat
					});
					cachedShip.ConstructionLegalCheckResult = closeShips.Count == 0;
				}

				cachedShip.LastConstructionLegalCheckTime = Sim.LogicalTime;
			}

			return cachedShip.ConstructionLegalCheckResult;
		}

		/// <summary>
		/// Significant ships keep their player index. Local player ships get -3 only when they have
		/// no crew. Other ships get -3 when they have no crew, or when they cannot execute commands
		/// and all their weapons are defensive-only, which includes having no weapons at all.
		/// </summary>
		public override int GetAllegianceForReducedShip(Ship ship)
		{
			if (ship.IsSignificant)
				return ship.Metadata.PlayerIndex;

			if (ship.IsLocalPlayerShip)
			{
				if (ship.Crew.Count == 0)
					return -3;

				return ship.Metadata.PlayerIndex;
			}

			if (ship.Crew.Count == 0 ||
				(!ship.Commands.CanExecuteCommands && ship.Weapons.All((w) => w.Rules.IsDefensiveOnly)))
			{
				return -3;
			}

			return ship.Metadata.PlayerIndex;
		}

		public override string GetShipMouseOverText(Ship ship, int fontSize)
		{
			// Ships out of the local player's sight get only the base text, so their reward stays
			// hidden.
			if (!ship.IsWithinSightOfLocalPlayer)
				return base.GetShipMouseOverText(ship, fontSize);

			// The reward lines come from the first bounty that claims the ship.
			var bounty = _bounties.FirstOrDefault((b) => b.IsShipSignificant(ship));
			if (bounty != null)
			{
				return base.GetShipMouseOverText(ship, fontSize) +
					"\n<nostyle>" +
					bounty.RewardMoney.ToXmlMoneyString() + " " +
					bounty.RewardFuel.ToXmlFuelString(fontSize) +
					"</nostyle>";
			}

			return base.GetShipMouseOverText(ship, fontSize);
		}

		#region Debug
		public override void OnDebugMenus(QuickGui gui)
		{
			using (gui.MenuCategory("Bounties"))
			{
				using (gui.MenuSubCategory("Add Bounty"))
				{
					for (int t = 0; t < Rules.Tiers.Length; t++)
					{
						using (gui.MenuSubCategory("Tier " + t))
						{
							var curTier = Rules.Tiers[t];
							foreach (var bounty in Rules.BountiesPerTier[curTier])
							{
								// Uses App.Rand rather than the sim's seeded generator.
								if (gui.MenuItem(bounty.Name))
									AddBounty(bounty, curTier, App.Rand);
							}
						}
					}
				}

				gui.MenuSeparator();

				using (gui.MenuSubCategory("Complete Bounty"))
				{
					foreach (var bounty in _bounties)
					{
						if (gui.MenuItem(bounty.ToString()))
						{
							// The bounty is deleted here, and the next Update pays its rewards and
							// removes it from the list.
							bounty.Delete();
							_completedBounty = bounty;
						}
					}
				}

				using (gui.MenuSubCategory("Remove Bounty"))
				{
					foreach (var bounty in _bounties)
					{
						if (gui.MenuItem(bounty.ToString()))
						{
							RemoveBounty(bounty);
							// RemoveBounty changes the list being enumerated, so the loop must
							// stop here.
							break;
						}
					}
				}
			}
		}

		/// <summary>
		/// Keys are indexed by list position, for example bounty_0_name and bounty_0_tier.
		/// </summary>
		public void AddMetricsProperties(Dictionary<string, object> properties)
		{
			properties["num_bounties_active"] = _bounties.Count;
			for(int i = 0; i < _bounties.Count; i++)
			{
				var bounty = _bounties[i];
				properties[string.Format("bounty_{0}_name", i)] = bounty.Name;
				properties[string.Format("bounty_{0}_tier", i)] = bounty.GetTierIndex();
				properties[string.Format("bounty_{0}_reward", i)] = bounty.RewardMoney;
			}
		}
		#endregion

		#region Private Members
		/// <summary>
		/// This class does the adds and removes itself, and outside code sees the list through
		/// BountiesDataSource.
		/// </summary>
		readonly ListDataSource<Bounty> _bounties = new ListDataSource<Bounty>(readOnly: true);
		Bounty _completedBounty;

		protected override void WriteTo(GenericSerialWriter writer)
		{
			base.WriteTo(writer);
			writer.WriteToPath("Bounties", _bounties);
		}

		/// <summary>
		/// Starts from every bounty in the tier and drops the ones already spawned. If that empties
		/// the list, it is refilled so a choice always remains. For example, with tier bounties A
		/// and B and both already spawned, removing A leaves B, and removing B empties the list, so
		/// it is refilled to A and B. A null list skips both the filtering and the tracking.
		/// </summary>
		private void AddBountyForTier(int tier, Rand rand, List<BountyRules> spawnedBounties)
		{
			using (TempList<BountyRules> availBounties = TempList<BountyRules>.Alloc())
			{
				var sourceRules = Rules.Tiers[tier];
				availBounties.AddRange(Rules.BountiesPerTier[sourceRules]);

				// Assume that there's not a lot of bounties per tier, so we can do this check relatively quickly
				if (spawnedBounties != null)
				{
					foreach (var bounty in spawnedBounties)
					{
						availBounties.Remove(bounty);
						if (availBounties.Count == 0)
							availBounties.AddRange(Rules.BountiesPerTier[sourceRules]);
					}
				}

				var bountyRules = rand.SelectElement(availBounties);
				AddBounty(bountyRules, sourceRules, rand);
				spawnedBounties?.Add(bountyRules);
			}
		}

		/// <summary>
		/// Makes up to 10 attempts. Each attempt greedily adds random bounties that fit the
		/// remaining MaxBountyBaseValue budget, up to maxShips. An attempt is accepted when its
		/// total reaches MinBountyBaseValue with at least two ships. For example, with a max of 100
		/// and a min of 60, picks of 40 and 35 leave 25 that nothing fits, giving a total of 75
		/// from two ships, so the fleet spawns. Otherwise it falls back to a single untracked
		/// bounty.
		/// </summary>
		private void AddFleetForTier(int tier, int maxShips, Rand rand)
		{
			var sourceTierRules = Rules.Tiers[tier];
			for(int numTries = 0; numTries < 10; numTries++)
			{
				using (TempList<BountyRules> bounties = TempList<BountyRules>.Alloc())
				{
					int totalValue = 0;
					while (true)
					{
						int currentMaxValue = sourceTierRules.MaxBountyBaseValue - totalValue;
						// Find the next ship we can use while trying to use as much of the given budget as we can
						var rules = bounties.Count < maxShips ? GetRandomBounty(currentMaxValue, rand) : null;
						if (rules == null)
							break;

						bounties.Add(rules);
						totalValue += rules.BaseValue;
					}

					if (totalValue >= sourceTierRules.MinBountyBaseValue && bounties.Count >= 2)
					{
						SpawnBountyFleet(bounties, sourceTierRules, rand);
						return;
					}
				}
			}

			AddBountyForTier(tier, rand, null);
		}

		/// <summary>
		/// Each ship spawns with the set of earlier fleet members. A random formation order is then
		/// issued to the whole set, and each ship is moved straight to its formation slot and
		/// facing.
		/// </summary>
		private void SpawnBountyFleet(List<BountyRules> bounties, BountyTierRules tier, Rand rand)
		{
			using (var shipsInFleet = TempHashSet<Ship>.Alloc())
			{
				foreach (var rules in bounties)
				{
					var ship = AddBounty(rules, tier, rand, shipsInFleet: shipsInFleet);
					shipsInFleet.Add(ship);
				}

				var formation = rand.SelectElement(GameApp.Rules.Formations);
				var input = formation.MakeFormationInput(shipsInFleet, Sim.AllocGlobalCommandID, enemies: true);
				input.Execute(Game, -1, true);

				// Apply things the formation should have done had the ship assignments worked better,
				// such as spawning them at the formation destination (so the ship is facing the right way, etc.)
				foreach (var ship in shipsInFleet)
				{
					if (ship.Commands.CurConfirmedCommand is FollowCommand followCommand &&
						followCommand.IsFormation)
					{
						var (dest, destRot) = followCommand.GetDestination();
						if (destRot != null)
							ship.WorldRotation = destRot.GetValueOrDefault();

						ship.WorldCenter = dest;
					}
				}
			}
		}

		/// <summary>
		/// Draws from every bounty across all tiers whose BaseValue fits the budget. It returns
		/// null when none fit, which ends the fleet-building loop.
		/// </summary>
		private BountyRules GetRandomBounty(int maxValue, Rand rand)
		{
			using (var availRules = TempList<BountyRules>.Alloc())
			{
				for (int i = 0; i < Rules.Bounties.Length; i++)
				{
					var curRules = Rules.Bounties[i];
					// Check to see if this ship is in budget
					if (curRules.BaseValue <= maxValue)
						availRules.Add(curRules);
				}

				if (availRules.Count > 0)
					return rand.SelectElement(availRules);
				return null;
			}
		}

		/// <summary>
		/// Returns the spawned ship so fleet code can group it.
		/// </summary>
		private Ship AddBounty(BountyRules bountyRules, BountyTierRules tierRules, Rand rand, HashSet<Ship> shipsInFleet = null)
		{
			var bounty = new Bounty(this);
			var ship = bounty.Spawn(bountyRules, tierRules, rand, shipsInFleet: shipsInFleet);
			_bounties.Add(bounty);
			return ship;
		}

		private void RemoveBounty(Bounty bounty)
		{
			bounty.Delete();
			_bounties.Remove(bounty);
		}
		#endregion
	}
}
