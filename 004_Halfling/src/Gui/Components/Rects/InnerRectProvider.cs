/*
 * Splits the rect supplied by an outer provider into an inner rect of a set size, placed by
 * InnerRectMode, and a remainder rect covering the space beside it. RefreshRect recomputes both
 * whenever the outer rect or any layout setting changes, and writes them into two private
 * SimpleRectProvider instances; the public rect events are forwarded straight to the inner one,
 * and the remainder is exposed through a read-only wrapper. Separately, the desired width and
 * height are computed lazily and cached behind dirty flags. Invalidating a flag raises a
 * "potentially changed" event so listeners re-read the value; the remainder contents' own desired
 * size is folded in per mode.
 */
using System;
using Halfling.Events;
using Halfling.Geometry;
using Halfling.Gui.Components.AutoSizing;
using Halfling.Serialization;
using JetBrains.Annotations;
using Rect=Halfling.Geometry.Rect;

namespace Halfling.Gui.Components.Rects
{
/// <summary>
/// Provides a sub-panel of a rect.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public partial class InnerRectProvider : IRectProvider, IDesiredSizeProvider
	{
	#region IRectProvider

	/// <summary>
	/// Handlers are stored on the private _rect provider that RefreshRect writes into, so these
	/// events are driven by assignments to _rect.ScreenRect rather than by code in this class.
	/// </summary>
	event EventHandler<RectEventArgs>? IRectProvider.ScreenRectChanged
		{
		add { this._rect.ScreenRectChanged += value; }
		remove { this._rect.ScreenRectChanged -= value; }
		}

	event EventHandler<RectEventArgs>? IRectProvider.ScreenRectLocationChanged
		{
		add { this._rect.ScreenRectLocationChanged += value; }
		remove { this._rect.ScreenRectLocationChanged -= value; }
		}

	event EventHandler<RectEventArgs>? IRectProvider.ScreenRectSizeChanged
		{
		add { this._rect.ScreenRectSizeChanged += value; }
		remove { this._rect.ScreenRectSizeChanged -= value; }
		}

	/// <summary>
	/// The Screen that will actually be used to display things (in screen space).<br />
	/// This value is determined by <see cref="OuterRectProvider"/>, <see cref="InnerRectMode"/>, and <see cref="BorderPadding"/>.
	/// </summary>
	public Rect ScreenRect
		{
		// Reads the cached result of the last RefreshRect; nothing is computed here.
		get => this._rect.ScreenRect;
		}

	#endregion IRectProvider

	#region Inner Rect

	/// <summary>
	/// The <see cref="IRectProvider"/> that contains <see cref="ScreenRect"/>, with its padding defined by <see cref="BorderPadding"/>.
	/// </summary>
	public IRectProvider OuterRectProvider
		{
		get => p_outerRectProvider;
		set
			{
			if (value == null)
				throw new ArgumentNullException(nameof(value));
			// Reference comparison: assigning the current provider again does nothing, so the
			// handler is never subscribed twice.
			if (value != p_outerRectProvider)
				{
				// The old provider is null only on the first assignment, made from the
				// constructor.
				if (p_outerRectProvider != null)
					WeakEventHandler.Unsubscribe<IRectProvider, RectEventArgs>(p_outerRectProvider, "ScreenRectChanged", this.OnOuterRectChanged, false);
				p_outerRectProvider = value;
				WeakEventHandler.Subscribe<IRectProvider, RectEventArgs>(p_outerRectProvider, "ScreenRectChanged", this.OnOuterRectChanged, false);
				// Recomputes at once so the inner and remainder rects match the new outer rect
				// without waiting for its next change event.
				RefreshRect();
				}
			}
		}

	/// <summary>
	/// The object that will be asked for its desired rect for the <see cref="RemainderRectProvider"/>, which will be stored in <see cref="IDesiredSizeProvider.DesiredScreenWidth"/> and <see cref="IDesiredSizeProvider.DesiredScreenHeight"/>, combined with the remainder <see cref="Rect"/> of <see cref="this"/> to determine <see cref="IDesiredSizeProvider.DesiredScreenWidth"/> and <see cref="IDesiredSizeProvider.DesiredScreenHeight"/>.
	/// </summary>
	public IDesiredSizeProvider RemainderContentsDesiredSizeProvider
		{
		get => this.p_remaiderContentsDesiredSizeProvider;
		set
			{
			// Unlike OuterRectProvider, null is accepted here; it removes the remainder contents
			// from the desired-size calculation.
			if (value != this.p_remaiderContentsDesiredSizeProvider)
				{
				if (this.p_remaiderContentsDesiredSizeProvider != null)
					{
					WeakEventHandler.Unsubscribe<IDesiredSizeProvider, EventArgs>(this.p_remaiderContentsDesiredSizeProvider, "DesiredScreenWidthPotentiallyChanged", this.OnRemainderContentsDesiredWidthPotentiallyChanged, false);
					WeakEventHandler.Unsubscribe<IDesiredSizeProvider, EventArgs>(this.p_remaiderContentsDesiredSizeProvider, "DesiredScreenHeightPotentiallyChanged", this.OnRemainderContentsDesiredHeightPotentiallyChanged, false);
					}
				this.p_remaiderContentsDesiredSizeProvider = value;
				if (this.p_remaiderContentsDesiredSizeProvider != null)
					{
					WeakEventHandler.Subscribe<IDesiredSizeProvider, EventArgs>(this.p_remaiderContentsDesiredSizeProvider, "DesiredScreenWidthPotentiallyChanged", this.OnRemainderContentsDesiredWidthPotentiallyChanged, false);
					WeakEventHandler.Subscribe<IDesiredSizeProvider, EventArgs>(this.p_remaiderContentsDesiredSizeProvider, "DesiredScreenHeightPotentiallyChanged", this.OnRemainderContentsDesiredHeightPotentiallyChanged, false);
					}

				// Both axes are invalidated because both desired-size getters read this provider.
				InvalidateDesiredSizes();
				}
			}
		}

	/// <summary>
	/// The size of the inner rect.
	/// </summary>
	[Serialize(Optional = true)]
	public Vector2 InnerRectSize
		{
		get => p_innerRectSize;
		set
			{
			if (!value.Equals(in p_innerRectSize))
				{
				Vector2 oldSize = p_innerRectSize;
				p_innerRectSize = value;
				RefreshRect();
				// Only the axis that changed is invalidated: going from 32x32 to 48x32 invalidates
				// the desired width but not the height.
				if (!(oldSize.X).Equals(value.X))
					InvalidateDesiredWidth();
				if (!(oldSize.Y).Equals(value.Y))
					InvalidateDesiredHeight();
				}
			}
		}

	#region Convenience

	/// <summary>
	/// Convenience property for <see cref="InnerRectSize"/>.<see cref="Vector2.X"/>.
	/// </summary>
	[Serialize(Optional = true, Write = false)]
	public float InnerRectWidth
		{
		get => InnerRectSize.X;
		// Goes through InnerRectSize so the refresh and per-axis invalidation happen exactly as
		// for a full size assignment.
		set { InnerRectSize = new Vector2(value, InnerRectSize.Y); }
		}

	/// <summary>
	/// Convenience property for <see cref="InnerRectSize"/>.<see cref="Vector2.Y"/>.
	/// </summary>
	[Serialize(Optional = true, Write = false)]
	public float InnerRectHeight
		{
		get => InnerRectSize.Y;
		set { InnerRectSize = new Vector2(InnerRectSize.X, value); }
		}

	#endregion Convenience

	/// <summary>
	/// Provides the alignment mode for <see cref="ScreenRect"/>.
	/// </summary>
	[Serialize(Optional = true)]
	public InnerRectMode InnerRectMode
		{
		get => p_innerRectMode;
		set
			{
			if (value != p_innerRectMode)
				{
				p_innerRectMode = value;
				// The mode decides how the remainder contents combine into both desired
				// dimensions, so both are invalidated.
				InvalidateDesiredSizes();
				RefreshRect();
				}
			}
		}

	/// <summary>
	/// The border around the <see cref="ScreenRect"/> that <see cref="this"/> will provide padding with.<br />
	/// </summary>
	/// 
	/// <remarks>
	/// This property only takes effect in <see cref="InnerRectMode"/> modes that actually touch the border (and even then, per edge).<br />
	/// This also determines the rect of the parent's <see cref="RemainderPadding"/>.
	/// </remarks>
	[Serialize(Optional = true)]
	public Borders BorderPadding
		{
		get => p_borderPadding;
		set
			{
			// The padded outer rect changes with any edge, so the rect is always refreshed, but
			// desired sizes only depend on the summed padding per axis.
			if (!value.Equals(p_borderPadding))
				{
				Borders oldValue = p_borderPadding;
				p_borderPadding = value;
				RefreshRect();
				// Compares sums, so moving padding from Left 4 and Right 6 to Left 6 and Right 4
				// (10 either way) leaves the desired width valid.
				if (!(oldValue.Left + oldValue.Right).Equals(value.Left + value.Right))
					InvalidateDesiredWidth();
				if (!(oldValue.Top + oldValue.Bottom).Equals(value.Top + value.Bottom))
					InvalidateDesiredHeight();
				}
			}
		}

	/// <summary>
	/// The border around the <see cref="ScreenRect"/> that <see cref="RemainderRectProvider"/> will provide.
	/// </summary>
	[Serialize(Optional = true)]
	public Borders RemainderPadding
		{
		get => p_remainderPadding;
		set
			{
			// No desired-size invalidation here: neither desired-size getter reads
			// RemainderPadding.
			if (!value.Equals(p_remainderPadding))
				{
				p_remainderPadding = value;
				RefreshRect();
				}
			}
		}

	/// <summary>
	/// Whether to clip the inner rect to its outer rect or not.
	/// </summary>
	[Serialize(Optional = true)]
	public bool ClipInnerRect
		{
		get => p_clipInnerRect;
		set
			{
			if (value != p_clipInnerRect)
				{
				p_clipInnerRect = value;
				RefreshRect();
				}
			}
		}

	#endregion Inner Rect

	#region Constructors

	/// <summary>
	/// Creates a new <see cref="InnerRectProvider"/>.<br />
	/// </summary>
	/// 
	/// <param name="outerRectProvider">See <see cref="OuterRectProvider"/>.</param>
	/// 
	/// <exception cref="ArgumentNullException">
	/// Thrown if <paramref name="outerRectProvider"/> is <see langword="null"/>.
	/// </exception>
	public InnerRectProvider([NotNull] IRectProvider outerRectProvider)
		{
		// Flags start set so the first read of either desired dimension computes it.
		this._needsRefreshDesiredWidth = true;
		this._needsRefreshDesiredHeight = true;
		// Fields are set directly rather than through the setters, because those setters call
		// RefreshRect, which reads OuterRectProvider.ScreenRect before any outer provider is
		// assigned.
		p_innerRectSize = new Vector2(32f, 32f);
		p_innerRectMode = InnerRectMode.Left;
		if (outerRectProvider == null)
			throw new ArgumentNullException(nameof(outerRectProvider));

		// Both private providers must exist before OuterRectProvider is assigned below, since that
		// setter runs RefreshRect, which writes into them.
		this._rect = new SimpleRectProvider(Rect.Zero, this);
		this._remainderRect = new SimpleRectProvider(Rect.Zero, this);
		this.RemainderRectProvider = new ReadOnlyRectProvider(this._remainderRect);
		OuterRectProvider = outerRectProvider;
		}

	#endregion Constructors

	/// <summary>
	/// Copies layout settings only; the outer provider and remainder contents stay as they are.
	/// Each assignment runs its setter, so every changed setting can trigger its own refresh and
	/// invalidation events.
	/// </summary>
	public void CopySettingsFrom([NotNull] InnerRectProvider other)
		{
		if (other == null)
			throw new ArgumentNullException(nameof(other));
		InnerRectSize = other.InnerRectSize;
		this.InnerRectMode = other.InnerRectMode;
		BorderPadding = other.BorderPadding;
		RemainderPadding = other.RemainderPadding;
		ClipInnerRect = other.ClipInnerRect;
		}

	/// <inheritdoc />
	event EventHandler<EventArgs>? IDesiredSizeProvider.DesiredScreenWidthPotentiallyChanged
		{
		add { e_desiredScreenWidthPotentiallyChanged += value; }
		remove { e_desiredScreenWidthPotentiallyChanged -= value; }
		}

	/// <inheritdoc />
	event EventHandler<EventArgs>? IDesiredSizeProvider.DesiredScreenHeightPotentiallyChanged
		{
		add { e_desiredScreenHeightPotentiallyChanged += value; }
		remove { e_desiredScreenHeightPotentiallyChanged -= value; }
		}

	/// <inheritdoc />
	float IDesiredSizeProvider.DesiredScreenWidth
		{
		get
			{
			// Cached value is returned until InvalidateDesiredWidth sets the flag again.
			if (this._needsRefreshDesiredWidth)
				{
				// Base width is the inner width plus horizontal border padding: width 32 with
				// padding 4 and 4 gives 40.
				p_desiredScreenWidth = this.InnerRectWidth + this.BorderPadding.Left + this.BorderPadding.Right;

				if (RemainderContentsDesiredSizeProvider != null)
					{
					float remainderWidth = RemainderContentsDesiredSizeProvider.DesiredScreenWidth;
					// With a remainder width of 100 and the base of 40: Left or Right gives 140
					// (side by side), Top or Center gives max(40, 100) = 100, and Fill or
					// TopStretch gives 100 alone.
					switch (this.InnerRectMode)
						{
						case InnerRectMode.Fill:
							p_desiredScreenWidth = remainderWidth;
							break;
						// Take up the width of the inner but also be slid across
						case InnerRectMode.TopLeft:
						case InnerRectMode.TopRight:
						case InnerRectMode.BottomLeft:
						case InnerRectMode.BottomRight:
							p_desiredScreenWidth += remainderWidth;
							break;
						// These are only as wide as inner by nature
						case InnerRectMode.Top:
						case InnerRectMode.Bottom:
							p_desiredScreenWidth = Mathx.Max(p_desiredScreenWidth, remainderWidth);
							break;
						// Take up all the room
						case InnerRectMode.Left:
						case InnerRectMode.Right:
							p_desiredScreenWidth += remainderWidth;
							break;
						// Only as big as the max
						case InnerRectMode.Center:
							p_desiredScreenWidth = Mathx.Max(p_desiredScreenWidth, remainderWidth);
							break;
						case InnerRectMode.LeftStretch:
						case InnerRectMode.RightStretch:
							p_desiredScreenWidth += remainderWidth;
							break;
						// Only as big as remainder is
						case InnerRectMode.TopStretch:
						case InnerRectMode.BottomStretch:
							p_desiredScreenWidth = remainderWidth;
							break;
						default:
							throw new NotSupportedException($"Unknown {nameof(InnerRectMode)} '{this.InnerRectMode}'.");
						}
					}
				// Cleared only after a successful computation; an unknown mode throws and leaves
				// the flag set.
				this._needsRefreshDesiredWidth = false;
				}

			return p_desiredScreenWidth;
			}
		}

	/// <inheritdoc />
	float IDesiredSizeProvider.DesiredScreenHeight
		{
		get
			{
			if (this._needsRefreshDesiredHeight)
				{
				// Mirrors the width getter with the axes swapped. Top and Bottom stack vertically
				// and add the remainder height, while Left and Right take the larger of the two.
				p_desiredScreenHeight = this.InnerRectHeight + this.BorderPadding.Top + this.BorderPadding.Bottom;

				if (RemainderContentsDesiredSizeProvider != null)
					{
					float remainderHeight = RemainderContentsDesiredSizeProvider.DesiredScreenHeight;
					// With inner height 32, no padding and remainder height 100: Top gives 132,
					// Left gives 100, and LeftStretch gives 100 alone.
					switch (this.InnerRectMode)
						{
						case InnerRectMode.Fill:
							p_desiredScreenHeight = remainderHeight;
							break;
						// Take up the Height of the inner but also be slid across
						case InnerRectMode.TopLeft:
						case InnerRectMode.TopRight:
						case InnerRectMode.BottomLeft:
						case InnerRectMode.BottomRight:
							p_desiredScreenHeight += remainderHeight;
							break;
						case InnerRectMode.Top:
						case InnerRectMode.Bottom:
							p_desiredScreenHeight += remainderHeight;
							break;
						// Take up all the room
						case InnerRectMode.Left:
						case InnerRectMode.Right:
							p_desiredScreenHeight = Mathx.Max(p_desiredScreenHeight, remainderHeight);
							break;
						// Only as big as the max
						case InnerRectMode.Center:
							p_desiredScreenHeight = Mathx.Max(p_desiredScreenHeight, remainderHeight);
							break;
						case InnerRectMode.LeftStretch:
						case InnerRectMode.RightStretch:
							p_desiredScreenHeight = remainderHeight;
							break;
						case InnerRectMode.TopStretch:
						case InnerRectMode.BottomStretch:
							p_desiredScreenHeight += remainderHeight;
							break;
						default:
							throw new NotSupportedException($"Unknown {nameof(InnerRectMode)} '{this.InnerRectMode}'.");
						}
					}
				this._needsRefreshDesiredHeight = false;
				}

			return p_desiredScreenHeight;
			}
		}

	private void OnOuterRectChanged([NotNull] object sender, RectEventArgs e)
		{
		RefreshRect();
		}

	/// <summary>
	/// Contents width changes only affect this provider's desired width, so the height cache is
	/// kept.
	/// </summary>
	private void OnRemainderContentsDesiredWidthPotentiallyChanged(object sender, EventArgs e)
		{
		InvalidateDesiredWidth();
		}

	private void OnRemainderContentsDesiredHeightPotentiallyChanged(object sender, EventArgs e)
		{
		InvalidateDesiredHeight();
		}

	private void InvalidateDesiredSizes()
		{
		InvalidateDesiredWidth();
		InvalidateDesiredHeight();
		}

	/// <summary>
	/// Only marks the cache stale and notifies; listeners get the new value by reading
	/// DesiredScreenWidth, which recomputes it then.
	/// </summary>
	private void InvalidateDesiredWidth()
		{
		this._needsRefreshDesiredWidth = true;
		this.e_desiredScreenWidthPotentiallyChanged?.Invoke(this, EventArgs.Empty);
		}

	private void InvalidateDesiredHeight()
		{
		this._needsRefreshDesiredHeight = true;
		this.e_desiredScreenHeightPotentiallyChanged?.Invoke(this, EventArgs.Empty);
		}

	private void RefreshRect()
		{
		// The outer rect is shrunk by BorderPadding first, so both the inner and remainder rects
		// are placed inside the padded area.
		Rect outerRect = BorderPadding.ShrinkRect(OuterRectProvider.ScreenRect);

		// Inner Rect
		Rect innerRect = GetInnerRect(outerRect);
		// When clipping, an inner rect partly outside is cut to the overlap, e.g. a 150-wide inner
		// rect in a 100-wide outer rect becomes 100 wide. With no overlap at all, the whole padded
		// outer rect is used instead.
		if (ClipInnerRect)
			{
			if (innerRect.FindIntersection(outerRect) is Rect intersection)
				innerRect = intersection;
			else
				innerRect = outerRect;
			}
		this._rect.ScreenRect = innerRect;

		// Remainder Rect
		Rect remainderRect = GetRemainderRect(innerRect, outerRect);
		this._remainderRect.ScreenRect = remainderRect;
		}

	/// <summary>
	/// Places a rect of InnerRectSize against the edge or corner named by the mode; y grows
	/// downward, so bottom placements subtract the height from Bottom. For example, Right with an
	/// outer rect from 0 to 200 and width 32 starts at x 168. The Stretch modes take the other
	/// dimension from the outer rect, and Fill ignores InnerRectSize.
	/// </summary>
	private Rect GetInnerRect(Rect outerRect)
		{
		switch (this.InnerRectMode)
			{
			case InnerRectMode.Fill:
				return outerRect;
			case InnerRectMode.TopLeft:
				return new Rect(outerRect.TopLeftCorner, this.InnerRectSize);
			case InnerRectMode.Top:
				return new Rect(outerRect.Center.X - InnerRectWidth / 2, outerRect.Top, InnerRectWidth, InnerRectHeight);
			case InnerRectMode.TopRight:
				return new Rect(outerRect.Right - InnerRectWidth, outerRect.Top, InnerRectWidth, InnerRectHeight);
			case InnerRectMode.Left:
				return new Rect(outerRect.Left, outerRect.Center.Y - InnerRectHeight / 2, InnerRectWidth, InnerRectHeight);
			case InnerRectMode.Center:
				return Rect.CenteredOn(outerRect.Center, this.InnerRectSize);
			case InnerRectMode.Right:
				return new Rect(outerRect.Right - InnerRectWidth, outerRect.Center.Y - InnerRectHeight / 2, InnerRectWidth, InnerRectHeight);
			case InnerRectMode.BottomLeft:
				return new Rect(outerRect.Left, outerRect.Bottom - InnerRectHeight, InnerRectWidth, InnerRectHeight);
			case InnerRectMode.Bottom:
				return new Rect(outerRect.Center.X - InnerRectWidth / 2, outerRect.Bottom - InnerRectHeight, InnerRectWidth, InnerRectHeight);
			case InnerRectMode.BottomRight:
				return new Rect(outerRect.Right - InnerRectWidth, outerRect.Bottom - InnerRectHeight, InnerRectWidth, InnerRectHeight);
			case InnerRectMode.LeftStretch:
				return new Rect(outerRect.Left, outerRect.Top, InnerRectWidth, outerRect.Height);
			case InnerRectMode.RightStretch:
				return new Rect(outerRect.Right - InnerRectWidth, outerRect.Top, InnerRectWidth, outerRect.Height);
			case InnerRectMode.TopStretch:
				return new Rect(outerRect.Left, outerRect.Top, outerRect.Width, InnerRectHeight);
			case InnerRectMode.BottomStretch:
				return new Rect(outerRect.Left, outerRect.Bottom - InnerRectHeight, outerRect.Width, InnerRectHeight);
			default:
				throw new NotSupportedException($"Unknown {nameof(InnerRectMode)} '{this.InnerRectMode}'.");
			}
		}

	/// <summary>
	/// Side modes give the strip of the outer rect beyond the inner rect. Corner modes give the
	/// region bounded by the inner rect's far corner and the outer rect's opposite corner, e.g.
	/// TopLeft spans from the inner right and bottom to the outer right and bottom. Fill and Center
	/// return the whole outer rect, overlapping the inner rect.
	/// </summary>
	private Rect GetRemainderRect(Rect innerRect, Rect outerRect)
		{
		Rect remainderRect;
		switch (this.InnerRectMode)
			{
			case InnerRectMode.Fill:
				remainderRect = outerRect;
				break;
			case InnerRectMode.TopLeft:
				remainderRect = Rect.FromEdges(innerRect.Right, innerRect.Bottom, outerRect.Right, outerRect.Bottom);
				break;
			case InnerRectMode.Top:
				remainderRect = Rect.FromEdges(outerRect.Left, innerRect.Bottom, outerRect.Right, outerRect.Bottom);
				break;
			case InnerRectMode.TopRight:
				remainderRect = Rect.FromEdges(outerRect.Left, innerRect.Bottom, innerRect.Left, outerRect.Bottom);
				break;
			case InnerRectMode.Left:
				remainderRect = Rect.FromEdges(innerRect.Right, outerRect.Top, outerRect.Right, outerRect.Bottom);
				break;
			case InnerRectMode.Center:
				remainderRect = outerRect;
				break;
			case InnerRectMode.Right:
				remainderRect = Rect.FromEdges(outerRect.Left, outerRect.Top, innerRect.Left, outerRect.Bottom);
				break;
			case InnerRectMode.BottomLeft:
				remainderRect = Rect.FromEdges(innerRect.Right, outerRect.Top, outerRect.Right, innerRect.Top);
				break;
			case InnerRectMode.Bottom:
				remainderRect = Rect.FromEdges(outerRect.Left, outerRect.Top, outerRect.Right, innerRect.Top);
				break;
			case InnerRectMode.BottomRight:
				remainderRect = Rect.FromEdges(outerRect.Left, outerRect.Top, innerRect.Left, innerRect.Top);
				break;
			case InnerRectMode.LeftStretch:
				remainderRect = Rect.FromEdges(innerRect.Right, outerRect.Top, outerRect.Right, outerRect.Bottom);
				break;
			case InnerRectMode.RightStretch:
				remainderRect = Rect.FromEdges(outerRect.Left, outerRect.Top, innerRect.Left, outerRect.Bottom);
				break;
			case InnerRectMode.TopStretch:
				remainderRect = Rect.FromEdges(outerRect.Left, innerRect.Bottom, outerRect.Right, outerRect.Bottom);
				break;
			case InnerRectMode.BottomStretch:
				remainderRect = Rect.FromEdges(outerRect.Left, outerRect.Top, outerRect.Right, innerRect.Top);
				break;
			default:
				throw new NotSupportedException($"Unknown {nameof(InnerRectMode)} '{this.InnerRectMode}'.");
			}
		// RemainderPadding is applied last, to whichever region the mode chose.
		return this.RemainderPadding.ShrinkRect(remainderRect);
		}
	}
}
