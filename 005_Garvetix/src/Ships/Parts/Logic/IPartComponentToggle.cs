using System;

namespace Garvetix.Ships.Parts.Logic;

/// <summary>
/// ToggleChanged signals changes to the toggle state.
/// </summary>
internal interface IPartComponentToggle
{
    event EventHandler<EventArgs> ToggleChanged;

    bool IsToggleOn { get; }

    /// <summary>
    /// A little different from <see cref="IsToggleOn"/>, this indicates
    /// whether this toggle is on from the perspective of an immediate connection.
    /// Slow-transitioning should return their eventual state.
    /// </summary>
    bool IsToggleOnAnticipated { get; }
}
