using System.IO;
using Halfling.Geometry;
using Halfling.Network;
using Halfling.Timing;

namespace Halfling.Scene2D.Networking;

/// <summary>
/// A scene component that sends and receives its serializable state using the <see
/// cref="NetworkingService">NetworkingService</see>. At its most basic level, it implements full dead-reckoning and can
/// be used to represent velocity-independent networked objects.
/// </summary>
/// <typeparam name="TState">The type of the serializable state to synchronize over the network.</typeparam>
public abstract partial class SceneStateNetworker<TState> : NetworkedSceneComponent
{
    /// <summary>
    /// Called by the scene management system when this component and its parent object are marked as active in order
    /// to initialize them. For non-networked
    /// scene components, this should be called AFTER activating all child objects but BEFORE activating all child components.
    /// </summary>
    protected override void OnNetworkedComponentActivated()
    {
        // The buffer and running totals are cleared so samples from an earlier activation do not
        // skew the time averages. The remote state starts equal to the local state, so there is no
        // initial jump.
        _bufferedStateCount = 0;
        _totalOurTime = (Time)0.0f;
        _totalTheirTime = (Time)0.0f;
        _remoteState = GetCurrentState();
    }

    /// <summary>
    /// Called to serialize the serializable state of this networked scene component. The clock time will be written for
    /// network time syncing purposes, then the <see cref="GetCurrentState">current state</see> will be fetched and
    /// written with <see cref="WriteStateTo">WriteState</see>.
    /// </summary>
    /// <param name="writer">A binary writer for writing the byte values representing the state.</param>
    protected override void WriteState(BinaryWriter writer)
    {
        // The sender's clock is written before the state. ReadState reads it in the same order.
        writer.Write((float)RootNode.Messenger.ClockTime);
        WriteStateTo(GetCurrentState(), writer);
    }

    /// <summary>
    /// Called to de-serialize the serializable state of this networked scene component.
    /// </summary>
    /// <param name="reader">A binary reader for reading the byte values representing the state.</param>
    protected override void ReadState(BinaryReader reader)
    {
        // TheirTime is the sender's clock and OurTime is this side's clock on receipt. Initializer
        // members run in order, so the time is read before the state bytes.
        TimedState timedState = new TimedState() {
            TheirTime = (Time)reader.ReadSingle(),
            OurTime = RootNode.Messenger.ClockTime,
            State = ReadStateFrom(reader)
        };
        PushState(ref timedState);
    }

    /// <summary>
    /// Pushes a new state to the queue of received timed states. This queue is used for interpolation purposes.
    /// </summary>
    /// <param name="timedState">The received timed state.</param>
    private void PushState(ref TimedState timedState)
    {
        // When the buffer is full, the oldest entry (at count - 1) is about to be shifted out, so
        // its times leave the running sums first.
        if (_bufferedStateCount >= _bufferedStates.Length)
        {
            int leastDistantIndex = _bufferedStateCount - 1;
            _totalOurTime -= _bufferedStates[leastDistantIndex].OurTime;
            _totalTheirTime -= _bufferedStates[leastDistantIndex].TheirTime;
        }
        // Index 0 is always the newest sample. With length 4 and count 4, the loop runs from i = 3
        // down to 1 and overwrites the oldest. With count 2, it moves 1 to 2 and 0 to 1.
        for (int i = Mathx.Min(_bufferedStateCount, _bufferedStates.Length - 1); i >= 1; i--)
        {
            _bufferedStates[i] = _bufferedStates[i - 1];
        }
        _bufferedStates[0] = timedState;
        _bufferedStateCount = Mathx.Min(_bufferedStateCount + 1, _bufferedStates.Length);
        // Running sums let the average times be found without walking the buffer.
        _totalOurTime += timedState.OurTime;
        _totalTheirTime += timedState.TheirTime;
    }

