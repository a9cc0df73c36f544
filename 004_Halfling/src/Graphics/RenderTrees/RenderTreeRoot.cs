using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Halfling.Collections;
using Halfling.Geometry;

namespace Halfling.Graphics.RenderTrees;

public partial class RenderTreeRoot : InternalNode, IDisposable
{
	#region Fields
	/// <summary>
	/// Holds one entry per static internal node reached while drawing. An entry that is not reached
	/// during a Draw is disposed at the end of that Draw.
	/// </summary>
	private Dictionary<IRenderTreeInternalNode, StaticSubTree> _staticSubTrees = new();
	/// <summary>
	/// Frame counter that each Draw compares with every subtree's MarkNumber. It goes up by one
	/// after each Draw's sweep.
	/// </summary>
	private int _curMarkNum = int.MinValue;

	#region StaticSubTree (class)
	/// <summary>
	/// Caches the batches of one static subtree. It rebuilds them only when the incoming render
	/// settings differ from the last draw or the node raises BatchingInvalidated.
	/// </summary>
	private class StaticSubTree : IDisposable
	{
		#region Methods
		public StaticSubTree(RenderTreeRoot rtr, IRenderTreeInternalNode subTreeRoot)
		{
			_rtr = rtr;
			_subTreeRoot = subTreeRoot;

			// Dispose removes this handler. Otherwise the node keeps this object alive and goes on
			// invalidating it after disposal.
			_subTreeRoot.BatchingInvalidated += Invalidate;
		}

		public void Dispose()
		{
			Invalidate();
			_subTreeRoot.BatchingInvalidated -= Invalidate;
		}

		public void Draw(GraphicsManager gfx, InternalRenderSettings renderSettings)
		{
			//We call equals here rather than doing setting properties directly so that we can invalidate this tree's batches if necessary.
			if(!renderSettings.Equals(_prevRenderSettings))
			{
				// The batches are built with these settings baked in, so any change in clipper,
				// transform or colour scale must discard them.
				_prevRenderSettings = renderSettings;
				Invalidate();
			}

			if(_isDirty)
			{
				CreateBatches(gfx, _subTreeRoot, ref renderSettings);
				_isDirty = false;
			}
		
			for(int i = 0, len = _batches.Count; i < len; i++)
				_batches[i].Draw(gfx);
		}
		#endregion

		#region Internals
		/// <summary>
		/// RenderTreeRoot sets this whenever the subtree is drawn. A value that lags behind
		/// _curMarkNum marks the subtree for removal.
		/// </summary>
		public int MarkNumber;

		private List<IRenderBatch> _batches = new();
		private bool _isDirty = true;
		private RenderTreeRoot _rtr;
		private IRenderTreeInternalNode _subTreeRoot;
		private InternalRenderSettings _prevRenderSettings;

		private void CreateBatches(GraphicsManager gfx, IRenderTreeNode node, ref InternalRenderSettings curRenderSettings)
		{
			if(!node.IsEnabled) return;

			IRenderTreeInternalNode iNode = node as IRenderTreeInternalNode;
			if(iNode is not null)
			{
				if(iNode.PerformanceMode == RenderPerformanceMode.Dynamic)
				{
					// A dynamic node becomes a single batch that redraws it live each frame. This
					// keeps its place in the draw order among the cached batches.
					DynamicSubTreeBatch dynamicBatch = new(_rtr, iNode, curRenderSettings);
					_batches.Add(dynamicBatch);
				}
				else
				{
					List<IRenderTreeNode> children = iNode.GetChildren();
					int len = children.Count;
					if(len > 0)
					{
						// The settings are restored after the children so that later siblings do
						// not inherit this node's pushed settings.
						InternalRenderSettings prevSettings = curRenderSettings;

						InternalRenderSettings iRenSettings;
						iNode.GetRenderSettings(out iRenSettings);
						PushRenderSettings(ref iRenSettings, ref curRenderSettings);

						for(int i = 0; i < len; i++)
							CreateBatches(gfx, children[i], ref curRenderSettings);

						curRenderSettings = prevSettings;
					}
				}
			}
			else
			{
				IRenderTreeLeafNode leafNode = (IRenderTreeLeafNode)node;
				// The bounds are computed once and used both for the merge attempt and for seeding
				// a new batch.
				Rect? preComputedBounds = leafNode.GetBounds(curRenderSettings);
				if(!TryAddToExistingBatch(leafNode, ref curRenderSettings, preComputedBounds))
				{
					IRenderBatch newBatch = leafNode.CreateRenderBatch(gfx, curRenderSettings, preComputedBounds);
					_batches.Add(newBatch);
				}
			}
		}

