using System;
using Halfling.Events;
using Halfling.Geometry;
using Halfling.Gui.Components.Values;
using Halfling.Serialization;
using JetBrains.Annotations;
using static Halfling.Events.WeakEventHandler;

namespace Halfling.Gui.Components.Rects
{
/// <summary>
/// A <see cref="IRectProvider"/> that fills and changes size based on an <see cref="IRangedValueProvider{TValue}"/>.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public partial class FilledRectProvider : IRectProvider
	{
	#region IRectProvider

	/// <summary>
	/// Invoked when <see cref="ScreenRect"/> changes.
	/// </summary>
	/// 
	/// <remarks>
	/// This uses a garbage-free invocation model for efficiency.
	/// Event handlers should immediately save any fields of the event argument they need to preserve data.
	/// </remarks>
	public event EventHandler<RectEventArgs>? ScreenRectChanged;

	/// <summary>
	/// Invoked when <see cref="IRectProvider.ScreenRect"/>.<see cref="Rect.Location"/> changes.
	/// </summary>
	/// 
	/// <remarks>
	/// This uses a garbage-free invocation model for efficiency.
	/// Event handlers should immediately save any fields of the event argument they need to preserve data.
	/// </remarks>
	public event EventHandler<RectEventArgs>? ScreenRectLocationChanged;

	/// <summary>
	/// Invoked when <see cref="IRectProvider.ScreenRect"/>.<see cref="Rect.Size"/> changes.
	/// </summary>
	/// 
	/// <remarks>
	/// This uses a garbage-free invocation model for efficiency.
	/// Event handlers should immediately save any fields of the event argument they need to preserve data.
	/// </remarks>
	public event EventHandler<RectEventArgs>? ScreenRectSizeChanged;

	/// <summary>
	/// The rect defining the position and size of <see cref="this"/>.<br />
	/// This value does not exist in isolation, and is instead determined by <see cref="RectProvider"/>, <see cref="ValueProvider"/>,
	/// and the <see cref="IValueProvider{TValue}.ValueType"/>.
	/// </summary>
	public Rect ScreenRect
		{
		get => p_screenRect;
		private set
			{
			// Assigning an equal rect raises nothing. The field is written before the events, so
			// handlers reading ScreenRect see the new rect. ScreenRectChanged always fires first,
			// and the location and size events fire only for the parts that differ.
			if (!value.Equals(in p_screenRect))
				{
				Rect oldRect = p_screenRect;
				p_screenRect = value;
				this.ScreenRectChanged?.Invoke(this, new RectEventArgs(ScreenRect, oldRect));

				// Check location
				Vector2 oldLocation = oldRect.Location;
				Vector2 newLocation = value.Location;
				if (!oldLocation.Equals(in newLocation))
					this.ScreenRectLocationChanged?.Invoke(this, new RectEventArgs(ScreenRect, oldRect));

				// Check size
				Vector2 oldSize = oldRect.Size;
				Vector2 newSize = value.Size;
				if (!oldSize.Equals(in newSize))
					this.ScreenRectSizeChanged?.Invoke(this, new RectEventArgs(ScreenRect, oldRect));

				}
			}
		}

	#endregion IRectProvider

	#region API

	/// <summary>
	/// The <see cref="IRectProvider"/> to use as a base to fill.
	/// </summary>
	public IRectProvider RectProvider
		{
		get => p_rectProvider;
		set
			{
			if (value == null)
				throw new ArgumentNullException(nameof(value));
			if (value != p_rectProvider)
				{
				// Null only on the first assignment from the constructor. The old provider is
				// unsubscribed so it no longer drives refreshes.
				if (p_rectProvider != null)
					Unsubscribe<IRectProvider, RectEventArgs>(p_rectProvider, "ScreenRectChanged", this.OnProvidedScreenRectChanged, false);
				p_rectProvider = value;
				Subscribe<IRectProvider, RectEventArgs>(p_rectProvider, "ScreenRectChanged", this.OnProvidedScreenRectChanged, false);
				RefreshScreenRect();
				}
			}
		}

	/// <summary>
	/// Percent source for <see cref="this"/>.
	/// </summary>
	public IRangedValueProvider<float> ValueProvider
		{
		get => p_valueProvider;
		set
			{
			if (value == null)
				throw new ArgumentNullException(nameof(value));
			if (value != p_valueProvider)
				{
				if (p_valueProvider != null)
					{
					Unsubscribe<IValueProvider<float>, ValueChangedEventArgs<float>>(p_valueProvider, "ValueChanged", this.OnValueChanged, false);
					Unsubscribe<IRangedValueProvider<float>, ValueChangedEventArgs<float>>(p_valueProvider, "MinValueChanged", this.OnValueChanged, false);
					Unsubscribe<IRangedValueProvider<float>, ValueChangedEventArgs<float>>(p_valueProvider, "MaxValueChanged", this.OnValueChanged, false);
					}
				p_valueProvider = value;
				// Min and max changes alter the fill fraction as much as the value does, so all
				// three route to the same refresh.
				Subscribe<IValueProvider<float>, ValueChangedEventArgs<float>>(p_valueProvider, "ValueChanged", this.OnValueChanged, false);
				Subscribe<IRangedValueProvider<float>, ValueChangedEventArgs<float>>(p_valueProvider, "MinValueChanged", this.OnValueChanged, false);
				Subscribe<IRangedValueProvider<float>, ValueChangedEventArgs<float>>(p_valueProvider, "MaxValueChanged", this.OnValueChanged, false);
				RefreshScreenRect();
				}
			}
		}

	/// <summary>
	/// <see cref="HorizontalFillMode"/>.
	/// </summary>
	[Serialize(Optional = true)]
	public HorizontalFillMode HorizontalFillMode
		{
		get => p_hFillMode;
		set
			{
			if (value != p_hFillMode)
				{
				p_hFillMode = value;
				RefreshScreenRect();
				}
			}
		}

	/// <summary>
	/// <see cref="VerticalFillMode"/>.
	/// </summary>
	[Serialize(Optional = true)]
	public VerticalFillMode VerticalFillMode
		{
		get => p_vFillMode;
		set
			{
			if (value != p_vFillMode)
				{
				p_vFillMode = value;
				RefreshScreenRect();
				}
			}
		}

	/// <summary>
	/// The min size that will ever be used.
	/// </summary>
	[Serialize(Optional = true)]
	public Vector2 MinSize
		{
		get => p_minSize;
		set
			{
			if (!value.Equals(in p_minSize))
				{
				p_minSize = value;
				RefreshScreenRect();
				}
			}
		}

	#endregion API

	#region Constructors

	/// <summary>
	/// Creates a new <see cref="FilledRectProvider"/>.
	/// </summary>
	/// 
	/// <param name="valueProvider">See <see cref="ValueProvider"/>.</param>
	/// <param name="rectProvider">See <see cref="RectProvider"/>.</param>
	/// <exception cref="ArgumentNullException">
	/// Thrown if <paramref name="rectProvider"/> is <see langword="null"/>.<br />
	/// Or if <paramref name="valueProvider"/> is <see langword="null"/>.
	/// </exception>
	public FilledRectProvider([NotNull] IRectProvider rectProvider, [NotNull] IRangedValueProvider<float> valueProvider)
		{
		// Set before the providers so the first refresh runs with LeftToRight.
		p_hFillMode = HorizontalFillMode.LeftToRight;
		// Checked here so the exception names the constructor parameter rather than the setter's
		// value.
		if (rectProvider == null)
			throw new ArgumentNullException(nameof(rectProvider));
		if (valueProvider == null)
			throw new ArgumentNullException(nameof(valueProvider));
		this.RectProvider = rectProvider;
		this.ValueProvider = valueProvider;
		RefreshScreenRect();
		}

	#endregion Constructors

	/// <summary>
	/// Copies only the fill modes and MinSize, not the providers. Each setter that sees a change
	/// refreshes, so up to three refreshes can run.
	/// </summary>
	public void CopySettingsFrom([NotNull] FilledRectProvider other)
		{
		if (other == null)
			throw new ArgumentNullException(nameof(other));
		HorizontalFillMode = other.HorizontalFillMode;
		VerticalFillMode = other.VerticalFillMode;
		MinSize = other.MinSize;
		}

	private void OnProvidedScreenRectChanged([NotNull] object sender, RectEventArgs e)
		{
		RefreshScreenRect();
		}

	private void OnValueChanged([NotNull] object sender, ValueChangedEventArgs<float> e)
		{
		RefreshScreenRect();
		}

	/// <summary>
	/// Recomputes the filled rect from the provided rect, the value's place in its range and the
	/// fill modes. It runs from every setter and handler, and does nothing until both providers are
	/// set.
	/// </summary>
	private void RefreshScreenRect()
		{
		// The constructor assigns RectProvider first, and its setter calls here while
		// ValueProvider is still null. This guard skips that pass.
		if (this.RectProvider == null || this.ValueProvider == null)
			return;

		Rect providedRect = this.RectProvider.ScreenRect;
		float fraction = Mathx.InverseLerp(this.ValueProvider.MinValue, this.ValueProvider.MaxValue, this.ValueProvider.Value);

		GetLeftAndRight(out float left, out float right, providedRect.Left, providedRect.Right, fraction, this.HorizontalFillMode);
		GetTopAndBottom(out float top, out float bottom, providedRect.Top, providedRect.Bottom, fraction, VerticalFillMode);
		ScreenRect = Rect.FromEdges(left, top, right, bottom);
		}

	private void GetLeftAndRight(out float left, out float right, float providedLeft, float providedRight, float value, HorizontalFillMode fillMode)
		{
		float _GetWidth()
			{
			// MinSize wins over the scaled extent, so the fill never shrinks below it, even at a
			// fraction of 0. Example: a provided width of 200 at fraction 0.25 gives 50, but with
			// MinSize.X of 80 the width is 80.
			return Mathx.Max((providedRight - providedLeft) * value, this.MinSize.X);
			}

		switch (fillMode)
			{
			// Ignores both the value and MinSize and uses the provided edges as they are.
			case HorizontalFillMode.AlwaysFull:
				left = providedLeft;
				right = providedRight;
				break;
			case HorizontalFillMode.LeftToRight:
				left = providedLeft;
				right = providedLeft + _GetWidth();
				break;
			case HorizontalFillMode.RightToLeft:
				right = providedRight;
				left = providedRight - _GetWidth();
				break;
			case HorizontalFillMode.CenterOut:
				// The fill is centred on the provided midpoint. Example: provided edges 100..300
				// with a width of 80 give left 160 and right 240.
				float width = _GetWidth();
				left = (providedLeft + providedRight) / 2 - width / 2;
				right = left + width;
				break;
			default:
				// Reached only for a value outside the named members, such as a cast integer.
				throw new NotSupportedException($"Unknown {nameof(HorizontalFillMode)} '{fillMode}'.");
			}
		}

	private void GetTopAndBottom(out float top, out float bottom, float providedTop, float providedBottom, float value, VerticalFillMode fillMode)
		{
		float _GetHeight()
			{
			return Mathx.Max((providedBottom - providedTop) * value, this.MinSize.Y);
			}

		switch (fillMode)
			{
			case VerticalFillMode.AlwaysFull:
				top = providedTop;
				bottom = providedBottom;
				break;
			case VerticalFillMode.TopToBottom:
				top = providedTop;
				bottom = providedTop + _GetHeight();
				break;
			case VerticalFillMode.BottomToTop:
				bottom = providedBottom;
				top = providedBottom - _GetHeight();
				break;
			case VerticalFillMode.CenterOut:
				float height = _GetHeight();
				top = (providedTop + providedBottom) / 2 - height / 2;
				bottom = top + height;
				break;
			default:
				throw new NotSupportedException($"Unknown {nameof(VerticalFillMode)} '{fillMode}'.");
			}
		}
	}
}
