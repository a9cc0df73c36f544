using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Halfling.Windows;

namespace Halfling.Application;

/// <summary>
/// Stacks the application's states and runs the main loop. Each frame: FrameStarting, clock and
/// window, input (top state, then InputEnded), update (top state, states that always update and
/// states in limbo), the main thread's posted work, audio events, draw (then DrawEnded), then the
/// delayed lifecycle hooks of the frame. Game code reaches it as App.Director (or a state's
/// Director); the class has its own name so that Director stays unambiguous in files that import
/// both Halfling.Application and Halfling.App.
/// </summary>
public class AppDirector
{
    private readonly List<AppState> _states = new List<AppState>();
    private readonly List<AppState> _limbo = new List<AppState>();
    private readonly Queue<(AppState State, AppState.StateEvent Event)> _delayedEvents = new Queue<(AppState, AppState.StateEvent)>();
    private readonly Stopwatch _fpsStopwatch = Stopwatch.StartNew();
    private readonly Stopwatch _frameStopwatch = Stopwatch.StartNew();
    private AppState? _devState;
    private long _frame;
    private int _framesSinceFpsUpdate;
    private bool _exitRequested;
    private bool _gcQueued;

    /// <summary>
    /// Raised at the start of every frame, before input.
    /// </summary>
    public event EventHandler? FrameStarting;
    /// <summary>
    /// Raised every frame once the states have handled input.
    /// </summary>
    public event EventHandler? InputEnded;
    /// <summary>
    /// Raised every frame once the states have drawn, while the frame is still being drawn (before
    /// it is shown).
    /// </summary>
    public event EventHandler? DrawEnded;
    /// <summary>
    /// Raised when the user asks to close the application. A handler that sets Cancel keeps it
    /// running; it may call <see cref="Exit"/> later.
    /// </summary>
    public event EventHandler<CancelEventArgs>? ExitRequested;

    /// <summary>
    /// The thread that runs the main loop.
    /// </summary>
    public Thread MainThread { get; private set; }

    /// <summary>
    /// Work posted here runs on the main thread, once per frame after update. The main loop
    /// installs it as the main thread's SynchronizationContext, so awaits on the main thread
    /// resume there.
    /// </summary>
    public QueueingSyncContext SynchronizationContext { get; } = new QueueingSyncContext();

    public DebugMode DebugMode { get; set; }

    /// <summary>
    /// The cursor shown while the top state sets none.
    /// </summary>
    public Cursor? DefaultCursor { get; set; }

    /// <summary>
    /// Frames per second, measured over about the last second.
    /// </summary>
    public float Fps { get; private set; }

    /// <summary>
    /// The stacked states, top first.
    /// </summary>
    public IEnumerable<IAppState> States
    {
        get
        {
            for (int i = _states.Count - 1; i >= 0; i--)
                yield return _states[i];
        }
    }

    /// <summary>
    /// The thread creating the director is taken as the main thread until <see cref="Run"/>.
    /// </summary>
    public AppDirector()
    {
        MainThread = Thread.CurrentThread;
    }

    #region States

    /// <summary>
    /// Pushes a state on top of the stack. The returned Task completes when the state is popped,
    /// at the point <paramref name="mode"/> names.
    /// </summary>
    public Task PushState(IAppState state, PopTaskMode mode = PopTaskMode.None)
    {
        var appState = ToAppState(state);
        if (_states.Contains(appState))
            throw new InvalidOperationException("The state is already on the director's stack.");

        appState.PopMode = mode;
        appState.PopTask = new TaskCompletionSource(mode == PopTaskMode.None
            ? TaskCreationOptions.RunContinuationsAsynchronously
            : TaskCreationOptions.None);
        var task = appState.PopTask.Task;

        var prevTop = PeekState();
        if (prevTop != null)
            Lifecycle(prevTop, AppState.StateEvent.Deactivated, AppState.StateEvent.DeactivatedDelayed);

        // A state pushed again while still in limbo leaves limbo.
        _limbo.Remove(appState);
        _states.Add(appState);
        Lifecycle(appState, AppState.StateEvent.Pushed, AppState.StateEvent.PushedDelayed);
        // A hook above may already have pushed or popped states.
        if (PeekState() == appState)
            Lifecycle(appState, AppState.StateEvent.Activated, AppState.StateEvent.ActivatedDelayed);
        return task;
    }

    /// <summary>
    /// Pops a state, wherever it stands in the stack.
    /// </summary>
    /// <exception cref="InvalidOperationException">The state is not on the stack.</exception>
    public void PopState(IAppState state)
    {
        if (!TryPopState(state))
            throw new InvalidOperationException("The state is not on the director's stack.");
    }

