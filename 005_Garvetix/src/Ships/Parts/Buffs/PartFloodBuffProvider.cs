/*
 * Spreads a buff outward from a part in a chain: the part buffs receivers the rules accept, and
 * each buffed receiver becomes a source whose own approximate area can pull in further receivers.
 * The chain is kept as a tree rooted at the part's own node, with two lookups kept in step with
 * it: receiver to node, and buff-manager area key to node. AddToBuffManager registers the part's
 * area and floods breadth-first from the root; the buff manager later reports receivers added to
 * an area, or removed, through the IBuffProvider callbacks. Removing a receiver detaches its
 * children, tries to reattach each under a surviving node, and strips those that cannot be
 * reattached. OnPartAttached must run before AddToBuffManager, since the root node is created
 * there.
 */
namespace Garvetix.Ships.Parts.Buffs;

using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using Halfling.Collections;
using Halfling.Pooling;

using Garvetix.Ships.Buffs;
using Halfling.Geometry;

internal class PartFloodBuffProvider : PartBuffProvider, IBuffProvider
{
    /// <summary>
    /// Every receiver in the chain maps to its tree node; membership here is what ShouldBuff
    /// reports, and it keeps a receiver from being added twice.
    /// </summary>
    private Dictionary<IBuffReceiver, TreeNode<BuffNodeData>> _receiverNodes = new();
    /// <summary>
    /// Maps each area key issued by the buff manager, the root's included, to the node owning that
    /// area, so an area notification resolves to its source node.
    /// </summary>
    private Dictionary<int, TreeNode<BuffNodeData>> _nodesByArea = new();
    /// <summary>
    /// Root of the chain tree, holding the part itself; null before attach and after detach.
    /// </summary>
    private TreeNode<BuffNodeData> _providerNode = null!;

    public PartFloodBuffProvider(PartFloodBuffProviderRules rules)
        : base(rules)
    {
    }

