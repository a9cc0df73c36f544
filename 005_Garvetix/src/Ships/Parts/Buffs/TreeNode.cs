namespace Garvetix.Ships.Parts.Buffs;

using System;
using System.Collections.Generic;

/// <summary>
/// A node of a tree holding <typeparamref name="T"/>; a node without a parent is a root. The data is
/// a field, so a struct held there can be changed in place.
/// </summary>
internal class TreeNode<T>
{
    private readonly List<TreeNode<T>> _children = new();

    public T Data;

    public TreeNode<T>? Parent { get; private set; }

    public IReadOnlyList<TreeNode<T>> Children => _children;

    public TreeNode(TreeNode<T>? parent, T data)
    {
        Data = data;
        SetParent(parent);
    }

    /// <summary>
    /// A new child of this node holding <paramref name="data"/>.
    /// </summary>
    public TreeNode<T> AddChild(T data) => new(this, data);

    /// <summary>
    /// Moves this node, with its subtree, under <paramref name="parent"/>; null makes it a root.
    /// </summary>
    public void SetParent(TreeNode<T>? parent)
    {
        if (parent == Parent)
            return;
        for (var p = parent; p is not null; p = p.Parent)
        {
            if (p == this)
                throw new InvalidOperationException("A node cannot be put under its own subtree.");
        }
        Parent?._children.Remove(this);
        Parent = parent;
        parent?._children.Add(this);
    }

    /// <summary>
    /// Adds the direct children of this node to <paramref name="children"/>.
    /// </summary>
    public void GetChildren(ICollection<TreeNode<T>> children)
    {
        foreach (var child in _children)
            children.Add(child);
    }

    /// <summary>
    /// Turns this node's tree around so this node is its root (each node on the way up becomes a
    /// child of the one below it), then adds every other node of the tree to
    /// <paramref name="subtreeNodes"/>.
    /// </summary>
    public void MakeRoot(ICollection<TreeNode<T>> subtreeNodes)
    {
        // The links from here up to the old root are reversed one at a time, from the top down.
        var path = new List<TreeNode<T>>();
        for (var node = this; node is not null; node = node.Parent)
            path.Add(node);
        for (int i = path.Count - 1; i > 0; i--)
        {
            path[i - 1].SetParent(null);
            path[i].SetParent(path[i - 1]);
        }

        var open = new Stack<TreeNode<T>>(_children);
        while (open.Count > 0)
        {
            var node = open.Pop();
            subtreeNodes.Add(node);
            foreach (var child in node._children)
                open.Push(child);
        }
    }
}
