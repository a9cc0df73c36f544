using Halfling.Gui.Components.Text;
using Halfling.Gui.Layout;

namespace Halfling.Gui;

/// <summary>
/// Puts a widget in a row behind a label.
/// </summary>
public static class LabeledBoxExtensions {

    /// <summary>
    /// Returns a row of the given height holding a label of the given percent of its width, then the widget in the rest.
    /// </summary>
    public static LayoutBox WrapInLabeledBox(this Widget widget, ITextProvider label, float labelWidth, float height) {
        var box = new LayoutBox { Height = height };
        box.AutoSize.AutoHeightMode = AutoSizeMode.Disable;
        box.Children.LayoutAlgorithm = LayoutAlgorithms.StretchLeftToRight;
        box.Children.Add(new Label { TextProvider = label, PercentileWidth = labelWidth });
        widget.PercentileWidth = 100f - labelWidth;
        box.Children.Add(widget);
        return box;
    }
}
