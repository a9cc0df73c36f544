using Garvetix.Game.Multiplayer;
using Garvetix.Gui.Multiplayer;
using Garvetix.Multiplayer;
using Halfling;
using Halfling.Network;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Garvetix.Game
{
	/// <summary>
	/// Brings the players of a multiplayer game that went out of sync back together: the host
	/// saves its game and sends it to every client over the resync channel; each client loads
	/// it, answers, and runs the loaded game from then on; once all have answered, the host
	/// loads the same save too. Every machine then starts from the host's state.
	/// </summary>
	internal static class GameResyncFlow
	{
		/// <summary>
		/// The host's side. Completes with the resynced game, or null when no client is left to
		/// resync with.
		/// </summary>
		public static async Task<GameRoot> StartHostResyncFlow(ConnectionSet<RemoteConnection> connections, ILobbyProvider lobbyProvider,
			IChannel channel, GameRoot game, GameSetupScreen gameSetupScreen)
		{
			if (connections == null) throw new ArgumentNullException(nameof(connections));
			if (channel == null) throw new ArgumentNullException(nameof(channel));
			if (game == null) throw new ArgumentNullException(nameof(game));
			var mp = (BaseMPManager)game.NetManager;

			// Player indices are kept, so every player gets the same slot in the resynced game.
			var setupInfo = new MPNetworkSetupInfo(mp.HasTeams);
			foreach (var player in mp.Players)
			{
				setupInfo.Players.Add(new MPNetworkPlayerSetupInfo(player.PlayerID, player.PlayerIndex, player.Name,
					mp.IsPlayerHost(player.PlayerID), player.HasLeftGame));
			}

			byte[] saveData;
			using (var stream = new MemoryStream())
			{
				game.SaveTo(stream, out _, force: true);
				saveData = stream.ToArray();
			}

			var pending = new HashSet<MessengerID>(connections.Select(c => c.TargetID));
			var allLoaded = new TaskCompletionSource<bool>();

			void OnAnswer(object sender, MessageReceivedEventArgs e)
			{
				if (e.Message.SenderID is { } id && pending.Remove(id) && pending.Count == 0)
					allLoaded.TrySetResult(true);
			}

			void OnConnectionRemoved(object sender, ConnectionClosedEventArgs<RemoteConnection> e)
			{
				pending.Remove(e.Connection.TargetID);
				if (pending.Count == 0)
					allLoaded.TrySetResult(connections.Count > 0);
			}

			channel.MessageReceived += OnAnswer;
			connections.ConnectionRemoved += OnConnectionRemoved;
			try
			{
				using (var message = MessageData.Alloc())
				{
					var writer = message.GetWriter(true);
					GameApp.BinarySerializer.Write(writer, setupInfo);
					writer.Write(saveData.Length);
					writer.Write(saveData);
					channel.SendMessage(message, TransmitMode.Reliable);
				}
				if (pending.Count == 0 || !await allLoaded.Task)
					return null;
			}
			finally
			{
				channel.MessageReceived -= OnAnswer;
				connections.ConnectionRemoved -= OnConnectionRemoved;
			}

			using (var stream = new MemoryStream(saveData))
			{
				return GameRoot.Load(stream, newGame => new MPHostManager(gameSetupScreen, lobbyProvider, newGame, connections, null, setupInfo, true));
			}
		}

		/// <summary>
		/// A client's side. Completes with the resynced game, or null when the host went away
		/// before sending it.
		/// </summary>
		public static async Task<GameRoot> StartClientResyncFlow(ConnectionSet<RemoteConnection> connections, IChannel channel,
			GameRoot game, GameSetupScreen gameSetupScreen)
		{
			if (connections == null) throw new ArgumentNullException(nameof(connections));
			if (channel == null) throw new ArgumentNullException(nameof(channel));
			if (game == null) throw new ArgumentNullException(nameof(game));

			var received = new TaskCompletionSource<(MPNetworkSetupInfo SetupInfo, byte[] SaveData)?>();

			void OnGameReceived(object sender, MessageReceivedEventArgs e)
			{
				var reader = e.Message.Data.GetReader();
				var setupInfo = GameApp.BinarySerializer.Read<MPNetworkSetupInfo>(reader);
				int length = reader.ReadInt32();
				received.TrySetResult((setupInfo, reader.ReadBytes(length)));
			}

			void OnConnectionRemoved(object sender, ConnectionClosedEventArgs<RemoteConnection> e)
			{
				if (connections.Count == 0)
					received.TrySetResult(null);
			}

			channel.MessageReceived += OnGameReceived;
			connections.ConnectionRemoved += OnConnectionRemoved;
			(MPNetworkSetupInfo SetupInfo, byte[] SaveData)? result;
			try
			{
				result = await received.Task;
			}
			finally
			{
				channel.MessageReceived -= OnGameReceived;
				connections.ConnectionRemoved -= OnConnectionRemoved;
			}
			if (result is not { } resync)
				return null;

			GameRoot resyncedGame;
			using (var stream = new MemoryStream(resync.SaveData))
			{
				resyncedGame = GameRoot.Load(stream, newGame => new MPClientManager(gameSetupScreen, newGame, connections, null, resync.SetupInfo, true));
			}

			// An empty answer tells the host this client has loaded.
			using (var answer = MessageData.Alloc())
			{
				channel.SendMessage(answer, TransmitMode.Reliable);
			}
			return resyncedGame;
		}
	}
}
