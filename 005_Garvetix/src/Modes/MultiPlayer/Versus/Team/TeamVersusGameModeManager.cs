/*
 * Sets up a two-team versus match. Players keep the team chosen in the lobby, and fleet distance
 * and perimeter distance are read from the init. Ship positioning, the perimeter distance and
 * CreateSimMode must therefore all run before FinishInitNewGame clears the init. Each player's
 * fleet is placed in a spawn pattern on its team's side and stacked below that team's earlier
 * players. Each team is then centred on y = 0, and one fixed health bar per team is added.
 */
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Game.Multiplayer;
using Garvetix.GalaxyMap;
using Garvetix.Ships;
using Garvetix.Simulation;
using Halfling.Geometry;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Utils;
using System;
using System.Collections.Generic;

namespace Garvetix.Modes.MultiPlayer.Versus.Team
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "TeamVersusMode")]
    class TeamVersusGameModeManager : VersusGameModeManager
    {
        private TeamVersusInit _init;

        public TeamVersusModeRules Rules => GameApp.Rules.TeamVersusMode;

        /// <summary>
        /// Also used by the lobby screen for team balancing and for which teams are shown.
        /// </summary>
        public const int TEAMS = 2;

        public TeamVersusGameModeManager(GameRoot game, TeamVersusInit init)
          : base(game, init)
        {
            if (init == null)
                throw new ArgumentNullException(nameof(init));

            _init = init;
        }

        [GenericConstructor]
        protected TeamVersusGameModeManager(GenericSerialReader reader)
          : base(reader)
        { }

        public override SimModeManager CreateSimMode(SimRoot sim, MapNode mapNode)
            => new TeamVersusSimModeManager(sim, _init);

        public override void FinishInitNewGame()
        {
            base.FinishInitNewGame();
            _init = null;
        }

        /// <summary>
        /// No remapping here, unlike free-for-all: the lobby team is used as is.
        /// </summary>
        protected override int GetTeamIndex(MPPlayerInit player, int playerIndex)
        {
            return player.Team;
        }

        protected override void PositionShips(List<Ship> ships)
        {
            var remaining = new List<Ship>(ships);
            // Maps each team to the combined bounds of the patterns already placed for it.
            var teamRects = new Dictionary<int, Rect>();

            List<Ship> _GetShipsForOnePlayer()
            {
                var ret = new List<Ship>();

                var first = remaining[0];
                remaining.RemoveAt(0);
                ret.Add(first);

                for (int i = 0; i < remaining.Count;)
                {
                    var other = remaining[i];
                    if (other.Metadata.PlayerIndex == first.Metadata.PlayerIndex)
                    {
                        remaining.RemoveAt(i);
                        ret.Add(other);
                    }
                    else i++;
                }
                return ret;
            }

            // Handles one player per pass, in the order their first ship appears, until every ship
            // is placed.
            while (remaining.Count > 0)
            {
                // Player by player
                var shipsForPlayer = _GetShipsForOnePlayer();
                // Every ship in the group shares one player index, so the first ship decides the
                // team.
                int team = Game.GetPlayerTeam(shipsForPlayer[0].Metadata.PlayerIndex);
                // Team 0 sits at -FleetDistance/2 and team 1 at +FleetDistance/2. For example,
                // 2000 gives x -1000 and +1000, so the teams are FleetDistance apart.
                float teamX = team * _init.FleetDistance - _init.FleetDistance / 2f;

                // Team 1's pattern is turned half a turn relative to team 0's.
                var patternRotation = (Angle)((float)Angle.OneEighty * team);

                var pos = new Vector2D(teamX, 0f);
                PositionShipsInPattern(shipsForPlayer,
                    Rules.SpawnPatterns, patternRotation, pos,
                    Rules.DistBetweenShips,
                    out Rect patternRect);

                // A team's first player starts from an empty default Rect.
                if (!teamRects.TryGetValue(team, out Rect bounds))
                    bounds = new Rect();

                // Moves the new pattern so its top lies DistBetweenPlayers past the bottom of the
                // team's bounds. For example, bottom 300, pattern top -100 and gap 50 give yDiff
                // 450, so the new top is 350.
                float yDiff = bounds.Bottom - patternRect.Top + Rules.DistBetweenPlayers;
                patternRect.Y += yDiff;
                foreach (var ship in shipsForPlayer)
                {
                    var shipPos = ship.WorldCenter;
                    shipPos.Y += yDiff;
                    ship.WorldCenter = shipPos;
                }

                // The first pattern replaces the default rect rather than merging with it, so the
                // default rect's position is not pulled into the team's bounds.
                if (bounds == default)
                    bounds = patternRect;
                else
                    bounds = Rect.BoundRects(bounds, patternRect);
                teamRects[team] = bounds;
            }

            // center fleets vertically
            foreach (var ship in ships)
            {
                // Subtracts the centre y of the team's bounds, so each team's column is centred on
                // y = 0 on its own. x is left unchanged.
                int team = Game.GetPlayerTeam(ship.Metadata.PlayerIndex);
                var bounds = teamRects[team];
                var pos = ship.WorldCenter;
                pos.Y -= bounds.Center.Y;
                ship.WorldCenter = pos;
            }
        }

        protected override VersusModeRules GetRules() => Rules;

        /// <summary>
        /// Reads the init, so this is only valid before FinishInitNewGame clears it.
        /// </summary>
        protected override float GetPerimeterDistanceFromShips() => _init.PerimeterDistance;

        protected override void CreateModeSpecificGui(GameGui guiRoot)
        {
            base.CreateModeSpecificGui(guiRoot);

            // Team 0 gets the left bar, filling inverse, and team 1 gets the right bar. Both are
            // 300 wide and mirror each other around the centre.
            CreateTeamHealthBar(0, new Rect(-350, 10, 300, 20),
                Halfling.Gui.HorizontalFillMode.InverseLeftToRight, guiRoot);
            CreateTeamHealthBar(1, new Rect(50, 10, 300, 20),
                Halfling.Gui.HorizontalFillMode.LeftToRight, guiRoot);
        }
    }
}
