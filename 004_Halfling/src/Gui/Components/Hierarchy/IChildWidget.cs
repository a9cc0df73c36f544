using Halfling.Graphics.RenderTrees;

namespace Halfling.Gui.Components.Hierarchy;

/// <summary>
/// What a widget parent needs from its children: linking, the root, the render node and the mouse
/// pass. Widget implements it explicitly.
/// </summary>
public interface IChildWidget {

    /// <summary>
    /// Gets the child's own status.
    /// </summary>
    IWidgetStatus Status { get; }

    void SetParent(IWidgetParent parent);

    void UnsetParent();

    /// <summary>
    /// Sets the child's root; the child's own containers pass it on to their children.
    /// </summary>
    void SetRootRecursive(IGuiRoot root);

    IRenderTreeNode GetRenderNode();

    /// <summary>
    /// Runs the child's mouse handling for this input frame. alreadyReacted is true when a sibling
    /// in front already consumed the mouse. Returns true when this child consumes it.
    /// </summary>
    bool OnMouseInParent(bool alreadyReacted);

    /// <summary>
    /// Tells the child the mouse has left its parent.
    /// </summary>
    void OnMouseLeftParent();

    void OnUIScaleChanged(float newScale);

    bool ShouldForceWidgetRenderingWhenInactive(bool recurseToChainedWidgets);
}
