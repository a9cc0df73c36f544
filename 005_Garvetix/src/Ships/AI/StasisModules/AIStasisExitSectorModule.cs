/*
 * Records an exit-sector destination when a ship goes into stasis. On entry it copies
 * DestinationID from the ship's first AIExitSectorModule strategy. The ID is serialized and goes
 * into the integrity hash.
 */
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships.AI.StrategyModules;
using Garvetix.Simulation;
using Garvetix.Simulation.Stasis;
using Halfling.PortableHashing;
using Halfling.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvetix.Ships.AI.StasisModules
{
    [ReflectiveSerialization(Explicit = true)]
    class AIStasisExitSectorModule : AIStasisModule
    {
        public AIStasisExitSectorModuleRules Rules { get; }

        /// <summary>
        /// Optional in serialized data, and settable from the constructor or by OnEnteringStasis.
        /// </summary>
        [Serialize(Optional = true)]
        public ObjectID? DestinationID { get; set; }

        StasisSpawner.DestAvoidanceState _avoidState;

        public AIStasisExitSectorModule(AIStasisExitSectorModuleRules rules, ObjectID? destinationId = null)
        {
            if (rules == null) throw new ArgumentNullException(nameof(rules));

            DestinationID = destinationId;
            Rules = rules;
        }

        public override void GetIntegrityHash(IntegrityHash iHash)
        {
            base.GetIntegrityHash(iHash);

            // A null destination hashes the same as a default ObjectID.
            DestinationID.GetValueOrDefault().GetIntegrityHash(iHash);
        }

        public override bool OnEnteringStasis(Ship ship, StasisSpawner spawner, SimRoot sim, bool alreadyActioned)
        {
            // Without an AI or an AIExitSectorModule, the ID set earlier, if any, is left
            // unchanged.
            if (ship.AI?.StrategyModules.OfType<AIExitSectorModule>().FirstOrDefault() is AIExitSectorModule exitStrat)
            {
                DestinationID = exitStrat.DestinationID;
            }

            // Returns false whether or not a destination was copied.
            return false;
        }
    }
}
