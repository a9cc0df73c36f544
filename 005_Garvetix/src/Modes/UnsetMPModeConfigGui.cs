/*
 * A multiplayer mode config with no options: it allows up to 8 players and AI players, but gives
 * each player team 0 and no ships, lets no one change team or get ready, and throws when asked to
 * create the game.
 */
using Garvetix.Game.Multiplayer;
using Garvetix.Ships;
using Halfling;
using Halfling.Gui;
using System;
using System.Collections.Generic;
using Halfling.Graphics;

namespace Garvetix.Modes
{
	/// <summary>
	/// Not necessarily a *false* configuration, just a quick way to implement a mode with no configuration options.
	/// </summary>
	internal class UnsetMPModeConfigGui : MPModeConfigGui
	{
		/// <summary>
		/// Reading the icon throws NotSupportedException, so code listing modes must not ask this
		/// config for it.
		/// </summary>
		public override ISprite Icon => throw new NotSupportedException();

		public override int MaxPlayers => 8;

		public override bool AllowAIPlayers => true;

		public UnsetMPModeConfigGui(IGameInfo gameInfo) : base(gameInfo) { }

		/// <summary>
		/// With CanPlayerJoinTeam always false and IsCurrentTeamValid always true, team 0 stays
		/// every player's valid team.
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
		/// Any ship value from 0 to int.MaxValue counts as in range.
		/// </summary>
		public override Range<int> GetShipValueRange(IPlayerInfo player, int shipIndex)
		{
			return new Range<int>(0, int.MaxValue);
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
		public override bool CanPlayerReady(IPlayerInfo player)
		{
			return false;
		}

		public override MPGameInit CreateMPGameInit(List<MPPlayerInit> players, ulong randSeed)
		{
			throw new NotSupportedException();
		}
	}
}
