using Halfling.Events;
using Halfling.Geometry;
using Halfling.Gui.Components.Hierarchy;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Components.ToolTips;
using Halfling.Gui.Components.Values;
using Halfling.Serialization;
using Halfling.Timing;
using System;

namespace Halfling.Gui.Components.ToolTips
{
    /// <summary>
    /// A Widget component which acts as the display of an entire tooltip stack.
    /// </summary>
    
    [ReflectiveSerialization(Explicit = true)]
    public partial class WidgetToolTipDisplayController : WidgetComponent
    {
        #region Properties

        /// <summary>
        /// The text provider where the current tool-tip's text is displayed.
        /// </summary>
        
        public IModifiableTextProvider TextProvider
        {
            get { return p_textProvider; }
            set
            {
                // A display always needs somewhere to put text, so null is rejected.
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }

                if (value != p_textProvider)
                {
                    p_textProvider = value;
                    // The new provider receives the current tool-tip text straight away.
                    Refresh();
                }
            }
        }

        /// <summary>
        /// Gets or sets if the text should be cleared when the current source is.
        /// </summary>
        
        [Serialize(Optional = true)]
        public bool ClearTextWhenSourceCleared
        {
            get { return p_clearTextWhenSourceCleared; }
            set
            {
                if (value != p_clearTextWhenSourceCleared)
                {
                    p_clearTextWhenSourceCleared = value;
                    Refresh();
                }
            }
        }

        /// <summary>
        /// Gets or sets if this tool-tip display controls the activity state of
        /// its parent-widget.
        /// </summary>

        [Serialize(Optional = true)]
        public bool ToggleWidgetActive
        {
            get { return p_toggleWidgetActive; }
            set { 
                if (value != p_toggleWidgetActive)
                {
                    p_toggleWidgetActive = value;
                    Refresh();
                }
            }
        }

        /// <summary>
        /// Gets or sets if this display should attempt to automatically position
        /// itself to try to fit on-screen.
        /// </summary>

