namespace Halfling.Gui.Components.AutoSizing;

/// <summary>
/// A widget parent that sets some of its children's widths or heights itself (a docking or layout
/// container); a child's auto-size leaves such an axis alone.
/// </summary>
internal interface IChildAutoSizeSuppressor {

    bool SuppressesChildAutoWidth(Widget widget);

    bool SuppressesChildAutoHeight(Widget widget);
}
