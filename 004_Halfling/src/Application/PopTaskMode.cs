namespace Halfling.Application;

/// <summary>
/// When the Task returned by <see cref="AppDirector.PushState"/> completes, relative to the pop of
/// its state.
/// </summary>
public enum PopTaskMode
{
    /// <summary>
    /// Completes once the state has left the stack (after its Popped hook); the awaiting code
    /// resumes asynchronously, through the synchronization context it awaited on.
    /// </summary>
    None,
    /// <summary>
    /// Completes the moment PopState is called, before the state leaves the stack; continuations
    /// run inline.
    /// </summary>
    Immediate,
    /// <summary>
    /// Completion is posted to the director's synchronization context, so the awaiting code
    /// resumes when the main thread next handles its queue.
    /// </summary>
    Nowish,
    /// <summary>
    /// Completes when the state's PoppedDelayed hook has run.
    /// </summary>
    PoppedDelayed,
    /// <summary>
    /// Completes inline once the state has left the stack and its Popped hook has run, so the
    /// awaiting code resumes with the pop already done.
    /// </summary>
    PopBeforeTaskResume,
}