		private bool TryAddToExistingBatch(IRenderTreeLeafNode leafNode, ref InternalRenderSettings curRenderSettings, Rect? preComputedBounds)
		{
			int numBatches = _batches.Count;
			if(numBatches >= 1)
			{
				// This searches from the newest batch backwards. A leaf may skip past a batch only
				// if it can render after it, so the draw order is kept. With no bounds, only the
				// newest batch is tried.
				for(int i = numBatches - 1; i >= 0; i--)
				{
					IRenderBatch batch = _batches[i];
					if(batch.TryAddToBatch(leafNode, curRenderSettings, preComputedBounds))
						return true;

					//This leaf node could not be added to the batch, so we need to check whether we can try adding the node to any of the previous batches.
					//If we can't then we just split off a new batch seeded by this leaf node.
					if(!preComputedBounds.HasValue || !batch.CanRenderAfter(preComputedBounds.Value))
						return false;
				}
			}
		
			return false;
		}

		private void Invalidate()
		{
			for(int i = _batches.Count, j = 0; j < i; j++) _batches[j].Dispose();
			_batches.Clear();
			_isDirty = true;
		}
		#endregion
	}
	#endregion

	#region DynamicSubTreeBatch (class)
	/// <summary>
	/// Refuses every leaf and every CanRenderAfter. This makes TryAddToExistingBatch stop here, so
	/// no later leaf is merged into a batch that comes before a dynamic subtree.
	/// </summary>
	private class DynamicSubTreeBatch : IRenderBatch
	{
		public DynamicSubTreeBatch(RenderTreeRoot rtr, IRenderTreeInternalNode subTreeRoot, InternalRenderSettings curRenderSettings)
		{
			_rtr = rtr;
			_subTreeRoot = subTreeRoot;
			_curRenderSettings = curRenderSettings;
		}

		public void Dispose() {} //Nothing to do.

		public void Draw(GraphicsManager gfx)
		{
			// Always dirty, because earlier batches may have changed the graphics state. The first
			// leaf must therefore reapply these settings.
			bool isDirty = true;
			_rtr.DrawNode(gfx, _subTreeRoot, ref _curRenderSettings, ref isDirty);
		}

		public bool TryAddToBatch(IRenderTreeLeafNode leafNode, InternalRenderSettings renderSettings, Rect? preComputedBounds)
		{
			return false; //We never want to add any nodes to the dynamic batch because the whole tree is "pre-batched", bwahahaha!
		}

		public bool CanRenderAfter(Rect rect)
		{
			return false; //See above comment in the TryAddToBatch method.
		}

		private RenderTreeRoot _rtr;
		private IRenderTreeInternalNode _subTreeRoot;
		private InternalRenderSettings _curRenderSettings;
	}
	#endregion

	#region InternalRenderSettings (struct)
	/// <summary>
	/// Equals compares all three fields. StaticSubTree uses it to detect that it was drawn under
	/// different settings.
	/// </summary>
	public struct InternalRenderSettings
	{
		public Rect? Clipper;
		public Matrix Transform;
		public Color ColorScale;

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public readonly bool Equals(InternalRenderSettings other)
		{
			return
				Clipper.Equals(other.Clipper) &&
				Transform.Equals(in other.Transform) &&
				ColorScale.Equals(in other.ColorScale);
		}

		public readonly override bool Equals(object? obj)
		{
			if(obj is InternalRenderSettings)
			{
				InternalRenderSettings inst = (InternalRenderSettings)obj;
				return Equals(inst);
			}

			return false;
		}

