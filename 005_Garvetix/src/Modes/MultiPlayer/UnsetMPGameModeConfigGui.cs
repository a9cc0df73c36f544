/*
 * Acts as the mode in force while no game mode has been chosen yet. It allows up to 8 players,
 * permits AI and runs at normal speed, but it denies all ship assignment, ship viewing, team
 * viewing and team joining. It also reports no funds and a limit of zero ships. It cannot supply
 * an icon or a game start payload, and asking for either throws NotSupportedException.
 */
using System;
using System.Collections.Generic;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Halfling.Graphics;

namespace Garvetix.Modes.MultiPlayer
{
    /// <summary>
    /// A game mode GUI class representing "have not yet configured the game mode".
    /// </summary>
    internal class UnsetMPGameModeConfigGui : MPGameModeConfigGui
    {
        public override ISprite Icon => throw new NotSupportedException();
        public override int MaxPlayers => 8;
        public override float GameSpeed => 1;
        public override bool AllowAIPlayers => true;

        public UnsetMPGameModeConfigGui(IGameInfo gameInfo) : base(gameInfo)
        {}


        /// <summary>
        /// Every new player is placed on team 0, which IsCurrentTeamValid accepts because it
        /// approves any team.
        /// </summary>
        public override int GetNewPlayerTeam()
        {
            return 0;
        }

        public override int GetMaxShipsForPlayer(IPlayerInfo player)
        {
            return 0;
        }

        public override bool CanAssignPlayerShips(IPlayerInfo player)
        {
            return false;
        }

        public override bool CanPlayerAssignShips(IPlayerInfo fromPlayer, IPlayerInfo forPlayer)
        {
            return false;
        }

        public override bool CanSeePlayerShips(IPlayerInfo player)
        {
            return false;
        }

        public override int GetPlayerRemainingFunds(IPlayerInfo player)
        {
            return 0;
        }

        /// <summary>
        /// No value cap applies here, and IsShipLegal accepts any ship, although
        /// GetMaxShipsForPlayer reports a limit of zero ships.
        /// </summary>
        public override int GetMaxShipValue(IPlayerInfo player, int shipIndex)
        {
            return int.MaxValue;
        }

        public override bool CanSeeTeam(int team)
        {
            return false;
        }

        public override bool IsCurrentTeamValid(IPlayerInfo player)
        {
            return true;
        }

        public override bool CanPlayerJoinTeam(IPlayerInfo player, int team, bool requestedByHost)
        {
            return false;
        }

        public override bool IsShipLegal(IPlayerInfo player, int shipIndex, Ship ship)
        {
            return true;
        }

        public override MPGameInit CreateMPGameInit(List<MPPlayerInit> players, ulong randSeed)
        {
            throw new NotSupportedException();
        }
    }
}
