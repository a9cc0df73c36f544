/*
 * State of InnerRectProvider. Two SimpleRectProviders hold the inner rect and the remainder rect.
 * The desired screen width and height are cached, with flags that mark each one for recomputation.
 */
using System;
using Halfling.Geometry;

namespace Halfling.Gui.Components.Rects
{
public partial class InnerRectProvider
	{
	/// <summary>
	/// Provides the part of the outer rect that the inner rect leaves, shrunk by RemainderPadding.
	/// </summary>
	public IRectProvider RemainderRectProvider { get; }

	private readonly SimpleRectProvider _rect;
	private readonly SimpleRectProvider _remainderRect;

	private bool _needsRefreshDesiredWidth;
	private bool _needsRefreshDesiredHeight;

	private event EventHandler<EventArgs>? e_desiredScreenWidthPotentiallyChanged;
	private event EventHandler<EventArgs>? e_desiredScreenHeightPotentiallyChanged;

	/// <summary>
	/// Typed non-null but starts as null!, so it must be assigned before the outer rect is read.
	/// </summary>
	private IRectProvider p_outerRectProvider = null!;
	private IDesiredSizeProvider? p_remaiderContentsDesiredSizeProvider;
	private Vector2 p_innerRectSize;
	private InnerRectMode p_innerRectMode;
	private Borders p_borderPadding;
	private Borders p_remainderPadding;
	private bool p_clipInnerRect;
	private float p_desiredScreenWidth;
	private float p_desiredScreenHeight;
	}
}
