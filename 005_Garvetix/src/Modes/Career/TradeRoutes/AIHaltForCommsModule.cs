/*
 * Keeps an AI-driven ship standing still while it has comms open with other ships and, if the
 * rules ask for it, while trade or crew business is unfinished. On each AI tick, OnAITick runs its
 * local ShouldHalt check. On a halt it clears the ship's commands if a confirmed command is set
 * and returns true; otherwise it returns false. The rules class holds the one serialized and
 * hashed switch, HaltForTrade, and builds the module.
 */
using System;
using System.Linq;
using Garvetix.Modes.Career.TradeRoutes;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Crew.Jobs;
using Halfling;
using Halfling.Serialization;
using Halfling.PortableHashing;
using Garvetix.Ships;
using Garvetix.Ships.AI;

namespace Garvetix.Modes.Career.TradeRoutes
{
    [ReflectiveSerialization(Explicit = true)]
    class AIHaltForCommsModule : AIStrategyModule
    {
        public AIHaltForCommsModuleRules Rules { get; }

        public AIHaltForCommsModule(AIHaltForCommsModuleRules rules)
        {
            if (rules == null)
                throw new ArgumentNullException(nameof(rules));
            Rules = rules;
        }

        public override bool OnAITick(Ship ship, ShipAI ai)
        {
            var mode = (CareerSimModeManager) ship.Sim.Mode;
            var trm = mode.TradeRoutes;

            if (ShouldHalt())
            {
                // Clear runs only when a confirmed command exists; a ship that halts with no
                // command just returns true.
                if (ship.Commands.CurConfirmedCommand != null)
                {
                    ship.Commands.Clear();
                }

                return true;
            }

            return false;

            bool ShouldHalt()
            {
                var command = ship.Commands.CurConfirmedCommand;
                if (command != null)
                {
                    var (destination, _) = command.GetDestination();
                    // A ship already within the trade routes' destination-reached distance of its
                    // command's destination is not halted. For example, with a distance of 100, a
                    // ship 80 away (6400 ≤ 10000) carries on even with comms open.
                    if (ship.DetWorldCenter.DistanceSquaredTo(destination) <= trm.Rules.DestinationReachedDistance.Squared())
                        return false;
                }

                // Open comms with at least one other ship halts the ship whatever HaltForTrade
                // says.
                if (mode.OpenComms.TryGetValue(ship, out var openCommsShips) && openCommsShips.Count > 0)
                    return true; // halt

                // With HaltForTrade set, unfinished business also halts the ship: pending
                // pre-purchased resources, confirmed manual transfer jobs that carry a trade type,
                // crew assigned off the ship, or crew aboard with no assignment.
                if (Rules.HaltForTrade)
                {
                    if (ship.Resources.HasPendingPrePurchasedResources)
                        return true; // halt

                    if (ResourceTransferJob.HasManualTransferJobsFor(ship, MPValueType.Confirmed, j => 
                        j.TradeType != TradeType.None))
                        return true; // halt

                    if (ship.Crew.OffShipAssigned.Count > 0)
                        return true; // halt

                    if (ship.Crew.OnShipUnassigned.Any())
                        return true; // halt
                }

                return false;
            }
        }

        public override AIStrategyModule Clone(AIParameters parameters)
        {
            // The copy shares the same rules object.
            return new AIHaltForCommsModule(Rules);
        }
    }

    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "HaltForComms")]
    [ReflectivePortableHashing(Explicit = true)]
    class AIHaltForCommsModuleRules : AIStrategyModuleRules
    {
        [Serialize, PortableHash]
        public bool HaltForTrade;

        public override AIStrategyModule CreateModule(AIParameters parameters)
        {
            return new AIHaltForCommsModule(this);
        }
    }
}
