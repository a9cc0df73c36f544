namespace Halfling.Gui.Components.ToolTips;

/// <summary>
/// Shows the tooltip of one source at a time.
/// </summary>
public interface IToolTipDisplay {

    /// <summary>
    /// Makes the source the one whose tooltip is shown.
    /// </summary>
    void SetToolTipSource(IToolTipSource source);

    /// <summary>
    /// Stops showing the source's tooltip, if it is the one shown.
    /// </summary>
    void ClearToolTipSource(IToolTipSource currentSource);
}
