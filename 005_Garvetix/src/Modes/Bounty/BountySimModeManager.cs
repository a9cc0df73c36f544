using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Garvetix.Game.Multiplayer;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Formations;
using Garvetix.Ships.Parts.Weapons;
using Garvetix.Simulation;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Gui.Components.DataBinding;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Quick;
using Halfling.Network;
using Halfling.Pooling;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.Modes.Bounty;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "BountyMode")]
internal class BountySimModeManager : SimModeManager
{
	private const int NeutralAllegiance = -3;
	
	public BountyModeRules Rules => GameApp.Rules.BountyMode;
	public DifficultyLevelRules DifficultyRules => GameMode.DifficultyRules;
	public ThreatLevelRules ThreatLevelRules => GameMode.GetNodeThreatLevelRules(Sim.MapNode);
	public BountyGameModeManager GameMode => (BountyGameModeManager)Game.Mode;
	public IDataSource<Bounty> BountiesDataSource => _bounties;
	
	private readonly ListDataSource<Bounty> _bounties = new(true);
	
	// The bounty that was completed during the current Update.
	// If any, it will be reported for completion after the Update so 
	// everything else is already updated with the destruction of the bounty ships.
	private Bounty _completedBounty;
	
	
	public BountySimModeManager(SimRoot sim) : base(sim)
	{
		
	}
	
	[GenericConstructor]
	protected BountySimModeManager(GenericSerialReader reader) : base(SerialState.CurrentOperation.GetCustomObject<SimRoot>())
	{
		// While this operation is open, its custom object is this manager, so the bounties read
		// below get their owner from it.
		using (var operation = SerialState.BeginOperation())
		{
			operation.SetCustomObject(this);
			
			reader.ReflectiveRead(this);
			// Bounties are read explicitly by path. WriteTo stores them under the same "Bounties"
			// path.
			_bounties.AddRange(reader.ReadFromPath<Bounty[]>("Bounties"));
		}
	}
	
	public override void InitSimRoot()
	{
		using var spawnedBounties = TempList<BountyRules>.Alloc();
		
		BountyGameModeManager.MapNodeData nodeData = GameMode.GetMapNodeData(Sim.MapNode);
		
		// Seed the random with the node's seed. The host does not control what the map node seed is going to be.
		// Even if multiple people enter the same node, their bounties must be the same.
		Sim.Rand.Reseed(nodeData.RandomSeed);
		
		foreach (int tier in this.ThreatLevelRules.GetTiersToSpawn(nodeData.IsInitNode))
		{
			if (this.ThreatLevelRules.FleetChance > 0
				 && Sim.Rand.Single() <= this.ThreatLevelRules.FleetChance)
			{
				AddFleetForTier(tier, maxShips:this.ThreatLevelRules.MaxShipsInFleet, Sim.Rand);
			}
			else
			{
				AddBountyForTier(tier, Sim.Rand, spawnedBounties);
			}
		}
	}
	
	public override void Update()
	{
		foreach (var bounty in _bounties)
		{
			bounty.Update(out bool completed);
			if (completed)
				_completedBounty = bounty;
		}
		
		// Only one completion is handled per Update. If two bounties complete in the same pass,
		// the later one in list order is kept.
		if (_completedBounty != null)
		{
			GameMode.AnimateBountyCompletion(_completedBounty.RewardMoney);
			_completedBounty.GiveRewards();
			
			// Remove from the bounty list, so the player won't get the reward again if they leave.
			// Do this before notifying game it has completed, in the very unlikely case it does something
			// which results in the node being saved.
			_bounties.Remove(_completedBounty);
			GameMode.GetMapNodeData(Sim.MapNode).NumBounties = _bounties.Count;
			
			GameMode.OnBountyCompleted(_completedBounty);
			// This is cleared so the next Update does not pay out again.
			_completedBounty = null;
		}
	}
	
	public override bool IsShipSignificant(Ship ship)
	{
		// Local player ships are always significant. In the default simmode, they are significant because they are not autonomous.
		if (ship.IsLocalPlayerShip)
			return base.IsShipSignificant(ship);
		
		// All other ships are only significant if they are part of a bounty.
		return _bounties.Any(delegate(Bounty b) { return b.IsShipSignificant(ship); });
	}
	
