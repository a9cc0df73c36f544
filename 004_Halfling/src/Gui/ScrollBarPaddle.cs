using Halfling.Events;
using Halfling.Gui.Components.Scrolling;
using Halfling.Serialization;
using System;
using System.Globalization;

namespace Halfling.Gui;

/// <summary>
/// The paddle of a scroll bar: a button its RectController places along the bar's track, which
/// can show the bar's value as its text.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public class ScrollBarPaddle : Button {

    private readonly ScrollBar _bar;
    private bool p_showValueText;
    private string p_valueTextFormat = "{0:0}";

    public WidgetPaddleRectController RectController { get; }

    /// <summary>
    /// Gets what drags the paddle: its input state controller, Pressed (Dragging) while the paddle
    /// is held.
    /// </summary>
    public Components.Input.WidgetInputStateController DragController => InputStateController;

    /// <summary>
    /// Gets or sets whether the paddle shows the bar's value, formatted by ValueTextFormat.
    /// </summary>
    [Serialize(Optional = true)]
    public bool ShowValueText {
        get => p_showValueText;
        set { p_showValueText = value; RefreshText(); }
    }

    [Serialize(Optional = true)]
    public string ValueTextFormat {
        get => p_valueTextFormat;
        set { p_valueTextFormat = value ?? throw new ArgumentNullException(nameof(value)); RefreshText(); }
    }

    public ScrollBarPaddle(ScrollBar bar) : base(null) {
        _bar = bar ?? throw new ArgumentNullException(nameof(bar));
        RectController = new WidgetPaddleRectController(bar);
        Components.Add(RectController);
        _bar.ValueChanged += (_, _) => RefreshText();
    }

    public void CopySettingsFrom(ScrollBarPaddle other) {
        if (other is null) throw new ArgumentNullException(nameof(other));

        DoCopySettingsFrom<Button>(base.CopySettingsFrom, other, () => {
            RectController.CopySettingsFrom(other.RectController);
            ShowValueText = other.ShowValueText;
            ValueTextFormat = other.ValueTextFormat;
        });
    }

    private void RefreshText() {
        if (p_showValueText) {
            Text = string.Format(CultureInfo.CurrentCulture, p_valueTextFormat, _bar.Value);
        }
    }
}
