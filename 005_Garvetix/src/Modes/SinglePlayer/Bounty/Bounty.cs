/*
 * Tracks one single-player bounty: the enemy target ships spawned into the simulation, whether the
 * bounty is done, and its money and fuel rewards. Spawn or SpawnAsync picks a point away from
 * other bounties, builds the ship from designed blueprints or a random generator, records its
 * value, mass and name, then adds it to the sim and the target set. Update is meant to be called
 * repeatedly: it drops ships that left the sim, tests the rest with a scripted significance
 * condition, and disarms the leftovers once none qualifies. Saved data holds the base fields plus
 * the target ships.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Garvetix.Game;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Ships.Parts.Ammo;
using Garvetix.Simulation;
using Garvetix.Simulation.Cameras;
using Halfling;
using Halfling.Geometry;
using Halfling.Input;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Microsoft.Scripting.Hosting;

namespace Garvetix.Modes.SinglePlayer.Bounty;

[ReflectiveSerialization(Explicit = true)]
internal class Bounty : IGenericSerializable
{
    [Serialize(Alias = "BaseShipValue")]
    private int _baseShipValue;

    [Serialize(Alias = "BaseShipMass")]
    private float _baseShipMass;

    [Serialize(Alias = "BountyName", Optional = true)]
    private string _bountyName;

    /// <summary>
    /// Created once from the condition script and reused for every check;
    /// IsSignificantShipConditionMet rebinds "ship" before each run.
    /// </summary>
    private readonly ScriptScope _significantShipConditionScope;

    public BountyModeRules Rules => SimMode.Rules;
    public ThreatLevelRules ThreatLevelRules => GameMode.GetNodeThreatLevelRules(Sim.MapNode);
    public BountySimModeManager SimMode { get; }
    public BountyGameModeManager GameMode => SimMode.GameMode;
    public GameRoot Game => SimMode.Game;
    public SimRoot Sim => SimMode.Sim;

    /// <summary>
    /// ThreatLevelRules is looked up from the sim's current map node on each access, and the cast
    /// truncates: a value of 10000 with a fraction of 0.15 gives 1500.
    /// </summary>
    public int RewardMoney => (int)(_baseShipValue * ThreatLevelRules.RewardMoneyAsFractionOfShipValue);
    public int RewardFuel => (int)(_baseShipMass * ThreatLevelRules.RewardFuelAsFractionOfShipMass);
    public int BaseValue => _baseShipValue;

    public string Name => _bountyName;

    /// <summary>
    /// Grows when a target splits and is pruned in Update.
    /// </summary>
    private readonly HashSet<Ship> _targetShips = new();

    public Bounty(BountySimModeManager simMode)
    {
        if (simMode is null)
        {
            throw new ArgumentNullException(nameof(simMode));
        }

        SimMode = simMode;
        _significantShipConditionScope = App.Scripts.CreateScope(Rules.SignificantBountyShipCondition);
    }

    /// <summary>
    /// Gets the sim mode from the current serial operation, then re-adds each loaded ship through
    /// AddTargetShip so its split handler is subscribed again.
    /// </summary>
    [GenericConstructor]
    protected Bounty(GenericSerialReader reader) : this(SerialState.CurrentOperation.GetCustomObject<BountySimModeManager>())
    {
        if (reader is null)
        {
            throw new ArgumentNullException(nameof(reader));
        }

        reader.ReflectiveRead(this);
        var targetShips = reader.ReadFromPath<Ship[]>("TargetShips");
        foreach (var targetShip in targetShips)
        {
            AddTargetShip(targetShip);
        }

        // The name is optional in saved data, so it falls back to a target ship's name or the
        // localized default; HashSet order makes "first" arbitrary.
        _bountyName ??= _targetShips.FirstOrDefault()?.Metadata.ShipName ?? Strings.GetText("Misc/DefaultShipName");
    }

    void IGenericSerializable.WriteTo(GenericSerialWriter writer, ProgressTracker? progressTracker)
    {
        writer.ReflectiveWrite(this);
        writer.WriteToPath("TargetShips", new List<Ship>(_targetShips));
    }

    public Ship Spawn(BountyRules rules, BountyTierRules tier, Rand rand, HashSet<Ship>? shipsInFleet = null)
    {
        var ship = GetSpawnShip(rules, tier, GetSpawnLocation(rand, shipsInFleet), rand);
        Sim.Ships.Add(ship);
        AddTargetShip(ship);
        return ship;
    }

    public async Task<Ship> SpawnAsync(BountyRules rules, BountyTierRules tier, Rand rand, HashSet<Ship>? shipsInFleet = null)
    {
        var spawnLoc = GetSpawnLocation(rand, shipsInFleet);
        // Only ship building runs on the thread pool; the location pick and sim insertion stay on
        // the caller's context. GetSpawnShip also writes the base fields from that thread.
        var ship = await Task.Run(() => GetSpawnShip(rules, tier, spawnLoc, rand));
        Sim.Ships.Add(ship);
        AddTargetShip(ship);
        return ship;
    }

    public void Delete()
    {
        foreach (var ship in _targetShips)
        {
            // Ships belonging to another game are left alone.
            if (ship is not null && ship.Game == Game)
            {
                Sim.Ships.Remove(ship, true);
            }
        }
    }

    public void Update(out bool completed)
    {
        // Pruning first keeps destroyed or removed ships from counting as significant.
        _targetShips.RemoveWhere(s => !s.ExistsInSim(Sim));

        completed = IsBountyCompleted();
        if (completed)
        {
            foreach (var ship in _targetShips)
            {
                // Remaining wrecks get a fixed player index, lose their AI and have the configured
                // ammo type drained. This repeats on every Update call while completed stays true.
                ship.Metadata.PlayerIndex = -3;
                ship.AI = null;
                foreach (var part in ship.Parts)
                {
                    foreach (var ammoStorage in BaseAmmoStorage.GetAllOfTypeOnPart(Rules.DrainAmmoTypeOfDefeatedBounties, part))
                    {
                        ammoStorage.Ammo = 0;
                    }
                }
            }
        }
    }

    public void GiveRewards()
    {
        Game.LocalPlayerState.AddMoney(RewardMoney);
        Game.LocalPlayerState.AddFuel(RewardFuel);
    }

    public override string ToString()
    {
        return $"{_bountyName}  {RewardMoney.ToMoneyString()}  {RewardFuel} fuel";
    }

    public void OnClicked()
    {
        // First throws if no target currently meets the condition, for example after completion.
        Sim.Camera.ViewController.FocusOn(_targetShips.First(t => IsSignificantShipConditionMet(t)), false, true, false, true, Inputs.View.FocusCursorMode, false);
    }

    public bool IsShipSignificant(Ship ship)
    {
        return _targetShips.Contains(ship) && IsSignificantShipConditionMet(ship);
    }

    public int GetTierIndex()
    {
        // Returns the first tier whose inclusive range holds BaseValue: with tiers [0,999] and
        // [1000,4999], a value of 1000 gives index 1. If no tier matches, it throws.
        for (int i = 0; i < Rules.Tiers.Length; i++)
        {
            var tier = Rules.Tiers[i];
            if (BaseValue >= tier.MinBountyBaseValue && BaseValue <= tier.MaxBountyBaseValue)
            {
                return i;
            }
        }

        throw new Exception("Internal error.");
    }

    private Ship GetSpawnShip(BountyRules rules, BountyTierRules tier, Vector2D spawnLoc, Rand rand)
    {
        Ship bountyShip;
        // A designed ship takes priority when both kinds are set.
        if (rules.DesignedShip is not null)
        {
            using var designedBlueprints = rules.DesignedShip.LoadShipBlueprints();
            bountyShip = Ship.CloneFromBlueprints(designedBlueprints, Rules.BountyShipPlayerIndex, true, false, true, null);
        }
        else if (rules.RandomShip is not null)
        {
            bountyShip = new Ship(rules.RandomShip.ShipRules, rules.RandomShip.ShipName, Rules.BountyShipPlayerIndex);
            rules.RandomShip.GenerateShipInstantly(bountyShip, rand);
        }
        else
        {
            throw new InvalidOperationException("Bounty specified neither a designed ship nor a random ship.");
        }

        // The paint is replaced only when neither the bounty nor the tier keeps its original
        // scheme and at least one scheme is configured.
        if (!rules.UseOriginalPaintScheme && !tier.UseOriginalPaintScheme && Rules.BountyPaintSchemes is not null && Rules.BountyPaintSchemes.Length > 0)
        {
            bountyShip.Metadata.SetPaintScheme(rand.SelectElement(Rules.BountyPaintSchemes));
        }

        bountyShip.Renderer.RefreshGeometry();

        bountyShip.WorldCenter = spawnLoc;
        bountyShip.Rotation = rand.Direction();
        // The AI type comes from the threat level of the current map node.
        bountyShip.AI = GameApp.Rules.ShipAIs[ThreatLevelRules.BountyShipAI].CreateAI();

        // Each spawn overwrites these, so with several spawns the last ship sets the rewards, the
        // tier and the name.
        _baseShipValue = bountyShip.TotalPhysicalValue;
        _baseShipMass = bountyShip.Parts.Mass;
        _bountyName = bountyShip.Metadata.ShipName;

        return bountyShip;
    }

    private bool IsBountyCompleted()
    {
        // Stops at the first significant ship. An empty target set counts as completed.
        foreach (var targetShip in _targetShips)
        {
            if (IsSignificantShipConditionMet(targetShip))
            {
                return false;
            }
        }

        return true;
    }

    private bool IsSignificantShipConditionMet(Ship ship)
    {
        _significantShipConditionScope.SetVariable("ship", ship.ScriptAccess);
        return Rules.SignificantBountyShipCondition.Execute(_significantShipConditionScope);
    }

    private void AddTargetShip(Ship ship)
    {
        _targetShips.Add(ship);
        // Each piece from a split is subscribed in turn, so pieces of pieces are tracked too.
        ship.StructureContiguity.ShipSplit += (oldShip, newShip) => AddTargetShip(newShip);
    }

    private Vector2D GetSpawnLocation(Rand rand, HashSet<Ship>? shipsInFleet)
    {
        // Distances are measured from the first local player ship, or from the origin if there is
        // none.
        var playerLoc = Sim.Ships.LocalPlayerShips.FirstOrDefault()?.WorldCenter ?? Vector2D.Zero;

        Vector2D spawnLoc;
        // Rejection sampling draws a fresh distance in [min, max] and a fresh direction until the
        // point clears other bounties.
        do
        {
            var distance = rand.Single(ThreatLevelRules.MinBountySpawnDistanceFromPlayer, ThreatLevelRules.MaxBountySpawnDistanceFromPlayer);
            spawnLoc = playerLoc + Vector2D.FromAngle((float)rand.Direction()) * distance;
        }
        while (IsTooCloseToOtherBounties(spawnLoc, shipsInFleet));

        return spawnLoc;
    }

    private bool IsTooCloseToOtherBounties(Vector2D loc, HashSet<Ship>? shipsInFleet)
    {
        for (var i = 0; i < SimMode.BountiesDataSource.Count; i++)
        {
            var bounty = SimMode.BountiesDataSource[i];
            if (bounty == this)
            {
                continue;
            }

            // Ships in shipsInFleet are skipped so members of one fleet may spawn close together.
            foreach (var targetShip in bounty._targetShips)
            {
                if (shipsInFleet is not null && shipsInFleet.Contains(targetShip))
                {
                    continue;
                }

                var distSquared = targetShip.Location.DistanceSquaredTo(loc);
                // Squared distances avoid a square root: a minimum distance of 500 gives a
                // threshold of 250000.
                if (distSquared < ThreatLevelRules.MinDistanceBetweenBounties.Squared())
                {
                    return true;
                }
            }
        }

        return false;
    }
}