    /// <summary>
    /// Pops a state if it is on the stack; returns false if it is not.
    /// </summary>
    public bool TryPopState(IAppState state)
    {
        var appState = ToAppState(state);
        int index = _states.IndexOf(appState);
        if (index < 0)
            return false;

        var popTask = appState.PopTask;
        appState.PopTask = null;
        if (appState.PopMode == PopTaskMode.Immediate)
            popTask?.TrySetResult();

        bool wasTop = index == _states.Count - 1;
        if (wasTop)
            Lifecycle(appState, AppState.StateEvent.Deactivated, AppState.StateEvent.DeactivatedDelayed);
        _states.Remove(appState);
        appState.DoLifecycle(AppState.StateEvent.Popped);
        _delayedEvents.Enqueue((appState, AppState.StateEvent.PoppedDelayed));
        if (appState.PopMode == PopTaskMode.PoppedDelayed)
            appState.PopTask = popTask;

        if (wasTop)
        {
            var newTop = PeekState();
            if (newTop != null)
                Lifecycle(newTop, AppState.StateEvent.Activated, AppState.StateEvent.ActivatedDelayed);
        }

        switch (appState.PopMode)
        {
            case PopTaskMode.None:
            case PopTaskMode.PopBeforeTaskResume:
                popTask?.TrySetResult();
                break;
            case PopTaskMode.Nowish:
                if (popTask != null)
                    SynchronizationContext.Post(() => popTask.TrySetResult());
                break;
        }
        return true;
    }

    public bool ContainsState(IAppState state)
    {
        return state is AppState appState && _states.Contains(appState);
    }

    /// <summary>
    /// The top state, or null when the stack is empty.
    /// </summary>
    public AppState? PeekState()
    {
        return _states.Count > 0 ? _states[_states.Count - 1] : null;
    }

    /// <summary>
    /// Pops every state, top first, then pushes <paramref name="state"/>.
    /// </summary>
    public Task SetState(IAppState state)
    {
        while (_states.Count > 0)
            PopState(_states[_states.Count - 1]);
        return PushState(state);
    }

    /// <summary>
    /// Replaces the top state with <paramref name="state"/>.
    /// </summary>
    public Task SwitchState(IAppState state)
    {
        var top = PeekState();
        if (top != null)
            PopState(top);
        return PushState(state);
    }

    /// <summary>
    /// Pops the states above <paramref name="state"/>, top first, and the state itself too when
    /// <paramref name="includeTop"/> is true.
    /// </summary>
    /// <exception cref="InvalidOperationException">The state is not on the stack.</exception>
    public void PopStatesUntil(IAppState state, bool includeTop = false)
    {
        var appState = ToAppState(state);
        if (!_states.Contains(appState))
            throw new InvalidOperationException("The state is not on the director's stack.");

        while (PeekState() != appState)
            PopState(PeekState()!);
        if (includeTop)
            PopState(appState);
    }

    /// <summary>
    /// Places the developer tools' state above the stack: it gets input, update and draw before
    /// the top state, which it reaches through its parent delegates.
    /// </summary>
    public void PushDevState(IAppState devState)
    {
        _devState = ToAppState(devState);
    }

    #endregion

    #region Threads and exit

    /// <summary>
    /// Runs <paramref name="action"/> at once when called on the main thread; from any other
    /// thread it is queued and runs on the main thread during the next frame.
    /// </summary>
    public void ExecuteOnMainThread(Action action)
    {
        if (Thread.CurrentThread == MainThread)
            action();
        else
            SynchronizationContext.Post(action);
    }

    /// <summary>
    /// Ends the main loop after the current frame, without asking ExitRequested.
    /// </summary>
    public void Exit()
    {
        _exitRequested = true;
    }

    /// <summary>
    /// Runs a full garbage collection at the end of the current frame.
    /// </summary>
    public void QueueGC()
    {
        _gcQueued = true;
    }

    #endregion

    #region Main loop

    /// <summary>
    /// Runs frames on the calling thread until <see cref="Exit"/> is called or the stack empties.
    /// </summary>
    public void Run()
    {
        MainThread = Thread.CurrentThread;
        var prevContext = System.Threading.SynchronizationContext.Current;
        System.Threading.SynchronizationContext.SetSynchronizationContext(SynchronizationContext);
        var window = App.Window;
        if (window != null)
            window.CloseRequested += OnCloseRequested;
        try
        {
            while (!_exitRequested && _states.Count > 0)
                RunFrame();
        }
        finally
        {
            if (window != null)
                window.CloseRequested -= OnCloseRequested;
            System.Threading.SynchronizationContext.SetSynchronizationContext(prevContext);
        }
    }

