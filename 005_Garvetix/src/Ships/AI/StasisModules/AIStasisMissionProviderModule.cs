/*
 * Holds a ship's missions while it is in stasis. On entry the missions move from every
 * AIMissionProviderModule into Missions; on leaving they move back. While in stasis, expired
 * missions are dropped at random intervals of 10 to 15 time units.
 */
using Garvetix.Game.Multiplayer;
using Garvetix.Modes.Career.Missions;
using Garvetix.Ships.AI.CommsModules;
using Garvetix.Simulation;
using Garvetix.Simulation.Stasis;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using System.Linq;

namespace Garvetix.Ships.AI.StasisModules
{
    [ReflectiveSerialization(Explicit = true)]
    class AIStasisMissionProviderModule : AIStasisModule
    {
        public MissionList Missions { get; } = new();

        /// <summary>
        /// It has no Serialize attribute, so it resets when the module is created or loaded.
        /// </summary>
        Time _nextExpireCheckTime;

        public override void GetIntegrityHash(IntegrityHash iHash)
        {
            Missions.GetIntegrityHash(iHash);
        }

        public override bool OnEnteringStasis(Ship ship, StasisSpawner spawner, SimRoot sim, bool alreadyActioned)
        {
            if (ship.AI != null)
            {
                foreach (var comms in ship.AI.CommsModules.OfType<AIMissionProviderModule>())
                {
                    // Takes the first mission and removes it each time, so no collection is
                    // changed while it is being enumerated.
                    while (comms.Missions.Count > 0)
                    {
                        var mission = comms.Missions.First();
                        comms.Missions.RemoveMission(mission);
                        Missions.AddMission(mission);
                    }
                }
            }

            return false;
        }

        public override bool OnLeavingStasis(Ship ship, StasisSpawner spawner, bool alreadyActioned)
        {
            if (ship.AI != null)
            {
                foreach (var comms in ship.AI.CommsModules.OfType<AIMissionProviderModule>())
                {
                    // The first provider module receives every mission; any later ones get none
                    // because Missions is already empty.
                    while (Missions.Count > 0) 
                    {
                        var mission = Missions.First();
                        Missions.RemoveMission(mission);
                        comms.Missions.AddMission(mission);
                    }
                }
            }

            return false;
        }

        public override bool StasisUpdate(SimRoot sim, StasisSpawner spawner, AIParameters parameters, Time interval)
        {
            if (sim.LogicalTime >= _nextExpireCheckTime)
            {
                // Expired missions are collected first and removed afterwards so that Missions is
                // not changed during its own foreach.
                using (var expired = Halfling.Pooling.TempList<Mission>.Alloc())
                {
                    foreach (var mission in Missions) if (mission.CheckExpired()) expired.Add(mission);
                    foreach (var mission in expired) Missions.RemoveMission(mission);

                    // The next check is set only after a check has run, so there are no checks
                    // between the two times.
                    _nextExpireCheckTime = sim.LogicalTime + sim.Rand.Time(10f, 15f);
                }
            }

            return false;
        }

        public override void ReadFrom(GenericSerialReader reader)
        {
            base.ReadFrom(reader);

            // Missions are read and written after the base data and in the same order, so saved
            // data round-trips.
            Missions.ReadFrom(reader);
        }

        public override void WriteTo(GenericSerialWriter writer)
        {
            base.WriteTo(writer);

            Missions.WriteTo(writer);
        }
    }
}
