using System;
using Halfling.Windows;

namespace Halfling.Application;

/// <summary>
/// A state of the application, stacked by the <see cref="AppDirector"/>. Each frame the director
/// calls the Input, Update and Draw hooks of the top state only. A hook reaches the state below
/// only by calling the parent delegate it is given, so by default a state hides those below it
/// (<see cref="TransparentAppState"/> forwards everything).
/// </summary>
public abstract class AppState : IAppState
{
    private Cursor? _stateCursor;

    /// <summary>
    /// Completed when this state is popped; set by the director while the state is stacked.
    /// </summary>
    internal System.Threading.Tasks.TaskCompletionSource? PopTask;
    internal PopTaskMode PopMode;
    /// <summary>
    /// The frame in which this state was last updated, so a state reached both through the parent
    /// chain and as an AlwaysUpdate state updates once.
    /// </summary>
    internal long UpdatedFrame = -1;

    /// <summary>
    /// The director that stacks the application's states.
    /// </summary>
    protected static AppDirector Director => App.Director;

    #region Hooks

    /// <summary>
    /// Handles input. Call <paramref name="inputParent"/> to let the state below handle input too.
    /// </summary>
    protected virtual void Input(Action inputParent)
    {
    }

    /// <summary>
    /// Updates the state. Call <paramref name="updateParent"/> to update the state below too.
    /// </summary>
    protected virtual void Update(Action updateParent)
    {
    }

    /// <summary>
    /// Draws the state. Call <paramref name="drawParent"/> to draw the state below first.
    /// </summary>
    protected virtual void Draw(Action drawParent)
    {
    }

    /// <summary>
    /// Text the debug overlay shows for this state; <paramref name="getParentDebugText"/> gives
    /// the text of the state below.
    /// </summary>
    protected virtual string GetDebugText(Func<string> getParentDebugText)
    {
        return string.Empty;
    }

    /// <summary>
    /// True to keep updating while covered by other states.
    /// </summary>
    protected virtual bool AlwaysUpdate()
    {
        return false;
    }

    /// <summary>
    /// After the state is popped (and its PoppedDelayed hook has run), it stays in limbo, still
    /// updated and drawn above the stack, for as long as this returns true.
    /// </summary>
    protected virtual bool KeepInLimbo()
    {
        return false;
    }

    #endregion

    #region Lifecycle

    /// <summary>Called when the state is pushed onto the director's stack.</summary>
    protected virtual void Pushed() { }
    /// <summary>Called when the state is popped off the director's stack.</summary>
    protected virtual void Popped() { }
    /// <summary>Called when the state becomes the top state.</summary>
    protected virtual void Activated() { }
    /// <summary>Called when the state stops being the top state.</summary>
    protected virtual void Deactivated() { }
    /// <summary>Runs at the end of the frame in which the state was pushed.</summary>
    protected virtual void PushedDelayed() { }
    /// <summary>Runs at the end of the frame in which the state was popped.</summary>
    protected virtual void PoppedDelayed() { }
    /// <summary>Runs at the end of the frame in which the state became the top state.</summary>
    protected virtual void ActivatedDelayed() { }
    /// <summary>Runs at the end of the frame in which the state stopped being the top state.</summary>
    protected virtual void DeactivatedDelayed() { }

    #endregion

    #region Cursor

    /// <summary>
    /// The cursor shown while this state is on top; null shows the director's DefaultCursor.
    /// </summary>
    protected Cursor? GetStateCursor()
    {
        return _stateCursor;
    }

    protected void SetStateCursor(Cursor? cursor)
    {
        _stateCursor = cursor;
    }

    #endregion

    #region Director access

    internal Cursor? StateCursor => _stateCursor;

    internal void DoInput(Action inputParent) => Input(inputParent);
    internal virtual void DoUpdate(Action updateParent) => Update(updateParent);
    internal virtual void DoDraw(Action drawParent) => Draw(drawParent);
    internal string DoGetDebugText(Func<string> getParentDebugText) => GetDebugText(getParentDebugText);
    internal bool DoAlwaysUpdate() => AlwaysUpdate();
    internal bool DoKeepInLimbo() => KeepInLimbo();

    internal void DoLifecycle(StateEvent stateEvent)
    {
        switch (stateEvent)
        {
            case StateEvent.Pushed: Pushed(); break;
            case StateEvent.Popped: Popped(); break;
            case StateEvent.Activated: Activated(); break;
            case StateEvent.Deactivated: Deactivated(); break;
            case StateEvent.PushedDelayed: PushedDelayed(); break;
            case StateEvent.PoppedDelayed: PoppedDelayed(); break;
            case StateEvent.ActivatedDelayed: ActivatedDelayed(); break;
            case StateEvent.DeactivatedDelayed: DeactivatedDelayed(); break;
        }
    }

    internal enum StateEvent
    {
        Pushed,
        Popped,
        Activated,
        Deactivated,
        PushedDelayed,
        PoppedDelayed,
        ActivatedDelayed,
        DeactivatedDelayed,
    }

    #endregion
}
