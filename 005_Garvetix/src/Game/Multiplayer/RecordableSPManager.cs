/*
 * Single-player net manager that still sends every player action through the networked input path,
 * so that games can be recorded. Update stores the frame's adjusted delta time, and
 * AdvanceNetworkTime spends it, moving network time forward but never past the next input-tick
 * boundary. On reaching that boundary it runs a tick: it executes the queued inputs, steps the
 * sim, completes pending signal waits and wakes tick-count waiters. When a recording stream
 * exists, the tick also writes its inputs, signals and an integrity hash to it. EnqueueInput
 * applies an input's local effect at once and defers its real execution to the next tick.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Garvetix.Modes;
using Garvetix.Simulation;
using Halfling;
using Halfling.Async;
using Halfling.Network;
using Halfling.Pooling;
using Halfling.Serialization;
using Halfling.Serialization.Base;
using Halfling.Serialization.Binary;
using Halfling.Timing;

namespace Garvetix.Game.Multiplayer
{
    internal sealed class RecordableSPManager : NetManager
    {
        private readonly BinarySerializer _serializer;
        private readonly Queue<MPInput> _queuedInputs = new Queue<MPInput>();
        /// <summary>
        /// Holds one completion source per signal, shared by every wait on that signal; all of them
        /// are completed and cleared at the next input tick.
        /// </summary>
        private readonly Dictionary<MPSignals, TaskCompletionSource> _signalCompletionSources = new Dictionary<MPSignals, TaskCompletionSource>();
        /// <summary>
        /// Counters that UntilTick and UntilAfterTick wait on. The first rises before a tick's
        /// inputs run, and the second rises after the sim step and the signals.
        /// </summary>
        private readonly UntilValueTaskQueue<int> _tickTasks = new UntilValueTaskQueue<int>();
        private readonly UntilValueTaskQueue<int> _afterTickTasks = new UntilValueTaskQueue<int>();
        private readonly UntilValueTaskQueue<Time> _networkTimeTasks = new UntilValueTaskQueue<Time>();
        /// <summary>
        /// Frame time not yet turned into network time. AdvanceNetworkTime subtracts what it uses,
        /// and the next Update overwrites any remainder.
        /// </summary>
        private Time _realDeltaTime;
        private Time _networkTime;
        private int _curInputTick;
        private int _lastIntegrityHash;

        public NetworkRules Rules => GameApp.Rules.Simulation.Network;

        public override Time NetworkTime => _networkTime;

        public override Time TimeSinceInputTick
        {
            get
            {
                // Example: at 10 input ticks per second, tick 3 began at 0.3 s, so a network time
                // of 0.35 s gives 0.05 s.
                Time inputTickTime = (Time)((double)_curInputTick / (double)Rules.InputTicksPerSecond);
                return _networkTime - inputTickTime;
            }
        }

        public override Time TimeSinceLastProcessedInput => TimeSinceInputTick;

        public override Time InputTickInterval => (Time)(1f / Rules.InputTicksPerSecond);
        public int NetworkInputTick => _curInputTick;
        public override MessengerID LocalPlayerID => MessengerID.Zero;
        public override bool AlwaysUpdate => false;
        public override bool AllowNewGame => true;
        public override bool AllowLoadGame => true;
        public override bool AllowQuitToDesktop => true;
        public override bool AllowAbortGame => false;
        public override string QuitGameText => Localization.Strings.GetText("GameMenu/ConfirmQuit") + Localization.Strings.FormatText("GameMenu/ConfirmEndFmt", new object[1] { Game.GetLastSaveText() });
        public override bool AllowAutoPause => true;
        public override bool RequiresNetworkedInputs => true;
        public override bool ShowPlayerBoard => false;
        public override bool IsHost => true;
        public override bool IsMultiplayer => false;
        public override bool ShowTutorials => true;
        public override int LastIntegrityHash => _lastIntegrityHash;
        public override bool IsViewingReplay => false;

        public RecordableSPManager(GameRoot game)
            : base(game, recordDebugIntegrity: false)
        {
            _serializer = CreateSerializer();
        }

        public override void OnGameCreated(GameInit init)
        {
            base.OnGameCreated(init);
            SetupRecording(init);
        }

        public override void Update()
        {
            _realDeltaTime = GetTargetAdjustedDeltaTime();
        }

        public override bool AdvanceNetworkTime(out bool isInputTick)
        {
            double nextInputTickTime = (double)(_curInputTick + 1) / (double)Rules.InputTicksPerSecond;
            // Network time is held at the largest double below the next tick time, so reaching
            // that value means the tick is due. Example: at 10 ticks/s on tick 0, time is capped
            // just under 0.1 s, and the next call sees the cap and moves to tick 1.
            if (_networkTime >= (Time)Mathx.BitDecrement(nextInputTickTime))
            {
                _curInputTick++;
                nextInputTickTime = (double)(_curInputTick + 1) / (double)Rules.InputTicksPerSecond;
                _tickTasks.Value++;
                _networkTimeTasks.Value = _networkTime;
                BaseMPManager.InputTick inputTick = null;
                while (_queuedInputs.Count > 0)
                {
                    using MPInput input = _queuedInputs.Dequeue();
                    if (!Game.Mode.AllowMPInput(input, Game.LocalPlayerIndex, LocalPlayerID))
                    {
                        continue;
                    }
                    input.Execute(Game, Game.LocalPlayerIndex, LocalPlayerID);
                    if (_recording != null)
                    {
                        // The tick record is created only when an executed input has to be
                        // written, so a tick with no executed inputs writes no input record.
                        if (inputTick == null)
                        {
                            inputTick = BaseMPManager.InputTick.Alloc(0UL, default(MessengerID), _curInputTick, _curInputTick);
                        }
                        using TempMemoryStream stream = TempMemoryStream.Alloc();
                        _serializer.Write(stream.Writer, input, typeof(MPInput));
                        inputTick.Inputs.Add(((MemoryStream)stream).ToArray());
                    }
                }
                if (inputTick != null)
                {
                    // Each record begins with a tag byte: 0 before a serialized input tick, 2
                    // before a tick number and a signal, and 3 before a tick number and an
                    // integrity hash.
                    _recording.Write((byte)0);
                    _serializer.Write(_recording, inputTick);
                    _recording.Flush();
                    inputTick.Release();
                    inputTick = null;
                }
                // The sim runs its queued work only after every input for this tick has been
                // executed.
                Sim.ExecuteQueued(true, true);
                if (_signalCompletionSources.Count > 0)
                {
                    foreach (var (signal, completionSource) in _signalCompletionSources)
                    {
                        completionSource.SetResult();
                        if (_recording != null)
                        {
                            _recording.Write((byte)2);
                            _serializer.Write(_recording, _curInputTick);
                            _serializer.Write(_recording, signal);
                            _recording.Flush();
                        }
                    }
                    _signalCompletionSources.Clear();
                }
                _afterTickTasks.Value++;
                if (_recording != null)
                {
                    // The hash is computed only while recording; otherwise LastIntegrityHash keeps
                    // its previous value.
                    IntegrityHash integrityHash = IntegrityHash.Alloc(Sim.Tick, NetworkInputTick, IntegrityHashPhase.TickStart);
                    Game.GetIntegrityHash(integrityHash);
                    _lastIntegrityHash = integrityHash.Hash;
                    _recording.Write((byte)3);
                    _recording.Write(_curInputTick);
                    _recording.Write(integrityHash.Hash);
                    _recording.Flush();
                }
                isInputTick = true;
            }
            else
            {
                isInputTick = false;
            }
            // Time then advances by the remaining delta, clamped just below the following tick
            // boundary. The method returns true if time moved or a tick ran, and false once the
            // delta is spent and no tick ran.
            double maxNetworkTime = Mathx.BitDecrement(nextInputTickTime);
            double newNetworkTime = Mathx.Min((double)(_networkTime + _realDeltaTime), maxNetworkTime);
            if ((Time)newNetworkTime > _networkTime)
            {
                _realDeltaTime -= (Time)newNetworkTime - _networkTime;
                _networkTime = (Time)newNetworkTime;
                return true;
            }
            return isInputTick;
        }

        public override void EnqueueInput(MPInput input)
        {
            if (input == null)
            {
                throw new ArgumentNullException("input");
            }
            // Empty inputs and inputs the mode disallows are dropped at once. The rest get their
            // local effect now and their Execute at the next input tick.
            if (!input.IsEmpty && Game.Mode.AllowMPInput(input, Game.LocalPlayerIndex, LocalPlayerID))
            {
                input.ExecuteLocalImmediate(Game);
                _queuedInputs.Enqueue(input);
            }
        }

        public override ValueTask UntilSignalled(MPSignals signal)
        {
            if (!_signalCompletionSources.TryGetValue(signal, out var value))
            {
                _signalCompletionSources.Add(signal, value = new TaskCompletionSource());
            }
            // A signal input is queued as well, and the returned task completes at the next input
            // tick, when every pending signal source is set.
            EnqueueInput(new BaseMPManager.MPSignalInput(signal));
            return new ValueTask(value.Task);
        }

        public override Task UntilTick(int count = 1)
        {
            return _tickTasks.UntilDelta(count);
        }

        public override Task UntilAfterTick(int count = 1)
        {
            return _afterTickTasks.UntilDelta(count);
        }

        public override Task UntilNetworkTimeElapsed(Time time)
        {
            return _networkTimeTasks.UntilDelta(time);
        }

        public override bool IsPlayerHost(MessengerID playerID)
        {
            return true;
        }

        protected override void CheckGameSyncImpl(IntegrityHashPhase phase, int bucket, bool isDebug)
        {
        }
    }
}
