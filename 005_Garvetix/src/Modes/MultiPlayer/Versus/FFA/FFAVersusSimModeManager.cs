/*
 * Simulation-side side of free-for-all. It always reports a shrinking perimeter. It also grants
 * unlimited sight to any player whose team value, as calculated by the game mode, is exactly zero,
 * on top of what the base class already allows.
 */
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Simulation;
using Halfling.Geometry;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using Halfling.Utils;
using System.Diagnostics.CodeAnalysis;

namespace Garvetix.Modes.MultiPlayer.Versus.FFA
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "FFAVersusMode")]
    class FFAVersusSimModeManager : VersusSimModeManager
    {
        public FFAVersusModeRules Rules
            => GameApp.Rules.FFAVersusMode;

        /// <summary>
        /// The cast throws if the game's current mode is not the FFA game mode manager.
        /// </summary>
        public FFAVersusGameModeManager GameMode
            => (FFAVersusGameModeManager)Game.Mode;

        public FFAVersusSimModeManager(SimRoot sim, FFAVersusInit init)
          : base(sim, init)
        { }

        [GenericConstructor]
        protected FFAVersusSimModeManager(GenericSerialReader reader)
          : base(reader)
        { }

        public override bool PlayerHasUnlimitedSight(int playerIndex)
        {
            // The base check runs first, so the team lookup and value calculation only happen when
            // it says no.
            if (base.PlayerHasUnlimitedSight(playerIndex))
                return true;

            int team = Game.GetPlayerTeam(playerIndex);
            int teamVal = GameMode.CalculateTeamValue(team);
            if (teamVal == 0)
            {
                return true;
            }
            return false;
        }

        public override bool HasShrinkingPerimeter() => true;

        protected override VersusModeRules GetRules() => Rules;
    }
}
