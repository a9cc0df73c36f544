using Halfling.Graphics;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Components.ToolTips;
using Halfling.Serialization;
using System;

namespace Halfling.Gui;

/// <summary>
/// A label that shows tooltips: set as a root's or widget's ToolTipDisplay (and added to the root
/// as a drop target), it takes the text of the source under the mouse and, through its
/// ToolTipDisplayController, shows itself beside the source and hides when the source goes.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public class ToolTipLabel : Label, IToolTipDisplay {

    private static ToolTipLabel? p_default;

    /// <summary>
    /// The template new ToolTipLabel() copies from: a label on a dark background, sized to its
    /// text up to 300 units wide, shown at the top-right corner of its source.
    /// </summary>
    public static new ToolTipLabel Default {
        get {
            if (p_default is null) {
                p_default = new ToolTipLabel(null);
                p_default.CopySettingsFrom(Label.Default);
                p_default.TextProvider = p_default._text;
                p_default.NineSlice.SelfActive = true;
                p_default.NineSlice.CopyBordersFrom(new Sprite(null, new Color(0.6f, 0.6f, 0.6f, 0.9f), default, default));
                p_default.NineSlice.CenterSprite.CopyFrom(new Sprite(null, new Color(0.1f, 0.1f, 0.1f, 0.9f), default, default));
                p_default.NineSlice.Borders = new Borders(4f);
                p_default.AutoSize.AutoWidthMode = AutoSizeMode.Enable;
                p_default.AutoSize.AutoHeightMode = AutoSizeMode.Enable;
                p_default.AutoSize.MaxWidth = 300;
                p_default.InputBlockMode = InputBlockMode.Never;
                p_default.ToolTipDisplayController.ToggleWidgetActive = true;
                p_default.ToolTipDisplayController.AutoPosition = true;
                p_default.ToolTipDisplayController.AutoRaise = true;
            }
            return p_default;
        }
        set => p_default = value;
    }

    private readonly SimpleTextProvider _text = new SimpleTextProvider();

    /// <summary>
    /// Gets the component that takes the sources' text and places the label beside them.
    /// </summary>
    public WidgetToolTipDisplayController ToolTipDisplayController { get; }

    public ToolTipLabel(ToolTipLabel? copySettingsFrom) : base(null) {
        TextProvider = _text;
        ToolTipDisplayController = new WidgetToolTipDisplayController(_text);
        Components.Add(ToolTipDisplayController);

        if (copySettingsFrom is not null) {
            CopySettingsFrom(copySettingsFrom);
        }
    }

    public ToolTipLabel() : this(Default) {
    }

    public void CopySettingsFrom(ToolTipLabel other) {
        if (other is null) throw new ArgumentNullException(nameof(other));

        DoCopySettingsFrom<Label>(base.CopySettingsFrom, other, () => {
            ToolTipDisplayController.CopySettingsFrom(other.ToolTipDisplayController);
            // The text renderer copied the other label's provider; this label shows its own.
            TextProvider = _text;
        });
    }

    public void SetToolTipSource(IToolTipSource source) => ToolTipDisplayController.SetToolTipSource(source);

    public void ClearToolTipSource(IToolTipSource currentSource) => ToolTipDisplayController.ClearToolTipSource(currentSource);
}
