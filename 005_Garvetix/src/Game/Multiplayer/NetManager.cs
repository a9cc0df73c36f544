using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Garvetix.Simulation;
using Halfling;
using Halfling.IO;
using Halfling.Network;
using Halfling.Timing;

namespace Garvetix.Game.Multiplayer
{
	/// <summary>
	/// Base for managers that drive networked or local game time, input and sync checks.
	/// </summary>
	internal abstract class NetManager
	{
		public GameRoot Game { get; }
		public SimRoot Sim => Game.Sim;
		protected readonly bool _enableDesyncDebugging;

		public abstract Time NetworkTime { get; }
		public abstract Time TimeSinceInputTick { get; }
		public abstract Time InputTickInterval { get; }
		public abstract MessengerID LocalPlayerID { get; }
		public abstract bool AlwaysUpdate { get; }

		public abstract bool AllowLoadNewGame { get; }
		public abstract bool AllowAbortGame { get; }
		public abstract bool AllowQuitToDesktop { get; }
		public abstract string QuitGameText { get; }
		public abstract bool AllowAutoPause { get; }
		public abstract bool RequiresNetworkedInputs { get; }
		public abstract bool ShowPlayerBoard { get; }
		public abstract bool IsHost { get; }
		public abstract bool ShowTutorials { get; }
		public abstract int LastIntegrityHash { get; }

		/// <summary>
		/// Network time since an input was last executed, so a game can tell that its players
		/// have been idle.
		/// </summary>
		public abstract Time TimeSinceLastProcessedInput { get; }

		/// <summary>
		/// True while the game is a recording being played back rather than played.
		/// </summary>
		public virtual bool IsViewingReplay => false;

		protected NetManager(GameRoot game, bool enableDesyncDebugging)
		{
			if (game is null)
			{
				throw new ArgumentNullException(nameof(game));
			}
			Game = game;
			_enableDesyncDebugging = enableDesyncDebugging;
		}

		public abstract void Update();
		public abstract bool AdvanceNetworkTime(out bool isInputTick);
		public abstract void EnqueueInput(MPInput input);

		public abstract void CheckGameSync(IntegrityHashPhase phase, int bucket);

		public abstract bool IsPlayerHost(MessengerID playerID);

		/// <summary>
		/// Completes once <paramref name="count"/> more input ticks have run.
		/// </summary>
		public abstract Task UntilTick(int count = 1);

		/// <summary>
		/// Replaces the game with one loaded from <paramref name="filepath"/>, where the manager
		/// allows loading.
		/// </summary>
		public virtual void LoadGame(string filepath)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Integrity checks run here only when desync debugging was enabled at construction.
		/// </summary>
		public void CheckGameSyncDebug(IntegrityHashPhase phase, int bucket)
		{
			if (_enableDesyncDebugging) { CheckGameSync(phase, bucket); }
		}

		[Conditional("DEBUG")] public void SendSyncDebug(string text)
		{
		}

		public virtual string GetDebugText()
		{
			return null;
		}

		public virtual AbsolutePath GetRecordingFile(bool closeFile)
		{
			return null;
		}

		public virtual bool OnEscapePressed()
		{
			return false;
		}

		public virtual void Abort()
		{
			throw new NotSupportedException();
		}

		protected Time GetTargetAdjustedDeltaTime()
		{
			// Full throttle uses one fixed physics step per frame and prints the speed this
			// reaches.
			if (Game?.DebugTools?.FullThrottle == true)
			{
				var deltaTime = (Time)(1f / Sim.Rules.PhysicsUpdatesPerSecond);
				// The achievable speed multiplier is frames per second divided by physics rate
				// times the clock scale.
				var maxScale = App.Director.Fps / Sim.Rules.PhysicsUpdatesPerSecond * Sim.Clock.ScaleFactor;
				App.Dev.Print($"{maxScale:.00}x");
				return deltaTime;
			}

			// A frame slower than the target returns a smaller step (target squared over actual);
			// for example with a 60 fps target, a 1/30 s frame gives 1/120 s, so the game slows
			// down instead of taking large steps.
			var desiredDeltaTime = 1f / (int)Settings.TargetFps;
			if (App.Clock.DeltaTime > desiredDeltaTime)
			{
				return (desiredDeltaTime.Squared() / App.Clock.DeltaTime);
			}
			return App.Clock.DeltaTime;
		}
	}
}