    public PartFloodBuffProviderRules Rules
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => Unsafe.As<PartFloodBuffProviderRules>(base.Rules);
    }

    bool IBuffProvider.ShouldBuff(IBuffReceiver receiver)
    {
        return _receiverNodes.ContainsKey(receiver);
    }

    /// <summary>
    /// A null areaKey throws at .Value; otherwise the node that owns this area becomes the source.
    /// </summary>
    void IBuffProvider.OnBuffReceiverAddedToArea(BuffManager buffManager, IBuffReceiver receiver, int? areaKey)
    {
        ExploreFromReceiver(receiver, areaKey!.Value);
    }

    void IBuffProvider.OnBuffReceiverRemoved(IBuffReceiver receiver)
    {
        RemoveReceiver(receiver);
    }

    /// <summary>
    /// An area key not registered by this provider throws ArgumentOutOfRangeException rather than
    /// being ignored.
    /// </summary>
    private bool ShouldAddReceiver(IBuffReceiver receiver, int areaKey, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out TreeNode<BuffNodeData>? sourceNode)
    {
        if (!_nodesByArea.TryGetValue(areaKey, out sourceNode))
        {
            throw new ArgumentOutOfRangeException(nameof(areaKey));
        }

        return ShouldAddReceiver(receiver, sourceNode);
    }
    /// <summary>
    /// A receiver qualifies only if it is not already in the tree, the source is below the chain
    /// limit, and the rules accept it with the source's part standing in as the proxy for the
    /// region check.
    /// </summary>
    private bool ShouldAddReceiver(IBuffReceiver receiver, TreeNode<BuffNodeData> sourceNode)
    {
        return !_receiverNodes.ContainsKey(receiver) &&
               IsBelowChainLimit(sourceNode) &&
               Rules.ShouldBuff(Part, receiver.PartInfo, sourceNode.Data.Receiver.PartInfo);
    }
    /// <summary>
    /// Counts the source's depth by walking parent links to the root, which has depth 0. Example:
    /// with a limit of 2, the root (0) and its children (1) can still add receivers but a
    /// grandchild (2) cannot, so at most two links extend from the part. A null limit means
    /// unlimited; zero or negative blocks every addition.
    /// </summary>
    private bool IsBelowChainLimit(TreeNode<BuffNodeData> sourceNode)
    {
        int? maxCount = Rules.ChainLengthLimit;
        if (maxCount is null)
        {
            return true;
        }
        if (maxCount <= 0)
        {
            return false;
        }

        var node = sourceNode;
        int i = 0;
        for (; node.Parent is not null; node = node.Parent, ++i) ;

        return i < maxCount.Value;
    }

    private void ExploreFromReceiver(IBuffReceiver receiver, int providingAreaKey)
    {
        if (!ShouldAddReceiver(receiver, providingAreaKey, out var sourceNode))
        {
            return;
        }

        using var intersectingReceivers = TempList<IBuffReceiver>.Alloc();

        var node = AddReceiver(receiver, sourceNode, intersectingReceivers);

        ExploreFromNode(node, intersectingReceivers);
    }
    /// <summary>
    /// Breadth-first: each node's intersecting receivers are queued with that node as their source,
    /// so sources nearer the root are tried first. Each entry is rechecked when it is dequeued
    /// because an earlier entry may already have added that receiver.
    /// </summary>
    private void ExploreFromNode(TreeNode<BuffNodeData> initialNode, ICollection<IBuffReceiver> intersectingReceivers)
    {
        using var toTryAdd = TempQueue<(IBuffReceiver receiver, TreeNode<BuffNodeData> sourceNode)>.Alloc();

        void _EnqueueReceivers(TreeNode<BuffNodeData> sourceNode)
        {
            foreach (var receiver in intersectingReceivers)
            {
                toTryAdd.Enqueue((receiver, sourceNode));
            }
            // Clearing lets the same list be refilled by the next AddReceiver call.
            intersectingReceivers.Clear();
        }

        _EnqueueReceivers(initialNode);

        while (toTryAdd.TryDequeue(out var t))
        {
            if (!ShouldAddReceiver(t.receiver, t.sourceNode))
            {
                continue;
            }
            var newNode = AddReceiver(t.receiver, t.sourceNode, intersectingReceivers);
            _EnqueueReceivers(newNode);
        }
    }

    /// <summary>
    /// Links the receiver under its source and buffs it, then registers the receiver's approximate
    /// area so that receivers intersecting it come back in intersectingReceivers for further
    /// flooding. The area key is stored on the node and indexed for later area notifications.
    /// </summary>
    private TreeNode<BuffNodeData> AddReceiver(IBuffReceiver receiver, TreeNode<BuffNodeData> sourceNode, ICollection<IBuffReceiver> intersectingReceivers)
    {
        var node = sourceNode.AddChild(new(receiver));
        _receiverNodes.Add(receiver, node);

        var buffManager = Ship.Parts.GetBuffManager(Rules.BuffType);
        buffManager.ProvideBuff(this, receiver);

        node.Data.AreaKey =
        buffManager.AddProviderArea(this, Rules.GetApproximateArea(receiver.PartInfo), intersectingReceivers)!.Value;

        _nodesByArea.Add(node.Data.AreaKey, node);

        OnBuffReceiverAdded(receiver);

        return node;
    }

    /// <summary>
    /// Unknown receivers are ignored. The receiver's area and node are dropped first; its children,
    /// which have lost their source, are handled below.
    /// </summary>
    private void RemoveReceiver(IBuffReceiver receiverToRemove)
    {
        if (!_receiverNodes.Remove(receiverToRemove, out var node))
        {
            return;
        }

        var buffManager = Ship.Parts.GetBuffManager(Rules.BuffType);
        _nodesByArea.Remove(node.Data.AreaKey);
        buffManager.RemoveProviderArea(this, node.Data.AreaKey);
        node.SetParent(null);
        OnBuffReceiverRemoved(node.Data.Receiver);

        // Reconnecting the orphaned child nodes is potentially very expensive and unnecessary if the part is non-operational.
        if (node.Children.Count == 0 || !IsOperational)
        {
            return;
        }

        // Each direct child becomes an orphan root keyed by its receiver, with its own descendants
        // left attached beneath it.
        using var orphanedNodes = TempDictionary<IBuffReceiver, TreeNode<BuffNodeData>>.Alloc();
        using var children = TempList<TreeNode<BuffNodeData>>.Alloc();
        node.GetChildren(children);

        foreach (var g in children)
        {
            orphanedNodes.Add(g.Data.Receiver, g);
            g.SetParent(null);
        }
        children.Clear();

        // Reconnection must come first: whatever remains in orphanedNodes afterwards could not be
        // reached and is stripped.
        _ConnectValidOrphanNodes();
        _RemoveOrphanedReceivers(orphanedNodes.Values);

        // Walks the surviving tree breadth-first from the root, asking the buff manager which
        // receivers lie in each node's approximate area, and stops once every orphan is placed. A
        // reattached orphan is queued with its new parent's children, so its subtree is searched
        // too.
        void _ConnectValidOrphanNodes()
        {
            using var openNodes = TempQueue<TreeNode<BuffNodeData>>.Alloc();
            using var intersectingReceivers = TempList<IBuffReceiver>.Alloc();

            openNodes.Enqueue(_providerNode);

            while (orphanedNodes.Count > 0 && openNodes.TryDequeue(out var openNode))
            {
                _FindOrphanedReceivers(openNode, intersectingReceivers);
                openNodes.AddRange(openNode.Children);
            }
        }
        // Reuses the caller's list, clearing it first.
        void _FindOrphanedReceivers(TreeNode<BuffNodeData> node, TempList<IBuffReceiver> receivers)
        {
            receivers.Clear();

            var buffManager = Ship.Parts.GetBuffManager(Rules.BuffType);
            buffManager.GetBuffReceiversForArea(Rules.GetApproximateArea(node.Data.Receiver.PartInfo)!.Value, receivers);

            foreach (var receiver in receivers)
            {
                _TryConnectOrphanedReceiverToTree(node, receiver);
            }
        }
        // Only receivers that are keys of orphanedNodes can be reattached, and they face the same
        // chain limit and rule checks as in a fresh flood. After attaching, every receiver that
        // MakeRoot lists in children is also dropped from orphanedNodes so it is not placed twice.
        void _TryConnectOrphanedReceiverToTree(TreeNode<BuffNodeData> sourceNode, IBuffReceiver receiver)
        {
            if (!orphanedNodes.TryGetValue(receiver, out var orphan) ||
                !IsBelowChainLimit(sourceNode) ||
                !Rules.ShouldBuff(Part, receiver.PartInfo, sourceNode.Data.Receiver.PartInfo))
            {
                return;
            }
            orphan.MakeRoot(children);
            orphan.SetParent(sourceNode);
            orphanedNodes.Remove(orphan.Data.Receiver);
            foreach (var child in children)
            {
                orphanedNodes.Remove(child.Data.Receiver);
            }
            children.Clear();
        }
        // Recursively strips each unreached orphan and its whole subtree from both lookups, the
        // buff and the area, using the buffManager from the enclosing method.
        void _RemoveOrphanedReceivers(IEnumerable<TreeNode<BuffNodeData>> nodes)
        {
            foreach (var n in nodes)
            {
                _receiverNodes.Remove(n.Data.Receiver);
                _nodesByArea.Remove(n.Data.AreaKey);

                buffManager.RemoveBuff(this, n.Data.Receiver);
                buffManager.RemoveProviderArea(this, n.Data.AreaKey);

                OnBuffReceiverRemoved(n.Data.Receiver);

                _RemoveOrphanedReceivers(n.Children);
            }
        }
    }

    /// <summary>
    /// Registers the provider and the part's own area, then floods from the root using the
    /// receivers that area already intersects.
    /// </summary>
    protected override void AddToBuffManager()
    {
        var buffManager = Ship.Parts.GetBuffManager(Rules.BuffType);
        buffManager.AddBuffProvider(this);
        using var intersectingReceivers = TempList<IBuffReceiver>.Alloc();
        _providerNode.Data.AreaKey = buffManager.AddProviderArea(this, Rules.GetApproximateArea(Part), intersectingReceivers)!.Value;

        _nodesByArea.Add(_providerNode.Data.AreaKey, _providerNode);

        ExploreFromNode(_providerNode, intersectingReceivers);
    }

    protected override void OnPartAttached()
    {
        _providerNode = new(null, new(Part));
    }

    /// <summary>
    /// Drops the tree and both lookups locally without calling the buff manager.
    /// </summary>
    protected override void OnPartDetaching()
    {
        _providerNode = null!;
        _receiverNodes.Clear();
        _nodesByArea.Clear();
    }

    /// <summary>
    /// Per-node payload: the receiver the node stands for and the key the buff manager gave its
    /// area; for the root, Receiver is the part itself.
    /// </summary>
    private struct BuffNodeData
    {
        public readonly IBuffReceiver Receiver;
        public int AreaKey;

        public BuffNodeData(IBuffReceiver receiver)
        {
            Receiver = receiver;
        }
    }
}
