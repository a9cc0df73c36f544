/*
 * Carries the shared versus settings for a free-for-all match and adds none of its own. It is
 * serialized under the name "FFAVersus", and its one job is to create the matching game mode
 * manager.
 */
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Halfling.Serialization;
using Halfling.Timing;
using Halfling.Utils;
using System.Collections.Generic;

namespace Garvetix.Modes.MultiPlayer.Versus.FFA
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "FFAVersus")]
    class FFAVersusInit : VersusInit
    {
        public FFAVersusInit(List<MPPlayerInit> players, ulong randSeed, float gameSpeed, Time timeLimit, float destructionGoal, bool initToMax, bool fogOfWar)
          : base(players, randSeed, gameSpeed, timeLimit, destructionGoal, initToMax, fogOfWar)
        { }

        /// <summary>
        /// Passes itself so the manager can later give the same settings to the simulation manager.
        /// </summary>
        public override GameModeManager CreateGameModeManager(GameRoot game)
            => new FFAVersusGameModeManager(game, this);
    }
}
