/*
 * Runs the hosting side of a networked game. On each tick it recomputes the input delay from peer
 * latencies and bundles it with the queued integrity hashes and one latency per player. It sends
 * that bundle reliably to clients and applies the same object locally through OnHostUpdate.
 * CheckGameSync fills the hash queue that OnTick drains and clears. While the game state is
 * pushed, the lobby provider is enabled and its advertised time remaining is refreshed every ten
 * seconds until OnGamePopped nulls the lobby info.
 */
using System;
using System.Collections.Generic;
using Garvetix.Gui.Multiplayer;
using Garvetix.Localization;
using Garvetix.Modes;
using Garvetix.Multiplayer;
using Garvetix.Simulation;
using Halfling;
using Halfling.Network;
using Halfling.Network.Rpc;
using Halfling.Pooling;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Game.Multiplayer
{
	internal class MPHostManager : BaseMPManager
	{
		/// <summary>
		/// Outbound only: the host writes updates on it, and any inbound message on it throws.
		/// </summary>
		private readonly SerializedChannel<HostUpdate> _hostUpdateChannel;

		/// <summary>
		/// Recomputed on every tick and handed to the base class through GetInputTickDelay.
		/// </summary>
		private int _inputTickDelay;

		private int _lastIntegrityHash;
		private readonly ILobbyProvider _lobbyProvider;
		private LobbyGameInfo _lobbyGameInfo;

		public override bool AllowAbortGame => true;

		public override string QuitGameText => Strings.GetText("GameMenu/ConfirmQuitHost");

		public override bool IsHost => true;

		public override int LastIntegrityHash => _lastIntegrityHash;
		/// <summary>
		/// Hashes gathered since the last tick, so all of one tick's hashes travel in the same
		/// HostUpdate.
		/// </summary>
		private readonly List<IntegrityHash> _queuedIntegrityHashes = new List<IntegrityHash>();

		public MPHostManager(GameSetupScreen gameSetupScreen, ILobbyProvider lobbyProvider, GameRoot game, ConnectionSet<RemoteConnection> connections, MPGameInit initForRecording, MPNetworkSetupInfo setupInfo, bool isResync)
			: base(gameSetupScreen, game, connections, initForRecording, setupInfo, true, isResync)
		{
			_inputTickDelay = Rules.MinInputTickDelay;
			// Channel 1 of the shared splitter carries host updates; ResyncGame uses channel 8.
			_hostUpdateChannel = new SerializedChannel<HostUpdate>(_splitter.OpenChannel(1), _serializer);
			// Only the host ever sends HostUpdate, so one arriving here means a peer broke
			// protocol.
			_hostUpdateChannel.MessageReceived += delegate
			{
				throw new InvalidOperationException("Received HostUpdate message from a client!");
			};
			_lobbyProvider = lobbyProvider;
		}

		/// <summary>
		/// Clients are told first, then the host's own server-side handler runs, each with its own
		/// show-message flag.
		/// </summary>
		public void ReturnToGameSetupScreen(bool showMessageOnHost = false, bool showMessageOnClient = false)
		{
			_returnToGameSetupRpc.Invoke(showMessageOnClient, RpcReceivers.Clients);
			_returnToGameSetupRpc.Invoke(showMessageOnHost, RpcReceivers.Server);
		}

		public override void Update()
		{
			base.Update();
			// The property pattern skips a null provider as well as a disabled one.
			if (_lobbyProvider is { IsEnabled: true })
			{
				_lobbyProvider.Update();
			}
		}

		public override void CheckGameSync(IntegrityHashPhase phase, int bucket)
		{
			// Tagging the hash with the sim tick, input tick, phase and bucket lets clients
			// compare it against the matching hash of their own.
			var hash = IntegrityHash.Alloc(Sim.Tick, NetworkInputTick, phase, bucket, false, GetHashValidator(Sim.Tick, NetworkInputTick, phase, bucket));
			Game.GetIntegrityHash(hash);
			_lastIntegrityHash = hash.Hash;
			_queuedIntegrityHashes.Add(hash);
		}

		/// <summary>
		/// Unknown IDs are ignored; the close message carries GameEndReason.Kicked so the client
		/// learns why it was dropped.
		/// </summary>
		public void KickPlayer(MessengerID playerID)
		{
			if (!_connections.Contains(playerID))
			{
				return;
			}
			using (var messageData = MessageData.Alloc(0))
			{
				_serializer.Write(messageData.GetWriter(true), GameEndReason.Kicked);
				_connections.CloseConnection(playerID, messageData);
			}
		}

		public override void Abort()
		{
			ReturnToGameSetupScreen(false, true);
		}

		protected override void OnGamePushed(object sender, EventArgs e)
		{
			base.OnGamePushed(sender, e);
			_lobbyGameInfo = _gameSetupScreen.CreateLobbyGameInfo();
			// Converts game time to real time with the confirmed scale, for example 300 s
			// remaining at scale 2 advertises 150 s.
			_lobbyGameInfo.TimeRemaining = (TimeSpan?)(Sim.Mode.TimeRemaining / (Time)Sim.ClockScale.Confirmed);
			_lobbyProvider.Enable(LobbySubscriptions.Chat, null, _lobbyGameInfo);
			// Not awaited, so it runs alongside the game until _lobbyGameInfo is cleared.
			LobbyInfoRefreshLoop();
		}

		protected override void OnGamePopped(object sender, EventArgs e)
		{
			_lobbyProvider.DisableAndClear(true);
			_lobbyGameInfo = null;
			base.OnGamePopped(sender, e);
		}

		private async void LobbyInfoRefreshLoop()
		{
		    await App.Clock.UntilElapsed((Time)10f);
		    // Checked after each ten-second wait, so the loop ends within one interval of
		    // OnGamePopped.
		    while (_lobbyGameInfo != null)
			{
				var remaining = (TimeSpan?)(Sim.Mode.TimeRemaining / (Time)Sim.ClockScale.Confirmed);
				// Pushes to the lobby only when the value changed.
				if (remaining != _lobbyGameInfo.TimeRemaining)
				{
					_lobbyGameInfo.TimeRemaining = remaining;
					_lobbyProvider.SetLocalLobbyGameInfo(_lobbyGameInfo);
				}
				await App.Clock.UntilElapsed((Time)10f);
			}
		}

		protected override void OnTick(int tick)
		{
			_inputTickDelay = CalculateInputTickDelay();

			using (var hostUpdate = HostUpdate.Alloc(_inputTickDelay))
			{
				hostUpdate.IntegrityHashes.AddRange(_queuedIntegrityHashes);

				foreach (var conn in _connections)
				{
					hostUpdate.PlayerLatencies.Add(conn.TargetID, conn.Latency);
				}
				// The host has no network hop to itself, so its latency is zero.
				hostUpdate.PlayerLatencies.Add(LocalPlayerID, Time.Zero);

				_hostUpdateChannel.SendMessage(hostUpdate, TransmitMode.Reliable);

				// The same update the clients receive is applied here, before the using block
				// disposes it.
				OnHostUpdate(hostUpdate);
			}
			// Cleared only after sending, so each hash goes out exactly once.
			_queuedIntegrityHashes.Clear();
		}

		private int CalculateInputTickDelay()
		{
			using (var srtLatencies = TempList<Time>.Alloc())
			{
				//Calculate player latency based loosely on https://en.wikipedia.org/wiki/Packet_error_rate
				//Create a sorted list of player latencies, weighted by their message loss rate
				foreach (var conn in _connections)
				{
					// Lossy links count as slower: 100 ms with 20% loss weighs as 100 / 0.8 = 125
					// ms.
					var lossWeightedLatency = conn.Latency / (1 - conn.CurrentUnreliableMessageLossRate);

					int idx = srtLatencies.BinarySearch(lossWeightedLatency);
					// A negative result is the complement of the insertion point, so the list
					// stays ascending.
					if (idx < 0) { idx = ~idx; }
					srtLatencies.Insert(idx, lossWeightedLatency);
				}

				Time delay = Time.Zero;
				// Only the two largest weighted latencies are summed, which roughly approximates
				// a relay between the two slowest peers. With no connections the delay is
				// zero, and the clamp raises it to the minimum.
				for (int i = srtLatencies.Count - 1; i >= 0 && i >= srtLatencies.Count - 2; i--)
				{
					delay += srtLatencies[i];
				}

				Time delayScaled = (delay * Rules.InputTickDelayLatencyFactor);
				// For example, weighted latencies of 125 and 80 ms sum to 0.205 s; with a factor
				// of 1 and 20 ticks per second, ceil(4.1) gives 5 ticks before clamping.
				int inputDelay = (int)Mathx.Ceiling(delayScaled * Rules.InputTicksPerSecond);

				return Mathx.Clamp(inputDelay, Rules.MinInputTickDelay, Rules.MaxInputTickDelay);
			}
		}

		protected override bool ValidateSendingPlayer(MessengerID fromID, MessengerID playerID)
		{
			// A sender may only submit inputs for its own player.
			return fromID == playerID;
		}

		protected override int GetInputTickDelay()
		{
			return _inputTickDelay;
		}

		protected override void ForwardInputTick(InputTick it, MessengerID senderID, SerializedChannel<InputTick> channel)
		{
			// The sender already holds its own input, so it is excluded.
			channel.SendMessage(it, TransmitMode.Reliable, predicate: cid => cid != senderID); //Forward to everybody but the Player who sent the message
		}

		protected override void OnConnectionClosed(GameEndReason reason, MessengerID connectionID)
		{
			// Any reason without a mapping throws, so new end reasons must be added here.
			var playerLeaveCause = reason switch
			{
				GameEndReason.Deliberate => PlayerLeaveCause.Left,
				GameEndReason.Kicked => PlayerLeaveCause.Kicked,
				GameEndReason.ConnectionLost => PlayerLeaveCause.Disconnected,
				_ => throw new ArgumentOutOfRangeException(nameof(reason), reason, null),
			};
			_onPlayerLeftRpc.Invoke(connectionID, playerLeaveCause, default);
		}

		protected override async void ResyncGame()
		{
			var resyncChannel = _splitter.OpenChannel(8);
			var resyncedGame = await GameResyncFlow.StartHostResyncFlow(_connections, _lobbyProvider, resyncChannel, Game, _gameSetupScreen);
			// The channel is closed whether or not the resync produced a game.
			resyncChannel.Close();
			if (resyncedGame is null)
			{
				// A null result leaves the current game running.
				return;
			}
			// The current game ends with the Resyncing reason before the resynced state is pushed.
			EndGame(GameEndReason.Resyncing, false);
			App.Director.PushState(resyncedGame);
		}
	}
}
