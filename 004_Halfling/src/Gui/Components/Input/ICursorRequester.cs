using Halfling.Windows;

namespace Halfling.Gui.Components.Input;

/// <summary>
/// A GUI root that shows the cursor its widgets ask for during an input frame.
/// </summary>
internal interface ICursorRequester {

    /// <summary>
    /// Asks for the cursor to show after this input frame; the last request of the frame wins.
    /// </summary>
    void RequestCursor(Cursor cursor);
}
