/*
 * Provides the shared plumbing for leaf render nodes. It tracks the enabled flag and the single
 * parent, and raises BatchingInvalidated. The explicit interface members forward to the class's
 * own Clone, DrawDynamic, GetBounds and CreateRenderBatch, which subclasses such as QuadNode
 * override.
 */
using System;
using Halfling.Geometry;

namespace Halfling.Graphics.RenderTrees;

/// <summary>
/// Base class for <see cref="IRenderTreeLeafNode"/> and <see cref="IRenderTreeLeafNode{TSelf}"/> implementations.
/// </summary>
/// <typeparam name="TSelf">Self type.</typeparam>
public abstract partial class BaseRenderTreeLeafNode<TSelf> : ICloneable, IRenderTreeLeafNode, ICloneable<IRenderTreeNode>
    where TSelf : BaseRenderTreeLeafNode<TSelf>
{
    /// <inheritdoc />
    public event Action? BatchingInvalidated;

    /// <inheritdoc />
    public bool IsEnabled
    {
        get => p_isEnabled;
        set
        {
            // The event is raised only when the value actually changes, so setting the same value
            // again does not trigger re-batching.
            if (value != p_isEnabled)
            {
                p_isEnabled = value;
                InvokeBatchingInvalidated();
            }
        }
    }

    /// <summary>
    /// The interface setter goes through the private setter, so assignments made through
    /// IRenderTreeNode get the same single-parent check.
    /// </summary>
    IRenderTreeInternalNode? IRenderTreeNode.Parent
    { get => Parent; set => Parent = value; }

    /// <inheritdoc />
    public IRenderTreeInternalNode? Parent
    {
        get => p_parent;
        private set
        {
            // Assigning null is always allowed, which detaches the node. Setting parent A and then
            // parent B throws, but setting A, then null, then B succeeds.
            if (p_parent is not null && value is not null)
            {
                throw new InvalidOperationException("Attempting to set parent of a render tree node that already has a OTParentNode.");
            }
            p_parent = value;
        }
    }

    object ICloneable.Clone()
        => Clone();

    IRenderTreeNode ICloneable<IRenderTreeNode>.Clone()
        => Clone();

    void IRenderTreeLeafNode.DrawDynamic(GraphicsManager gfx, Color vertexColorScale)
        => DrawDynamic(gfx, vertexColorScale);

    Rect? IRenderTreeLeafNode.GetBounds(RenderTreeRoot.InternalRenderSettings renderSettings)
        => GetBounds(renderSettings);

    IRenderBatch? IRenderTreeLeafNode.CreateRenderBatch(GraphicsManager gfx, RenderTreeRoot.InternalRenderSettings renderSettings, Rect? preComputedBounds)
        => CreateRenderBatch(gfx, renderSettings, preComputedBounds);

    /// <summary>
    /// Default constructor.
    /// </summary>
    protected BaseRenderTreeLeafNode()
    {
        // Nodes start out enabled.
        p_isEnabled = true;
    }

    /// <summary>
    /// Invokes <see cref="IRenderTreeNode.BatchingInvalidated"/>.
    /// </summary>
    protected void InvokeBatchingInvalidated()
        => BatchingInvalidated?.Invoke();
}
