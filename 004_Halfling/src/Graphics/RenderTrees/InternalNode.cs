using System;
using System.Collections.Generic;
using System.Collections;
using Halfling.Geometry;

namespace Halfling.Graphics.RenderTrees;

/// <summary>
/// Represents an internal grouping node to apply settings to a list of <see cref="IRenderTreeNode"/> instances.
/// </summary>
/// <seealso cref="IRenderTreeNode"/>
public partial class InternalNode : ICloneable, IRenderTreeInternalNode, IList<IRenderTreeNode>, ICloneable<IRenderTreeNode>
{
    /// <inheritdoc />
    public event Action? BatchingInvalidated
    {
        add
        {
            if (value is null) throw new ArgumentNullException(nameof(value));
            // Children are subscribed lazily, only when the first handler arrives and only while
            // this node is enabled and not Dynamic. With no listener, children hold no reference
            // back to this node.
            if (e_batchingInvalidated is null && IsEnabled && PerformanceMode != RenderPerformanceMode.Dynamic)
            {
                RegisterChildren();
            }
            e_batchingInvalidated += value;
        }
        remove
        {
            if (value is null) throw new ArgumentNullException(nameof(value));
            e_batchingInvalidated -= value;
            // Mirrors the add accessor: the last handler leaving unsubscribes the children. The
            // conditions must match the add side exactly, or children end up with missing or
            // doubled subscriptions.
            if (e_batchingInvalidated is null && IsEnabled && PerformanceMode != RenderPerformanceMode.Dynamic)
            {
                UnregisterChildren();
            }
        }
    }

    /// <summary>
    /// True if this node is enabled; otherwise, false.
    /// </summary>
    /// <remarks>
    /// If this node is disabled, itself and all child nodes will not be rendered.
    /// </remarks>
    public bool IsEnabled
    {
        get => p_isEnabled;
        set
        {
            if (value != p_isEnabled)
            {
                p_isEnabled = value;
                // Child subscriptions exist only while someone listens, so toggling with no
                // listener needs no bookkeeping and no event.
                if (e_batchingInvalidated is not null)
                {
                    // Dynamic nodes never subscribe to children, so only batching modes follow the
                    // enable switch.
                    if (PerformanceMode != RenderPerformanceMode.Dynamic)
                    {
                        if (value)
                        {
                            RegisterChildren();
                        }
                        else
                        {
                            UnregisterChildren();
                        }
                    }
                    // An empty batching node draws nothing either way, so toggling it raises no
                    // event; a Dynamic node raises it even when empty.
                    if (_children.Count > 0 || PerformanceMode == RenderPerformanceMode.Dynamic)
                    {
                        InvokeBatchingInvalidated();
                    }
                }
            }
        }
    }

    IRenderTreeInternalNode? IRenderTreeNode.Parent
    { get => Parent; set => Parent = value; }

    /// <inheritdoc />
    public IRenderTreeInternalNode? Parent
    {
        get => p_parent;
        private set
        {
            if (p_parent is not null && value is not null)
            {
                throw new InvalidOperationException("Attempting to set parent of a render tree node that already has a OTParentNode.");
            }
            p_parent = value;
        }
    }

    /// <summary>
    /// Defines how the render tree will no longer attempt to batch nodes, and will be rendered as it appears in the tree.
    /// </summary>
    public RenderPerformanceMode PerformanceMode
    {
        get => p_performanceMode;
        set
        {
            if (value != p_performanceMode)
            {
                p_performanceMode = value;
                
                // Subscription state follows the mode: only non-Dynamic nodes listen to their
                // children. A disabled node or one without listeners holds no subscriptions, so it
                // has none to move.
                if (IsEnabled && e_batchingInvalidated is not null)
                {
                    if (value != RenderPerformanceMode.Dynamic)
                    {
                        RegisterChildren();
                    }
                    else
                    {
                        UnregisterChildren();
                    }
                    // The mode changes how the whole subtree is drawn, so this invalidates even
                    // when there are no children.
                    InvokeBatchingInvalidated();
                }
            }
        }
    }

