/*
 * Carries the multiplayer match settings into the PointmatchInit base unchanged, and builds the
 * ArenaGameModeManager that runs the match. The reader constructor rebuilds it from serialized
 * data.
 */
using System.Collections.Generic;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Halfling;
using Halfling.Input;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.Modes.MultiPlayer.Pvp.Pointmatch.Arena
{
    [ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "Arena")]
    internal class ArenaInit : PointmatchInit
    {
        /// <summary>
        /// Every argument is forwarded to the pointmatch base, so Arena adds no settings of its
        /// own.
        /// </summary>
        public ArenaInit(List<MPPlayerInit> players, ulong randSeed, int teams,
            float gameSpeed, Time timeLimit,
            float perimeterDistance, bool shrinkingPerimeter, bool initToMax, bool fogOfWar,
            float fleetDistance, bool friendlyFire,
            int teamFunds, bool shareTeamFunds, bool allowChangeShips,
            int maxShipPerPlayer, int maxShipValue, bool allowIllegalShips,
            int goalPoints)
            : base(players, randSeed, teams,
                   gameSpeed, timeLimit,
                   perimeterDistance, shrinkingPerimeter, initToMax, fogOfWar,
                   fleetDistance, friendlyFire,
                   teamFunds, shareTeamFunds, allowChangeShips,
                   maxShipPerPlayer, maxShipValue, allowIllegalShips,
                   goalPoints)
        {
        }

        [GenericConstructor]
        public ArenaInit(GenericSerialReader reader)
            : base(reader)
        {
        }

        /// <summary>
        /// The manager keeps this init, and its Init property casts the init back to ArenaInit.
        /// </summary>
        public override GameModeManager CreateGameModeManager(GameRoot game)
        {
            return new ArenaGameModeManager(game, this);
        }
    }
}
