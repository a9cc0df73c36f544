namespace Halfling.Gui.Dialogs;

/// <summary>
/// When the task returned by pushing a state completes, relative to the state being popped.
/// </summary>
public enum PopTaskMode {

    /// <summary>
    /// The task completes as soon as the state is pushed; it does not wait for the pop.
    /// </summary>
    None,

    /// <summary>
    /// The task completes the moment the state is popped.
    /// </summary>
    Immediate,

    /// <summary>
    /// The task completes shortly after the pop, on the main loop's next turn.
    /// </summary>
    Nowish,

    /// <summary>
    /// The task completes when the popped state leaves limbo (its PoppedDelayed runs).
    /// </summary>
    PoppedDelayed,

    /// <summary>
    /// The state is popped before the awaiting code resumes.
    /// </summary>
    PopBeforeTaskResume,
}