    #region List

    /// <summary>
    /// Gets the number of elements contained in the <see cref="InternalNode"/>.
    /// </summary>
    public int Count => _children.Count;

    /// <summary>
    /// Gets or sets the element at the specified index.
    /// </summary>
    /// <param name="index">The zero-based index of the element to get or set.</param>
    public IRenderTreeNode this[int index]
    {
        get => _children[index];
        set
        {
            if (value is null) throw new ArgumentNullException(nameof(value));
            var oldChild = _children[index];
            // Assigning the same instance is a no-op with no event.
            if (!ReferenceEquals(value, oldChild))
            {
                _children[index] = value;
                // This condition guards every list change and matches the one in RegisterChildren,
                // so children are subscribed exactly when this node is listening.
                if (IsEnabled && e_batchingInvalidated is not null && PerformanceMode != RenderPerformanceMode.Dynamic)
                {
                    oldChild.BatchingInvalidated -= InvokeBatchingInvalidated;
                    value.BatchingInvalidated += InvokeBatchingInvalidated;
                    InvokeBatchingInvalidated();
                }
            }
        }
    }

    bool ICollection<IRenderTreeNode>.IsReadOnly => false;

    /// <summary>
    /// Appends a node to the end of the <see cref="InternalNode"/>.
    /// </summary>
    /// <param name="node">The node to be added to the end of the <see cref="InternalNode"/>.</param>
    /// <exception cref="ArgumentNullException"><paramref name="node"/> is <paramref langword="null"/>.</exception>
    public void Add(IRenderTreeNode node)
    {
        if (node is null) throw new ArgumentNullException(nameof(node));
        _children.Add(node);
        if (IsEnabled && e_batchingInvalidated is not null && PerformanceMode != RenderPerformanceMode.Dynamic)
        {
            node.BatchingInvalidated += InvokeBatchingInvalidated;
            InvokeBatchingInvalidated();
        }
    }

    /// <summary>
    /// Appends a range of nodes to the end of the <see cref="InternalNode"/>.
    /// </summary>
    /// <param name="nodes">The nodes to be added to the end of the <see cref="InternalNode"/>.</param>
    /// <exception cref="ArgumentNullException"><paramref name="nodes"/> is <paramref langword="null"/>.</exception>
    public void AddRange(IEnumerable<IRenderTreeNode> nodes)
    {
        if (nodes is null) throw new ArgumentNullException(nameof(nodes));
        _children.AddRange(nodes);
        if (IsEnabled && e_batchingInvalidated is not null && PerformanceMode != RenderPerformanceMode.Dynamic)
        {
            // Each added node is subscribed individually, and one event covers the whole range.
            foreach(var node in nodes)
            {
                node.BatchingInvalidated += InvokeBatchingInvalidated;
            }
            InvokeBatchingInvalidated();
        }
    }

    /// <summary>
    /// Inserts a node into the <see cref="InternalNode"/> at the given index.
    /// </summary>
    /// <param name="index">The zero-based index at which <paramref name="node"/> should be inserted.</param>
    /// <param name="node">The node to insert.</param>
    /// <exception cref="ArgumentNullException"><paramref name="node"/> is <paramref langword="null"/>.</exception>
    public void Insert(int index, IRenderTreeNode node)
    {
        if (node is null) throw new ArgumentNullException(nameof(node));
        _children.Insert(index, node);
        if (IsEnabled && e_batchingInvalidated is not null && PerformanceMode != RenderPerformanceMode.Dynamic)
        {
            node.BatchingInvalidated += InvokeBatchingInvalidated;
            InvokeBatchingInvalidated();
        }
    }