    /// <summary>
    /// Called to update the local state.
    /// </summary>
    /// <param name="deltaTime">The change in time since the last state update. This value is either the frame rate or
    /// the time-step interval.</param>
    protected virtual void UpdateState(float deltaTime)
    {
        // The owner drives its own state, and with no samples there is nothing to follow. Clearing
        // the buffer here also means a later change of ownership starts from fresh samples.
        if (IsOwned || _bufferedStateCount == 0)
        {
            _bufferedStateCount = 0;
            _totalOurTime = (Time)0.0f;
            _totalTheirTime = (Time)0.0f;
            _remoteState = GetCurrentState();
            return;
        }
        TState currentState = GetCurrentState();
        // The remote state is shown InterpolationDelay behind the estimated sender clock, so there
        // are usually buffered samples on both sides of the target time.
        Time iTime = GetCurrentTheirTime() - InterpolationDelay;
        TState oldRemoteState = _remoteState;
        bool shouldReconcile = true;
        // If the newest sample is still ahead of the target, interpolate. Otherwise the target has
        // passed all samples, so extrapolate from the newest.
        if (_bufferedStates[0].TheirTime > iTime)
        {
            UpdateByInterpolation(iTime, ref currentState);
            // On the first interpolated frame after extrapolating, the change in remote state
            // spans the switch itself, not real motion. It is therefore not used as a
            // reconciliation rate.
            if (_wasExtrapolating)
            {
                _wasExtrapolating = false;
                shouldReconcile = false;
            }
        }
        else
        {
            // Extrapolation is capped. For example, target 2.5, newest 2.3 and limit 0.1 give 0.1
            // rather than 0.2.
            UpdateByExtrapolation((Time)Mathx.Min((float)(iTime - _bufferedStates[0].TheirTime), (float)ExtrapolationLimit));
            _wasExtrapolating = true;
        }
        if (shouldReconcile)
        {
            // The change in remote state since the last update is passed to ReconcileStateTowards
            // as its rate.
            TState stateDifference = DiffStates(_remoteState, oldRemoteState);
            currentState = ReconcileStateTowards(currentState, _remoteState, stateDifference);
        }
        // Final blend toward the remote state. Its weight comes from deltaTime and
        // CorrectionFactor.
        float t = Mathx.SmoothDamp((Time)deltaTime, CorrectionFactor);
        currentState = LerpStates(currentState, _remoteState, t);
        SetCurrentState(currentState);
    }

    /// <summary>
    /// Updates the remote state by interpolation between buffered states.
    /// </summary>
    /// <param name="interpolationTime">The time at which to interpolate.</param>
    /// <param name="curState">The current state that will set to an interpolated state.</param>
    private void UpdateByInterpolation(Time interpolationTime, ref TState curState)
    {
        // The buffer is newest first. The first entry at or before the target is "from" and the
        // next newer one is "to". If none is old enough, the oldest entry is used. For example,
        // with times 1.2, 1.1, 1.0 and target 1.15, from is 1.1, to is 1.2 and t is 0.5.
        for (int i = 0; i < _bufferedStateCount; i++)
        {
            if (_bufferedStates[i].TheirTime <= interpolationTime || i == _bufferedStateCount - 1)
            {
                TimedState fromTimedState = _bufferedStates[i];
                // With only one buffered state, from and to are the same entry.
                TimedState toTimedState = _bufferedStates[Mathx.Max(i - 1, 0)];
                float t = Mathx.InverseLerp((float)fromTimedState.TheirTime, (float)toTimedState.TheirTime, (float)interpolationTime);
                _remoteState = LerpStates(fromTimedState.State, toTimedState.State, t);
                break;
            }
        }
    }

