/*
 * Simulation-side manager for team matches. The only per-match state it adds is the
 * shrinking-perimeter flag, copied from the init at construction and marked for serialization. All
 * other rules come from the global team rules.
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

namespace Garvetix.Modes.MultiPlayer.Versus.Team
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "TeamVersusMode")]
    class TeamVersusSimModeManager : VersusSimModeManager
    {
        [Serialize]
        private readonly bool _shrinkingPerimeter;

        public TeamVersusModeRules Rules
            => GameApp.Rules.TeamVersusMode;

        /// <summary>
        /// The cast throws if the game's current mode is not the team game mode manager.
        /// </summary>
        public TeamVersusGameModeManager GameMode
            => (TeamVersusGameModeManager)Game.Mode;

        public TeamVersusSimModeManager(SimRoot sim, TeamVersusInit init)
          : base(sim, init)
        {
            _shrinkingPerimeter = init.ShrinkingPerimeter;
        }

        [GenericConstructor]
        protected TeamVersusSimModeManager(GenericSerialReader reader)
          : base(reader)
        { }

        public override bool HasShrinkingPerimeter() => _shrinkingPerimeter;

        protected override VersusModeRules GetRules() => Rules;
    }
}
