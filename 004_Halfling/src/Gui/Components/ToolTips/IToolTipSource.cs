using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Text;

namespace Halfling.Gui.Components.ToolTips;

/// <summary>
/// Something with a tooltip: the text to show and the rect to show it next to.
/// </summary>
public interface IToolTipSource {

    ITextProvider TextProvider { get; }

    IRectProvider RectProvider { get; }

    /// <summary>
    /// Called just before a display starts showing this source's tooltip.
    /// </summary>
    void OnAboutToBeDisplayed();
}
