/*
 * Carries the settings for a point-based PvP match. The first constructor hands the shared PvP
 * options to the base class and stores the point-match options in public fields, each marked for
 * explicit serialization. The reader constructor only forwards the reader to the base. The
 * simulation manager reads these fields to decide respawn behaviour and when a battle ends.
 */
using Garvetix.Game.Multiplayer;
using Garvetix.Localization;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using System.Collections.Generic;

namespace Garvetix.Modes.Pvp.Pointmatch
{
    [ReflectiveSerialization(Explicit = true)]
    abstract class PointmatchInit : PvpInit
    {
        [Serialize]
        public int TeamFunds;

        [Serialize]
        public bool ShareTeamFunds;

        /// <summary>
        /// When false, the simulation manager turns auto-respawn on for every player; AI players
        /// get auto-respawn whatever this holds.
        /// </summary>
        [Serialize]
        public bool AllowChangeShips;

        [Serialize]
        public int MaxShipsPerPlayer;

        [Serialize]
        public int MaxShipValue;

        [Serialize]
        public bool AllowIllegalShips;

        /// <summary>
        /// Zero or less disables the goal check, so the battle then ends only when one team remains
        /// or the time limit runs out.
        /// </summary>
        [Serialize]
        public int GoalPoints;

        protected PointmatchInit(List<MPPlayerInit> players, ulong randSeed, int teams, float gameSpeed, GameSpeedControl gameSpeedControl, Time timeLimit,
            float perimeterDistance, bool shrinkingPerimeter, bool initToMax, bool fogOfWar, float fleetDistance, bool friendlyFire, int teamFunds,
            bool shareTeamFunds, bool allowChangeShips, int maxShipPerPlayer, int maxShipValue, bool allowIllegalShips, int goalPoints)
            : base(players, randSeed, teams, gameSpeed, gameSpeedControl, timeLimit, perimeterDistance, shrinkingPerimeter, initToMax, fogOfWar, fleetDistance, friendlyFire)
        {
            this.TeamFunds = teamFunds;
            this.ShareTeamFunds = shareTeamFunds;
            this.AllowChangeShips = allowChangeShips;
            this.MaxShipsPerPlayer = maxShipPerPlayer;
            this.MaxShipValue = maxShipValue;
            this.AllowIllegalShips = allowIllegalShips;
            this.GoalPoints = goalPoints;
        }

        protected PointmatchInit(GenericSerialReader reader)
            : base(reader)
        {
        }
    }
}
