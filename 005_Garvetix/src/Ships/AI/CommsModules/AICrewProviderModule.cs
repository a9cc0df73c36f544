/*
 * Keeps, for a ship, a capped list of its assigned crew who can be offered for hire, and prices a
 * hire from how full the buyer's crew is. OnAttached fills the list from the ship's assigned crew,
 * taking the lowest assignment priorities first, unless ReadFrom has already restored it, and then
 * subscribes to the ship's crew events. Those events keep the list in step until OnDetaching
 * clears it and unsubscribes. GetHireCost reads a ratio table from the rules, scales the result by
 * faction reputation and rounds it to a configured multiple.
 */
using Garvetix.Crew;
using Garvetix.Factions;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Modes.Career;
using Halfling;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Garvetix.Ships.AI.CommsModules
{
    [ReflectiveSerialization(Explicit = true)]
    class AICrewProviderModule : AICommsModule
    {
        public AICrewProviderModuleRules Rules { get; }

        Ship _ship;

        /// <summary>
        /// Null whenever the module is detached; OnAttached, ReadFrom and OnDetaching each set or
        /// reset this together with _readonlyCrewForHire.
        /// </summary>
        List<CrewSoul> _crewForHire;
        ReadOnlyCollection<CrewSoul> _readonlyCrewForHire;
        /// <summary>
        /// Throws while no list exists, that is after OnDetaching or before OnAttached, unless
        /// ReadFrom restored a list first.
        /// </summary>
        public ReadOnlyCollection<CrewSoul> CrewForHire => _readonlyCrewForHire ?? throw new InvalidOperationException("Cannot get CrewForHire while the AICrewProviderModule is not attached to a ship.");

        public AICrewProviderModule(AICrewProviderModuleRules rules)
        {
            if (rules == null) throw new ArgumentNullException(nameof(rules));

            Rules = rules;
        }

        public override void GetIntegrityHash(IntegrityHash iHash)
        {
            base.GetIntegrityHash(iHash);

            // Only the size of the list goes into the hash, not which crew are in it; a null list
            // adds nothing.
            _crewForHire?.Count.GetIntegrityHash(iHash);
        }

        public override void OnAttached(Ship ship)
        {
            _ship = ship;

            // A list restored by ReadFrom is kept as it is rather than rebuilt from the ship's
            // current crew.
            if (_crewForHire == null)
            {
                _crewForHire = new();
                _readonlyCrewForHire = _crewForHire.AsReadOnly();

                var assignedCrew = new List<CrewSoul>(ship.Crew.Assigned);
                // Ascending sort, so the lowest AssignmentPriority comes first, and crew with no
                // role (int.MinValue) come before all others.
                assignedCrew.Sort(_CompareCrew);
                // Example: capacity 10 and CrewForHireFraction 0.25 give 2.5, truncated to 2, so
                // only the first two sorted crew are listed.
                int maxCrewForHire = GetMaxCrewForHire();
                for (int i = 0; i < assignedCrew.Count && i < maxCrewForHire; i++)
                {
                    _crewForHire.Add(assignedCrew[i]);
                }
            }

            // Runs on every attach, including when the list was restored, so later assignments and
            // unassignments keep updating it.
            ship.Crew.CrewAssigned += OnCrewAssigned;
            ship.Crew.CrewUnassigned += OnCrewUnassigned;


            int _CompareCrew(CrewSoul c1, CrewSoul c2)
            {
                int priority1 = c1.Role?.AssignmentPriority ?? int.MinValue, priority2 = c2.Role?.AssignmentPriority ?? int.MinValue;
                return priority1.CompareTo(priority2);
            }
        }

        public override void OnDetaching(Ship ship)
        {
            // Once the list is nulled, the next OnAttached rebuilds it from the ship's crew.
            _crewForHire.Clear();
            _crewForHire = null;
            _readonlyCrewForHire = null;

            ship.Crew.CrewAssigned -= OnCrewAssigned;
            ship.Crew.CrewUnassigned -= OnCrewUnassigned;

            _ship = null;
        }

        public override bool? WillProvideCrew(Ship caller, Ship callee)
        {
            if (caller == null) return false; // no caller, no crew

            // Crew are refused while the callee prepares an FTL jump or while the two ships are
            // enemies.
            if (callee.Ftl.IsPreparingToJump || caller.IsEnemiesWith(callee))
            {
                return false;
            }

            else return caller.IsHumanPlayerShip;
        }

        public int GetHireCost(GameRoot game, Ship callee, int totalCrew, int maxCrew)
        {
            int _GetBaseCost()
            {
                // Example: totalCrew 3 and maxCrew 4 give a ratio of 0.75.
                float totalCrewRatio = totalCrew / (float)maxCrew;
                // The table is read in order as ascending ratios; each pass looks at entry i and
                // the next one.
                for (int i = 0; i < Rules.CrewHireCostPerCrewRatio.Count - 1; i++)
                {
                    float ratioStart = Rules.CrewHireCostPerCrewRatio[i].ratio;
                    // A ratio at or below the first entry gets that entry's cost flat, with no
                    // extrapolation.
                    if (totalCrewRatio <= ratioStart) return Rules.CrewHireCostPerCrewRatio[i].cost;

                    float ratioEnd = Rules.CrewHireCostPerCrewRatio[i + 1].ratio;
                    if (totalCrewRatio <= ratioEnd)
                    {
                        // With table [(0.5,100),(1.0,300)] and ratio 0.75, lerpT is 0.5 and the
                        // base cost is 200.
                        float lerpT = Mathx.InverseLerp(ratioStart, ratioEnd, totalCrewRatio);
                        return Mathx.Lerp(Rules.CrewHireCostPerCrewRatio[i].cost, Rules.CrewHireCostPerCrewRatio[i + 1].cost, (double)lerpT);
                    }
                }

                // Reached for ratios above the last entry, and also for a one-entry table, where
                // the loop never runs.
                return Rules.CrewHireCostPerCrewRatio[^1].cost;
            }

            if (game.Sim.Mode.AllowFreeBuild) return 0;

            float reputationFactor = 1f;
            // The cast assumes the game mode is a CareerGameModeManager whenever the callee's
            // player index maps to a faction; otherwise it throws.
            if (FactionRules.GetFaction(callee.Metadata.PlayerIndex) is FactionRules faction)
            {
                reputationFactor *= ((CareerGameModeManager)game.Mode).GetCurrentReputationTitle(faction.ID).CrewBuyCostFactor;
            }

            int calcCost = (int)Mathx.Round(_GetBaseCost() * reputationFactor);
            // Continuing the example with a reputation factor of 0.9: 200 becomes 180, and a
            // multiple of 25 gives 7.2, which rounds to 7, for a cost of 175.
            int roundedCost = (int)(Mathx.Round(calcCost / (float)Rules.CrewHireCostRoundToMultiple) * Rules.CrewHireCostRoundToMultiple);

            return roundedCost;
        }

        public override void WriteTo(GenericSerialWriter writer)
        {
            base.WriteTo(writer);

            // No entry is written while detached, so ReadFrom then leaves the list null and
            // OnAttached builds it fresh.
            if (_crewForHire != null)
            {
                writer.WriteToPath("CrewForHire", _crewForHire);
            }
        }

        public override void ReadFrom(GenericSerialReader reader)
        {
            base.ReadFrom(reader);

            if (reader.HasValueAt("CrewForHire"))
            {
                _crewForHire = reader.ReadFromPath<List<CrewSoul>>("CrewForHire");
                _readonlyCrewForHire = _crewForHire.AsReadOnly();
            }
        }

        public override AICommsModule Clone(AIParameters parameters)
        {
            // The clone shares the Rules instance but not the hire list, which is filled when the
            // clone is attached.
            return new AICrewProviderModule(Rules);
        }

        private void OnCrewAssigned(object sender, CrewSoul c)
        {
            int maxCrewForHire = GetMaxCrewForHire();
            // The cap is recomputed on each assignment, so a change in capacity applies to later
            // additions; entries already above a lowered cap stay in the list.
            if (_crewForHire.Count < maxCrewForHire)
            {
                 _crewForHire.Add(c);
            }
        }
        
        private void OnCrewUnassigned(object sender, CrewSoul c)
        {
            // Has no effect for crew who were never added because the list was full.
            _crewForHire.Remove(c);
        }

        private int GetMaxCrewForHire()
        {
            // Truncates toward zero, so a fraction that gives less than one slot yields 0 and no
            // crew for hire.
            return (int)(_ship.Crew.TotalCrewCapacity * Rules.CrewForHireFraction);
        }
    }
}