    /// <summary>
    /// Removes a specific node from the <see cref="InternalNode"/>. 
    /// </summary>
    /// <param name="node">The node to remove from the <see cref="InternalNode"/>.</param>
    public bool Remove(IRenderTreeNode node)
    {
        if (node is null) throw new ArgumentNullException(nameof(node));
        // Goes through RemoveAt so unsubscribing stays in one place. A node that is not present
        // returns false and raises no event.
        var index = _children.IndexOf(node);
        if (index >= 0)
        {
            RemoveAt(index);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Removes the node at the specified index of the <see cref="InternalNode"/>. 
    /// </summary>
    /// <param name="index">The zero-based index of the node to remove.</param>
    public void RemoveAt(int index)
    {
        // The child is fetched before removal so it can still be unsubscribed afterwards.
        var item = _children[index];
        _children.RemoveAt(index);
        if (IsEnabled && e_batchingInvalidated is not null && PerformanceMode != RenderPerformanceMode.Dynamic)
        {
            item.BatchingInvalidated -= InvokeBatchingInvalidated;
            InvokeBatchingInvalidated();
        }
    }

    /// <summary>
    /// Removes all elements from the <see cref="InternalNode"/>.
    /// </summary>
    public void Clear()
    {
        if (IsEnabled && e_batchingInvalidated is not null && PerformanceMode != RenderPerformanceMode.Dynamic)
        {
            // Children must be unsubscribed before the clear, because they cannot be reached
            // afterwards. A single event covers the whole clear.
            var c = _children.Count;
            for (var i = 0; i < c; i++)
            {
                _children[i].BatchingInvalidated -= InvokeBatchingInvalidated;
            }
            _children.Clear();
            InvokeBatchingInvalidated();
        }
        else
        {
            // Nothing is subscribed, so there is no one to notify.
            _children.Clear();
        }
    }

    /// <summary>
    /// Determines whether a node is in the <see cref="InternalNode"/>.
    /// </summary>
    /// <param name="node">The node to locate in the <see cref="InternalNode"/>. </param>
    public bool Contains(IRenderTreeNode node)
    {
        if (node is null) throw new ArgumentNullException(nameof(node));
        return _children.Contains(node);
    }

    /// <summary>
    /// Determines the index of a specific item in the <see cref="InternalNode"/>.
    /// </summary>
    /// <param name="node">The node to locate in the <see cref="InternalNode"/>.</param>
    public int IndexOf(IRenderTreeNode node)
    {
        if (node is null) throw new ArgumentNullException(nameof(node));
        return _children.IndexOf(node);
    }

    /// <summary>
    /// Returns an enumerator that iterates through the <see cref="InternalNode"/>.
    /// </summary>
    public IEnumerator<IRenderTreeNode> GetEnumerator()
        => _children.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator()
        => _children.GetEnumerator();

    void ICollection<IRenderTreeNode>.CopyTo(IRenderTreeNode[] array, int arrayIndex)
        => _children.CopyTo(array, arrayIndex);

    #endregion

    /// <summary>
    /// Default constructor.
    /// </summary>
    public InternalNode()
    {
        // Defaults: enabled, identity transform, white color scale (no tint), no clipper, and the
        // default performance mode.
        _children = new List<IRenderTreeNode>();
        p_isEnabled = true;
        p_transform = Matrix.Identity;
        p_colorScale = Color.White;
    }

    /// <summary>
    /// Inializes the list to the entries from a given <paramref name="nodes"/> enumeration.
    /// </summary>
    /// <param name="nodes">The nodes to initialize the child list.</param>
    public InternalNode(IEnumerable<IRenderTreeNode> nodes) : this()
    {
        // Runs before any listener can exist, so no child is subscribed and no event reaches
        // anyone.
        AddRange(nodes);
    }

    /// <summary>
    /// Gets or sets the color scale of the node.
    /// </summary>
    /// <remarks>
    /// Used to change the coloring of the nodes.
    /// </remarks>
    public Color ColorScale
    {
        get => p_colorScale;

        set
        {
            // Passing by reference avoids copying the color for the comparison.
            if (!value.Equals(in p_colorScale))
            {
                p_colorScale = value;
                // Settings of a disabled or empty node affect nothing drawn, so no event is
                // raised. A Dynamic node raises none either.
                if (IsEnabled && _children.Count > 0 && PerformanceMode != RenderPerformanceMode.Dynamic)
                {
                    InvokeBatchingInvalidated();
                }
            }
        }
    }

    /// <summary>
    /// Gets or sets the clipping state of this node.
    /// </summary>
    /// <remarks>
    /// Used to clip output of the nodes.
    /// </remarks>
    public Rect? Clipper
    {
        get => p_clipper;
        set
        {
            // Nullable equality: null equals null, and any rectangle differs from null.
            if (!value.Equals(p_clipper))
            {
                p_clipper = value;
                if (IsEnabled && _children.Count > 0 && PerformanceMode != RenderPerformanceMode.Dynamic)
                {
                    InvokeBatchingInvalidated();
                }
            }
        }
    }

    /// <summary>
    /// Gets or sets the transform of the node.
    /// </summary>
    /// <remarks>
    /// Used to scroll, zoom, rotate, or skew the nodes. Also used for screen space vs world space scaling.
    /// </remarks>
    public Matrix Transform
    {
        get => p_transform;
        set
        {
            if (!value.Equals(p_transform))
            {
                p_transform = value;
                if (IsEnabled && _children.Count > 0 && PerformanceMode != RenderPerformanceMode.Dynamic)
                {
                    InvokeBatchingInvalidated();
                }
            }
        }
    }

    object ICloneable.Clone()
        => Clone();

    IRenderTreeNode ICloneable<IRenderTreeNode>.Clone()
        => Clone();

    /// <summary>
    /// Gets a deep copy of the node.
    /// </summary>
    public InternalNode Clone()
    {
        var node = new InternalNode();
        node.p_isEnabled = p_isEnabled;
        node.p_performanceMode = p_performanceMode;
        node.p_transform = p_transform;
        node.p_colorScale = p_colorScale;
        node.p_clipper = p_clipper;
        for (var i = 0; i < _children.Count; i++)
        {
            // Each child is cloned, so the two trees share no child nodes.
            node.Add(_children[i].Clone());
        }
        return node;
    }

    /// <summary>
    /// Hands this node's settings to the caller, which applies them to the children.
    /// </summary>
    void IRenderTreeInternalNode.GetRenderSettings(out RenderTreeRoot.InternalRenderSettings renderSettings)
    {
        renderSettings.Clipper = Clipper;
        renderSettings.Transform = Transform;
        renderSettings.ColorScale = ColorScale;
    }

    /// <summary>
    /// Returns the live list, not a copy, so later edits to this node show through.
    /// </summary>
    List<IRenderTreeNode> IRenderTreeInternalNode.GetChildren()
        => _children;

    /// <summary>
    /// Called only on the transitions into the listening state, so each child holds at most one
    /// subscription from this node.
    /// </summary>
    private void RegisterChildren()
    {
        var c = _children.Count;
        for (var i = 0; i < c; i++)
        {
            _children[i].BatchingInvalidated += InvokeBatchingInvalidated;
        }
    }

    /// <summary>
    /// Counterpart of RegisterChildren, called only on the transitions out of the listening state.
    /// </summary>
    private void UnregisterChildren()
    {
        var c = _children.Count;
        for (var i = 0; i < c; i++)
        {
            _children[i].BatchingInvalidated -= InvokeBatchingInvalidated;
        }
    }

    /// <summary>
    /// Invokes <see cref="IRenderTreeNode.BatchingInvalidated"/>.
    /// </summary>
    protected void InvokeBatchingInvalidated()
        => e_batchingInvalidated?.Invoke();
}
