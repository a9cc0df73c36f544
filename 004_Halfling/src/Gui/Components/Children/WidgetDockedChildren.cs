/*
 * Docks each active child that is not ignored in layout against an edge of the client area, in
 * child order, and exposes what is left over as the remainder rect. Layout is deferred: client
 * resizes, child adds, removals, reorders, rect changes, activation, dock mode and ignore flag
 * changes only call SetNeedsLayout, which sets a flag and queues OnLayout once as a
 * pre-input-or-draw callback. OnLayout places the children in client-relative coordinates, stores
 * the remainder, and records the used width and height that CalculateDesiredSizes reports. The
 * container is itself an IRectProvider whose rect and events are those of the remainder, so other
 * widgets can be placed in the space the docked children leave.
 */
using Halfling.Geometry;
using Halfling.Gui.Components.Rects;
using Halfling.Serialization;
using System;

namespace Halfling.Gui.Components.Children;

[ReflectiveSerialization(Explicit = true)]
public partial class WidgetDockedChildren<TChild> : WidgetChildren<TChild>, IRectProvider
    where TChild : Widget {

    /// <summary>
    /// Subscriptions go to the remainder provider, not to the container's own rect; the explicit
    /// IRectProvider events at the end of the class forward to the same provider.
    /// </summary>
    public event EventHandler<RectEventArgs>? RemainderScreenRectChanged {
        add => _remainderRectProvider.ScreenRectChanged += value;
        remove => _remainderRectProvider.ScreenRectChanged -= value;
    }

    public event EventHandler<RectEventArgs>? RemainderScreenRectLocationChanged {
        add => _remainderRectProvider.ScreenRectLocationChanged += value;
        remove => _remainderRectProvider.ScreenRectLocationChanged -= value;
    }

    public event EventHandler<RectEventArgs>? RemainderScreenRectSizeChanged {
        add => _remainderRectProvider.ScreenRectSizeChanged += value;
        remove => _remainderRectProvider.ScreenRectSizeChanged -= value;
    }

    /// <summary>
    /// Gap added after each docked child along its docking axis, X for left and right, Y for top
    /// and bottom; a change needs a full re-layout.
    /// </summary>
    [Serialize(Optional = true)]
    public Vector2 WidgetPadding {
        get => p_widgetPadding;
        set {
            if (!value.Equals(p_widgetPadding)) {
                p_widgetPadding = value;
                SetNeedsLayout();
            }
        }
    }

    /// <summary>
    /// A change needs no re-layout, only RefreshRemainderRect; the value is also added to the
    /// desired size in CalculateDesiredSizes.
    /// </summary>
    [Serialize(Optional = true)]
    public Borders RemainderPadding {
        get => p_remainderPadding;
        set {
            if (!value.Equals(p_remainderPadding)) {
                p_remainderPadding = value;
                RefreshRemainderRect();
            }
        }
    }
    /// <summary>
    /// Starts as Rect.Zero, the value the provider is created with in the constructor.
    /// </summary>
    public Rect RemainderScreenRect => _remainderRectProvider.ScreenRect;

    /// <summary>
    /// The remainder provider must exist before anything subscribes, because the remainder events
    /// forward to it.
    /// </summary>
    public WidgetDockedChildren(IRectProvider rectProvider) : base(rectProvider) {
        _remainderRectProvider = new SimpleRectProvider(Rect.Zero, this);

        // Size changes can move docked children, so they trigger layout; location changes don't,
        // because layout is client-relative, so they only refresh the remainder.
        ClientScreenRectSizeChanged += OnClientSizeChanged;
        ClientScreenRectLocationChanged += OnClientLocationChanged;

        ChildAdded += OnChildAdded;
        ChildRemoved += OnChildRemoved;
        ChildOrderChanged += OnChildForcedLayout;

        // Becoming active queues a layout pass if none is pending.
        Activated += (_, _) => SetNeedsLayout();
    }

    /// <summary>
    /// Assigns through the property setters, so values that differ request layout or a remainder
    /// refresh just as a direct assignment would.
    /// </summary>
    public void CopySettingsFrom<T>(WidgetDockedChildren<T> other)
        where T : Widget {

        if (other is null) throw new ArgumentNullException(nameof(other));

        base.CopySettingsFrom(other);

        WidgetPadding = other.WidgetPadding;
        RemainderPadding = other.RemainderPadding;
    }

    /// <summary>
    /// Top and bottom children take their width from the container, and left and right ones take
    /// their height (below), so auto sizing is suppressed on that axis; fill children take both.
    /// </summary>
    protected override bool SuppressChildAutoWidth(Widget widget) {
        return widget.DockMode switch {
            DockMode.Top or DockMode.Bottom or DockMode.Fill => true,
            _ => false,
        };
    }

    protected override bool SuppressChildAutoHeight(Widget widget) {
        return widget.DockMode switch {
            DockMode.Left or DockMode.Right or DockMode.Fill => true,
            _ => false,
        };
    }

    /// <summary>
    /// Only the size matters: placements are client-relative, so a client area that moves without
    /// resizing keeps its current layout.
    /// </summary>
    private void OnClientSizeChanged(object? sender, RectEventArgs e) {
        if (IsSignificantChange(e.OldRect?.Size, e.NewRect?.Size)) {
            SetNeedsLayout();
        }
    }

    private void OnClientLocationChanged(object? sender, RectEventArgs e) {
        RefreshRemainderRect();
    }

    /// <summary>
    /// OnChildRemoved must detach exactly this set of handlers so that a removed child stops
    /// triggering layout.
    /// </summary>
    private void OnChildAdded(object? sender, ChildEventArgs<TChild> e) {
        var child = e.Child;
        child.LocalRectChanged += OnChildLocalRectChanged;
        child.SelfActivated += OnChildForcedLayout;
        child.SelfDeactivated += OnChildForcedLayout;
        child.DockModeChanged += OnChildForcedLayout;
        child.IgnoreInLayoutChanged += OnChildForcedLayout;

        SetNeedsLayout();
    }

    private void OnChildRemoved(object? sender, ChildEventArgs<TChild> e) {
        var child = e.Child;
        child.LocalRectChanged -= OnChildLocalRectChanged;
        child.SelfActivated -= OnChildForcedLayout;
        child.SelfDeactivated -= OnChildForcedLayout;
        child.DockModeChanged -= OnChildForcedLayout;
        child.IgnoreInLayoutChanged -= OnChildForcedLayout;

        SetNeedsLayout();
    }

    private void OnChildLocalRectChanged(object? sender, RectEventArgs e) {
        if (IsSignificantChange(e.OldRect, e.NewRect)) {
            SetNeedsLayout();
        }
    }

    private void OnChildForcedLayout(object? sender, EventArgs e) {
        SetNeedsLayout();
    }

    /// <summary>
    /// Queues OnLayout at most once; repeated calls before the callback runs merge into a single
    /// pass.
    /// </summary>
    private void SetNeedsLayout() {
        if (!_needsLayout) {
            _needsLayout = true;

            //register for draw since layout required
            AddOneTimePreGuiInputOrDrawCallback(OnLayout, true, 200);
        }
    }

    /// <summary>
    /// Returns early when the queued callback finds no layout pending.
    /// </summary>
    private void OnLayout() {
        if (!_needsLayout) return;
        // curRect is the space still free for docking, and remainderRect is the same area without
        // the WidgetPadding gaps; both start as the full client area at origin zero.
        var clientRect = new Rect(Vector2.Zero, ClientScreenRect.Size);
        Rect curRect = clientRect;
        Rect remainderRect = curRect;

        foreach(var child in this) {
            // Skipped children keep their rect and take no space.
            if (!child.SelfActive || child.IgnoreInLayout) {
                //no top/width changes
                continue;
            }

            Rect candidateCurRect;
            Rect candidateRemainderRect;

            // Assigning child.Rect can yield a different rect than proposed. The next pass
            // recomputes from the child's updated LocalRect, and the loop ends once the
            // assigned rect equals the proposal or the proposal stops changing.
            Rect? lastProposedRect = null;
            // The candidates are reset from curRect and remainderRect on each pass, so a retry
            // does not cut the same space twice.
            while(true) {
                candidateCurRect = curRect;
                candidateRemainderRect = remainderRect;
                var widgetDockedRect = GetWidgetDockedRect(
                    ref candidateCurRect, ref candidateRemainderRect, child.DockMode, child.LocalRect);
                // Subtracts the child's LocalAnchorRect edges from the docked edges to form the
                // value assigned to child.Rect.
                var proposedRect = Rect.FromEdges(
                    widgetDockedRect.Left - child.LocalAnchorRect.Left,
                    widgetDockedRect.Top - child.LocalAnchorRect.Top,
                    widgetDockedRect.Right - child.LocalAnchorRect.Right,
                    widgetDockedRect.Bottom - child.LocalAnchorRect.Bottom
                );
                child.Rect = proposedRect;

                // Example: if the Rect setter turns a proposed width of 30 into 25, the rects
                // differ, so the next pass docks using the updated LocalRect; the loop stops once
                // a proposal is accepted or repeats the previous one.
                if (child.Rect.Equals(proposedRect)
                    || (lastProposedRect is Rect lastRect && proposedRect.Equals(lastRect))) {
                    //no change, we can keep our state and continue
                    break;
                }
                lastProposedRect = proposedRect;
            }

            // Only the final pass's candidates are committed, so the next child sees the space
            // left by this child's last proposal.
            curRect = candidateCurRect;
            remainderRect = candidateRemainderRect;

        }

        // Stored for RefreshRemainderRect, which runs next and also runs on client moves and
        // RemainderPadding changes.
        _clientRelativeRemainderRect = remainderRect;

        RefreshRemainderRect();

        // Cleared only after the loop, so child rect events raised by the assignments above don't
        // queue another layout.
        _needsLayout = false;

        //did a layout, so sort of equivalent to screen changes on all children
        _usedWidth = ClientScreenRect.Width - remainderRect.Width;
        // Used sizes are client size minus remainder size. Example: client 100x50, WidgetPadding 5
        // both ways, a left child of width 20 and then a top child of height 10 leave remainder
        // edges Left 20 and Top 10, so the used width is 20 and the used height 10.
        _usedHeight = ClientScreenRect.Height - remainderRect.Height;

        // Calls the base versions directly because the overrides below skip invalidation while
        // active; a completed layout is where desired sizes and content bounds can change.
        base.InvalidateDesiredWidth();
        base.InvalidateDesiredHeight();
        base.InvalidateContentsBounds();
    }

    /// <summary>
    /// While active, invalidation is left to OnLayout; only an inactive container passes it
    /// straight to the base.
    /// </summary>
    protected override void InvalidateDesiredWidth() {
        //could in theory debug assert if useful
        if (!SelfActive) {
            base.InvalidateDesiredWidth();
        }
    }

    protected override void InvalidateDesiredHeight() {
        //could in theory debug assert if useful
        if (!SelfActive) {
            base.InvalidateDesiredHeight();
        }
    }

    protected override void InvalidateContentsBounds() {
        //used/remainder may have changed, but stuff isn't moving
    }

    /// <summary>
    /// The remainder adds nothing here beyond RemainderPadding. Only the room the docked children
    /// used and the paddings count; a left or right child, which spans the height the top and
    /// bottom ones docked before it leave, wants the height its contents want there.
    /// </summary>
    protected override Vector2 CalculateDesiredSizes() {
        // Height starts at the used height and can only grow; topAndBottom sums the height plus
        // WidgetPadding.Y of each top or bottom child seen so far in child order.
        float height = _usedHeight, topAndBottom = 0;
        foreach (var child in this) {
            if (!child.SelfActive || child.IgnoreInLayout) {
                continue;
            }
            if (child.DockMode is DockMode.Top or DockMode.Bottom) {
                topAndBottom += child.LocalRect.Height + WidgetPadding.Y;
            }
            else if (child.DockMode is DockMode.Left or DockMode.Right && child.AutoSize.DesiredSizeProvider is not null) {
                // Example: a top child of height 10 with WidgetPadding.Y 2 makes topAndBottom 12,
                // so a later left child wanting 40 raises height to at least 52.
                height = MathF.Max(height, topAndBottom + child.AutoSize.DesiredSizeProvider.DesiredScreenHeight);
            }
        }
        // Width is the used width alone; the desired widths of left and right children are not
        // consulted.
        return new(
            _usedWidth
                + ClipPadding.Left + ClipPadding.Right
                + BorderPadding.Left + BorderPadding.Right
                + RemainderPadding.Left + RemainderPadding.Right,
            height
                + ClipPadding.Top + ClipPadding.Bottom
                + BorderPadding.Top + BorderPadding.Bottom
                + RemainderPadding.Top + RemainderPadding.Bottom
        );
    }

    /// <summary>
    /// Cuts the child's width or height from the given side of curRect, spanning curRect's full
    /// other axis. curRect also loses WidgetPadding, while remainderRect stops at the child's edge
    /// without it. A fill child takes all of curRect and leaves nothing after it.
    /// </summary>
    private Rect GetWidgetDockedRect(ref Rect curRect, ref Rect remainderRect, DockMode dockMode, Rect localRect) {
        switch (dockMode) {
            case DockMode.Left: {
                var width = localRect.Width;
                // Example: curRect spanning x 0 to 100, a width of 20 and WidgetPadding.X 5 give
                // res from 0 to 20, curRect starting at 25 and remainderRect starting at 20.
                var res = new Rect(
                    curRect.Left,
                    curRect.Top,
                    width,
                    curRect.Height
                );
                curRect.Left += width + WidgetPadding.X;
                remainderRect.Left = res.Right;
                return res;
            }
            case DockMode.Right: {
                var width = localRect.Width;
                // Example: curRect right edge 100, a width of 30 and WidgetPadding.X 5 give res
                // from 70 to 100, curRect ending at 65 and remainderRect ending at 70.
                var res = new Rect(
                    curRect.Right - width,
                    curRect.Top,
                    width,
                    curRect.Height
                );
                curRect.Right -= width + WidgetPadding.X;
                remainderRect.Right = res.Left;
                return res;
            }
            case DockMode.Top: {
                var height = localRect.Height;
                var res = new Rect(
                    curRect.Left,
                    curRect.Top,
                    curRect.Width,
                    height
                );
                curRect.Top += height + WidgetPadding.Y;
                remainderRect.Top = res.Bottom;
                return res;
            }
            case DockMode.Bottom: {
                var height = localRect.Height;
                var res = new Rect(
                    curRect.Left,
                    curRect.Bottom - height,
                    curRect.Width,
                    height
                );
                curRect.Bottom -= height + WidgetPadding.Y;
                remainderRect.Bottom = res.Top;
                return res;
            }
            case DockMode.Fill: {
                var res = curRect;
                // Setting Left to Right and Top to Bottom collapses curRect to zero size, so any
                // later edge-docked child gets zero extent along the edge it docks to.
                curRect.Left = res.Right;
                curRect.Top = res.Bottom;
                remainderRect.Left = res.Right;
                remainderRect.Top = res.Bottom;
                return res;
            }
            default:
                // Any other mode throws, so every laid-out child must dock to an edge or fill.
                throw new NotSupportedException($"Unknown widget DockMode '{dockMode}'.");
        }
    }

    /// <summary>
    /// Routes the container's IRectProvider view to the remainder, so widgets given this object as
    /// their rect provider follow the remainder rect rather than the container.
    /// </summary>
    event EventHandler<RectEventArgs> IRectProvider.ScreenRectChanged {
        add => _remainderRectProvider.ScreenRectChanged += value;
        remove => _remainderRectProvider.ScreenRectChanged -= value;
    }

    event EventHandler<RectEventArgs> IRectProvider.ScreenRectLocationChanged {
        add => _remainderRectProvider.ScreenRectLocationChanged += value;
        remove => _remainderRectProvider.ScreenRectLocationChanged -= value;
    }

    event EventHandler<RectEventArgs> IRectProvider.ScreenRectSizeChanged {
        add => _remainderRectProvider.ScreenRectSizeChanged += value;
        remove => _remainderRectProvider.ScreenRectSizeChanged -= value;
    }

    Rect IRectProvider.ScreenRect => _remainderRectProvider.ScreenRect;
}
