/*
 * Runs the host side of a networked versus match. On every tick it recomputes the input delay from
 * the clients' latencies and broadcasts it, together with the tick number and the game's integrity
 * hash, unreliably on channel 1. It relays each client's input ticks to the other connections and
 * accepts inputs only when the sender's ID equals the player ID. When a connection closes, it
 * either ends the game as out of sync or tells the others that a player left.
 */
using Garvetix.Modes.MPVersus;
using Halfling;
using Halfling.Network;
using Halfling.Network.Rpc;
using Halfling.Pooling;
using Halfling.Timing;
using System;

namespace Garvetix.Game.Multiplayer
{
	class MPServerManager : BaseMPManager
	{
		/// <summary>
		/// This channel only sends; the handler set up in the constructor throws if anything
		/// arrives on it.
		/// </summary>
		readonly SerializedChannel<ServerUpdate> _serverUpdateChannel;

		int _inputTickDelay;

		public MPServerManager(Gui.Multiplayer.GameSetupScreen gameSetupScreen,
			GameRoot game, NetworkMessenger messenger,
			MPVersusInit initForRecording, MPSetupInfo setupInfo
		) : base(gameSetupScreen, game, messenger, initForRecording, setupInfo, true)
		{
			// Starts at the rules' minimum until the first tick recomputes it.
			_inputTickDelay = Rules.MinInputTickDelay;

			_serverUpdateChannel = new SerializedChannel<ServerUpdate>(
				_splitter.OpenChannel(1), _serializer);

			// Only the server produces ServerUpdate, so any incoming one is treated as a fatal
			// error.
			_serverUpdateChannel.MessageReceived += (_, __) =>
			{
				throw new InvalidOperationException("Received ServerUpdate message from a client!");
			};
		}

		#region Public API

		public void ReturnToGameSetupScreen()
		{
			_returnToGameSetupRpc.Invoke(default(RpcReceivers));
		}
		#endregion

		protected override void OnTick(int tick)
		{
			int integrityHash = Game.GetIntegrityHash();

			// Stored so that GetInputTickDelay returns the same value that this tick's update
			// carries.
			_inputTickDelay = CalculateInputTickDelay();

			// The update is disposed as soon as it has been sent.
			using(ServerUpdate serverUpdate = ServerUpdate.Alloc(_inputTickDelay, tick, integrityHash))
			{
				_serverUpdateChannel.SendMessage(serverUpdate, TransmitMode.Unreliable);
			}
		}

		/// <summary>
		/// Delay comes from the two highest adjusted latencies added together, scaled and rounded up
		/// to whole physics ticks, then clamped to the rules' min and max. For example, 0.05 s +
		/// 0.07 s = 0.12 s, times factor 1 and scale 1 at 60 updates per second, gives 7.2, rounded
		/// up to 8 ticks.
		/// </summary>
		int CalculateInputTickDelay()
		{
			using(var latencies = TempList<Time>.Alloc())
			{
				foreach(RemoteConnection conn in Messenger.RemoteConnections)
				{
					// Dividing by (1 - loss rate) inflates latency on lossy links; for example,
					// 0.05 s at 20% loss becomes 0.0625 s.
					var latency = conn.Latency / (1f - conn.CurrentUnreliableMessageLossRate);

					// Insert latency into list sorted ascending
					int index = latencies.BinarySearch(latency);
					if(index < 0)
						index = ~index;
					latencies.Insert(index, latency);
				}

				Time worstLatency = Time.Zero;
				// Sums at most the two largest entries. With one connection only its latency
				// counts; with none the sum stays zero and the clamp yields the minimum delay.
				for(int i = latencies.Count - 1; i >= 0 && i >= latencies.Count - 2; --i)
					worstLatency += latencies[i];

				var delayTime = (Time)(worstLatency
					* Rules.InputTickDelayLatencyFactor * Sim.Clock.ScaleFactor);
				var ticks = (int)Mathx.Ceiling(delayTime * Sim.Rules.PhysicsUpdatesPerSecond);
				return Mathx.Clamp(ticks, Rules.MinInputTickDelay, Rules.MaxInputTickDelay);
			}
		}

		/// <summary>
		/// A client may submit inputs only for its own player.
		/// </summary>
		protected override bool ValidateSendingPlayer(MessengerID fromID, MessengerID playerID)
			=> fromID == playerID;

		protected override int GetInputTickDelay() => _inputTickDelay;

		protected override void ForwardInputTick(InputTick it,
			MessengerID senderID, SerializedChannel<InputTick> channel)
		{
			// The filter leaves out the sender, so its own input is not echoed back to it.
			channel.SendMessage(it, TransmitMode.Unreliable, cid => cid != senderID);
		}

		protected override void OnConnectionClosed(GameEndReason reason,
			MessengerID connectionID)
		{
			// Out-of-sync ends the game for everyone with a message; any other reason only
			// announces the departure.
			if(reason == GameEndReason.OutOfSync)
			{
				EndGame(GameEndReason.OutOfSync, sendMessage: true);
			}
			else
			{
				_onPlayerLeftRpc.Invoke(connectionID, default(RpcReceivers));
			}
		}
	}
}
