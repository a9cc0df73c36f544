using Halfling.Timing;

namespace Halfling.Scene2D.Networking;

public abstract partial class SceneStateNetworker<TState>
{
    /// <summary>
    /// A received state with the sender's clock when it was sent and ours when it arrived.
    /// </summary>
    private struct TimedState
    {
        public Time TheirTime;
        public Time OurTime;
        public TState State;
    }

    /// <summary>
    /// The latest received states, newest first.
    /// </summary>
    private readonly TimedState[] _bufferedStates = new TimedState[8];
    private int _bufferedStateCount;
    private Time _totalOurTime;
    private Time _totalTheirTime;
    private TState _remoteState = default!;
    private bool _wasExtrapolating;

    protected SceneStateNetworker(Halfling.Network.MessengerID ownerID, int? objectIndex, bool registerRpcs = true)
        : base(ownerID, objectIndex, registerRpcs)
    {
    }

    /// <summary>
    /// How far behind the sender's estimated clock the remote state is shown, so that there are
    /// usually received states on both sides of the time shown.
    /// </summary>
    public Time InterpolationDelay { get; set; } = Time.FromSeconds(0.1);

    /// <summary>
    /// The longest time past the newest received state that it is projected forward.
    /// </summary>
    public Time ExtrapolationLimit { get; set; } = Time.FromSeconds(0.25);

    /// <summary>
    /// How quickly the local state is pulled to the remote state (the smoothing time of the
    /// correction, in seconds).
    /// </summary>
    public float CorrectionFactor { get; set; } = 0.1f;

    /// <summary>
    /// Applies a state to the local object.
    /// </summary>
    protected abstract void SetCurrentState(TState state);

    /// <summary>
    /// The change from one state to another (newState minus oldState), used as the rate to
    /// reconcile toward the remote state.
    /// </summary>
    protected abstract TState DiffStates(TState newState, TState oldState);
}