		public readonly override int GetHashCode()
		{
			unchecked
			{
				// Standard multiply-add hash combine. Unchecked lets the products wrap instead of
				// throwing.
				int hash = 17;
				hash = (hash * 23) + Clipper.GetHashCode();
				hash = (hash * 23) + Transform.GetHashCode();
				hash = (hash * 23) + ColorScale.GetHashCode();
				return hash;
			}
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool operator ==(InternalRenderSettings left, InternalRenderSettings right)
		{
			return left.Equals(right);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool operator !=(InternalRenderSettings left, InternalRenderSettings right)
		{
			return !left.Equals(right);
		}
	}
	#endregion
	#endregion

	#region Methods
	public void Dispose()
	{
		foreach(var (_, subTree) in _staticSubTrees)
			subTree.Dispose();

		_disposed = true;
	}

	public void Draw(GraphicsManager gfx)
	{
		if(gfx is null)
			throw new ArgumentNullException(nameof(gfx));

		using(gfx.PushTransform())
		{
			using(gfx.PushClipper())
			{
				InternalRenderSettings curRenderSettings = new()
				{
					Clipper = gfx.Clipper,
					Transform = Matrix.Identity,
					ColorScale = Color.White
				};

				bool renderSettingsDirty = false;
				DrawNode(gfx, this, ref curRenderSettings, ref renderSettingsDirty);
			}
		}

		//NOTE: This could possibly be done much more efficiently...however, doing it the naive way doesn't cause too much slowdown.
		//If it seems to get too slow, we can definitely optimize; this is purposefully written in a way
		//that should make multi-threading it very easy (if we ever need it).
		List<IRenderTreeInternalNode>? removeMe = null;
		// Mark and sweep: keys are collected first because a Dictionary cannot be changed while it
		// is being enumerated.
		foreach(var (key, subTree) in _staticSubTrees)
		{
			if(subTree.MarkNumber != _curMarkNum)
				(removeMe ??= new()).Add(key);
		}

		if(removeMe is not null)
		{
			foreach(var staticNode in removeMe)
				DestroyStaticSubTree(staticNode);
		}

		// This is incremented only after the sweep, so marks set during the next Draw differ from
		// the marks of this one.
		_curMarkNum++;
	}

	private void DrawNode(GraphicsManager gfx, IRenderTreeNode node, ref InternalRenderSettings curRenderSettings, ref bool renderSettingsDirty)
	{
		if(!node.IsEnabled) return;

		IRenderTreeInternalNode? inode = node as IRenderTreeInternalNode;
		if(inode is not null)
		{
			if(inode.PerformanceMode == RenderPerformanceMode.Static)
			{
				if(!_staticSubTrees.TryGetValue(inode, out StaticSubTree? subTree))
					subTree = CreateStaticSubTree(inode);

				subTree.Draw(gfx, curRenderSettings);
				subTree.MarkNumber = _curMarkNum;

				// The static batches set the graphics state directly, so the next live leaf must
				// reapply the current settings.
				renderSettingsDirty = true;
			}
			else
			{
				List<IRenderTreeNode> children = inode.GetChildren();
				int len = children.Count;
				if(len > 0)
				{
					var prevSettings = curRenderSettings;

					InternalRenderSettings iSettings;
					inode.GetRenderSettings(out iSettings);
					PushRenderSettings(ref iSettings, ref curRenderSettings);

					renderSettingsDirty = true; //The settings will be dirty anyways, since every node pushes more settings (and currently appropriately resets them after each child)
					for(int i = 0; i < len; i++)
						DrawNode(gfx, children[i], ref curRenderSettings, ref renderSettingsDirty);

					curRenderSettings = prevSettings;

					//NOTE: We assume that the last child will leave the renderSettings dirty; so below we just always set them here.
					renderSettingsDirty = true; //This is necessary for when we Pop render settings and return, just in case someone else overrode the render settings last.
				}
			}
		}
		else
		{
			IRenderTreeLeafNode leafNode = (IRenderTreeLeafNode)node;
			// Applying the settings only when dirty avoids resetting identical state for each leaf
			// in a row.
			if(renderSettingsDirty)
			{
				curRenderSettings.ApplyTo(gfx);
				renderSettingsDirty = false;
			}
		
			leafNode.DrawDynamic(gfx, curRenderSettings.ColorScale);
		}
	}

	private StaticSubTree CreateStaticSubTree(IRenderTreeInternalNode subTreeRoot)
	{
		var split = new StaticSubTree(this, subTreeRoot);
		_staticSubTrees.Add(subTreeRoot, split);
		return split;
	}

	private void DestroyStaticSubTree(IRenderTreeInternalNode subTreeRoot)
	{
		// The indexer throws if the key is absent. Draw only passes keys it read from this
		// dictionary.
		var subTree = _staticSubTrees[subTreeRoot];
		_staticSubTrees.Remove(subTreeRoot);
		subTree.Dispose();
	}
	#endregion
}
