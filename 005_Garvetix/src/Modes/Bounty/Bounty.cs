/*
 * Tracks one bounty: the ships whose defeat completes it, how they are spawned, when it counts as
 * done and what it pays. Spawn or SpawnAsync builds a ship from the bounty's rules, records that
 * ship's value, mass and name, places it, adds it to the simulation and registers it as a target.
 * Ships that later split off a target become targets too. Update is called repeatedly: it prunes
 * ships no longer in the simulation and reports completion once no remaining target meets the
 * scripted significance condition, then strips the targets' AI and drainable ammo. Serialization
 * stores the reflected fields plus the target list under "TargetShips".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Ammo;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.Random;
using Halfling.Scripting;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Garvetix.Localization;
using Garvetix.Game;
using System.Reflection;
using Microsoft.Scripting.Hosting;

namespace Garvetix.Modes.Bounty
{
	[ReflectiveSerialization(Explicit = true)]
	class Bounty : IGenericSerializable
	{
		/// <summary>
		/// Overwritten by every GetSpawnShip call; RewardMoney, BaseValue and GetTierIndex all
		/// derive from it.
		/// </summary>
		[Serialize(Alias = "BaseShipValue")] int _baseShipValue;
		[Serialize(Alias = "BaseShipMass")] float _baseShipMass;
		[Serialize(Alias = "BountyName", Optional = true)] string? _bountyName;

		public BountyModeRules Rules => SimMode.Rules;
		public ThreatLevelRules ThreatLevelRules => GameMode.GetNodeThreatLevelRules( Sim.MapNode );
		public BountySimModeManager SimMode { get; }
		public BountyGameModeManager GameMode => SimMode.GameMode;
		public GameRoot Game => SimMode.Game;
		public SimRoot Sim => SimMode.Sim;

		/// <summary>
		/// The int cast truncates toward zero: a base value of 999 with a fraction of 0.25 gives
		/// 249.75, paid as 249. RewardFuel truncates mass the same way.
		/// </summary>
		public int RewardMoney => (int)(_baseShipValue * ThreatLevelRules.RewardMoneyAsFractionOfShipValue);
		public int RewardFuel => (int)(_baseShipMass * ThreatLevelRules.RewardFuelAsFractionOfShipMass);
		public int BaseValue => _baseShipValue;
		public string Name => _bountyName!;

		/// <summary>
		/// May still hold ships that have left the simulation until the next Update prunes them;
		/// fragments join through the split handler attached in AddTargetShip.
		/// </summary>
		readonly HashSet<Ship> _targetShips = new HashSet<Ship>();

		public Bounty(BountySimModeManager simMode)
		{
			if (simMode == null)
				throw new ArgumentNullException(nameof(simMode));

			SimMode = simMode;
		}

		/// <summary>
		/// The owning manager is taken from the current serialization operation, so deserializing
		/// requires that custom object to be set on it.
		/// </summary>
		[GenericConstructor]
		protected Bounty( GenericSerialReader reader ) : this(SerialState.CurrentOperation.GetCustomObject<BountySimModeManager>())
		{
			if (reader == null)
				throw new ArgumentNullException(nameof(reader));

			reader.ReflectiveRead(this);

			// Targets go through AddTargetShip rather than straight into the set, so split
			// handlers are reattached after loading.
			foreach (Ship ship in reader.ReadFromPath<Ship[]>("TargetShips"))
				AddTargetShip(ship);

			// Data without a stored name uses the first target's ship name, or the localized
			// default when there are no targets.
			if (_bountyName == null)
				_bountyName = _targetShips.FirstOrDefault()?.Metadata.ShipName ?? Strings.GetText("Misc/DefaultShipName");
		}

		void IGenericSerializable.WriteTo(GenericSerialWriter writer, ProgressTracker? progressTracker, MemberInfo? member)
		{
			writer.ReflectiveWrite(this);
			writer.WriteToPath("TargetShips", new List<Ship>(_targetShips));
		}

		public Ship Spawn(BountyRules rules, BountyTierRules tier, Rand rand, HashSet<Ship>? shipsInFleet = null)
		{
			Ship ship = GetSpawnShip(rules, tier, GetSpawnLocation(rand, shipsInFleet), rand);

			Sim.Ships.Add(ship);
			AddTargetShip(ship);
			return ship;
		}

		public async Task<Ship> SpawnAsync(BountyRules rules, BountyTierRules tier, Rand rand, HashSet<Ship>? shipsInFleet = null)
		{
			Vector2 spawnLoc = GetSpawnLocation(rand, shipsInFleet);
			// Only ship construction runs on the thread pool; the spawn location is chosen before
			// the await, and adding to Sim.Ships and the target set happens after it.
			Ship ship = await Task.Run( () => GetSpawnShip(rules, tier, spawnLoc, rand) );

			Sim.Ships.Add(ship);
			AddTargetShip(ship);
			return ship;
		}

		public void Delete()
		{
			// Only ships still belonging to this game are removed; removal disposes them and skips
			// lost-ship handling.
			foreach (Ship ship in _targetShips)
				if (ship?.Game == Game)
					Sim.Ships.Remove(ship, dispose: true, handleLostShip: false);
		}

		public void Update(out bool completed)
		{
			// Pruning first means removed or destroyed ships never block completion; with no
			// targets left, IsBountyCompleted returns true.
			_targetShips.RemoveWhere(s => !s.ExistsInSim(Sim));
			completed = IsBountyCompleted();

			if (completed)
			{
				// Completed targets stay in the simulation but get player index -3, lose their AI,
				// and have drainable ammo of the configured type set to zero.
				foreach (Ship ship in _targetShips)
				{
					ship.Metadata.PlayerIndex = -3;
					ship.AI = null;

					foreach (Part part in ship.Parts)
						foreach (BaseAmmoStorage ammo in BaseAmmoStorage.GetAllOfTypeOnPart(Rules.DrainAmmoTypeOfDefeatedBounties, part))
							if (ammo.Rules.IsDrainable)
								ammo.Ammo = 0;
				}
			}
		}

		public void GiveRewards()
		{
			Game.LocalPlayerState.AddMoney(RewardMoney);
			Game.LocalPlayerState.AddFuel(RewardFuel);
		}

		public override string ToString() => $"{_bountyName}  {RewardMoney.ToMoneyString()}  {RewardFuel} fuel";

		public bool IsShipSignificant( Ship ship )
		{
			return _targetShips.Contains(ship) && IsSignificantShipConditionMet(ship);
		}

		/// <summary>
		/// Returns the first tier whose inclusive range holds BaseValue: with tiers [0,499] and
		/// [500,999], a value of 500 gives 1. Throws when no tier covers the value, for example one
		/// falling in a gap between ranges.
		/// </summary>
		public int GetTierIndex()
		{
			for (int i = 0; i < Rules.Tiers.Length; ++i)
			{
				BountyTierRules tier = Rules.Tiers[i];
				if (BaseValue >= tier.MinBountyBaseValue &&
					BaseValue <= tier.MaxBountyBaseValue)
					return i;
			}

			throw new Exception("Internal error.");
		}

		/// <summary>
		/// Where a bounty ship spawns. A ship joining a fleet spawns where the fleet's first ship is
		/// (the fleet's formation places them all afterwards). Otherwise it is a spot in a random
		/// direction from the players' ships (their mean center, or the origin when they have
		/// none), at a random distance in the threat level's range, that keeps the threat level's
		/// distance from the other bounty ships; after some tries, the last spot tried.
		/// </summary>
		Vector2 GetSpawnLocation(Rand rand, HashSet<Ship>? shipsInFleet)
		{
			if (shipsInFleet?.FirstOrDefault() is { } fleetShip)
				return fleetShip.WorldCenter;

			ThreatLevelRules threat = ThreatLevelRules;
			Vector2 playerCenter = Vector2.Zero;
			int playerShipCount = 0;
			foreach (Ship ship in Sim.Ships.HumanPlayerShips)
			{
				playerCenter += ship.WorldCenter;
				playerShipCount++;
			}
			if (playerShipCount > 0)
				playerCenter /= playerShipCount;

			Vector2 loc = playerCenter;
			for (int i = 0; i < 20; i++)
			{
				float distance = rand.Single(threat.MinBountySpawnDistanceFromPlayer, threat.MaxBountySpawnDistanceFromPlayer);
				loc = playerCenter + Vector2.FromAngle((float)rand.Direction()) * distance;
				Vector2 candidate = loc;
				if (!Sim.Ships.Any(s => s.Metadata.PlayerIndex == Rules.BountyShipPlayerIndex
					&& s.WorldCenter.DistanceTo(candidate) < threat.MinDistanceBetweenBounties))
					break;
			}
			return loc;
		}

		Ship GetSpawnShip(BountyRules rules, BountyTierRules tier, Vector2 spawnLoc, Rand rand)
		{
			Ship ship;
			if (rules.DesignedShip != null)
			{
				using Ship bps = rules.DesignedShip.LoadShipBlueprints();
				ship = Ship.CloneFromBlueprints(bps, Rules.BountyShipPlayerIndex, cloneAesthetics: true, blueprintsOnly: false, initializeToMax: true);
			}
			else if (rules.RandomShip != null)
			{
				ship = new Ship(rules.RandomShip.ShipRules, rules.RandomShip.ShipName, Rules.BountyShipPlayerIndex);
				rules.RandomShip.GenerateShipInstantly(ship, rand, initializeToMax: true);
			}
			else
				throw new InvalidOperationException("Bounty specified neither a designed ship nor a random ship.");

			// The paint override applies only when neither the bounty nor its tier asks for the
			// original scheme and the mode defines at least one scheme.
			if (!rules.UseOriginalPaintScheme &&
				!tier.UseOriginalPaintScheme &&
				Rules.BountyPaintSchemes != null &&
				Rules.BountyPaintSchemes.Length > 0)
				ship.Metadata.SetPaintScheme(rand.SelectElement(Rules.BountyPaintSchemes));

			ship.Renderer.RefreshGeometry();
			ship.WorldCenter = spawnLoc;
			ship.Rotation = rand.Direction();
			ship.AI = GameApp.Rules.ShipAIs[ThreatLevelRules.BountyShipAI].CreateAI();
			// Each spawn replaces value, mass and name, so when several ships are spawned into one
			// bounty the last one decides reward, tier and name.
			_baseShipValue = ship.TotalPhysicalValue;
			_baseShipMass = ship.Parts.Mass;
			_bountyName = ship.Metadata.ShipName;
			return ship;
		}

		bool IsBountyCompleted()
		{
			foreach (Ship ship in _targetShips)
				if (IsSignificantShipConditionMet(ship))
					return false;

			return true;
		}

		bool IsSignificantShipConditionMet(Ship ship)
		{
			using ScriptManager.ScriptScopeReleaser releaser = App.Scripts.CreateTempScope(Rules.SignificantBountyShipCondition, out ScriptScope scope);

			// The condition script sees the ship through the "ship" variable; the temporary scope
			// is released when the method returns.
			scope.SetVariable("ship", ship.ScriptAccess);

			return Rules.SignificantBountyShipCondition.Execute(scope);
		}

		void AddTargetShip( Ship ship )
		{
			_targetShips.Add(ship);
			// The handler calls AddTargetShip for each new fragment, which subscribes again, so
			// fragments of fragments are tracked as well.
			ship.StructureContiguity.ShipSplit += (oldShip, newShip) => AddTargetShip(newShip);
		}

		bool IsTooCloseToOtherBounties(Vector2 loc, HashSet<Ship>? shipsInFleet)
		{
			for (int otherBountyIndex = 0; otherBountyIndex < SimMode.BountiesDataSource.Count; ++otherBountyIndex)
			{
				Bounty otherBounty = SimMode.BountiesDataSource[otherBountyIndex];
				if (otherBounty == this)
					continue;

				foreach (Ship otherShip in otherBounty._targetShips)
				{
					if (shipsInFleet != null && shipsInFleet.Contains(otherShip))
						continue;
					float distSquared = otherShip.Location.DistanceSquaredTo(ref loc);
					if (distSquared < ThreatLevelRules.MinDistanceBetweenBounties.Squared())
						return true;
				}
			}

			return false;
		}
	}
}
