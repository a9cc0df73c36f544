using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.Input;
using Halfling.Gui.Components.Selection;
using Halfling.Gui.Components.Toggles;
using Halfling.Serialization;
using System;

namespace Halfling.Gui;

/// <summary>
/// A button that can be selected: a click selects it, and a click on a selected one deselects it
/// when SelectionController.EnableDeselect is set. While selected and not hovered or pressed, it
/// shows SelectedNineSlice and SelectedTextRenderer in place of the normal ones.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public class SelectableButton : Button, ISelectableWidget {

    private static SelectableButton? p_default;

    /// <summary>
    /// The template new SelectableButton() copies from: a button whose selected look is its
    /// pressed look.
    /// </summary>
    public static new SelectableButton Default {
        get {
            if (p_default is null) {
                p_default = new SelectableButton(null);
                p_default.CopySettingsFrom(Button.Default);
                p_default.SelectedNineSlice.CopySettingsFrom(p_default.StatePressedNineSlice);
                p_default.SelectedTextRenderer.CopySettingsFrom(p_default.StatePressedTextRenderer);
            }
            return p_default;
        }
        set => p_default = value;
    }

    public event EventHandler<EventArgs>? Selected {
        add => SelectionController.Selected += value;
        remove => SelectionController.Selected -= value;
    }

    public event EventHandler<EventArgs>? Deselected {
        add => SelectionController.Deselected += value;
        remove => SelectionController.Deselected -= value;
    }

    public event EventHandler<EventArgs>? SelectionChanged {
        add => SelectionController.SelectionChanged += value;
        remove => SelectionController.SelectionChanged -= value;
    }

    public WidgetSelectionController SelectionController { get; }

    ISelectionManager? ISelectableWidget.SelectionManager {
        set => SelectionController.SelectionManager = value;
    }

    public WidgetNineSlice SelectedNineSlice { get; }

    public WidgetTextRenderer SelectedTextRenderer { get; }

    /// <summary>
    /// Gets or sets whether the button is selected.
    /// </summary>
    [Serialize(Optional = true)]
    public bool IsSelected {
        get => SelectionController.IsSelected;
        set => SelectionController.SetSelected(value);
    }

    public SelectableButton(SelectableButton? copySettingsFrom) : base(null) {
        SelectionController = new WidgetSelectionController(ClickController);
        Components.Add(SelectionController);

        SelectedNineSlice = new WidgetNineSlice(this);
        Components.Insert(Components.IndexOf(StateNormalTextRenderer), SelectedNineSlice);

        SelectedTextRenderer = new WidgetTextRenderer(StateNormalNineSlice);
        Components.Add(SelectedTextRenderer);

        // The selected look replaces the normal one only; hovering, pressing and disabling still
        // show their own.
        var normal = new InputStateToggle(InputStateController, InputState.Normal | InputState.Inactive);
        ComponentToggles[StateNormalNineSlice] = new AndToggle(normal, new SelectionStateToggle(SelectionController, false));
        ComponentToggles[StateNormalTextRenderer] = new AndToggle(normal, new SelectionStateToggle(SelectionController, false));
        ComponentToggles[SelectedNineSlice] = new AndToggle(normal, new SelectionStateToggle(SelectionController, true));
        ComponentToggles[SelectedTextRenderer] = new AndToggle(normal, new SelectionStateToggle(SelectionController, true));

        TextChanged += (_, e) => SelectedTextRenderer.Text = e.NewValue;

        if (copySettingsFrom is not null) {
            CopySettingsFrom(copySettingsFrom);
        }
    }

    public SelectableButton() : this(Default) {
    }

    public void CopySettingsFrom(SelectableButton other) {
        if (other is null) throw new ArgumentNullException(nameof(other));

        DoCopySettingsFrom<Button>(base.CopySettingsFrom, other, () => {
            SelectionController.CopySettingsFrom(other.SelectionController);
            SelectedNineSlice.CopySettingsFrom(other.SelectedNineSlice);
            SelectedTextRenderer.CopySettingsFrom(other.SelectedTextRenderer);
            SelectedTextRenderer.Text = Text;
        });
    }
}