    /// <summary>
    /// Runs one frame of the main loop. The application's services (clock, window, input, audio,
    /// graphics) take part when they are set.
    /// </summary>
    public void RunFrame()
    {
        _frame++;
        FrameStarting?.Invoke(this, EventArgs.Empty);

        App.Clock?.Poll();
        App.Window?.BeginFrame();
        App.Input?.Poll();

        var states = _states.ToArray();
        var dev = _devState;

        // Input
        if (dev != null)
            dev.DoInput(() => InputAt(states, states.Length - 1));
        else
            InputAt(states, states.Length - 1);
        InputEnded?.Invoke(this, EventArgs.Empty);

        // Update
        if (dev != null)
            dev.DoUpdate(() => UpdateAt(states, states.Length - 1));
        else
            UpdateAt(states, states.Length - 1);
        for (int i = states.Length - 2; i >= 0; i--)
        {
            if (states[i].UpdatedFrame != _frame && states[i].DoAlwaysUpdate())
                UpdateAt(states, i);
        }
        foreach (var limboState in _limbo.ToArray())
            limboState.DoUpdate(NoOp);

        SynchronizationContext.HandleQueue();
        App.Audio?.HandleEvents();

        // Draw
        var graphics = App.Graphics;
        if (graphics != null)
        {
            using (graphics.BeginDraw())
            {
                DrawStates(states, dev);
                DrawEnded?.Invoke(this, EventArgs.Empty);
            }
        }
        else
        {
            DrawStates(states, dev);
            DrawEnded?.Invoke(this, EventArgs.Empty);
        }

        UpdateCursor();
        App.Window?.EndFrame();

        RunDelayedEvents();

        if (_gcQueued)
        {
            _gcQueued = false;
            GC.Collect();
        }

        MeasureFps();
        LimitFps();
    }

    private static void NoOp()
    {
    }

    private void InputAt(AppState[] states, int index)
    {
        if (index < 0)
            return;
        states[index].DoInput(() => InputAt(states, index - 1));
    }

    private void UpdateAt(AppState[] states, int index)
    {
        if (index < 0)
            return;
        states[index].UpdatedFrame = _frame;
        states[index].DoUpdate(() => UpdateAt(states, index - 1));
    }

    private void DrawAt(AppState[] states, int index)
    {
        if (index < 0)
            return;
        states[index].DoDraw(() => DrawAt(states, index - 1));
    }

    private void DrawStates(AppState[] states, AppState? dev)
    {
        if (dev != null)
            dev.DoDraw(() => DrawAt(states, states.Length - 1));
        else
            DrawAt(states, states.Length - 1);
        foreach (var limboState in _limbo.ToArray())
            limboState.DoDraw(NoOp);
    }

    private void UpdateCursor()
    {
        var cursors = App.Window?.Cursors;
        if (cursors == null)
            return;
        var cursor = PeekState()?.StateCursor ?? DefaultCursor;
        if (cursor != null && cursors.CurrentCursor != cursor)
            cursors.CurrentCursor = cursor;
    }

    /// <summary>
    /// Runs the delayed hooks queued during the frame, including those the hooks queue themselves.
    /// A popped state then enters limbo if it asks to.
    /// </summary>
    private void RunDelayedEvents()
    {
        while (_delayedEvents.Count > 0)
        {
            var (state, stateEvent) = _delayedEvents.Dequeue();
            state.DoLifecycle(stateEvent);
            if (stateEvent == AppState.StateEvent.PoppedDelayed && !_states.Contains(state))
            {
                if (state.PopMode == PopTaskMode.PoppedDelayed && state.PopTask != null)
                {
                    var popTask = state.PopTask;
                    state.PopTask = null;
                    popTask.TrySetResult();
                }
                if (state.DoKeepInLimbo() && !_limbo.Contains(state))
                    _limbo.Add(state);
            }
        }
        _limbo.RemoveAll(state => !state.DoKeepInLimbo());
    }

    private void MeasureFps()
    {
        _framesSinceFpsUpdate++;
        var elapsed = _fpsStopwatch.Elapsed.TotalSeconds;
        // The first frame gives a first measure, so Fps is not zero during the first second.
        if (elapsed >= 1 || (Fps == 0 && elapsed > 0))
        {
            Fps = (float)(_framesSinceFpsUpdate / elapsed);
            _framesSinceFpsUpdate = 0;
            _fpsStopwatch.Restart();
        }
    }

    /// <summary>
    /// Sleeps out the rest of the frame when the window sets an FPS limit.
    /// </summary>
    private void LimitFps()
    {
        var fpsLimit = App.Window?.FpsLimit ?? 0;
        if (fpsLimit > 0)
        {
            var remaining = 1.0 / fpsLimit - _frameStopwatch.Elapsed.TotalSeconds;
            if (remaining > 0)
                Thread.Sleep(TimeSpan.FromSeconds(remaining));
        }
        _frameStopwatch.Restart();
    }

    private void OnCloseRequested(object? sender, EventArgs e)
    {
        var args = new CancelEventArgs();
        ExitRequested?.Invoke(this, args);
        if (!args.Cancel)
            Exit();
    }

    #endregion

    private void Lifecycle(AppState state, AppState.StateEvent now, AppState.StateEvent delayed)
    {
        state.DoLifecycle(now);
        _delayedEvents.Enqueue((state, delayed));
    }

    private static AppState ToAppState(IAppState state)
    {
        if (state == null)
            throw new ArgumentNullException(nameof(state));
        return state as AppState ?? throw new ArgumentException("Every state is an AppState.", nameof(state));
    }
}
