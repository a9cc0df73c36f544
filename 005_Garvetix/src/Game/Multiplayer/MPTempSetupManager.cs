/*
 * Serves as the manager for a game that has no network session. Network time stays zero, the local
 * ID comes from the messenger, and the constant flags can be read. Update, input queueing, time
 * advance, sync checks, host queries, tick waits and the menu and timing properties all throw
 * NotSupportedException, so callers may only read the constant flags and IsHost.
 */
using System;
using Halfling;
using Halfling.Network;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Game.Multiplayer
{
	internal class MPTempSetupManager : NetManager
	{
		public override Time NetworkTime => Time.Zero;
		public override Time TimeSinceInputTick => throw new NotSupportedException();
		public override Time InputTickInterval => throw new NotSupportedException();

		public override MessengerID LocalPlayerID => GameApp.Messenger.UniqueID;
		public override bool AlwaysUpdate => true;

		public override bool AllowLoadNewGame => throw new NotSupportedException();
		public override bool AllowAbortGame => throw new NotSupportedException();
		public override bool AllowQuitToDesktop => throw new NotSupportedException();
		public override string QuitGameText => throw new NotSupportedException();
		public override bool AllowAutoPause => throw new NotSupportedException();
		public override bool RequiresNetworkedInputs => true;
		public override bool ShowPlayerBoard => true;
		/// <summary>
		/// Get-only, set once by the constructor.
		/// </summary>
		public override bool IsHost { get; }
		public override bool ShowTutorials => false;
		public override int LastIntegrityHash => throw new NotSupportedException();
		public override Time TimeSinceLastProcessedInput => throw new NotSupportedException();

		/// <summary>
		/// Desync debugging is off, so CheckGameSyncDebug never reaches the throwing CheckGameSync.
		/// </summary>
		public MPTempSetupManager(GameRoot game, bool isHost) : base(game, false)
		{
			IsHost = isHost;
		}

		public override void Update()
		{
			throw new NotSupportedException();
		}

		public override bool AdvanceNetworkTime(out bool isInputTick)
		{
			throw new NotSupportedException();
		}

		public override void EnqueueInput(MPInput input)
		{
			throw new NotSupportedException();
		}

		public override void CheckGameSync(IntegrityHashPhase phase, int bucket)
		{
			throw new NotSupportedException();
		}

		public override bool IsPlayerHost(MessengerID playerID)
		{
			throw new NotSupportedException();
		}

		public override System.Threading.Tasks.Task UntilTick(int count = 1)
		{
			throw new NotSupportedException();
		}
	}
}