	public override bool IsConstructionLegalFor(Ship ship)
	{
		if (ship == null)
			throw new ArgumentNullException(nameof(ship));
		
		var cachedData = CachedShipData.GetFor(ship);
		
		// Only recompute the legal check result if enough time has passed.
		// If the last check result was True, we need to check when LogicalTime is *above* this value, otherwise it *equals* it.
		// If the last check result was False, we need to check when LogicalTime is *at or above* LastCheckTime + EnemyCombatNoBuildDuration.
		// This ensures the player can't switch between build and battle modes by spamming build actions whenever possible.
		if ((cachedData.ConstructionLegalCheckResult && Sim.LogicalTime > cachedData.LastConstructionLegalCheckTime)
			 || (!cachedData.ConstructionLegalCheckResult
				  && Sim.LogicalTime >= cachedData.LastConstructionLegalCheckTime + DifficultyRules.EnemyCombatNoBuildDuration))
		{
			var circle = new Circle(ship.Physics.WorldCenter, DifficultyRules.EnemyCombatNoBuildRadius);
			
			using var shipsInCircle = TempList<Ship>.Alloc();
			Sim.Ships.FindIntersectingWith(circle,
				usePhysicsLocation: false,
				shipsInCircle,
				approximate: false,
				condition: delegate(Ship s)
				{
					return s.IsEnemiesWith(ship)
							 && s.Weapons.LastWeaponFireTime + DifficultyRules.EnemyCombatNoBuildDuration >= Sim.LogicalTime;
				});
			cachedData.ConstructionLegalCheckResult = shipsInCircle.Count == 0;
			cachedData.LastConstructionLegalCheckTime = Sim.LogicalTime;
		}
		
		return cachedData.ConstructionLegalCheckResult;
	}
	
	private class CachedShipData
	{
		public bool ConstructionLegalCheckResult = false;
		public Time LastConstructionLegalCheckTime = Time.MinValue;
		
		private static readonly ConditionalWeakTable<Ship, CachedShipData> s_data = new ConditionalWeakTable<Ship, CachedShipData>();
		
		
		private CachedShipData() { }
		
		public static CachedShipData GetFor(Ship ship)
		{
			if (ship == null)
				throw new ArgumentNullException(nameof(ship));
			
			// Entries are keyed weakly on the ship, so the cache entry goes away with the ship. A
			// new entry starts False at Time.MinValue, which makes the first query recompute.
			var result = s_data.GetValue(ship, _ => new CachedShipData());
			return result;
		}
	}
	
	
	#region Rules and netcode
	public override int GetSaleRefund(int baseCost)
	{
		// The cast truncates toward zero. Example: a base cost of 999 with a refund fraction of
		// 0.5 gives 499.
		return (int)(baseCost * DifficultyRules.FractionalSaleRefund);
	}
	
	public override bool AllowRepairDebt(int playerIndex, out ITextProvider message)
	{
		if (!DifficultyRules.AllowRepairDebt)
		{
			message = null;
			return false;
		}
		
		// To keep things simple, for now we disallow debt when the player has more than 1 full ship.
		// This forces the player to sacrifice the less profitable ship to repair the more profitable one.
		// You can still leave the node and re-enter to bypass this, since we don't store debt locally.
		int playerShipCount = Sim.Ships.SignificantShips.Count(delegate(Ship s) { return s.Metadata.PlayerIndex == playerIndex; });
		// A player with more than one significant ship cannot take repair debt.
		if (playerShipCount > 1)
		{
			message = Strings.KeyString("BountyMode/CantRepairTooManyShips");
			return false;
		}
		
		message = null;
		return true;
	}

	public override bool AllowBuyFuelDebt(int playerIndex)
	{
		return true;
	}
	
