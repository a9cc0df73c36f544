/*
 * Holds the settings of an Arena match, serialized under the type name "Arena". It forwards every
 * pointmatch setting unchanged to PointmatchInit and adds none of its own. CreateGame builds a
 * GameRoot whose mode manager is an ArenaGameModeManager, and that manager casts its Init back to
 * this type.
 */
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Simulation;
using Garvetix.Ships;
using Halfling.Geometry;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Modes.Pvp.Pointmatch.Arena
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "Arena")]
    class ArenaInit : PointmatchInit
    {
        /// <summary>
        /// Arguments are forwarded positionally, so their order must stay identical to
        /// PointmatchInit's constructor.
        /// </summary>
        public ArenaInit(
            List<MPPlayerInit> players,
            ulong randSeed,
            int teams,
            float gameSpeed,
            GameSpeedControl gameSpeedControl,
            Halfling.Timing.Time timeLimit,
            float perimeterDistance,
            bool shrinkingPerimeter,
            bool initToMax,
            bool fogOfWar,
            float fleetDistance,
            bool friendlyFire,
            int teamFunds,
            bool shareTeamFunds,
            bool allowChangeShips,
            int maxShipPerPlayer,
            int maxShipValue,
            bool allowIllegalShips,
            int goalPoints)
            : base(
                players,
                randSeed,
                teams,
                gameSpeed,
                gameSpeedControl,
                timeLimit,
                perimeterDistance,
                shrinkingPerimeter,
                initToMax,
                fogOfWar,
                fleetDistance,
                friendlyFire,
                teamFunds,
                shareTeamFunds,
                allowChangeShips,
                maxShipPerPlayer,
                maxShipValue,
                allowIllegalShips,
                goalPoints)
        {
        }

        /// <summary>
        /// Deserialization path; the base classes read every setting from the reader.
        /// </summary>
        [GenericConstructor]
        public ArenaInit(GenericSerialReader reader)
            : base(reader)
        {
        }

        public override GameRoot CreateGame(NetManagerFactory netManager)
        {
            // The factory receives the GameRoot under construction, and passing this lets
            // ArenaGameModeManager.Init cast back to ArenaInit.
            return new GameRoot(g => new ArenaGameModeManager(g, this), netManager);
        }
    }
}
