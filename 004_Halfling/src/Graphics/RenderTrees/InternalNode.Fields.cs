/*
 * Holds the state of an InternalNode: its children, its batching-invalidation handlers, and its
 * enabled flag, parent, performance mode, color scale, clipper and transform.
 */
using System;
using System.Collections.Generic;

using Halfling.Geometry;

namespace Halfling.Graphics.RenderTrees;

// The fields of InternalNode.
public partial class InternalNode
{
	/// <summary>
	/// Readonly, so the list object stays fixed while its children change.
	/// </summary>
	private readonly List<IRenderTreeNode> _children;
	private Action? e_batchingInvalidated;
	private bool p_isEnabled;
	private IRenderTreeInternalNode? p_parent;
	private RenderPerformanceMode p_performanceMode;
	private Color p_colorScale;
	private Rect? p_clipper;
	private Matrix p_transform;
}