	public override int GetAllegianceForReducedShip(Ship ship)
	{
		if (ship.IsSignificant)
			return ship.Metadata.PlayerIndex;
		
		// A local player ship that is not significant turns neutral only once it has no crew.
		if (ship.IsLocalPlayerShip)
		{
			if (ship.Crew.Count == 0)
				return NeutralAllegiance;
			else
				return ship.Metadata.PlayerIndex;
		}
		
		// An unowned ship that has no crew counts as neutral. So does one that cannot execute
		// commands and carries only defensive weapons, including one with no weapons at all.
		if (ship.Crew.Count == 0 || (!ship.Commands.CanExecuteCommands && ship.Weapons.All(w => w.Rules.IsDefensiveOnly)))
			return NeutralAllegiance;
		else
			return ship.Metadata.PlayerIndex;
	}

	public override string GetShipMouseOverText(Ship ship, int fontSize)
	{
		if (!ship.IsWithinSightOfLocalPlayer)
			return base.GetShipMouseOverText(ship, fontSize);

		var bounty = _bounties.FirstOrDefault(b => b.IsShipSignificant(ship));

		if (bounty != null)
			return base.GetShipMouseOverText(ship, fontSize)
					 + $"\n<nostyle>{bounty.RewardMoney.ToXmlMoneyString()} {bounty.RewardFuel.ToXmlFuelString(fontSize)}</nostyle>";
		return base.GetShipMouseOverText(ship, fontSize);
	}

