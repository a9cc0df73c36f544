using Halfling.Graphics;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.Input;
using Halfling.Gui.Components.Selection;
using Halfling.Gui.Components.Toggles;
using Halfling.Serialization;
using System;

namespace Halfling.Gui;

/// <summary>
/// A row of a list that shows a sprite: an image button that can be selected. While selected and
/// not hovered or pressed, it shows SelectedNineSlice and SelectedTextRenderer.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public class ImageListItem : ImageButton, ISelectableWidget {

    private static ImageListItem? p_default;

    public static new ImageListItem Default {
        get {
            if (p_default is null) {
                p_default = new ImageListItem(null, null);
                p_default.CopySettingsFrom(ImageButton.Default);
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

    [Serialize(Optional = true)]
    public bool IsSelected {
        get => SelectionController.IsSelected;
        set => SelectionController.SetSelected(value);
    }

    public ImageListItem(ISprite? sprite, ImageListItem? copySettingsFrom) : base(sprite, null) {
        SelectionController = new WidgetSelectionController(ClickController);
        Components.Add(SelectionController);

        SelectedNineSlice = new WidgetNineSlice(this);
        Components.Insert(Components.IndexOf(ImageSprite), SelectedNineSlice);

        SelectedTextRenderer = new WidgetTextRenderer(StateNormalNineSlice);
        Components.Add(SelectedTextRenderer);

        var normal = new InputStateToggle(InputStateController, InputState.Normal | InputState.Inactive);
        ComponentToggles[StateNormalNineSlice] = new AndToggle(normal, new SelectionStateToggle(SelectionController, false));
        ComponentToggles[StateNormalTextRenderer] = new AndToggle(normal, new SelectionStateToggle(SelectionController, false));
        ComponentToggles[SelectedNineSlice] = new AndToggle(normal, new SelectionStateToggle(SelectionController, true));
        ComponentToggles[SelectedTextRenderer] = new AndToggle(normal, new SelectionStateToggle(SelectionController, true));

        TextChanged += (_, e) => SelectedTextRenderer.Text = e.NewValue;

        if (copySettingsFrom is not null) {
            CopySettingsFrom(copySettingsFrom);
        }
        if (sprite is not null) {
            ImageSprite.CopySpriteFrom(sprite);
        }
    }

    public ImageListItem(ISprite? sprite) : this(sprite, Default) {
    }

    public ImageListItem() : this(null, Default) {
    }

    public void CopySettingsFrom(ImageListItem other) {
        if (other is null) throw new ArgumentNullException(nameof(other));

        DoCopySettingsFrom<ImageButton>(base.CopySettingsFrom, other, () => {
            SelectionController.CopySettingsFrom(other.SelectionController);
            SelectedNineSlice.CopySettingsFrom(other.SelectedNineSlice);
            SelectedTextRenderer.CopySettingsFrom(other.SelectedTextRenderer);
            SelectedTextRenderer.Text = Text;
        });
    }
}
