using Garvetix.Game.Multiplayer;
using Garvetix.Gui.Multiplayer;
using Garvetix.Multiplayer;
using Halfling;
using Halfling.Network;
using Halfling.Serialization;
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
			// Player indices are kept, so every player gets the same slot in the resynced game.
			var setupInfo = ((BaseMPManager)game.NetManager).CreateMPSetupInfo();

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
				byte[] bytes;
				using (var stream = new MemoryStream())
				{
					var writer = new BinaryWriter(stream);
					GameApp.BinarySerializer.Write(writer, setupInfo);
					writer.Write(saveData.Length);
					writer.Write(saveData);
					bytes = stream.ToArray();
				}
				// The game goes in pieces that each fit in a message, the last one marked.
				int pieceLength = channel.GetIdealMessageLength(TransmitMode.Reliable) - 1;
				for (int offset = 0; offset < bytes.Length; offset += pieceLength)
				{
					using (var message = MessageData.Alloc())
					{
						var writer = message.GetWriter(true);
						writer.Write(offset + pieceLength >= bytes.Length);
						writer.Write(bytes, offset, Math.Min(pieceLength, bytes.Length - offset));
						channel.SendMessage(message, TransmitMode.Reliable);
					}
				}
				if (pending.Count == 0 || !await allLoaded.Task)
					return null;
			}
			finally
			{
				channel.MessageReceived -= OnAnswer;
				connections.ConnectionRemoved -= OnConnectionRemoved;
			}

			// The game managers need the game's mode, so the game is loaded under a stand-in first.
			var resyncedGame = GameRoot.Load(new MemoryStream(saveData), newGame => new MPTempSetupManager(newGame, true));
			resyncedGame.NetManager = new MPHostManager(gameSetupScreen, lobbyProvider, resyncedGame, connections, null, setupInfo, true);
			resyncedGame.OnResyncedFrom(game);
			return resyncedGame;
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
			var data = new MemoryStream();

			void OnGameReceived(object sender, MessageReceivedEventArgs e)
			{
				var reader = e.Message.Data.GetReader();
				bool last = reader.ReadBoolean();
				reader.BaseStream.CopyTo(data);
				if (!last)
					return;
				data.Position = 0;
				var dataReader = new BinaryReader(data);
				var setupInfo = GameApp.BinarySerializer.Read<MPNetworkSetupInfo>(dataReader);
				received.TrySetResult((setupInfo, dataReader.ReadBytes(dataReader.ReadInt32())));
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

			// The host's game is loaded as this player's: under its own player index, and under a
			// stand-in manager first, since the game managers need the game's mode.
			GameRoot resyncedGame;
			using (var state = SerialState.BeginOperation())
			{
				state.SetCustomObject(GameRoot.OverrideLocalPlayerIndexKey, game.LocalPlayerIndex);
				resyncedGame = GameRoot.Load(new MemoryStream(resync.SaveData), newGame => new MPTempSetupManager(newGame, false));
			}
			resyncedGame.NetManager = new MPClientManager(gameSetupScreen, resyncedGame, connections, null, resync.SetupInfo, true);
			resyncedGame.OnResyncedFrom(game);

			// An empty answer tells the host this client has loaded.
			using (var answer = MessageData.Alloc())
			{
				channel.SendMessage(answer, TransmitMode.Reliable);
			}
			return resyncedGame;
		}
	}
}
