/*
 * Common view of a multiplayer participant for the game. Team is not stored; it is read live from
 * the game's player state by PlayerIndex.
 */
using System;
using Halfling.Network;
using Halfling.Timing;

namespace Garvetix.Game.Multiplayer
{
	internal abstract class MPPlayer
	{
		protected readonly GameRoot _game;

		public abstract MessengerID PlayerID { get; }
		public abstract int PlayerIndex { get; set; }

		public abstract string Name { get; }
		public int Team => _game.GetPlayerState(PlayerIndex).Team;
		public abstract bool HasLeftGame { get; }

		public abstract Time Latency { get; }
		public abstract bool IsDelayingGame { get; }

		protected MPPlayer(GameRoot game)
		{
			if (game is null)
			{
				throw new ArgumentNullException(nameof(game));
			}
			_game = game;
		}
	}
}