	public override void OnDebugMenus(QuickGui gui)
	{
		using (gui.MenuCategory("Bounties"))
		{
			using (gui.MenuSubCategory("Add Bounty"))
			{
				// The debug menu uses App.Rand instead of Sim.Rand, so bounties added by hand do
				// not shift the node's seeded sequence.
				for (int i = 0; i < Rules.Tiers.Length; i++)
				{
					using (gui.MenuSubCategory($"Tier {i}"))
					{
						var tier = Rules.Tiers[i];
						foreach (var bountyRules in Rules.BountiesPerTier[tier])
						{
							if (gui.MenuItem(bountyRules.Name))
							{
								AddBounty(bountyRules, tier, App.Rand);
							}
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
						bounty.Delete();
						// The bounty is only flagged here. It is rewarded and removed in the next
						// Update.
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
						// This returns at once because RemoveBounty changes _bounties, which is
						// being enumerated.
						return;
					}
				}
			}
		}
	}
	
	public void AddMetricsProperties(Dictionary<string,object> properties)
	{
		properties["num_bounties_active"] = _bounties.Count;
		for (int i = 0; i < _bounties.Count; i++)
		{
			var bounty = _bounties[i];
			properties[$"bounty_{i}_name"] = bounty.Name;
			// Keys are indexed by list position, so the same index can refer to a different bounty
			// after any removal.
			properties[$"bounty_{i}_tier"] = bounty.GetTierIndex();
			properties[$"bounty_{i}_reward"] = bounty.RewardMoney;
		}
	}
	#endregion
	
	#region Serialization
	protected override void WriteTo(GenericSerialWriter writer)
	{
		base.WriteTo(writer);
		
		writer.WriteToPath("Bounties", _bounties);
	}
	#endregion
	
	#region Bounty spawning logic
	private void AddBountyForTier(int tier, Rand rand, List<BountyRules> spawnedBounties)
	{
		using var availableBounties = TempList<BountyRules>.Alloc();
		
		var bountyTier = Rules.Tiers[tier];
		availableBounties.AddRange(Rules.BountiesPerTier[bountyTier]);
		
		// Remove all bounties that are already being spawned. We won't spawn duplicates in the same time/node.
		// If we can't remove it, it means the list is empty and we can refill it with all rules.
		if (spawnedBounties != null)
		{
			// Each already spawned rule is removed from the pool. When the pool empties, it is
			// refilled with the full tier list, so repeats only appear once a tier's options are
			// used up.
			foreach (var spawnedRules in spawnedBounties)
			{
				availableBounties.Remove(spawnedRules);
				if (availableBounties.Count == 0)
					availableBounties.AddRange(Rules.BountiesPerTier[bountyTier]);
			}
		}
		
		var bounty = rand.SelectElement(availableBounties);
		AddBounty(bounty, bountyTier, rand);
		
		// A fleet fallback passes null here, so its single bounty is neither filtered against nor
		// recorded in the spawned list.
		if (spawnedBounties != null)
			spawnedBounties.Add(bounty);
	}
	
	private void AddFleetForTier(int tier, int maxShips, Rand rand)
	{
		const int MAX_FLEET_ATTEMPTS = 10;
		var tierRules = Rules.Tiers[tier];
		
		// Try some times to spawn fleets. We want to spawn only valid ones.
		for (int i = 0; i < MAX_FLEET_ATTEMPTS; i++)
		{
			// Temp list for the bounty rules in this fleet.
			using var bountyList = TempList<BountyRules>.Alloc();
			int totalBaseValue = 0;
			// Create bounties until reach the max value, cannot find another option under the remaining value or
			// reaches the limit amount of bounties this fleet can have.
			while (true)
			{
				int maxBaseValue = tierRules.MaxBountyBaseValue - totalBaseValue;
				// Candidates come from all bounties, not just this tier's, limited by the
				// remaining value budget. Example: with a max of 100 and 70 already spent, only
				// rules with a base value of 30 or less qualify.
				var bounty = (bountyList.Count < maxShips) ? GetRandomBounty(maxBaseValue, rand) : null;
				if (bounty == null)
					break;
				
				bountyList.Add(bounty);
				// Increments the total spent with the bounty.
				totalBaseValue += bounty.BaseValue;
			}
			// A fleet is valid with at least 2 bounties that reach the tier's minimum base value.
			if (totalBaseValue >= tierRules.MinBountyBaseValue && bountyList.Count >= 2)
			{
				SpawnBountyFleet(bountyList, tierRules, rand);
				return;
			}
		}
		
		// After spawning max attempts, just spawn a single bounty.
		AddBountyForTier(tier, rand, null);
	}
	
	private void SpawnBountyFleet(List<BountyRules> bounties, BountyTierRules tier, Rand rand)
	{
		using var shipsInFleet = TempHashSet<Ship>.Alloc();
		
		foreach (var bountyRules in bounties)
		{
			// The set of ships spawned so far is passed to each spawn.
			var ship = AddBounty(bountyRules, tier, rand, shipsInFleet);
			shipsInFleet.Add(ship);
		}
		
		var formation = rand.SelectElement(GameApp.Rules.Formations);
		
		// Select valid ships for the Formation, ensuring at least 1 leader.
		// If none of the bounty ships are valid, all ships will get the command (this is allowed).
		var formationInput = formation.MakeFormationInput(shipsInFleet,
			() => Game.AllocGlobalCommandID(true),
			collisionAvoidance: true,
			playSound: false);
		formationInput.Execute(Game, -1, MessengerID.Zero, true);
		
		// After executing the formation, ensure the ships are exactly where they should be before they get to the next update.
		// This also ensures they have their new facings, not their old ones.
		foreach (var ship in shipsInFleet)
		{
			if (ship.Commands.CurConfirmedCommand is FollowCommand { IsFormation: true } followFormation)
			{
				var (dest, facing) = followFormation.GetDestination();
				if (facing != null)
					ship.WorldRotation = facing.Value;
				ship.WorldCenter = dest;
			}
		}
	}
	
	private BountyRules GetRandomBounty(int maxValue, Rand rand)
	{
		using var availableBounties = TempList<BountyRules>.Alloc();
		for(var i = 0; i < Rules.Bounties.Length; i++)
		{
			var bounty = Rules.Bounties[i];
			if (bounty.BaseValue <= maxValue)
				availableBounties.Add(bounty);
		}
		if (availableBounties.Count > 0)
			return rand.SelectElement(availableBounties);
		return null;
	}
	
	private Ship AddBounty(
		BountyRules bountyRules,
		BountyTierRules tier,
		Rand rand,
		HashSet<Ship> shipsInFleet = null)
	{
		var bounty = new Bounty(this);
		var ship = bounty.Spawn(bountyRules, tier, rand, shipsInFleet);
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
