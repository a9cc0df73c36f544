/*
 * Manages one bounty in Bounty Mode: a set of target ships whose base value sets the reward.
 * Completion is decided by a scripted condition run against each ship. Initialize builds the
 * target on a background task, from designed blueprints or by random generation, places it near
 * the local player and adds it to the sim. The reader constructor instead restores the targets
 * from a save. AddTargetShip keeps pieces of split ships in the set, and Update prunes ships that
 * no longer exist and self-destructs the rest once none meets the condition.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Garvetix.Ships;
using Garvetix.Simulation;
using Garvetix.Simulation.Cameras;
using Garvetix.Localization;
using Garvetix.Input;

using Halfling;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Geometry;
using Halfling.Input;

namespace Garvetix.Game.BountyMode
{
    /// <summary>
    /// Represents a Bounty Constraints in Bounty Mode.
    /// </summary>
    [ReflectiveSerializable(Explicit = true)]
    internal class Bounty : IGenericSerializable
    {
        /// <summary>
        /// Initialize sets this from the rules, and for random ships replaces it with the generated
        /// ship's total physical value. It drives RewardMoney and GetTierIndex.
        /// </summary>
        [Serial(Alias = "BaseShipValue")]
        private int _baseShipValue;
        /// <summary>
        /// Optional in saves; when absent, the reader constructor falls back to the first target's
        /// ship name or a localized default.
        /// </summary>
        [Serial(Alias = "BountyName", Optional = true)]
        private string _bountyName;

        /// <summary>
        /// Holds the original targets plus every fragment split off from them; Update removes ships
        /// that no longer exist.
        /// </summary>
        private readonly HashSet<Ship> _targetShips = new HashSet<Ship>();
        /// <summary>
        /// A single scope is reused for every condition check, with its ship variable rebound
        /// before each run, so checks must not overlap.
        /// </summary>
        private readonly Microsoft.Scripting.Hosting.ScriptScope _significantShipConditionScope;

        /// <summary>
        /// General rules for this bounty mode.
        /// </summary>
        public BountyModeRules Rules
        {
            get { return BountyModeManager.Rules; }
        }

        /// <summary>
        /// BountyMode manager.
        /// </summary>
        public BountyModeManager BountyModeManager { get; }

        /// <summary>
        /// The game that this bounty belongs to.
        /// </summary>
        public GameRoot Game
        {
            get { return BountyModeManager.Game; }
        }

        /// <summary>
        /// The sim that this bounty will enlist ships into.
        /// </summary>
        public SimRoot Sim
        {
            get { return Game.Sim; }
        }

        /// <summary>
        /// The number of credits the player will earn if they complete this bounty.
        /// </summary>
        public int RewardMoney
        {
            // The cast truncates toward zero; for example, a base value of 1000 with a fraction of
            // 0.25 gives 250 credits.
            get { return (int)(_baseShipValue * Rules.RewardMoneyAsFractionOfShipValue); }
        }

        /// <summary>
        /// Gets the Bounty Base Value.
        /// </summary>
        public int BaseValue
        {
            get { return _baseShipValue; }
        }

        /// <summary>
        /// Gets the name of this bounty.
        /// </summary>
        public string Name
        {
            get { return _bountyName; }
        }

        public Bounty(BountyModeManager bountyModeManager)
        {
            if (bountyModeManager == null)
                throw new ArgumentNullException("bountyModeManager");

            BountyModeManager = bountyModeManager;
            // Rules is read through the manager, so the manager must be assigned before this scope
            // is created.
            _significantShipConditionScope = App.Scripts.CreateScope(Rules.SignificantBountyShipCondition);
        }

        /// <summary>
        /// Creates a Bounty from a generic serial reader.
        /// </summary>
        [GenericConstructor]
        protected Bounty(GenericSerialReader reader) : this(SerialState.CurrentOperation.GetCustomObject<BountyModeManager>())
        {
            if (reader == null)
                throw new ArgumentNullException("reader");

            // Serial fields are filled first. The target set is read separately and passed through
            // AddTargetShip so that split handlers are attached again.
            reader.ReflectiveRead(this);

            Ship[] targetShips = reader.Read<Ship[]>("TargetShips");
            foreach (Ship ship in targetShips)
                AddTargetShip(ship);

            if (_bountyName == null)
                _bountyName = _targetShips.FirstOrDefault()?.Metadata.ShipName ?? Strings.GetText("Misc/DefaultShipName");
        }

        /// <summary>
        /// Saves this bounty.
        /// </summary>
        void IGenericSerializable.WriteTo(GenericSerialWriter writer, ProgressTracker progressTracker)
        {
            writer.ReflectiveWrite(this);

            // Written as a list under the same key the reader constructor reads back.
            writer.Write("TargetShips", _targetShips.ToList());
        }

        /// <summary>
        /// Initializes this object per its target.
        /// </summary>
        public async Task Initialize(BountyRules rules)
        {
            // Designed ships keep this value, while random ships overwrite it below.
            _baseShipValue = rules.BaseValue;

            Ship target = null;
            // The spawn point is computed before the background work starts, so the player's
            // position is read on the calling thread.
            var spawnLoc = GetSpawnLocation();

            // The ship is built off the calling thread and only joins the sim after the await
            // completes.
            await Task.Run(() =>
            {
                // Either load a ship from file or generate a random one.
                if (rules.DesignedShip != null)
                {
                    target = Ship.CloneFromBlueprints(
                        rules.DesignedShip.LoadShipBlueprints(),
                        Rules.BountyShipPlayerIndex,
                        isBlueprint: true, fullyConstruct: false, isReadOnly: true);
                }
                else if (rules.RandomShip != null)
                {
                    target = new Ship(rules.RandomShip.ShipRules, rules.RandomShip.ShipName, Rules.BountyShipPlayerIndex);
                    rules.RandomShip.GenerateShipInstantly(target, App.Rand, spawnFully: true);
                    _baseShipValue = target.TotalPhysicalValue;
                }
                else
                {
                    // This throw surfaces through the awaited task, and no ship is added.
                    throw new InvalidOperationException("Bounty specified neither a designed ship nor a random ship.");
                }

                target.Metadata.SetPaintScheme(App.Rand.SelectElement(Rules.BountyPaintSchemes));
                target.Renderer.RefreshGeometry();
                target.WorldCenter = spawnLoc;
                target.Rotation = App.Rand.Direction();
                target.AI = GameApp.Rules.ShipAIs[Rules.BountyShipAI].CreateAI();
                // The ship's own name becomes the bounty name whichever way it was created.
                _bountyName = target.Metadata.ShipName;
            });

            Sim.Ships.Add(target);
            AddTargetShip(target);
        }

        public void Delete()
        {
            foreach (var ship in _targetShips)
            {
                // Ships that now belong to another game are left alone.
                if (ship != null && ship.Game == Game)
                    Sim.Ships.Remove(ship, true);
            }
        }

        /// <summary>
        /// Updates this bounty, returning whether it's completed, and if so, having its ships self-destruct.
        /// </summary>
        public void Update(out bool completed)
        {
            // Pruning first keeps destroyed ships out of the completion check and the
            // self-destruct loop.
            _targetShips.RemoveWhere(s => !s.Exists);

            // An empty set counts as completed.
            completed = IsBountyCompleted();

            if (completed)
            {
                foreach (var ship in _targetShips)
                {
                    // Unregister this ship from its player and have it self-destruct.
                    ship.Metadata.PlayerIndex = -2;
                    ship.SelfDestruct(Rules.BountySelfDestructDuration);
                }
            }
        }

        /// <summary>
        /// Gives all rewards associated with this bounty, such as money.
        /// </summary>
        public void GiveRewards()
        {
            Game.PlayerState.Money += RewardMoney;
        }

        public override string ToString()
        {
            return $"{_bountyName}  {RewardMoney.ToMoneyString()}";
        }

        public string ToXmlFormattedString()
        {
            return $"<i>{_bountyName}</i>  <green>{RewardMoney.ToMoneyString()}</green>";
        }

        /// <summary>
        /// Called when the bounty is clicked.
        /// </summary>
        public void OnClicked()
        {
            // First throws if no target currently meets the condition.
            Sim.Camera.ViewController.FocusOn(_targetShips.First(IsSignificantShipConditionMet), false, true, (bool)Inputs.View.FocusCursorMode, false);
        }

        public bool IsShipSignificant(Ship ship)
        {
            // Ships outside the set never count, even if they would meet the condition.
            return _targetShips.Contains(ship) && IsSignificantShipConditionMet(ship);
        }

        public int GetTierIndex()
        {
            for (int i = 0; i < Rules.Tiers.Length; i++)
            {
                var tier = Rules.Tiers[i];
                // Tiers are checked in order with inclusive bounds, so the first matching tier
                // wins; a value in no range throws.
                if (BaseValue >= tier.MinBountyBaseValue && BaseValue <= tier.MaxBountyBaseValue)
                    return i;
            }
            throw new Exception("Internal error.");
        }

        private bool IsBountyCompleted()
        {
            // A single ship that still meets the condition keeps the bounty open.
            foreach (var ship in _targetShips)
            {
                if (IsSignificantShipConditionMet(ship))
                    return false;
            }
            return true;
        }

        private bool IsSignificantShipConditionMet(Ship ship)
        {
            // The variable is rebound on the shared scope, and the script's result is cast to
            // bool.
            _significantShipConditionScope.SetVariable("ship", ship.ScriptAccess);
            return (bool)Rules.SignificantBountyShipCondition.Execute(_significantShipConditionScope);
        }

        private void AddTargetShip(Ship ship)
        {
            _targetShips.Add(ship);
            // Each fragment gets its own handler, so pieces of pieces are tracked as well.
            ship.StructureContiguity.ShipSplit += (oldShip, newShip) => AddTargetShip(newShip);
        }

        private Vector2D GetSpawnLocation()
        {
            // Falls back to the origin when there is no local player ship.
            Vector2D playerLocation = Sim.Ships.LocalPlayerShips.FirstOrDefault()?.WorldCenter ?? Vector2D.Zero;
            var randRange = App.Rand.Single(Rules.MinBountySpawnDistanceFromPlayer, Rules.MaxBountySpawnDistanceFromPlayer);
            // The spawn point is offset from the player in a random direction, at a distance drawn
            // between the configured minimum and maximum.
            return (playerLocation + Vector2D.FromAngle((float)App.Rand.Direction()) * randRange);
        }
    }
}
