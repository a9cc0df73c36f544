/*
 * Settings for a team match. On top of the shared versus settings it stores the perimeter radius,
 * the shrinking-perimeter choice and the fleet separation, all serialized. It creates the team
 * game mode manager that reads these during setup.
 */
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Halfling.Serialization;
using Halfling.Timing;
using Halfling.Utils;
using System.Collections.Generic;

namespace Garvetix.Modes.MultiPlayer.Versus.Team
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "TeamVersus")]
    class TeamVersusInit : VersusInit
    {
        [Serialize] public float PerimeterDistance;
        [Serialize] public bool ShrinkingPerimeter;
        /// <summary>
        /// Full horizontal gap between the two teams' fleet centres, with each side half of it from
        /// the origin.
        /// </summary>
        [Serialize] public float FleetDistance;

        public TeamVersusInit(List<MPPlayerInit> players, ulong randSeed,
            float gameSpeed, Time timeLimit, float destructionGoal,
            float perimeterDistance, bool initToMax, bool fogOfWar,
            bool shrinkingPerimeter, float fleetDistance)
          : base(players, randSeed, gameSpeed, timeLimit, destructionGoal,
              initToMax, fogOfWar)
        {
            PerimeterDistance = perimeterDistance;
            ShrinkingPerimeter = shrinkingPerimeter;
            FleetDistance = fleetDistance;
        }

        public override GameModeManager CreateGameModeManager(GameRoot game)
            => new TeamVersusGameModeManager(game, this);
    }
}
