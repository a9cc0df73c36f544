/*
 * Arranges children with a pluggable ILayoutAlgorithm; with none set it performs no layout, and
 * desired size and invalidation fall back to the base children container. Client resizes, child
 * adds, removals, reorders, rect changes, activation and ignore flag changes call SetNeedsLayout
 * only while an algorithm is set, and the deferred OnLayout hands the active, non-ignored
 * children, the client-relative rect and WidgetPadding to the algorithm. Child auto size
 * notifications invalidate this container's desired size through the base methods, because the
 * overrides here ignore child-driven invalidation while an algorithm is set and the container is
 * active.
 */
using Halfling.Geometry;
using Halfling.Gui.Components.AutoSizing;
using Halfling.Gui.Components.Rects;
using Halfling.Serialization;
using System;
using System.Collections;
using System.Collections.Generic;

namespace Halfling.Gui.Components.Children;

[ReflectiveSerialization(Explicit = true)]
public partial class WidgetLayoutChildren<TChild> : WidgetChildren<TChild>
    where TChild : Widget {

    /// <summary>
    /// Compared by reference. Setting null requests no layout, so a callback that is already queued
    /// only clears the flag in OnLayout.
    /// </summary>
    public ILayoutAlgorithm? LayoutAlgorithm {
        get => p_layoutAlgorithm;
        set {
            if (value != p_layoutAlgorithm) {
                p_layoutAlgorithm = value;

                if (p_layoutAlgorithm is not null) {
                    SetNeedsLayout();
                }
            }
        }
    }

    /// <summary>
    /// Passed unchanged to DoLayout; a change triggers layout only when an algorithm is set.
    /// </summary>
    [Serialize(Optional = true)]
    public Vector2 WidgetPadding {
        get => p_widgetPadding;
        set {
            if (!value.Equals(p_widgetPadding)) {
                p_widgetPadding = value;

                if (LayoutAlgorithm is not null) {
                    SetNeedsLayout();
                }
            }
        }
    }

    /// <summary>
    /// Gets or sets whether a change in a child redraws the container's own render layer as well.
    /// The render tree redraws the whole tree each frame, so this only records the wish.
    /// </summary>
    public bool ChildrenForceParentRendering { get; set; }

    public WidgetLayoutChildren(IRectProvider rectProvider) : base(rectProvider) {
        ClientScreenRectSizeChanged += OnClientSizeChanged;

        ChildAdded += OnChildAdded;
        ChildRemoved += OnChildRemoved;
        ChildOrderChanged += OnChildForcedLayout;

        Activated += (_, _) => {
            if (LayoutAlgorithm is not null) {
                SetNeedsLayout();
            }
        };
    }

    /// <summary>
    /// The other container's algorithm instance is shared rather than copied, and the assignments
    /// go through the setters, so layout is requested only when a value differs and an algorithm is
    /// set.
    /// </summary>
    public void CopySettingsFrom<T>(WidgetLayoutChildren<T> other)
        where T : Widget {

        if (other is null) throw new ArgumentNullException(nameof(other));

        base.CopySettingsFrom(other);

        LayoutAlgorithm = other.LayoutAlgorithm;
        WidgetPadding = other.WidgetPadding;
    }

    /// <summary>
    /// With no algorithm, no child's auto size is suppressed.
    /// </summary>
    protected override bool SuppressChildAutoWidth(Widget widget) {
        return LayoutAlgorithm?.ShouldSuppressAutoWidth(widget) ?? false;
    }

    protected override bool SuppressChildAutoHeight(Widget widget) {
        return LayoutAlgorithm?.ShouldSuppressAutoHeight(widget) ?? false;
    }

    private void OnClientSizeChanged(object? sender, RectEventArgs e) {
        if (LayoutAlgorithm is not null && IsSignificantChange(e.OldRect?.Size, e.NewRect?.Size)) {
            SetNeedsLayout();
        }
    }

    private void OnChildAdded(object? sender, ChildEventArgs<TChild> e) {
        var child = e.Child;
        child.LocalRectChanged += OnChildLocalRectChanged;
        child.SelfActivated += OnChildForcedLayout;
        child.SelfDeactivated += OnChildForcedLayout;
        child.IgnoreInLayoutChanged += OnChildForcedLayout;

        // Desired size notifications are handled apart from layout: they invalidate this
        // container's desired size even when no algorithm is set.
        child.AutoSize.DesiredScreenWidthPotentiallyChanged += OnChildDesiredWidthPotentiallyChanged;
        child.AutoSize.DesiredScreenHeightPotentiallyChanged += OnChildDesiredHeightPotentiallyChanged;

        if (LayoutAlgorithm is not null) {
            SetNeedsLayout();
        }
    }

    private void OnChildRemoved(object? sender, ChildEventArgs<TChild> e) {
        var child = e.Child;
        child.LocalRectChanged -= OnChildLocalRectChanged;
        child.SelfActivated -= OnChildForcedLayout;
        child.SelfDeactivated -= OnChildForcedLayout;
        child.IgnoreInLayoutChanged -= OnChildForcedLayout;

        child.AutoSize.DesiredScreenWidthPotentiallyChanged -= OnChildDesiredWidthPotentiallyChanged;
        child.AutoSize.DesiredScreenHeightPotentiallyChanged -= OnChildDesiredHeightPotentiallyChanged;

        if (LayoutAlgorithm is not null) {
            SetNeedsLayout();
        }
    }

    private void OnChildLocalRectChanged(object? sender, RectEventArgs e) {
        if (LayoutAlgorithm is not null && IsSignificantChange(e.OldRect, e.NewRect)) {
            SetNeedsLayout();
        }
    }

    private void OnChildForcedLayout(object? sender, EventArgs e) {
        if (LayoutAlgorithm is not null) {
            SetNeedsLayout();
        }
    }

    /// <summary>
    /// Calls the base method directly because the override below ignores invalidation while an
    /// algorithm is set and the container is active; children with auto width disabled don't count.
    /// </summary>
    private void OnChildDesiredWidthPotentiallyChanged(object? sender, EventArgs e) {
        // The cast expects the sender to be the child's WidgetAutoSizeController; any other sender
        // throws.
        var autoSize = (WidgetAutoSizeController)sender!;

        if (autoSize.AutoWidthMode != AutoSizeMode.Disable) {
            base.InvalidateDesiredWidth();
        }
    }

    private void OnChildDesiredHeightPotentiallyChanged(object? sender, EventArgs e) {
        var autoSize = (WidgetAutoSizeController)sender!;

        if (autoSize.AutoHeightMode != AutoSizeMode.Disable) {
            base.InvalidateDesiredHeight();
        }
    }

    /// <summary>
    /// Same deferral as the docked container: at most one queued OnLayout while the flag is set.
    /// </summary>
    private void SetNeedsLayout() {
        if (!_needsLayout) {
            _needsLayout = true;

            //register for draw since layout required
            AddOneTimePreGuiInputOrDrawCallback(OnLayout, true, 200);
        }
    }

    private void OnLayout() {
        if (!_needsLayout) return;

        if (LayoutAlgorithm is not null) {
            var layoutRect = new Rect(Vector2.Zero, ClientScreenRect.Size);
            // The algorithm enumerates the lazy child sequence during this call; the flag stays
            // set until it returns, so child rect changes it causes don't queue another pass.
            LayoutAlgorithm.DoLayout(GetChildrenForLayout(), layoutRect, WidgetPadding);

            _needsLayout = false;

            base.InvalidateDesiredWidth();
            base.InvalidateDesiredHeight();
            base.InvalidateContentsBounds();
        } else {
            // The algorithm was removed after the request was queued, so the request is dropped
            // without touching the children.
            _needsLayout = false;
        }
    }

    /// <summary>
    /// Yields only children that are self-active and not ignored in layout, evaluated lazily each
    /// time it is enumerated.
    /// </summary>
    private IEnumerable<Widget> GetChildrenForLayout() {
        foreach (var child in this) {
            if (child.SelfActive && !child.IgnoreInLayout) {
                yield return child;
            }
        }
    }

    protected override void InvalidateDesiredWidth() {
        if (LayoutAlgorithm is null || !SelfActive) {
            //if in layout mode, and child stuff changes, delegate out
            //if not in layout mode, things can change the desired widths of children, so revalidate ourselves to compensate
            base.InvalidateDesiredWidth();
        }
    }

    protected override void InvalidateDesiredHeight() {
        if (LayoutAlgorithm is null || !SelfActive) {
            //if in layout mode, and child stuff changes, delegate out
            //if not in layout mode, things can change the desired heights of children, so revalidate ourselves to compensate
            base.InvalidateDesiredHeight();
        }
    }

    protected override void InvalidateContentsBounds() {
        if (LayoutAlgorithm is null || !SelfActive) {
            //if in layout mode, child changes don't change our bounds, delegate out
            //if not in layout mode, things can change the bounds of children, so revalidate ourselves to compensate
            base.InvalidateContentsBounds();
        }
    }

    /// <summary>
    /// Without an algorithm the base calculation applies; otherwise the result is the bounding box
    /// of the active children's desired rects, plus clip and border padding.
    /// </summary>
    protected override Vector2 CalculateDesiredSizes() {
        if (LayoutAlgorithm is null) {
            return base.CalculateDesiredSizes();
        }

        // Remains null until a child with a desired rect is found; children for which
        // GetChildDesiredRect returns null add nothing.
        Rect? childBoundingRect = null;

        foreach (var child in this) {
            // Filters on IsActive and does not check IgnoreInLayout, unlike GetChildrenForLayout.
            if (child.IsActive) {
                var childDesiredRect = GetChildDesiredRect(child);

                if (childDesiredRect is not null) {
                    if (!childBoundingRect.HasValue) {
                        childBoundingRect = childDesiredRect;
                    } else {
                        childBoundingRect = Rect.BoundRects(childBoundingRect.Value, childDesiredRect.Value);
                    }
                }
            }
        }

        // Only the size of the combined rect counts, not its position; with no contributing child
        // both sizes are zero and only the paddings remain.
        var desiredWidth = childBoundingRect.HasValue ? childBoundingRect.Value.Width : 0;
        var desiredHeight = childBoundingRect.HasValue ? childBoundingRect.Value.Height : 0;

        return new(
            desiredWidth
                + ClipPadding.Left + ClipPadding.Right
                + BorderPadding.Left + BorderPadding.Right,
            desiredHeight
                + ClipPadding.Top + ClipPadding.Bottom
                + BorderPadding.Top + BorderPadding.Bottom
        );
    }
}
