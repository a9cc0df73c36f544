namespace Halfling.Graphics.RenderTrees;

/// <summary>
/// A render leaf node that calls a user-specified callback to render dynamically.
/// </summary>
/// <seealso cref="BaseDynamicOnlyRenderTreeLeafNode{TSelf}"/>
/// <see cref="DrawDynamicCallback"/>
public partial class DelegatedRenderNode : BaseDynamicOnlyRenderTreeLeafNode<DelegatedRenderNode>
{
    /// <summary>
    /// Creates a new <see cref="DelegatedRenderNode"/> from the given callback.
    /// </summary>
    public DelegatedRenderNode(DrawDynamicCallback callback)
    {
        // Clone hands the same callback to the copy, so both nodes share it. A null callback makes
        // DrawDynamic draw nothing instead of throwing.
        Callback = callback;
    }

    /// <inheritdoc />
    public override DelegatedRenderNode Clone()
        => new DelegatedRenderNode(Callback);

    ///<inheritdoc />
    protected override void DrawDynamic(GraphicsManager gfx, Color vertexColorScale)
        => Callback?.Invoke(gfx, vertexColorScale);
}
