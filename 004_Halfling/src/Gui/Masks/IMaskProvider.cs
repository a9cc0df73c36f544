using Halfling.Gui.Components;

namespace Halfling.Gui.Masks;

/// <summary>
/// A mask: two marker components, and whatever a widget draws between them is masked.
/// </summary>
public interface IMaskProvider {

    WidgetComponent BeginMaskComponent { get; }

    WidgetComponent EndMaskComponent { get; }
}
