/*
 * Runs a game with no network. EnqueueInput applies each input locally and queues it, and the next
 * Update executes it. Update advances network time by the target-adjusted delta, executes queued
 * inputs as the local player, and runs queued simulation work. It then counts one input tick and
 * completes any UntilTick waiters that are due. AdvanceNetworkTime reports one input tick per
 * Update, and CheckGameSync does nothing.
 */
using Garvetix.Input;
using Halfling;
using Halfling.Network;
using Halfling.Timing;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Garvetix.Game.Multiplayer
{
    internal sealed class SPManager : NetManager
    {
        public override Time NetworkTime => _networkTime;
        public override Time TimeSinceInputTick => Time.Zero;
        public override Time InputTickInterval => _networkDeltaTime;
        public override MessengerID LocalPlayerID => MessengerID.Zero;
        public override bool AlwaysUpdate => false;
        public override bool AllowLoadNewGame => true;
        public override bool AllowQuitToDesktop => true;
        public override bool AllowAbortGame => false;
        public override string QuitGameText => Localization.Strings.GetText("GameMenu/ConfirmQuit");
        public override bool AllowAutoPause => true;
        public override bool RequiresNetworkedInputs => false;
        public override bool ShowPlayerBoard => false;
        public override bool IsHost => true;
        public override bool ShowTutorials => true;
        public override int LastIntegrityHash => throw new NotSupportedException();

        /// <summary>
        /// Holds inputs that EnqueueInput has already applied locally and that wait for Execute in
        /// Update.
        /// </summary>
        private readonly Queue<MPInput> _queuedInputs = new Queue<MPInput>();
        private Time _networkTime;
        private Time _networkDeltaTime;
        /// <summary>
        /// Update clears this flag and AdvanceNetworkTime sets it, so AdvanceNetworkTime returns
        /// true once per Update.
        /// </summary>
        private bool _doneTick;
        /// <summary>
        /// The network time at which the latest queued input ran; TimeSinceLastProcessedInput is
        /// measured from it.
        /// </summary>
        private Time _lastProcessedInputTime;
        private int _tickCount;
        /// <summary>
        /// Each waiter holds the absolute tick count at which its task completes.
        /// </summary>
        private readonly List<(int Tick, TaskCompletionSource Source)> _tickWaiters = new List<(int, TaskCompletionSource)>();

        public override Time TimeSinceLastProcessedInput => _networkTime - _lastProcessedInputTime;

        public SPManager(GameRoot game)
            : base(game, false)
        {
        }

        /// <summary>
        /// The single-player <see cref="NetManagerFactory"/>.
        /// </summary>
        public static SPManager Create(GameRoot game) => new SPManager(game);

        public override void Update()
        {
            // Example: if the delta is 1/60 s, three Updates bring NetworkTime to 0.05 s.
            _networkDeltaTime = GetTargetAdjustedDeltaTime();
            _networkTime += _networkDeltaTime;

            while (_queuedInputs.Count > 0)
            {
                MPInput input = _queuedInputs.Dequeue();
                input.Execute(Game, Game.LocalPlayerIndex, Game.NetManager.LocalPlayerID);
                // Each input is disposed right after it executes, so an input must not be reused
                // once it has been enqueued.
                input.Dispose();
                _lastProcessedInputTime = _networkTime;
            }

            // Queued simulation work runs after this tick's inputs, so it sees their effects.
            Sim.ExecuteQueued();
            _doneTick = false;

            // Each Update is one input tick; waiters whose tick has come complete after the
            // tick's inputs and sim work.
            _tickCount++;
            // Walking backwards lets RemoveAt drop finished waiters without skipping the entry
            // that follows.
            for (int i = _tickWaiters.Count - 1; i >= 0; i--)
            {
                if (_tickWaiters[i].Tick <= _tickCount)
                {
                    var source = _tickWaiters[i].Source;
                    _tickWaiters.RemoveAt(i);
                    source.SetResult();
                }
            }
        }

        /// <summary>
        /// Example: after an Update, three calls return true, false, false, and only the first sets
        /// isInputTick.
        /// </summary>
        public override bool AdvanceNetworkTime(out bool isInputTick)
        {
            if (!_doneTick)
            {
                _doneTick = true;
                isInputTick = true;
                return true;
            }
            isInputTick = false;
            return false;
        }

        public override void EnqueueInput(MPInput input)
        {
            if (input == null)
                throw new ArgumentNullException(nameof(input));

            // Empty or disallowed inputs are dropped without notice. Accepted inputs get their
            // local phase now and their Execute on the next Update.
            if (!input.IsEmpty && Game.Mode.AllowMPInput(input, Game.LocalPlayerIndex, LocalPlayerID))
            {
                input.ExecuteLocalImmediate(Game);
                _queuedInputs.Enqueue(input);
            }
        }

        public override void CheckGameSync(IntegrityHashPhase phase, int bucket) { }

        /// <summary>
        /// The local player is the only player, and the host.
        /// </summary>
        public override bool IsPlayerHost(MessengerID playerID) => playerID == LocalPlayerID;

        public override Task UntilTick(int count = 1)
        {
            // A count of zero or less completes at once. Example: at tick 5, UntilTick(2)
            // registers tick 7 and completes during the second Update after the call.
            if (count <= 0)
                return Task.CompletedTask;
            var source = new TaskCompletionSource();
            _tickWaiters.Add((_tickCount + count, source));
            return source.Task;
        }

        /// <summary>
        /// The loaded game replaces this one on the director's stack; a failed load leaves this
        /// game running.
        /// </summary>
        public override async void LoadGame(string filepath)
        {
            // The factory lambda gives the loaded game its own SPManager.
            GameRoot newGame = await GameRoot.TryLoadAsync(filepath, game => new SPManager(game), true, true, true);
            if (newGame != null)
            {
                App.Director.PopStatesUntil(Game, true);
                App.Director.PushState(newGame);
                App.Clock.ResetThisFrameElapsedTime();
            }
        }
    }
}
