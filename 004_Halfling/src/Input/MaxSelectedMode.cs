namespace Halfling.Input;

/// <summary>
/// What selecting one more item does when the most allowed are already selected.
/// </summary>
public enum MaxSelectedMode
{
    /// <summary>The new item is not selected.</summary>
    IgnoreNew,
    /// <summary>The earlier selection is deselected to make room.</summary>
    DeselectExisting,
}
