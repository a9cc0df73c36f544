using Halfling.Geometry;
using Halfling.Gui.Components.Text;

namespace Garvetix.Game.Gui;

/// <summary>
/// Represents a <see cref="ToolTipManager.Entry">tool tip entry</see> tied to
/// a game-world object defined by <see cref="WorldRect"/>.
/// </summary>
internal interface IGameObjectToolTip
{
    /// <summary>
    /// Text is supplied through a provider so it can be produced lazily.
    /// </summary>
    ITextProvider ToolTipText { get; }

    /// <summary>
    /// The world-space mouse-over <see cref="RotRect"/> for this object.
    /// </summary>
    RotRect WorldRect { get; }

    /// <summary>
    /// Entries that report false here should not be shown.
    /// </summary>
    bool IsValid { get; }
}
