using Halfling.Input;
using Halfling.Serialization;

namespace Halfling.Gui.Components.Focus;

/// <summary>
/// A focus controller whose focus follows presses of a given mouse button (the default
/// interaction button when none is set).
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public class WidgetMouseFocusController : WidgetFocusController {

    /// <summary>
    /// Gets or sets the mouse button whose presses focus and defocus the widget; null for the
    /// default interaction button.
    /// </summary>
    public IInputButton? MouseButton { get; set; }

    protected override IInputButton PressButton => MouseButton ?? Widget.GlobalDefaultInteractionButton;

    public WidgetMouseFocusController(FocusedWidgetManager manager) : base(manager) {
    }

    public WidgetMouseFocusController() : this(new FocusedWidgetManager()) {
    }

    public void CopySettingsFrom(WidgetMouseFocusController other) {
        base.CopySettingsFrom(other);
        MouseButton = other.MouseButton;
    }
}