    /// <summary>
    /// Updates the remote state by extrapolation from the most-recently buffered state.
    /// </summary>
    /// <param name="extrapolationTime">The time at which to extrapolate.</param>
    private void UpdateByExtrapolation(Time extrapolationTime)
    {
        if (_bufferedStateCount > 0)
        {
            TimedState latestTimedState = _bufferedStates[0];
            // With one sample, the previous state is the latest itself and the time difference is
            // zero.
            TimedState prevTimedState = _bufferedStateCount > 1 ? _bufferedStates[1] : latestTimedState;
            Time stateTimeDifference = latestTimedState.TheirTime - prevTimedState.TheirTime;
            _remoteState = ExtrapolateState(latestTimedState.State, prevTimedState.State, extrapolationTime, stateTimeDifference);
        }
    }

    /// <summary>
    /// Gets their adjusted last-received local time in seconds since <see cref="NetworkingService.StartServer">
    /// StartServer</see> or <see cref="NetworkingService.StartLocalServer">StartLocalServer</see> was called.
    /// </summary>
    /// <returns>Their adjusted last-received local elapsed seconds since the starting of the server.</returns>
    private Time GetCurrentTheirTime()
    {
        // Only reached with at least one buffered state, because UpdateState returns earlier when
        // the count is zero. Their average time is advanced by our time elapsed since the average
        // receipt. For example, their times 10.0 and 10.1, our times 12.0 and 12.1, and now 12.2
        // give 10.05 + 0.15 = 10.2.
        Time avgTheirTime = _totalTheirTime / (Time)_bufferedStateCount;
        Time avgOurTime = _totalOurTime / (Time)_bufferedStateCount;
        Time timeSinceTimedState = RootNode.Messenger.ClockTime - avgOurTime;
        return avgTheirTime + timeSinceTimedState;
    }

    /// <summary>
    /// Called to retrieve the current serializable state.
    /// </summary>
    /// <returns>The constructed state.</returns>
    protected abstract TState GetCurrentState();

    /// <summary>
    /// Writes the internally stored serializable state in the scene component to a binary writer instance.
    /// </summary>
    /// <param name="state">The state to write.</param>
    /// <param name="writer">The writer to write to.</param>
    protected abstract void WriteStateTo(TState state, BinaryWriter writer);

    /// <summary>
    /// Reads state from a binary reader instance.
    /// </summary>
    /// <param name="reader">The reader to read from.</param>
    /// <returns>The constructed state.</returns>
    protected abstract TState ReadStateFrom(BinaryReader reader);

    /// <summary>
    /// Called to interpolate between two serializable states.
    /// </summary>
    /// <param name="fromState">The initial serializable state to interpolate from.</param>
    /// <param name="toState">The serializable state to interpolate towards.</param>
    /// <param name="t">The interpolation variable in the range [0, 1].</param>
    /// <returns>The new interpolated serializable state.</returns>
    protected abstract TState LerpStates(TState fromState, TState toState, float t);

    /// <summary>
    /// Called to reconcile the current serializable state towards another serializable state.
    /// </summary>
    /// <param name="fromState">The initial serializable state to reconcile from.</param>
    /// <param name="toState">The serializable state to reconcile towards.</param>
    /// <param name="delta">The serializable state with reconciliation factors expressed as derivatives.</param>
    /// <returns>The new reconciled serializable state.</returns>
    protected abstract TState ReconcileStateTowards(TState fromState, TState toState, TState delta);

    /// <summary>
    /// Called to extrapolate from the latest state towards the <paramref name="extrapolationTime">extrapolationTime</paramref>
    /// </summary>
    /// <param name="latestState">The latest received state.</param>
    /// <param name="prevState">The previous received state.</param>
    /// <param name="extrapolationTime">The extrapolation time.</param>
    /// <param name="stateTimeDifference">The difference in time between the latest and previous state.</param>
    protected virtual TState ExtrapolateState(TState latestState, TState prevState, Time extrapolationTime, Time stateTimeDifference)
    {
        // The default holds the latest state without projecting it forward. Derived types may use
        // prevState and stateTimeDifference to extrapolate motion.
        return latestState;
    }
}