        [Serialize(Optional = true)]
        public bool AutoPosition
        {
            get { return p_autoPosition; }
            set
            {
                if (value != p_autoPosition)
                {
                    p_autoPosition = value;
                    // Only turning the mode on refreshes. Turning it off leaves the display where
                    // it currently is.
                    if (p_autoPosition)
                    {
                        Refresh();
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets if this display should bring itself to the front when it displays
        /// the settings of a new source.
        /// </summary>

        [Serialize(Optional = true)]
        public bool AutoRaise
        {
            get { return p_autoRaise; }
            set
            {
                if (value != p_autoRaise)
                {
                    p_autoRaise = value;
                    // Only turning the mode on refreshes. Turning it off does not move the display
                    // back.
                    if (p_autoRaise)
                    {
                        Refresh();
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets the corner of the source widget which should be considered the
        /// anchor of the source the tool-tip.
        /// </summary>

        [Serialize(Optional = true)]
        public Corner SourceCorner
        {
            get { return p_sourceCorner; }
            set
            {
                if (value != p_sourceCorner)
                {
                    p_sourceCorner = value;
                    Refresh();
                }
            }
        }

        /// <summary>
        /// Gets or sets the corner of the display widget which should be considered the
        /// anchor of the tool-tip display.
        /// </summary>

        [Serialize(Optional = true)]
        public Corner ToolTipCorner
        {
            get { return p_toolTipCorner; }
            set { 
                if (value != p_toolTipCorner)
                {
                    p_toolTipCorner = value;
                    Refresh();
                }
            }
        }

        /// <summary>
        /// Gets or sets a constant offset that should be applied to this tool-tip display's
        /// position when repositioning itself.
        /// </summary>

        [Serialize(Optional = true)]
        public Vector2 PositionOffset
        {
            get { return p_positionOffset; }
            set
            {
                // Vector2 is compared by value. Setting the same offset again does not refresh.
                if (!value.Equals(in p_positionOffset))
                {
                    p_positionOffset = value;
                    Refresh();
                }
            }
        }

        /// <summary>
        /// When AutoPosition mode is enabled, the preferred amount of horizontal
        /// space to allocate for the tool-tip when trying to fit on-screen.
        /// The tool-tip's calculated position and size may be changed.
        /// </summary>

        [Serialize(Optional = true)]
        public float PreferredHorizontalSpace
        {
            get { return p_preferredHorizontalSpace; }
            set
            {
                // float.Equals treats NaN as equal to NaN, so assigning NaN twice refreshes only
                // once.
                if (!value.Equals(p_preferredHorizontalSpace))
                {
                    p_preferredHorizontalSpace = value;
                    Refresh();
                }
            }
        }

        /// <summary>
        /// When AutoPosition mode is enabled, the preferred amount of vertical
        /// space to allocate for the tool-tip when trying to fit on-screen.
        /// The tool-tip's calculated position and size may be changed.
        /// </summary>

        [Serialize(Optional = true)]
        public float PreferredVerticalSpace
        {
            get { return p_preferredVerticalSpace; }
            set
            {
                if (!value.Equals(p_preferredVerticalSpace))
                {
                    p_preferredVerticalSpace = value;
                    Refresh();
                }
            }
        }

        /// <summary>
        /// Gets or sets if this tool-tip should attempt to retain the same width as its
        /// source when being repositioned to fit on screen.
        /// </summary>

        [Serialize(Optional = true)]
        public bool MatchWidth
        {
            get { return p_matchWidth; }
            set { 
                if (value != p_matchWidth)
                {
                    p_matchWidth = value;
                    // Only turning this on refreshes. Turning it off keeps the current size.
                    if (p_matchWidth)
                    {
                        Refresh();
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets if this tool-tip should attempt to retain the same height as its
        /// source when being repositioned to fit on screen.
        /// </summary>

        [Serialize(Optional = true)]
        public bool MatchHeight
        {
            get { return p_matchHeight; }
            set { 
                if (value != p_matchHeight)
                {
                    p_matchHeight = value;
                    // Only turning this on refreshes. Turning it off keeps the current size.
                    if (p_matchHeight)
                    {
                        Refresh();
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets an amount of time after entering a new source that the data
        /// should be loaded before refresing. Set to 0 to load immediately.
        /// </summary>

        [Serialize(Optional = true)]
        public Time Delay
        {
            // Reads 0, meaning no delay, when no provider is set.
            get { return (DelayProvider?.Value ?? 0); }
            set 
            {
                // A new provider is built when the current one is not a SimpleValueProvider<Time>,
                // such as one shared through CopySettingsFrom, or when the value differs. Zero or
                // a negative value removes the provider, so Delay reads 0 afterwards.
                if ((!(DelayProvider is SimpleValueProvider<Time>)) || (!value.Equals(Delay)))
                {
                    DelayProvider = (value > 0 ? new SimpleValueProvider<Time>(
                        value, null) : (IValueProvider<Time>)null);
                }
            }
        }

        #endregion

        #region Events

        /// <summary>
        /// Signals that a new tool-tip was displayed from a source.
        /// </summary>

        public event EventHandler<EventArgs> ToolTipDisplayed;

        /// <summary>
        /// Signals that a new tool-tip was cleared, due to its source no longer being
        /// raised.
        /// </summary>

        public event EventHandler<EventArgs> ToolTipCleared;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a WidgetToolTipDisplayController with the given text provider.
        /// </summary>

        public WidgetToolTipDisplayController(IModifiableTextProvider textProvider)
            : base()
        {
            // These defaults are set before TextProvider, because that setter calls Refresh, which
            // reads them.
            p_clearTextWhenSourceCleared = true;
            p_sourceCorner = Corner.TopRight;

            if (textProvider == null)
            {
                throw new ArgumentNullException("textProvider");
            }
            TextProvider = textProvider;
        }

        #endregion
        
        #region Other Methods

        /// <summary>
        /// Configures this tool-tip display to have the same settings as another display controller.
        /// </summary>
        
        public void CopySettingsFrom(WidgetToolTipDisplayController other)
        {
            if (other == null)
            {
                throw new ArgumentNullException("other");
            }

            // Each display keeps its own TextProvider. Only behaviour settings are copied.
            base.CopySettingsFrom(other);

            ClearTextWhenSourceCleared = other.ClearTextWhenSourceCleared;
            ToggleWidgetActive = other.ToggleWidgetActive;
            AutoPosition = other.AutoPosition;
            AutoRaise = other.AutoRaise;
            SourceCorner = other.SourceCorner;
            ToolTipCorner = other.ToolTipCorner;
            PositionOffset = other.PositionOffset;
            PreferredHorizontalSpace = other.PreferredHorizontalSpace;
            PreferredVerticalSpace = other.PreferredVerticalSpace;
            MatchWidth = other.MatchWidth;
            MatchHeight = other.MatchHeight;
            // The provider is shared by reference, so both displays follow the same delay source.
            DelayProvider = other.DelayProvider;
        }

        /// <summary>
        /// Sets the source of this tool-tip display.
        /// </summary>
        
        public async void SetToolTipSource(IToolTipSource source)
        {
            // A request for the source already shown returns at once, with no refresh.
            if (source != _curSource)
            {
                _queuedSource = source;
                Time queuedTime = App.Clock.Time;
                // The source and its time stamp mark the latest request. Only that request may be
                // applied once the delay has passed.
                _queuedSourceTime = queuedTime;

                Time delayAmount = Delay;
                // With no delay nothing is awaited, so the switch completes synchronously inside
                // this call.
                if (delayAmount > 0)
                {
                    await App.Clock.UntilElapsed(delayAmount);
                }

                // Make sure we wouldn't be changing to a different queued source
                if ((_queuedSource == source) && (queuedTime.Equals(_queuedSourceTime)))
                {
                    _queuedSource = null;
                    // The old source must be unregistered while it is still _curSource, because
                    // UnregisterSource reads that field.
                    if (_curSource != null)
                    {
                        UnregisterSource();
                    }

                    _curSource = source;

                    // The source is notified before registration and Refresh, so it can update its
                    // text and have that text shown.
                    _curSource?.OnAboutToBeDisplayed();

                    if (_curSource != null)
                    {
                        RegisterSource();
                    }

                    // A null source takes this same path and ends with no source shown.
                    Refresh();

                    if (ToolTipDisplayed != null)
                        ToolTipDisplayed(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Clears the current source of this tool-tip display, if its the given source.
        /// </summary>
        
        public void ClearToolTipSource(IToolTipSource currentSource)
        {
            if (currentSource == null)
            {
                throw new ArgumentNullException("currentSource");
            }

            if (currentSource == _curSource)
            {
                // Listeners below run before Refresh, while the old text is still shown.
                UnregisterSource();

                _curSource = null;

                if (ToolTipCleared != null)
                    ToolTipCleared(this, EventArgs.Empty);

                Refresh();
            }

            // Dropping the queued source makes a pending delayed switch to it do nothing, because
            // its check after the await fails.
            if (currentSource == _queuedSource)
            {
                _queuedSource = null;
            }
        }

        #endregion
        
        #region Methods

        private void RegisterSource()
        {
            // These are ordinary subscriptions, so the source keeps a reference to this display.
            // Each RegisterSource must be matched by UnregisterSource before _curSource changes.
            _curSource.TextProvider.TextChanged += OnSourceTextChanged;
            _curSource.RectProvider.ScreenRectChanged += OnSourceRectChanged;
        }

        private void UnregisterSource()
        {
            _curSource.TextProvider.TextChanged -= OnSourceTextChanged;
            _curSource.RectProvider.ScreenRectChanged -= OnSourceRectChanged;
        }

        private void OnSourceTextChanged(object sender, ValueChangedEventArgs<string> e)
        {
            Refresh();
        }

        private void OnSourceRectChanged(object sender, RectEventArgs e)
        {
            // A moved source only repositions the display. The text is not copied again.
            Reposition();
        }

        private void Refresh()
        {
            // While this component has no widget or is self-inactive, setting changes are stored
            // but not applied.
            if (this.Widget == null || !SelfActive)
            {
                return;
            }

            if (_curSource != null)
            {
                if (ToggleWidgetActive)
                {
                    // The widget is switched on before the IsActive check below.
                    this.Widget.SelfActive = true;
                }

                if (IsActive)
                {
                    // The text is copied, not bound. Later source edits arrive through
                    // OnSourceTextChanged.
                    TextProvider.Text = _curSource.TextProvider.Text;
                    if (AutoRaise)
                    {
                        RaiseToFront();
                    }
                    Reposition();
                }
            }
            else
            {
                // Whether the widget is hidden below does not depend on
                // ClearTextWhenSourceCleared.
                if (IsActive && ClearTextWhenSourceCleared)
                {
                    TextProvider.Text = "";
                }

                if (ToggleWidgetActive)
                {
                    this.Widget.SelfActive = false;
                }
            }
        }

        private void RaiseToFront()
        {
            // Z-order changes only when the parent implements IChildRaiseable. Otherwise it is
            // left as is.
            if (this.Widget.Parent is IChildRaiseable raiseableParent)
            {
                raiseableParent.RaiseToFront(this.Widget);
            }
        }

        /// <summary>
        /// The preferred space is capped by the widget's own width. That is its screen width when
        /// width is not auto-sized, otherwise its desired width. For example, 300 preferred on a
        /// fixed 200-wide widget gives 200.
        /// </summary>
        private float GetPreferredHorizontalSpace()
        {
            float maxHorizontalSpace = (this.Widget.AutoSize.AutoWidthMode == AutoSizeMode.Disable ?
                this.Widget.ScreenRect.Width : this.Widget.AutoSize.DesiredScreenWidth);
            return Mathx.Min(PreferredHorizontalSpace, maxHorizontalSpace);
        }

        /// <summary>
        /// Same cap as the horizontal version, using the widget's height or desired height.
        /// </summary>
        private float GetPreferredVerticalSpace()
        {
            float maxVerticalSpace = (this.Widget.AutoSize.AutoHeightMode == AutoSizeMode.Disable ?
                this.Widget.ScreenRect.Height : this.Widget.AutoSize.DesiredScreenHeight);
            return Mathx.Min(PreferredVerticalSpace, maxVerticalSpace);
        }

        /// <summary>
        /// This needs a current source and a widget with a parent. amount is the room on the side
        /// the display extends toward, and oppositeAmount is the room beyond the source's other
        /// edge. For example, with parent X 0..800, source corner at 600 and flipped corner at 500,
        /// a left-anchored display gets 200 and 500.
        /// </summary>
        private void MeasureHorizontalSpace(out float amount, out float oppositeAmount)
        {
            Vector2 sourceCorner = GetCornerLocation(_curSource.RectProvider, SourceCorner);
            Vector2 oppSourceCorner = GetCornerLocation(_curSource.RectProvider, FlipHorizontal(SourceCorner));
            Rect parentRect = this.Widget.Parent.RectProvider.ScreenRect;
            switch (ToolTipCorner)
            {
                case Corner.TopLeft:
                case Corner.BottomLeft:
                    // A left-anchored display extends right, so its room runs from the source
                    // corner to the parent's right edge.
                    amount = parentRect.Right - sourceCorner.X;
                    oppositeAmount = oppSourceCorner.X - parentRect.Left;
                    break;

                case Corner.TopRight:
                case Corner.BottomRight:
                    // A right-anchored display extends left, so its room runs from the parent's
                    // left edge to the source corner.
                    amount = sourceCorner.X - parentRect.Left;
                    oppositeAmount = parentRect.Right - oppSourceCorner.X;
                    break;

                default:
                    throw new NotSupportedException(string.Format("Unknown TargetCorner '{0}'.", ToolTipCorner));
            }
        }

        /// <summary>
        /// Vertical counterpart of MeasureHorizontalSpace. It uses the vertically flipped source
        /// corner and the parent's top and bottom edges.
        /// </summary>
        private void MeasureVerticalSpace(out float amount, out float oppositeAmount)
        {
            Vector2 sourceCorner = GetCornerLocation(_curSource.RectProvider, SourceCorner);
            Vector2 oppSourceCorner = GetCornerLocation(_curSource.RectProvider, FlipVertical(SourceCorner));
            Rect parentRect = this.Widget.Parent.RectProvider.ScreenRect;
            switch (ToolTipCorner)
            {
                case Corner.TopLeft:
                case Corner.TopRight:
                    // A top-anchored display extends toward the parent's bottom edge.
                    amount = parentRect.Bottom - sourceCorner.Y;
                    oppositeAmount = oppSourceCorner.Y - parentRect.Top;
                    break;

                case Corner.BottomLeft:
                case Corner.BottomRight:
                    // A bottom-anchored display extends toward the parent's top edge.
                    amount = sourceCorner.Y - parentRect.Top;
                    oppositeAmount = parentRect.Bottom - oppSourceCorner.Y;
                    break;

                default:
                    throw new NotSupportedException(string.Format("Unknown TargetCorner '{0}'.", ToolTipCorner));
            }
        }

        /// <summary>
        /// Gets the corner location of the given corner of a rect provider.
        /// </summary>
        
        private static Vector2 GetCornerLocation(IRectProvider rectProvider, Corner corner)
        {
            // The screen rect is read fresh on every call, so the result follows the provider's
            // current position.
            switch (corner)
            {
                case Corner.TopLeft:
                    return rectProvider.ScreenRect.TopLeftCorner;
                case Corner.TopRight:
                    return rectProvider.ScreenRect.TopRightCorner;
                case Corner.BottomLeft:
                    return rectProvider.ScreenRect.BottomLeftCorner;
                case Corner.BottomRight:
                    return rectProvider.ScreenRect.BottomRightCorner;
                default:
                    throw new NotSupportedException(string.Format("Unknown Corner '{0}'.", corner));
            }
        }

        /// <summary>
        /// Flips a corner horizontally.
        /// </summary>

        private static Corner FlipHorizontal(Corner corner)
        {
            // Mirrors left and right while keeping top or bottom.
            switch (corner)
            {
                case Corner.TopLeft:
                    return Corner.TopRight;
                case Corner.TopRight:
                    return Corner.TopLeft;
                case Corner.BottomLeft:
                    return Corner.BottomRight;
                case Corner.BottomRight:
                    return Corner.BottomLeft;
                default:
                    throw new NotSupportedException(string.Format("Unknown Corner '{0}'.", corner));
            }
        }

        /// <summary>
        /// Flips a corner vertically.
        /// </summary>

        private static Corner FlipVertical(Corner corner)
        {
            // Mirrors top and bottom while keeping left or right.
            switch (corner)
            {
                case Corner.TopLeft:
                    return Corner.BottomLeft;
                case Corner.TopRight:
                    return Corner.BottomRight;
                case Corner.BottomLeft:
                    return Corner.TopLeft;
                case Corner.BottomRight:
                    return Corner.TopRight;
                default:
                    throw new NotSupportedException(string.Format("Unknown Corner '{0}'.", corner));
            }
        }

        #endregion
    }
}
