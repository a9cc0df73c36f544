using Halfling.Geometry;
using Halfling.Graphics.RenderTrees;
using Halfling.Gui.Components.AutoSizing;
using Halfling.Gui.Components.Hierarchy;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Scrolling;
using Halfling.Gui.Components.ToolTips;
using Halfling.Gui.Components.Values;
using Halfling.Serialization;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Halfling.Gui.Components.Children;

/// <summary>
/// A component that holds child widgets. The children are anchored in the client rect: the rect of
/// the given rect provider shrunk by ClipPadding and then BorderPadding. Later children are in front
/// of earlier ones: they draw later and get the mouse first.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public partial class WidgetChildren<TChild> : WidgetComponent, IList<TChild>, IWidgetParent, IWidgetStatus, IFrameEvents,
    IDesiredSizeProvider, IContentsBoundsProvider, IChildAutoSizeSuppressor, IScrollable, IChildRaiseable
    where TChild : Widget {

    private const float SignificantChange = 0.001f;

    public event EventHandler<ChildEventArgs<TChild>>? ChildAdded;
    public event EventHandler<ChildEventArgs<TChild>>? ChildRemoved;
    public event EventHandler<EventArgs>? ChildOrderChanged;

    public event EventHandler<RectEventArgs>? ClientScreenRectChanged {
        add => _clientRectProvider.ScreenRectChanged += value;
        remove => _clientRectProvider.ScreenRectChanged -= value;
    }

    public event EventHandler<RectEventArgs>? ClientScreenRectLocationChanged {
        add => _clientRectProvider.ScreenRectLocationChanged += value;
        remove => _clientRectProvider.ScreenRectLocationChanged -= value;
    }

    public event EventHandler<RectEventArgs>? ClientScreenRectSizeChanged {
        add => _clientRectProvider.ScreenRectSizeChanged += value;
        remove => _clientRectProvider.ScreenRectSizeChanged -= value;
    }

    public event EventHandler<EventArgs>? InputActivated;
    public event EventHandler<EventArgs>? InputDeactivated;
    public event EventHandler<EventArgs>? RenderingActivated;
    public event EventHandler<EventArgs>? RenderingDeactivated;

    private event EventHandler<EventArgs>? e_desiredScreenWidthPotentiallyChanged;
    private event EventHandler<EventArgs>? e_desiredScreenHeightPotentiallyChanged;
    private event EventHandler<EventArgs>? e_contentsBoundsPotentiallyChanged;

    private readonly List<TChild> _children = new();
    private readonly SimpleRectProvider _clientRectProvider;
    private IRectProvider _rectProvider;
    private Borders p_borderPadding;
    private Borders p_clipPadding;
    private bool p_clipChildren;
    private Vector2 p_scrollOffset;
    private SimpleValueProvider<Vector2>? _offsetProvider;
    private bool _isInputActive;
    private bool _isRenderingActive;
    private bool _needsDesiredSize = true;
    private Vector2 _desiredSize;
    private bool _needsContentsBounds = true;
    private Rect _contentsBounds;

    /// <summary>
    /// Gets or sets the rect the client rect is worked out from.
    /// </summary>
    public IRectProvider RectProvider {
        get => _rectProvider;
        set {
            if (value is null) throw new ArgumentNullException(nameof(value));
            if (value != _rectProvider) {
                _rectProvider.ScreenRectChanged -= OnOuterRectChanged;
                _rectProvider = value;
                _rectProvider.ScreenRectChanged += OnOuterRectChanged;
                RefreshClientRect();
            }
        }
    }

    /// <summary>
    /// Gets the rect children are anchored in, in UI screen space.
    /// </summary>
    public Rect ClientScreenRect => _clientRectProvider.ScreenRect;

    /// <summary>
    /// Gets or sets the padding between the clip rect and the client rect.
    /// </summary>
    [Serialize(Optional = true)]
    public Borders BorderPadding {
        get => p_borderPadding;
        set {
            if (value != p_borderPadding) {
                p_borderPadding = value;
                RefreshClientRect();
                InvalidateDesiredWidth();
                InvalidateDesiredHeight();
            }
        }
    }

    /// <summary>
    /// Gets or sets the padding between the outer rect and the clip rect.
    /// </summary>
    [Serialize(Optional = true)]
    public Borders ClipPadding {
        get => p_clipPadding;
        set {
            if (value != p_clipPadding) {
                p_clipPadding = value;
                RefreshClientRect();
                InvalidateDesiredWidth();
                InvalidateDesiredHeight();
            }
        }
    }

    /// <summary>
    /// Gets or sets whether children are clipped to the clip rect, both when drawn and for the
    /// mouse.
    /// </summary>
    [Serialize(Optional = true)]
    public bool ClipChildren {
        get => p_clipChildren;
        set {
            if (value != p_clipChildren) {
                p_clipChildren = value;
                RefreshClientRect();
            }
        }
    }

    /// <summary>
    /// Gets or sets how far the children are scrolled: the client rect moves up and left by it,
    /// while the clip rect stays.
    /// </summary>
    public Vector2 ScrollOffset {
        get => p_scrollOffset;
        set {
            if (value != p_scrollOffset) {
                p_scrollOffset = value;
                if (_offsetProvider is not null) {
                    _offsetProvider.Value = -value;
                }
                RefreshClientRect();
            }
        }
    }

    /// <summary>
    /// Gets how far the children are moved by scrolling: the negated ScrollOffset, so it moves up
    /// and left as the content scrolls down and right.
    /// </summary>
    public IValueProvider<Vector2> OffsetProvider => _offsetProvider ??= new SimpleValueProvider<Vector2>(-p_scrollOffset, this);

    /// <summary>
    /// Gets or sets whether children wholly outside the clip rect may be left out when drawing.
    /// The render tree draws every active child, so this only records the wish.
    /// </summary>
    [Serialize(Optional = true)]
    public bool CullChildren { get; set; } = true;

    /// <summary>
    /// Gets the outer rect shrunk by ClipPadding.
    /// </summary>
    public Rect ClipScreenRect => ClipPadding.ShrinkRect(_rectProvider.ScreenRect);

    public int Count => _children.Count;

    bool ICollection<TChild>.IsReadOnly => false;

    public TChild this[int index] {
        get => _children[index];
        set {
            RemoveAt(index);
            Insert(index, value);
        }
    }

    public WidgetChildren(IRectProvider rectProvider) {
        _rectProvider = rectProvider ?? throw new ArgumentNullException(nameof(rectProvider));
        _clientRectProvider = new SimpleRectProvider(Rect.Zero, this);
        _rectProvider.ScreenRectChanged += OnOuterRectChanged;
        RefreshClientRect();

        SelfActivated += (_, _) => RefreshStatus();
        SelfDeactivated += (_, _) => RefreshStatus();
    }

    public void CopySettingsFrom<T>(WidgetChildren<T> other)
        where T : Widget {

        if (other is null) throw new ArgumentNullException(nameof(other));

        base.CopySettingsFrom(other);

        BorderPadding = other.BorderPadding;
        ClipPadding = other.ClipPadding;
        ClipChildren = other.ClipChildren;
    }

    #region list

    public void Add(TChild child) {
        Insert(_children.Count, child);
    }

    /// <summary>
    /// Inserts the child at the index, links it to this container and gives it the widget's root.
    /// </summary>
    public void Insert(int index, TChild child) {
        if (child is null) throw new ArgumentNullException(nameof(child));

        IChildWidget c = child;
        c.SetParent(this);
        _children.Insert(index, child);
        _renderNode.Insert(index, c.GetRenderNode());

        if (Widget?.Root is not null) {
            c.SetRootRecursive(Widget.Root);
        }

        child.LocalRectChanged += OnChildLocalRectChanged;
        child.SelfActivated += OnChildActiveChanged;
        child.SelfDeactivated += OnChildActiveChanged;
        child.AutoSize.DesiredScreenWidthPotentiallyChanged += OnChildDesiredWidthChanged;
        child.AutoSize.DesiredScreenHeightPotentiallyChanged += OnChildDesiredHeightChanged;
        child.AutoSize.RefreshSuppression();

        ChildAdded?.Invoke(this, new ChildEventArgs<TChild>(child));

        InvalidateDesiredWidth();
        InvalidateDesiredHeight();
        InvalidateContentsBounds();
    }

    /// <summary>
    /// Inserts the child just behind another child (drawn before it).
    /// </summary>
    public void InsertBelow(TChild existing, TChild child) {
        Insert(IndexOf(existing), child);
    }

    /// <summary>
    /// Inserts the child just in front of another child (drawn after it).
    /// </summary>
    public void InsertAbove(TChild existing, TChild child) {
        Insert(IndexOf(existing) + 1, child);
    }

    public bool Remove(TChild child) {
        int index = _children.IndexOf(child);
        if (index < 0) {
            return false;
        }
        RemoveAt(index);
        return true;
    }

    public void RemoveAt(int index) {
        TChild child = _children[index];

        child.LocalRectChanged -= OnChildLocalRectChanged;
        child.SelfActivated -= OnChildActiveChanged;
        child.SelfDeactivated -= OnChildActiveChanged;
        child.AutoSize.DesiredScreenWidthPotentiallyChanged -= OnChildDesiredWidthChanged;
        child.AutoSize.DesiredScreenHeightPotentiallyChanged -= OnChildDesiredHeightChanged;

        ((IChildWidget)child).UnsetParent();
        _children.RemoveAt(index);
        _renderNode.RemoveAt(index);
        child.AutoSize.RefreshSuppression();

        ChildRemoved?.Invoke(this, new ChildEventArgs<TChild>(child));

        InvalidateDesiredWidth();
        InvalidateDesiredHeight();
        InvalidateContentsBounds();
    }

    public void Clear() {
        while (_children.Count > 0) {
            RemoveAt(_children.Count - 1);
        }
    }

    public int IndexOf(TChild child) => _children.IndexOf(child);

    public bool Contains(TChild child) => _children.Contains(child);

    public void CopyTo(TChild[] array, int arrayIndex) => _children.CopyTo(array, arrayIndex);

    public IEnumerator<TChild> GetEnumerator() => _children.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>
    /// Moves the child to the given index, keeping it linked.
    /// </summary>
    public void MoveChild(TChild child, int newIndex) {
        int index = _children.IndexOf(child);
        if (index < 0) throw new InvalidOperationException("The widget is not a child of this container.");
        if (index == newIndex) {
            return;
        }

        IRenderTreeNode node = _renderNode[index];
        _children.RemoveAt(index);
        _renderNode.RemoveAt(index);
        _children.Insert(newIndex, child);
        _renderNode.Insert(newIndex, node);

        ChildOrderChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Reorders the children by the comparison, keeping the order of children that compare equal,
    /// and keeps them linked.
    /// </summary>
    public void Sort(Comparison<TChild> comparison) {
        if (comparison is null) throw new ArgumentNullException(nameof(comparison));

        // OrderBy is a stable sort, unlike List.Sort.
        var order = _children.OrderBy(c => c, Comparer<TChild>.Create(comparison)).ToList();
        bool changed = false;
        for (int i = 0; i < order.Count; i++) {
            int index = _children.IndexOf(order[i]);
            if (index != i) {
                IRenderTreeNode node = _renderNode[index];
                _children.RemoveAt(index);
                _renderNode.RemoveAt(index);
                _children.Insert(i, order[i]);
                _renderNode.Insert(i, node);
                changed = true;
            }
        }

        if (changed) {
            ChildOrderChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Reorders the children by their own ordering (IComparable), as <see cref="Sort(Comparison{TChild})"/> does.
    /// </summary>
    public void Sort() {
        Sort(Comparer<TChild>.Default.Compare);
    }

    /// <summary>
    /// Moves the child to the front: it draws last and gets the mouse first.
    /// </summary>
    public void RaiseToFront(TChild child) {
        MoveChild(child, _children.Count - 1);
    }

    void IChildRaiseable.RaiseToFront(Widget child) {
        if (child is TChild c && _children.Contains(c)) {
            RaiseToFront(c);
        }
    }

    #endregion

    #region sizes

    /// <summary>
    /// True when the two sizes differ by more than a thousandth of a unit on either axis, or one is
    /// missing.
    /// </summary>
    protected static bool IsSignificantChange(Vector2? a, Vector2? b) {
        if (a is null || b is null) {
            return a is not null || b is not null;
        }
        return MathF.Abs(a.Value.X - b.Value.X) > SignificantChange || MathF.Abs(a.Value.Y - b.Value.Y) > SignificantChange;
    }

    /// <summary>
    /// True when the two rects differ by more than a thousandth of a unit on any edge, or one is
    /// missing.
    /// </summary>
    protected static bool IsSignificantChange(Rect? a, Rect? b) {
        if (a is null || b is null) {
            return a is not null || b is not null;
        }
        return IsSignificantChange(a.Value.Location, b.Value.Location) || IsSignificantChange(a.Value.Size, b.Value.Size);
    }

    /// <summary>
    /// True when this container sets the child's width itself.
    /// </summary>
    protected virtual bool SuppressChildAutoWidth(Widget widget) {
        return false;
    }

    /// <summary>
    /// True when this container sets the child's height itself.
    /// </summary>
    protected virtual bool SuppressChildAutoHeight(Widget widget) {
        return false;
    }

    bool IChildAutoSizeSuppressor.SuppressesChildAutoWidth(Widget widget) => SuppressChildAutoWidth(widget);

    bool IChildAutoSizeSuppressor.SuppressesChildAutoHeight(Widget widget) => SuppressChildAutoHeight(widget);

    protected virtual void InvalidateDesiredWidth() {
        _needsDesiredSize = true;
        e_desiredScreenWidthPotentiallyChanged?.Invoke(this, EventArgs.Empty);
    }

    protected virtual void InvalidateDesiredHeight() {
        _needsDesiredSize = true;
        e_desiredScreenHeightPotentiallyChanged?.Invoke(this, EventArgs.Empty);
    }

    protected virtual void InvalidateContentsBounds() {
        _needsContentsBounds = true;
        e_contentsBoundsPotentiallyChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The size the container would like: it reaches to the furthest right and bottom edge of its
    /// active children's desired rects, plus the paddings.
    /// </summary>
    protected virtual Vector2 CalculateDesiredSizes() {
        float right = 0;
        float bottom = 0;

        foreach (TChild child in _children) {
            if (child.IsActive) {
                Rect? rect = GetChildDesiredRect(child);
                if (rect is not null) {
                    right = MathF.Max(right, rect.Value.Right);
                    bottom = MathF.Max(bottom, rect.Value.Bottom);
                }
            }
        }

        return new Vector2(
            right + ClipPadding.Left + ClipPadding.Right + BorderPadding.Left + BorderPadding.Right,
            bottom + ClipPadding.Top + ClipPadding.Bottom + BorderPadding.Top + BorderPadding.Bottom
        );
    }

    /// <summary>
    /// The child's rect in client-local space with its desired size in place of its size. On an
    /// axis where the child's anchors stretch with the container its size follows the container,
    /// so only its start counts there, unless it sizes itself on that axis (its desired size then
    /// counts); a child following the container on both has no desired rect, nor has a child that
    /// asks to be left out of its parent's auto-size. A child anchored at the far edge counts with
    /// its distance from that edge.
    /// </summary>
    protected Rect? GetChildDesiredRect(Widget child) {
        bool followsWidth = child.AnchorRect.Width != 0 && child.AutoSize.AutoWidthMode == AutoSizeMode.Disable;
        bool followsHeight = child.AnchorRect.Height != 0 && child.AutoSize.AutoHeightMode == AutoSizeMode.Disable;
        if (followsWidth && followsHeight || child.AutoSize.IgnoreForParentAutoSize) {
            return null;
        }

        Rect rect = child.LocalRect;
        rect.X = child.AnchorRect.X == 1 ? -child.Rect.Right : rect.X;
        rect.Y = child.AnchorRect.Y == 1 ? -child.Rect.Bottom : rect.Y;
        rect.Width = followsWidth ? 0 : child.AutoSize.DesiredScreenWidth;
        rect.Height = followsHeight ? 0 : child.AutoSize.DesiredScreenHeight;
        return rect;
    }

    event EventHandler<EventArgs> IDesiredSizeProvider.DesiredScreenWidthPotentiallyChanged {
        add => e_desiredScreenWidthPotentiallyChanged += value;
        remove => e_desiredScreenWidthPotentiallyChanged -= value;
    }

    event EventHandler<EventArgs> IDesiredSizeProvider.DesiredScreenHeightPotentiallyChanged {
        add => e_desiredScreenHeightPotentiallyChanged += value;
        remove => e_desiredScreenHeightPotentiallyChanged -= value;
    }

    float IDesiredSizeProvider.DesiredScreenWidth => GetDesiredSize().X;

    float IDesiredSizeProvider.DesiredScreenHeight => GetDesiredSize().Y;

    /// <summary>
    /// Never below zero: negative paddings over no children want no room, rather than taking room
    /// from the docked children beside them.
    /// </summary>
    private Vector2 GetDesiredSize() {
        if (_needsDesiredSize) {
            _desiredSize = Vector2.Max(CalculateDesiredSizes(), Vector2.Zero);
            _needsDesiredSize = false;
        }
        return _desiredSize;
    }

    event EventHandler<EventArgs> IContentsBoundsProvider.ContentsBoundsPotentiallyChanged {
        add => e_contentsBoundsPotentiallyChanged += value;
        remove => e_contentsBoundsPotentiallyChanged -= value;
    }

    /// <summary>
    /// The bounds of the active children's screen rects, or the client rect when there are none.
    /// </summary>
    Rect IContentsBoundsProvider.ContentsBounds {
        get {
            if (_needsContentsBounds) {
                Rect? bounds = null;
                foreach (TChild child in _children) {
                    if (child.IsActive) {
                        bounds = bounds is null ? child.ScreenRect : Rect.BoundRects(bounds.Value, child.ScreenRect);
                    }
                }
                _contentsBounds = bounds ?? ClientScreenRect;
                _needsContentsBounds = false;
            }
            return _contentsBounds;
        }
    }

    private void OnChildLocalRectChanged(object? sender, RectEventArgs e) {
        InvalidateDesiredWidth();
        InvalidateDesiredHeight();
        InvalidateContentsBounds();
    }

    private void OnChildActiveChanged(object? sender, EventArgs e) {
        InvalidateDesiredWidth();
        InvalidateDesiredHeight();
        InvalidateContentsBounds();
    }

    private void OnChildDesiredWidthChanged(object? sender, EventArgs e) {
        InvalidateDesiredWidth();
    }

    private void OnChildDesiredHeightChanged(object? sender, EventArgs e) {
        InvalidateDesiredHeight();
    }

    private void OnOuterRectChanged(object? sender, RectEventArgs e) {
        RefreshClientRect();
    }

    private void RefreshClientRect() {
        Rect clip = ClipScreenRect;
        _renderNode.Clipper = ClipChildren ? clip : null;
        Rect client = BorderPadding.ShrinkRect(clip);
        client.X -= p_scrollOffset.X;
        client.Y -= p_scrollOffset.Y;
        _clientRectProvider.ScreenRect = client;
        InvalidateContentsBounds();
    }

    #endregion

    #region component

    public override IEnumerable<Widget> GetChainedWidgets() {
        return _children;
    }

    public override IEnumerable<Widget> GetWidgetsUnderPoint(Vector2 uiPoint, bool inputActiveOnly, bool frontOccludesBack, Predicate<Widget>? condition) {
        if (ClipChildren && !ClipScreenRect.Contains(uiPoint)) {
            yield break;
        }

        for (int i = _children.Count - 1; i >= 0; i--) {
            bool any = false;
            foreach (Widget w in _children[i].GetWidgetsUnderPoint(uiPoint, inputActiveOnly, frontOccludesBack, condition)) {
                any = true;
                yield return w;
            }
            if (any && frontOccludesBack) {
                yield break;
            }
        }
    }

    protected internal override bool OnMouseEntered() {
        return PassMouseToChildren();
    }

    protected internal override bool OnMouseStayed() {
        return PassMouseToChildren();
    }

    protected internal override void OnMouseLeft() {
        for (int i = _children.Count - 1; i >= 0; i--) {
            ((IChildWidget)_children[i]).OnMouseLeftParent();
        }
    }

    protected internal override void OnUIScaleChanged(float newScale) {
        foreach (TChild child in _children.ToArray()) {
            ((IChildWidget)child).OnUIScaleChanged(newScale);
        }
    }

    /// <summary>
    /// Front children get the mouse first; once one consumes it, those behind are told it is not
    /// over them.
    /// </summary>
    private bool PassMouseToChildren() {
        bool reacted = ClipChildren && Widget?.Root is not null && !ClipScreenRect.Contains(Widget.Root.UIMouseLocation);
        bool clippedAway = reacted;

        // The list is copied because a handler may add or remove children.
        TChild[] children = _children.ToArray();
        for (int i = children.Length - 1; i >= 0; i--) {
            reacted = ((IChildWidget)children[i]).OnMouseInParent(reacted) || reacted;
        }
        return reacted && !clippedAway;
    }

    protected override void OnComponentAttached(Widget widget) {
        widget.RootChanged += OnWidgetRootChanged;
        widget.InputActivated += OnWidgetStatusChanged;
        widget.InputDeactivated += OnWidgetStatusChanged;
        widget.RenderingActivated += OnWidgetStatusChanged;
        widget.RenderingDeactivated += OnWidgetStatusChanged;
        OnWidgetRootChanged(widget, EventArgs.Empty);
        RefreshStatus();
    }

    protected override void OnComponentDetached(Widget widget) {
        widget.RootChanged -= OnWidgetRootChanged;
        widget.InputActivated -= OnWidgetStatusChanged;
        widget.InputDeactivated -= OnWidgetStatusChanged;
        widget.RenderingActivated -= OnWidgetStatusChanged;
        widget.RenderingDeactivated -= OnWidgetStatusChanged;
        RefreshStatus();
    }

    private void OnWidgetRootChanged(object? sender, EventArgs e) {
        IGuiRoot? root = Widget?.Root;
        if (root is not null) {
            foreach (TChild child in _children.ToArray()) {
                ((IChildWidget)child).SetRootRecursive(root);
            }
        }
    }

    private void OnWidgetStatusChanged(object? sender, EventArgs e) {
        RefreshStatus();
    }

    private void RefreshStatus() {
        bool input = SelfActive && Widget is not null && Widget.IsInputActive;
        if (input != _isInputActive) {
            _isInputActive = input;
            (input ? InputActivated : InputDeactivated)?.Invoke(this, EventArgs.Empty);
        }

        bool rendering = SelfActive && Widget is not null && Widget.IsRenderingActive;
        if (rendering != _isRenderingActive) {
            _isRenderingActive = rendering;
            (rendering ? RenderingActivated : RenderingDeactivated)?.Invoke(this, EventArgs.Empty);
        }
    }

    #endregion

    #region IWidgetParent

    IFrameEvents IWidgetParent.FrameEvents => this;

    IWidgetStatus IWidgetParent.WidgetStatus => this;

    /// <summary>
    /// Children are anchored in the client rect.
    /// </summary>
    IRectProvider IWidgetParent.RectProvider => _clientRectProvider;

    /// <summary>
    /// Children show their tooltips on the display named by this container's widget.
    /// </summary>
    IToolTipDisplay? IWidgetParent.ToolTipDisplay => Widget?.ToolTipDisplay;

    bool IWidgetStatus.IsActive => IsActive;

    bool IWidgetStatus.IsInputActive => _isInputActive;

    bool IWidgetStatus.IsRenderingActive => _isRenderingActive;

    private IFrameEvents WidgetFrameEvents => Widget ?? throw new InvalidOperationException("The children component is not attached to a widget.");

    event EventHandler<EventArgs>? IFrameEvents.BeforeFrameDrawDescendants {
        add => WidgetFrameEvents.BeforeFrameDrawDescendants += value;
        remove => WidgetFrameEvents.BeforeFrameDrawDescendants -= value;
    }

    event EventHandler<EventArgs>? IFrameEvents.AfterFrameDrawDescendants {
        add => WidgetFrameEvents.AfterFrameDrawDescendants += value;
        remove => WidgetFrameEvents.AfterFrameDrawDescendants -= value;
    }

    event EventHandler<EventArgs>? IFrameEvents.BeforeFrameInputDescendants {
        add => WidgetFrameEvents.BeforeFrameInputDescendants += value;
        remove => WidgetFrameEvents.BeforeFrameInputDescendants -= value;
    }

    event EventHandler<EventArgs>? IFrameEvents.AfterFrameInputDescendants {
        add => WidgetFrameEvents.AfterFrameInputDescendants += value;
        remove => WidgetFrameEvents.AfterFrameInputDescendants -= value;
    }

    #endregion
}
