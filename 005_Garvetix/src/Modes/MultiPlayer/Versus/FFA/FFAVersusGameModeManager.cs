/*
 * Sets up a free-for-all versus match. The manager is built from an FFAVersusInit and passes that
 * init to the simulation-side manager it creates, then drops it once new-game setup finishes.
 * Every player not on team -1 becomes a team of one, numbered by its player index. Starting fleets
 * are spread evenly around a circle whose circumference grows with the number of distinct players.
 * Eight team health bars are laid out in a fixed two-row grid, and all spacing values come from
 * the shared FFA rules.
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
using System.Linq;

namespace Garvetix.Modes.MultiPlayer.Versus.FFA
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "FFAVersusMode")]
    class FFAVersusGameModeManager : VersusGameModeManager
    {
        /// <summary>
        /// Holds a value only between construction and FinishInitNewGame, and CreateSimMode reads
        /// it, so the sim mode has to be created before that call. The field is not marked for
        /// serialization, and the reader constructor never sets it.
        /// </summary>
        private FFAVersusInit _init;

        public FFAVersusModeRules Rules => GameApp.Rules.FFAVersusMode;

        public FFAVersusGameModeManager(GameRoot game, FFAVersusInit init)
          : base(game, init)
        {
            if (init == null)
                throw new ArgumentNullException(nameof(init));

            _init = init;
        }

        [GenericConstructor]
        protected FFAVersusGameModeManager(GenericSerialReader reader)
          : base(reader)
        { }

        public override SimModeManager CreateSimMode(SimRoot sim, MapNode mapNode)
            => new FFAVersusSimModeManager(sim, _init);

        public override void FinishInitNewGame()
        {
            base.FinishInitNewGame();
            // After this, CreateSimMode would hand a null init to the sim manager.
            _init = null;
        }

        /// <summary>
        /// The lobby team value matters only when it is -1, which is passed through unchanged. Any
        /// other value is replaced by the player index, so four players get teams 0 to 3.
        /// </summary>
        protected override int GetTeamIndex(MPPlayerInit player, int playerIndex)
        {
            if (player.Team == -1)
                return -1;
            return playerIndex;
        }

        protected override void PositionShips(List<Ship> ships)
        {
            // Counts distinct player indices, not ships. For example, 3 players and
            // CircularDistBetweenPlayers 1000 give a circumference of 3000 and a radius of about
            // 477.5.
            int playerCount = new HashSet<int>(ships.Select(s => s.Metadata.PlayerIndex)).Count;
            float circleLength = playerCount * Rules.CircularDistBetweenPlayers;
            float circleRadius = circleLength / ((float)Math.PI * 2f);

            // Works on a copy because the local function below removes ships as it groups them.
            var remaining = new List<Ship>(ships);
            // Takes the first remaining ship and moves every later ship with the same player index
            // into its group. The index only advances when nothing is removed, so no ship is
            // skipped. The loop below calls this once per distinct player, so remaining is never
            // empty here.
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

            for (int i = 0; i < playerCount; ++i)
            {
                var shipsForPlayer = _GetShipsForOnePlayer();

                // Player i gets i/playerCount of a full turn, so 4 players sit a quarter turn
                // apart.
                var patternRotation = (Angle)((float)Angle.ThreeSixty / playerCount * i);

                // Starts at (-radius, 0) and rotates by the same angle given to the pattern, so
                // each formation is turned along with its place on the circle.
                var pos = new Vector2D(-circleRadius, 0f);
                pos = pos.RotateAroundOrigin((float)patternRotation);

                PositionShipsInPattern(shipsForPlayer,
                    Rules.SpawnPatterns, patternRotation, pos,
                    Rules.DistBetweenShips,
                    out Rect patternRect);
            }
        }

        protected override VersusModeRules GetRules() => Rules;

        protected override float GetPerimeterDistanceFromShips() => Rules.PerimeterDistanceFromShips;

        protected override void CreateModeSpecificGui(GameGui guiRoot)
        {
            base.CreateModeSpecificGui(guiRoot);

            // Always creates eight bars, whatever the player count. Even i fill inverse
            // left-to-right and odd i fill left-to-right. i % 4 picks the column x (-200, 50,
            // -360, 210) and i / 4 picks the row y (10 or 50). For example, i = 6 gives x -360, y
            // 50 and inverse fill.
            for (int i = 0; i < 8; i++)
            {
                var fillMode = i % 2 == 0 ?
                    Halfling.Gui.HorizontalFillMode.InverseLeftToRight
                    : Halfling.Gui.HorizontalFillMode.LeftToRight;

                float teamX;
                switch (i % 4)
                {
                    case 0:
                        teamX = -200;
                        break;
                    case 1:
                        teamX = 50;
                        break;
                    case 2:
                        teamX = -360;
                        break;
                    case 3:
                        teamX = 210;
                        break;
                    default:
                        // Unreachable, because i % 4 is always 0 to 3 for the non-negative i of
                        // this loop.
                        throw new Exception("Internal error.");
                }

                float teamY = 10 + (i / 4) * 40;

                var rect = new Rect(teamX, teamY, 150, 15);
                CreateTeamHealthBar(i, rect, fillMode, guiRoot);
            }
        }
    }
}
