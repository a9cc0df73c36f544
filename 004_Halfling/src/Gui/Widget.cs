using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Gui.Components;
using Halfling.Gui.Components.Animation;
using Halfling.Gui.Components.AutoSizing;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.Hierarchy;
using Halfling.Gui.Components.Input;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Toggles;
using Halfling.Gui.Components.ToolTips;
using Halfling.Gui.Components.Triggers;
using Halfling.Gui.Masks;
using Halfling.Input;
using Halfling.Pooling;
using Halfling.Serialization;
using Halfling.Windows;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Schema;
using System.Xml.Serialization;


#nullable enable




namespace Halfling.Gui;


[ReflectiveSerialization(Explicit = true)]
public partial class Widget : IChildWidget, IFrameEvents, IActiveStateToggled, IWidgetStatus {


    #region static members

    /// <summary>
    /// The Default instance of Halfling.Gui.Widget.
    /// </summary>
    public static Widget Default {

        // Created with a null template, so building Default does not try to copy from Default
        // itself. The parameterless constructor copies from this instance.
        get {
            if (p_default is null) {
                p_default = new Widget(null);
            }
            return p_default;
        }

        // Affects only widgets created later through the parameterless constructor. Assigning null
        // makes the next get create a fresh instance.
        set {
            p_default = value;
        }
    }

    private static Input.IInputButton p_globalDefaultInteractionButton;
    /// <summary>
    /// Gets or sets the default mouse button used to interact with widgets.
    /// <para/>
    /// This should usually be left-click (Halfling.Input.MouseButton.LeftButton).
    /// </summary>
    public static Input.IInputButton GlobalDefaultInteractionButton {

        get {
            return p_globalDefaultInteractionButton;
        }
        
        set {
            // Null is rejected, so interaction code can rely on a button always being set.
            p_globalDefaultInteractionButton = value ?? throw new ArgumentNullException(nameof(value));
        }
    }


    static Widget() {

        // The default interaction button is the left mouse button.
        p_globalDefaultInteractionButton = App.Mouse.LeftButton;
    }

    #endregion


    #region public events

    /// <summary>
    /// Occurs after settings are copied from another Widget to this Widget.
    /// </summary>
    public event EventHandler<SettingsCopiedEventArgs>? SettingsCopied;

    /// <summary>
    /// Occurs when this Widget's local rect changes.
    /// </summary>
    public event EventHandler<RectEventArgs>? LocalRectChanged;

    /// <summary>
    /// Occurs when this Widget's local rect's location changes.
    /// </summary>
    public event EventHandler<RectEventArgs>? LocalRectLocationChanged;

    /// <summary>
    /// Occurs when this Widget's local rect's size changes.
    /// </summary>
    public event EventHandler<RectEventArgs>? LocalRectSizeChanged;

    /// <summary>
    /// Occurs when this Widget's screen rect changes.
    /// </summary>
    public event EventHandler<RectEventArgs>? ScreenRectChanged;

    /// <summary>
    /// Occurs when this Widget's screen rect's location changes.
    /// </summary>
    public event EventHandler<RectEventArgs>? ScreenRectLocationChanged;

    /// <summary>
    /// Occurs when this Widget's screen rect's size changes.
    /// </summary>
    public event EventHandler<RectEventArgs>? ScreenRectSizeChanged;

    /// <summary>
    /// Occurs when this Widget's dock mode changes.
    /// </summary>
    public event EventHandler<EventArgs>? DockModeChanged;

    /// <summary>
    /// Occurs when this Widget's IgnoreInLayout changes.
    /// </summary>
    public event EventHandler<EventArgs>? IgnoreInLayoutChanged;

    /// <summary>
    /// Occurs before this Widget's parent has been linked.
    /// </summary>
    public event EventHandler<ParentEventArgs>? Parenting;

    /// <summary>
    /// Occurs after this Widget's parent has been linked.
    /// </summary>
    public event EventHandler<ParentEventArgs>? Parented;

    /// <summary>
    /// Occurs before this Widget's parent unlinks.
    /// </summary>
    public event EventHandler<ParentEventArgs>? Unparenting;

    /// <summary>
    /// Occurs after this Widget's parent has unlinked.
    /// </summary>
    public event EventHandler<ParentEventArgs>? Unparented;

    /// <summary>
    /// Occurs when this Widget's GUI Root has been changed.
    /// </summary>
    public event EventHandler<EventArgs>? RootChanged;

    /// <summary>
    /// Occurs when this Widget is fully activated.
    /// </summary>
    public event EventHandler<EventArgs>? Activated;

    /// <summary>
    /// Occurs when this Widget is fully deactivated.
    /// </summary>
    public event EventHandler<EventArgs>? Deactivated;

    /// <summary>
    /// Occurs when this Widget's SelfActive has been toggled on.
    /// </summary>
    public event EventHandler<EventArgs>? SelfActivated;

    /// <summary>
    /// Occurs when this Widget's SelfActive has been toggled off.
    /// </summary>
    public event EventHandler<EventArgs>? SelfDeactivated;

    /// <summary>
    /// Occurs when this Widget's input has been fully activated.
    /// </summary>
    public event EventHandler<EventArgs>? InputActivated;

    /// <summary>
    /// Occurs when this Widget's input has been fully deactivated.
    /// </summary>
    public event EventHandler<EventArgs>? InputDeactivated;

    /// <summary>
    /// Occurs when this Widget's SelfInputActive has been toggled on.
    /// </summary>
    public event EventHandler<EventArgs>? SelfInputActivated;

    /// <summary>
    /// Occurs when this Widget's SelfInputActive has been toggled off.
    /// </summary>
    public event EventHandler<EventArgs>? SelfInputDeactivated;

    /// <summary>
    /// Occurs when this Widget's rendering has been fully activated.
    /// </summary>
    public event EventHandler<EventArgs>? RenderingActivated;

    /// <summary>
    /// Occurs when this Widget's rendering has been fully deactivated.
    /// </summary>
    public event EventHandler<EventArgs>? RenderingDeactivated;

    /// <summary>
    /// Occurs when this Widget's SelfRenderingActive has been toggled on.
    /// </summary>
    public event EventHandler<EventArgs>? SelfRenderingActivated;

    /// <summary>
    /// Occurs when this Widget's SelfRenderingActive has been toggled off.
    /// </summary>
    public event EventHandler<EventArgs>? SelfRenderingDeactivated;

    /// <summary>
    /// Occurs when the mouse has entered this Widget's screen rect.
    /// <para/>
    /// The conditions for this are that the mouse was NOT previously within
    /// this Widget's screen rect, but now IS.
    /// </summary>
    public event EventHandler<EventArgs>? MouseEntered;

    /// <summary>
    /// Occurs when the mouse STAYS within this Widget's screen rect.
    /// </summary>
    public event EventHandler<EventArgs>? MouseStayed;

    /// <summary>
    /// Occurs when the mouse leaves this Widget's screen rect.
    /// <para/>
    /// The conditions for this are that the mouse WAS previously within
    /// this Widget's screen rect, but now no longer is.
    /// </summary>
    public event EventHandler<EventArgs>? MouseLeft;

    /// <summary>
    /// Only raised whenever this widget's HasIdentityTransform changes.
    /// </summary>
    public event EventHandler<EventArgs>? HasIdentityTransformChanged;

    private event EventHandler<EventArgs>? e_beforeDraw;
    private event EventHandler<EventArgs>? e_beforeDrawDescendants;
    private event EventHandler<EventArgs>? e_afterDraw;
    private event EventHandler<EventArgs>? e_afterDrawDescendants;
    private event EventHandler<EventArgs>? e_beforeInput;
    private event EventHandler<EventArgs>? e_beforeInputDescendants;
    private event EventHandler<EventArgs>? e_afterInput;
    private event EventHandler<EventArgs>? e_afterInputDescendants;

    /// <summary>
    /// Occurs after the Root raises its PreDraw event, but before this Widget
    /// or its descendants are drawn.
    /// <para/>
    /// If AND ONLY IF this Widget is inactive, this event can be raised after
    /// it has been drawn however.
    /// </summary>
    public event EventHandler<EventArgs> BeforeFrameDraw {

        add {

            if (value is null) {
                throw new ArgumentNullException(nameof(value));
            }

            // The widget hooks into the parent's descendant chain only when the first handler
            // arrives across both this event and its descendant counterpart. A widget with no
            // listeners adds no per-frame cost to its parent.
            if (e_beforeDraw is null && e_beforeDrawDescendants is null && Parent is not null) {
                Parent.FrameEvents.BeforeFrameDrawDescendants += OnParentBeforeFrameDraw;
            }

            e_beforeDraw += value;
        }

        remove {

            if (value is null) {
                throw new ArgumentNullException(nameof(value));
            }

            // The handler is removed before the check, so the parent link is dropped only when
            // both lists are empty. The same pattern applies to all eight accessors below.
            e_beforeDraw -= value;

            if (e_beforeDraw is null && e_beforeDrawDescendants is null && Parent is not null) {
                Parent.FrameEvents.BeforeFrameDrawDescendants -= OnParentBeforeFrameDraw;
            }
        }
    }

    /// <summary>
    /// Children subscribe to this through their parent's FrameEvents. This forms a chain that is
    /// hooked only along branches where someone listens.
    /// </summary>
    event EventHandler<EventArgs>? IFrameEvents.BeforeFrameDrawDescendants {

        add {

            if (value is null) {
                throw new ArgumentNullException(nameof(value));
            }

            if (e_beforeDraw is null && e_beforeDrawDescendants is null && Parent is not null) {
                Parent.FrameEvents.BeforeFrameDrawDescendants += OnParentBeforeFrameDraw;
            }

            e_beforeDrawDescendants += value;
        }

        remove {

            if (value is null) {
                throw new ArgumentNullException(nameof(value));
            }

            e_beforeDrawDescendants -= value;

            if (e_beforeDraw is null && e_beforeDrawDescendants is null && Parent is not null) {
                Parent.FrameEvents.BeforeFrameDrawDescendants -= OnParentBeforeFrameDraw;
            }
        }
    }

    /// <summary>
    /// Occurs after the Root raises its PostDraw event.
    /// </summary>
    public event EventHandler<EventArgs> AfterFrameDraw {

        add {

            if (value is null) {
                throw new ArgumentNullException(nameof(value));
            }

            if (e_afterDraw is null && e_afterDrawDescendants is null && Parent is not null) {
                Parent.FrameEvents.AfterFrameDrawDescendants += OnParentAfterFrameDraw;
            }

            e_afterDraw += value;
        }

        remove {

            if (value is null) {
                throw new ArgumentNullException(nameof(value));
            }

            e_afterDraw -= value;

            if (e_afterDraw is null && e_afterDrawDescendants is null && Parent is not null) {
                Parent.FrameEvents.AfterFrameDrawDescendants -= OnParentAfterFrameDraw;
            }
        }
    }

    event EventHandler<EventArgs>? IFrameEvents.AfterFrameDrawDescendants {

        add {

            if (value is null) {
                throw new ArgumentNullException(nameof(value));
            }

            if (e_afterDraw is null && e_afterDrawDescendants is null && Parent is not null) {
                Parent.FrameEvents.AfterFrameDrawDescendants += OnParentAfterFrameDraw;
            }

            e_afterDrawDescendants += value;
        }

        remove {

            if (value is null) {
                throw new ArgumentNullException(nameof(value));
            }

            e_afterDrawDescendants -= value;

            if (e_afterDraw is null && e_afterDrawDescendants is null && Parent is not null) {
                Parent.FrameEvents.AfterFrameDrawDescendants -= OnParentAfterFrameDraw;
            }
        }
    }

    /// <summary>
    /// Occurs before input is processed for this Widget and its descendants
    /// each frame.
    /// </summary>
    public event EventHandler<EventArgs> BeforeFrameInput {

        add {

            if (value is null) {
                throw new ArgumentNullException(nameof(value));
            }

            if (e_beforeInput is null && e_beforeInputDescendants is null && Parent is not null) {
                Parent.FrameEvents.BeforeFrameInputDescendants += OnParentBeforeFrameInput;
            }

            e_beforeInput += value;
        }

        remove {

            if (value is null) {
                throw new ArgumentNullException(nameof(value));
            }

            e_beforeInput -= value;

            if (e_beforeInput is null && e_beforeInputDescendants is null && Parent is not null) {
                Parent.FrameEvents.BeforeFrameInputDescendants -= OnParentBeforeFrameInput;
            }
        }
    }

    event EventHandler<EventArgs>? IFrameEvents.BeforeFrameInputDescendants {

        add {

            if (value is null) {
                throw new ArgumentNullException(nameof(value));
            }

            if (e_beforeInput is null && e_beforeInputDescendants is null && Parent is not null) {
                Parent.FrameEvents.BeforeFrameInputDescendants += OnParentBeforeFrameInput;
            }

            e_beforeInputDescendants += value;
        }

        remove {

            if (value is null) {
                throw new ArgumentNullException(nameof(value));
            }

            e_beforeInputDescendants -= value;

            if (e_beforeInput is null && e_beforeInputDescendants is null && Parent is not null) {
                Parent.FrameEvents.BeforeFrameInputDescendants -= OnParentBeforeFrameInput;
            }
        }
    }

    /// <summary>
    /// Occurs after the Root raises its PostInput event.
    /// </summary>
    public event EventHandler<EventArgs> AfterFrameInput {

        add {

            if (value is null) {
                throw new ArgumentNullException(nameof(value));
            }

            if (e_afterInput is null && e_afterInputDescendants is null && Parent is not null) {
                Parent.FrameEvents.AfterFrameInputDescendants += OnParentAfterFrameInput;
            }

            e_afterInput += value;
        }

        remove {

            if (value is null) {
                throw new ArgumentNullException(nameof(value));
            }

            e_afterInput -= value;

            if (e_afterInput is null && e_afterInputDescendants is null && Parent is not null) {
                Parent.FrameEvents.AfterFrameInputDescendants -= OnParentAfterFrameInput;
            }
        }
    }

    event EventHandler<EventArgs>? IFrameEvents.AfterFrameInputDescendants {

        add {

            if (value is null) {
                throw new ArgumentNullException(nameof(value));
            }

            if (e_afterInput is null && e_afterInputDescendants is null && Parent is not null) {
                Parent.FrameEvents.AfterFrameInputDescendants += OnParentAfterFrameInput;
            }

            e_afterInputDescendants += value;
        }

        remove {

            if (value is null) {
                throw new ArgumentNullException(nameof(value));
            }

            e_afterInputDescendants -= value;

            if (e_afterInput is null && e_afterInputDescendants is null && Parent is not null) {
                Parent.FrameEvents.AfterFrameInputDescendants -= OnParentAfterFrameInput;
            }
        }
    }

    #endregion


    /// <summary>
    /// Gets or sets this Widget's name.
    /// Mainly used for debugging.
    /// </summary>
    [Serialize(Optional=true)]
    public string? Name {

        get {
            return p_name;
        }
        
        set {
            p_name = value;
            // The runtime type name is used, so derived widgets show their own type in the render
            // node name.
            _renderNode.Name = $"{this.GetType().Name}._renderNode({value})";
        }
    }

    /// <summary>
    /// Gets or sets the location and size of the Widget in screen-space, with respect to
    /// the Root's UI coordinate space.
    /// </summary>
    public Rect ScreenRect {

        get {
            return _screenRect;
        }

        set {

            if (Parent is null) {
                throw new InvalidOperationException($"Cannot set the screen-relative rect when the {nameof(Widget)} has no parent.");
            }

            // This inverts RefreshRects by subtracting the screen anchor edges. For example, a
            // screen anchor left of 50 and a requested screen left of 60 store Rect.Left 10. A
            // parent is required because the anchors depend on it.
            this.Rect = Rect.FromEdges(
                value.Left - _screenAnchorRect.Left,
                value.Top - _screenAnchorRect.Top,
                value.Right - _screenAnchorRect.Right,
                value.Bottom - _screenAnchorRect.Bottom

            );
        }
    }

    /// <summary>
    /// Gets the Widget's anchor point rect in screen-space.
    /// </summary>
    public Rect ScreenAnchorRect {

        get {
            return _screenAnchorRect;
        }
    }

    /// <summary>
    /// Gets or sets the location and size of the Widget in local-space. Meaning,
    /// it's local to the parent.
    /// </summary>
    public Rect LocalRect {

        get {
            return _localRect;
        }

        set {

            if (Parent is null) {
                throw new InvalidOperationException($"Cannot set the local-relative rect when the {nameof(Widget)} has no parent.");
            }

            // Same inversion using the local anchor. The result matches the ScreenRect setter
            // because the two anchors differ only by the parent origin.
            this.Rect = Rect.FromEdges(
                value.Left - _localAnchorRect.Left,
                value.Top - _localAnchorRect.Top,
                value.Right - _localAnchorRect.Right,
                value.Bottom - _localAnchorRect.Bottom
            );
        }
    }

    /// <summary>
    /// Gets the Widget's anchor point rect in local-space.
    /// </summary>
    public Rect LocalAnchorRect {

        get {
            return _localAnchorRect;
        }
    }

    /// <summary>
    /// Gets or sets the origin and size of the Widget, relative to its parent GuiBase.
    /// This value is in normalized 0 to 1 space, representing where the Widget's Rect
    /// will be calculated from.
    /// </summary>
    public Rect AnchorRect {

        get {
            return p_anchorRect;
        }

        set {

            // Only a real change triggers RefreshRects and the rect events.
            if (value != p_anchorRect) {
                p_anchorRect = value;
                this.RefreshRects();
            }
        }
    }

    /// <summary>
    /// Gets or sets the location and size of the Widget, relative to the rect
    /// that the parent GuiBase has described.
    /// </summary>
    [Serialize(Optional=true)]
    public Rect Rect {

        get {
            return p_rect;
        }

        set {

            if (value != p_rect) {
                p_rect = value;
                this.RefreshRects();
            }
        }
    }

    /// <summary>
    /// Gets or sets the offset of the Widget from its anchor position.
    /// </summary>
    [Serialize(Optional=true, Write=false)]
    public Vector2 Location {

        get {
            // Location, Size and the edge properties all route through the Rect setter, so each
            // one gets the change check and the refresh.
            return Rect.Location;
        }

        set {
            Rect = new Rect(value, Rect.Size);
        }
    }

    /// <summary>
    /// Gets or sets the size of the Widget, in Gui coordinate units.
    /// </summary>
    [Serialize(Optional=true, Write=false)]
    public Vector2 Size {

        get {
            return Rect.Size;
        }

        set {
            Rect = new Rect(Rect.Location, value);
        }
    }

    /// <summary>
    /// Gets or sets the X Location of the Widget's rect, in Gui coordinate units.
    /// </summary>
    [Serialize(Optional = true, Write = false)]
    public float X {

        get {
            return Rect.X;
        }
        
        set {
            Rect prev = Rect;
            Rect = new Rect(value, prev.Y, prev.Width, prev.Height);
        }
    }

    /// <summary>
    /// Gets or sets the Y Location of the Widget's rect, in Gui coordinate units.
    /// </summary>
    [Serialize(Optional = true, Write = false)]
    public float Y {

        get {
            return Rect.Y;
        }
        
        set {
            Rect prev = Rect;
            Rect = new Rect(prev.X, value, prev.Width, prev.Height);
        }
    }

    /// <summary>
    /// Gets or sets the Width of the Widget's rect.
    /// </summary>
    [Serialize(Optional = true, Write = false)]
    public float Width {

        get {
            return Rect.Width;
        }
        
        set {
            Rect prev = Rect;
            Rect = new Rect(prev.X, prev.Y, value, prev.Height);
        }
    }

    /// <summary>
    /// Gets or sets the Height of the Widget's rect.
    /// </summary>
    [Serialize(Optional = true, Write = false)]
    public float Height {

        get {
            return Rect.Height;
        }
        
        set {
            Rect prev = Rect;
            Rect = new Rect(prev.X, prev.Y, prev.Width, value);
        }
    }

    /// <summary>
    /// Gets or sets the left edge of the Widget's rect.
    /// </summary>
    [Serialize(Optional = true, Write = false)]
    public float Left {

        get {
            return Rect.Left;
        }

        set {
            // Assigning Left moves only the left edge. The right edge stays put, so the width
            // changes.
            Rect it = Rect;
            it.Left = value;
            this.Rect = it;
        }
    }

    /// <summary>
    /// Gets or sets the right edge of the Widget's rect.
    /// </summary>
    [Serialize(Optional = true, Write = false)]
    public float Right {

        get {
            return Rect.Right;
        }

        set {
            Rect it = Rect;
            it.Right = value;
            this.Rect = it;
        }
    }

    /// <summary>
    /// Gets or sets the top edge of the Widget's rect.
    /// </summary>
    [Serialize(Optional = true, Write = false)]
    public float Top {

        get {
            return Rect.Top;
        }

        set {
            Rect it = Rect;
            it.Top = value;
            this.Rect = it;
        }
    }

    /// <summary>
    /// Gets or sets the bottom edge of the Widget's rect.
    /// </summary>
    [Serialize(Optional = true, Write = false)]
    public float Bottom {

        get {
            return Rect.Bottom;
        }

        set {
            Rect it = Rect;
            it.Bottom = value;
            this.Rect = it;
        }
    }

    /// <summary>
    /// Sets value into other rect values.
    /// </summary>
    [Serialize(Optional=true, Write=false)]
    public Rect PercentileRect {

        set {
            // The rect offsets are zeroed so the widget covers exactly the given percentage of the
            // parent. For example, 25 becomes 0.25.
            Rect = Rect.Zero;
            AnchorRect = new Rect(value.X / 100f, value.Y / 100f, value.Width / 100f, value.Height / 100f);
        }
    }

    /// <summary>
    /// Sets value into other rect values.
    /// </summary>
    [Serialize(Optional=true, Write=false)]
    public float PercentileX {

        set {
            // Only the matching Rect component is zeroed before the matching anchor is set. Each
            // assignment can trigger its own refresh.
            Rect = new Rect(0, Rect.Y, Rect.Width, Rect.Height);
            AnchorRect = new Rect(value / 100f, AnchorRect.Y, AnchorRect.Width, AnchorRect.Height);
        }
    }

    /// <summary>
    /// Sets value into other rect values.
    /// </summary>
    [Serialize(Optional=true, Write=false)]
    public float PercentileY {

        set {
            Rect = new Rect(Rect.X, 0, Rect.Width, Rect.Height);
            AnchorRect = new Rect(AnchorRect.X, value / 100f, AnchorRect.Width, AnchorRect.Height);
        }
    }

    /// <summary>
    /// Sets value into other rect values.
    /// </summary>
    [Serialize(Optional=true, Write=false)]
    public float PercentileWidth {

        set {
            Rect = new Rect(Rect.X, Rect.Y, 0, Rect.Height);
            AnchorRect = new Rect(AnchorRect.X, AnchorRect.Y, value / 100f, AnchorRect.Height);
        }
    }

    /// <summary>
    /// Sets value into other rect values.
    /// </summary>
    [Serialize(Optional=true, Write=false)]
    public float PercentileHeight {

        set {
            Rect = new Rect(Rect.X, Rect.Y, Rect.Width, 0);
            AnchorRect = new Rect(AnchorRect.X, AnchorRect.Y, AnchorRect.Width, value / 100f);
        }
    }

    /// <summary>
    /// Sets value into other rect values.
    /// </summary>
    [Serialize(Optional=true, Write=false)]
    public float PercentileLeft {

        set {
            // Edge-based: the opposite edge stays where it was in both Rect and AnchorRect.
            Rect = Rect.FromEdges(0, Rect.Top, Rect.Right, Rect.Bottom);
            AnchorRect = Rect.FromEdges(value / 100f, AnchorRect.Top, AnchorRect.Right, AnchorRect.Bottom);
        }
    }

    /// <summary>
    /// Sets value into other rect values.
    /// </summary>
    [Serialize(Optional=true, Write=false)]
    public float PercentileRight {

        set {
            Rect = Rect.FromEdges(Rect.Left, Rect.Top, 0, Rect.Bottom);
            AnchorRect = Rect.FromEdges(AnchorRect.Left, AnchorRect.Top, value / 100f, AnchorRect.Bottom);
        }
    }

    /// <summary>
    /// Sets value into other rect values.
    /// </summary>
    [Serialize(Optional=true, Write=false)]
    public float PercentileTop {

        set {
            Rect = Rect.FromEdges(Rect.Left, 0, Rect.Right, Rect.Bottom);
            AnchorRect = Rect.FromEdges(AnchorRect.Left, value / 100f, AnchorRect.Right, AnchorRect.Bottom);
        }
    }

    /// <summary>
    /// Sets value into other rect values.
    /// </summary>
    [Serialize(Optional=true, Write=false)]
    public float PercentileBottom {

        set {
            Rect = Rect.FromEdges(Rect.Left, Rect.Top, Rect.Right, 0);
            AnchorRect = Rect.FromEdges(AnchorRect.Left, AnchorRect.Top, AnchorRect.Right, value / 100f);
        }
    }

    /// <summary>
    /// Gets a value indicating whether or not this Widget is
    /// currently activated, meaning that 1) all of its descendants
    /// are also active, including itself, and 2) SelfActive is true.
    /// </summary>
    public bool IsActive {

        get {
            // _parentIsActive is set only once parented, so a widget without a parent is never
            // active, whatever SelfActive says.
            return _parentIsActive && this.SelfActive;
        }
    }

    /// <summary>
    /// Gets or sets a value indicating whether or not this Widget is active.
    /// <para/>
    /// Any associated hidden data, such as Triggers, will not respond
    /// if this Widget is inactive.
    /// </summary>
    [Serialize(Optional=true, Alias="Active")]
    public bool SelfActive {

        get {
            return p_selfActive;
        }

        set {

            // Activated and Deactivated fire only when the parent is active, because only then
            // does IsActive actually change.
            if (value != p_selfActive) {
                p_selfActive = value;

                if (_parentIsActive) {
                    if (value) {
                        this.Activated?.Invoke(this, EventArgs.Empty);
                    }
                    else {
                        this.Deactivated?.Invoke(this, EventArgs.Empty);
                    }
                }

                // Rendering is re-enabled at once on activation. Disabling may be deferred by
                // AttemptToDisableRenderNode.
                if (value) {
                    this.SelfActivated?.Invoke(this, EventArgs.Empty);
                    this.IsSelfRenderingActive = true;
                }
                else {
                    this.SelfDeactivated?.Invoke(this, EventArgs.Empty);
                    this.AttemptToDisableRenderNode();
                }
            }
        }
    }

    bool IActiveStateToggled.Active {

        get {
            return this.SelfActive;
        }

        set {
            this.SelfActive = value;
        }
    }

    /// <summary>
    /// Gets a value indicating whether or not input is currently activated, meaning that 1) all of its ancestors
    /// components are also active, and 2) SelfInputActive is true.
    /// </summary>
    public bool IsInputActive {

        get {
            return _parentInputActive && this.SelfInputActive;
        }
    }

    /// <summary>
    /// Gets or sets a value indicating whether or not this Widget's input
    /// is active.
    /// </summary>
    [Serialize(Optional=true)]
    public bool SelfInputActive {

        get {
            return p_selfInputActive;
        }

        set {

            if (value != p_selfInputActive) {
                p_selfInputActive = value;

                if (_parentInputActive) {
                    if (value) {
                        InputActivated?.Invoke(this, EventArgs.Empty);
                    }
                    else {
                        InputDeactivated?.Invoke(this, EventArgs.Empty);
                    }
                }

                if (value) {
                    SelfInputActivated?.Invoke(this, EventArgs.Empty);
                }
                else {
                    SelfInputDeactivated?.Invoke(this, EventArgs.Empty);
                }
            }
        }
    }

    /// <summary>
    /// Gets a value indicating whether or not rendering is currently activated, meaning that 1) all of its ancestors
    /// components are also active, and 2) SelfRenderingActive is true.
    /// </summary>
    public bool IsRenderingActive {

        get {
            return _parentRenderingActive && this.IsSelfRenderingActive;
        }
    }

    /// <summary>
    /// Gets or sets a value indicating if this Widget's render node can be enabled.
    /// </summary>
    public bool IsSelfRenderingActive {

        // No separate field is kept; the render node's enabled flag is the state.
        get {
            return _renderNode.IsEnabled;
        }

        private set {

            if (value != _renderNode.IsEnabled) {
                _renderNode.IsEnabled = value;

                // Same rule as SelfActive: the full Rendering events fire only when the parent's
                // rendering is active.
                if (_parentRenderingActive) {
                    if (value) {
                        RenderingActivated?.Invoke(this, EventArgs.Empty);
                    }
                    else {
                        RenderingDeactivated?.Invoke(this, EventArgs.Empty);
                    }
                }

                if (value) {
                    SelfRenderingActivated?.Invoke(this, EventArgs.Empty);
                }
                else {
                    SelfRenderingDeactivated?.Invoke(this, EventArgs.Empty);
                }
            }
        }
    }

    /// <summary>
    /// Gets a value indicating whether or not this Widget is transformed with an identity matrix.
    /// Transformation is defined by any of the following properties not returning their
    /// so-called "identity value": <see cref="Location"/>, <see cref="ScaleFactor"/>,
    /// <see cref="Rotation"/>
    /// </summary>
    public bool HasIdentityTransform {

        get {
            return p_hasIdentityTransform;
        }
        
        private set {

            // The event fires only on an actual change.
            if (value != p_hasIdentityTransform) {
                p_hasIdentityTransform = value;
                HasIdentityTransformChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>
    /// Gets or sets the DockMode of the Widget, typically used by
    /// parents that support them.
    /// </summary>
    [Serialize(Optional = true)]
    public DockMode DockMode {

        get {
            return p_dockMode;
        }
        
        set {
            
            // The event fires only on an actual change.
            if (value != p_dockMode) {
                p_dockMode = value;

                DockModeChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>
    /// Gets or sets a value indicating whether or not the this Widget
    /// should be ignored in the parent Widget's
    /// Halfling.Gui.Components.Layouts.Layout.
    /// </summary>
    [Serialize(Optional=true)]
    public bool IgnoreInLayout {

        get {
            return p_ignoreInLayout;
        }

        set {

            // The event fires only on an actual change.
            if (value != p_ignoreInLayout) {
                p_ignoreInLayout = value;

                this.IgnoreInLayoutChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }


    #region constructors

    /// <summary>
    /// Initializes a new Halfling.Gui.Widget instance.
    /// </summary>
    public Widget(Widget? copySettingsFrom) {

        // _components and _renderNode must exist before Components.Add runs, because Insert writes
        // to both. The Name setter also needs _renderNode.
        _components = new List<WidgetComponent>();
        
        p_selfActive = true;
        p_selfInputActive = true;
        p_hasIdentityTransform = true;

        ComponentToggles = new ActiveStateToggleCollection();
        _renderNode = new Graphics.RenderTrees.InternalNode() { Name = this.GetType().Name + "._renderNode" };

        this.Components = new WidgetComponents(this);
        // WidgetRenderSettings subscribes to this widget's ScreenRectChanged and RootChanged, so
        // it must be created before anything can change the rects.
        this.RenderSettings = new WidgetRenderSettings(this);
        this.Components.Add(this.Animator = new WidgetAnimator());
        this.Triggers = new WidgetTriggerManager(this);
        this.Components.Add(this.ToolTips = new WidgetToolTips());
        this.Components.Add(this.AutoSize = new WidgetAutoSizeController(null));

        // These internal handlers are attached before any external code can subscribe, so they run
        // first. They keep frame events, active state and rect tracking in step with the parent.
        this.Parented += OnParented;
        this.Unparenting += OnUnparenting;
        this.Activated += OnActivated;
        this.Deactivated += OnDeactivated;

        // Copying happens while the widget has no parent. The parent-active flags are therefore
        // false, and copying SelfActive or SelfInputActive raises only the Self events.
        if (copySettingsFrom is not null) {
            this.CopySettingsFrom(copySettingsFrom);
        }
    }



    /// <summary>
    /// Initializes a new instance of the Halfling.Gui.Widget class.
    /// </summary>
    public Widget() : this(Default) {}

    #endregion

    public void CopySettingsFrom(Widget other) {
        if (other is null) {
            throw new ArgumentNullException(nameof(other));
        }

        this.DoCopySettingsFrom<Widget>(null, other, () => {
            this.Name = other.Name;
            this.RenderSettings.CopySettingsFrom(other.RenderSettings);
            // AnchorRect and Rect each trigger RefreshRects when they differ, so a copy can raise
            // rect events twice.
            this.AnchorRect = other.AnchorRect;
            this.Rect = other.Rect;
            this.SelfActive = other.SelfActive;
            this.SelfInputActive = other.SelfInputActive;
            this.DockMode = other.DockMode;
            this.IgnoreInLayout = other.IgnoreInLayout;
            this.InputBlockMode = other.InputBlockMode;
            this.RenderSettings.CopySettingsFrom(other.RenderSettings);
            // This replaces this widget's SettingsCopied handlers with the source's. Because it
            // runs inside doCopy, the copied handlers are the ones raised for this copy.
            this.SettingsCopied = other.SettingsCopied;
            this.CustomShapeFunc = other.CustomShapeFunc;
            this.Animator.CopySettingsFrom(other.Animator);
            this.Triggers.CopyTriggersFrom(other.Triggers);
            this.ToolTips.CopySettingsFrom(other.ToolTips);
            this.AutoSize.CopySettingsFrom(other.AutoSize);
        });
    }



    /// <summary>
    /// Gets an IEnumerable of Widgets that are chained with this Widget via its components,
    /// including recursion.
    /// </summary>
    public IEnumerable<Widget> GetChainedWidgets(bool recursive) {

        foreach (WidgetComponent c in this.Components) {
            // Depth-first: each chained widget is yielded before the widgets chained to it.
            foreach (Widget widget in c.GetChainedWidgets()) {
                yield return widget;

                if (recursive) {
                    foreach (Widget w in widget.GetChainedWidgets(true)) {
                        yield return w;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Gets the IToolTipDisplay that shall display ToolTips to this Widget.
    /// </summary>
    public IToolTipDisplay? GetToolTipDisplay() {
        // Falls back to the direct parent's display only, not to further ancestors.
        return this.ToolTipDisplay ?? Parent?.ToolTipDisplay;
    }

    public override string ToString() {
        return this.Name ?? base.ToString();
    }

    public void ConfigureAltClick(Input.IInputButton mouseButton, EventHandler<EventArgs> onAltClicked, Cursor? cursor = null, bool evenWhenDisabled = false) {

        if (mouseButton is null) {
            throw new ArgumentNullException(nameof(mouseButton));
        }

        if (onAltClicked is null) {
            throw new ArgumentNullException(nameof(onAltClicked));
        }

        // create links

        WidgetInputStateController swapDownState = new WidgetInputStateController {
            MouseButton = mouseButton,
            BlocksInput = false,
            OverrideInputActive = evenWhenDisabled ? true : null
        };

        this.Components.Add(swapDownState);

        WidgetClickController clickState = new WidgetClickController(swapDownState);

        this.Components.Add(clickState);

        // process

        clickState.Clicked += (object? sender, EventArgs args) => {
            // The sender passed on is this widget rather than the click controller.
            onAltClicked(this, args);
        };

        if (cursor is not null) {
            WidgetInputStateCursors cursorState = new WidgetInputStateCursors(swapDownState);
            // The same cursor is shown both while hovering and while pressed.
            cursorState.HighlightedCursor = cursor;
            cursorState.PressedCursor = cursor;
            this.Components.Add(cursorState);
        }
    }

    /// <summary>
    /// Registers a delegate that is invoked whenever the specified
    /// IInputButton is "pressed" while the mouse is over this Widget's
    /// screen rect.
    /// <para/>
    /// This is a polling-based method, meaning that button-pressed
    /// detection will not be independent of the main loop; it will
    /// occur only when polled.
    /// </summary>
    public void RegisterMouseButtonPressed(Input.IInputButton mouseButton, EventHandler<InputButtonEventArgs> handler) {

        if (mouseButton is null) {
            throw new ArgumentNullException(nameof(mouseButton));
        }

        if (handler is null) {
            throw new ArgumentNullException(nameof(handler));
        }

        if (_mouseButtonPressedHandlers is null) {
            _mouseButtonPressedHandlers = new Dictionary<Input.IInputButton, EventHandler<InputButtonEventArgs>>();
        }

        // Handlers for the same button are combined into one delegate. Registering the same
        // handler twice makes it run twice per press.
        _mouseButtonPressedHandlers.TryGetValue(mouseButton, out EventHandler<InputButtonEventArgs>? handlers);
        handlers += handler;
        _mouseButtonPressedHandlers[mouseButton] = handlers;
    }

    /// <summary>
    /// Unregisters a delegate that is invoked whenever the specified
    /// IInputButton is "pressed" while the mouse is over this Widget's
    /// screen rect.
    /// </summary>
    public void UnregisterMouseButtonPressed(Input.IInputButton mouseButton, EventHandler<InputButtonEventArgs> handler) {
        if (mouseButton is null) {
            throw new ArgumentNullException(nameof(mouseButton));
        }

        if (handler is null) {
            throw new ArgumentNullException(nameof(handler));
        }

        if (_mouseButtonPressedHandlers is null) {
            return;
        }

        // For an unknown button, handlers stays null and the removal does nothing. The key is
        // dropped once its last handler is removed.
        _mouseButtonPressedHandlers.TryGetValue(mouseButton, out EventHandler<InputButtonEventArgs>? handlers);
        handlers -= handler;

        if (handlers is not null) {
            _mouseButtonPressedHandlers[mouseButton] = handlers;
        }
        else {
            _mouseButtonPressedHandlers.Remove(mouseButton);
        }
    }

    /// <summary>
    /// Registers a delegate that is invoked whenever the specified
    /// IInputButton "releases" while the mouse is over this Widget's
    /// screen rect.
    /// <para/>
    /// This is a polling-based method, meaning that button-release
    /// detection will not be independent of the main loop; it will
    /// occur only when polled.
    /// </summary>
    public void RegisterMouseButtonReleased(Input.IInputButton mouseButton, EventHandler<InputButtonEventArgs> handler) {

        if (mouseButton is null) {
            throw new ArgumentNullException(nameof(mouseButton));
        }

        if (handler is null) {
            throw new ArgumentNullException(nameof(handler));
        }

        if (_mouseButtonReleasedHandlers is null) {
            _mouseButtonReleasedHandlers = new Dictionary<Input.IInputButton, EventHandler<InputButtonEventArgs>>();
        }

        _mouseButtonReleasedHandlers.TryGetValue(mouseButton, out EventHandler<InputButtonEventArgs>? handlers);
        handlers += handler;
        _mouseButtonReleasedHandlers[mouseButton] = handlers;
    }

    /// <summary>
    /// Unregisters a delegate that is invoked whenever the specified
    /// IInputButton "releases" while the mouse is over this Widget's
    /// screen rect.
    /// </summary>
    public void UnregisterMouseButtonReleased(Input.IInputButton mouseButton, EventHandler<InputButtonEventArgs> handler) {
        if (mouseButton is null) {
            throw new ArgumentNullException(nameof(mouseButton));
        }

        if (handler is null) {
            throw new ArgumentNullException(nameof(handler));
        }

        if (_mouseButtonReleasedHandlers is null) {
            return;
        }

        _mouseButtonReleasedHandlers.TryGetValue(mouseButton, out EventHandler<InputButtonEventArgs>? handlers);
        handlers -= handler;

        if (handlers is not null) {
            _mouseButtonReleasedHandlers[mouseButton] = handlers;
        }
        else {
            _mouseButtonReleasedHandlers.Remove(mouseButton);
        }
    }

    /// <summary>
    /// Adds the specified mask to this Widget, rendering its content as well as its
    /// component contents masked by its mask.
    /// </summary>
    public void AddMask(IMaskProvider maskProvider) {

        if (maskProvider is null) {
            throw new ArgumentNullException(nameof(maskProvider));
        }

        // Covers every component currently present, from the first to the last. Components added
        // later are appended after the end marker.
        this.Components.Insert(0, maskProvider.BeginMaskComponent);
        this.Components.Add(maskProvider.EndMaskComponent);
    }

    /// <summary>
    /// Adds the specified mask to this Widget and masks a single component within
    /// it.
    /// </summary>
    public void AddMask(IMaskProvider maskProvider, WidgetComponent maskedComponent) {

        if (maskProvider is null) {
            throw new ArgumentNullException(nameof(maskProvider));
        }

        if (maskedComponent is null) {
            throw new ArgumentNullException(nameof(maskedComponent));
        }

        // The begin marker goes at the component's index, which shifts the component down one. The
        // end marker then lands directly after it. For example, index 3 gives begin 3, component
        // 4, end 5.
        int index = this.Components.IndexOf(maskedComponent);
        if (index < 0) {
            throw new InvalidOperationException($"The specified '{nameof(maskedComponent)}' is not a component of this widget.");
        }

        this.Components.Insert(index, maskProvider.BeginMaskComponent);
        this.Components.Insert(index + 2, maskProvider.EndMaskComponent);
    }

    /// <summary>
    /// Adds the specified mask to this Widget, and masks all components between and
    /// including the two speciified markers.
    /// </summary>
    public void AddMask(IMaskProvider maskProvider, WidgetComponent firstMaskedComponent, WidgetComponent lastMaskedComponent) {

        if (maskProvider is null) {
            throw new ArgumentNullException(nameof(maskProvider));
        }

        if (firstMaskedComponent is null) {
            throw new ArgumentNullException(nameof(firstMaskedComponent));
        }

        if (lastMaskedComponent is null) {
            throw new ArgumentNullException(nameof(lastMaskedComponent));
        }

        int indexA = this.Components.IndexOf(firstMaskedComponent);
        if (indexA < 0) {
            throw new InvalidOperationException($"The specified '{nameof(firstMaskedComponent)}' is not a component of this widget.");
        }

        // The begin marker is inserted before lastMaskedComponent is looked up, so indexB already
        // reflects the shift. When both arguments name the same component, indexB is indexA + 1.
        // Only a component placed before the first one fails the order check.
        this.Components.Insert(indexA, maskProvider.BeginMaskComponent);

        int indexB = this.Components.IndexOf(lastMaskedComponent);
        if (indexB < 0) {
            throw new InvalidOperationException($"The specified '{nameof(lastMaskedComponent)}' is not a component of this widget.");
        }
        if (indexB <= indexA) {
            throw new InvalidOperationException($"The speciifed '{nameof(lastMaskedComponent)}' is not ordered after the '{nameof(firstMaskedComponent)}'.");
        }

        // The end marker goes directly after lastMaskedComponent.
        this.Components.Insert(indexB + 1, maskProvider.EndMaskComponent);
    }

    /// <summary>
    /// Removes the specified mask from this Widget.
    /// </summary>
    public void RemoveMask(IMaskProvider maskProvider) {

        if (maskProvider is null) {
            throw new ArgumentNullException(nameof(maskProvider));
        }

        // Both markers are removed by identity, wherever they currently sit.
        this.Components.Remove(maskProvider.BeginMaskComponent);
        this.Components.Remove(maskProvider.EndMaskComponent);
    }

    /// <summary>
    /// Gets an IEnumerable of Widgets under the specified UI-space point,
    /// returning only the front-most-rendered-widget when FrontOccludesBack is true
    /// and a collision occurs.
    /// </summary>
    /// <param name="uiPoint">The UI space point to collide against.</param>
    /// <param name="inputActiveOnly">Specifies whether or not only input-active Widgets shall be collected.</param>
    /// <param name="frontOccludesBack">Specifies whether or not front-most-rendered-widgets will occlude
    /// back widgets, returning only front when they collide.</param>
    /// <param name="condition">The predicate delegate that determines if a Widget
    /// should be collected or not.</param>
    public IEnumerable<Widget> GetWidgetsUnderPoint(Vector2 uiPoint, bool inputActiveOnly = false, bool frontOccludesBack = false, Predicate<Widget>? condition = null) {

        // An inactive widget, or one that is not input-active when inputActiveOnly is set, prunes
        // its whole subtree. So does a point outside this widget's rect.
        if (this.IsActive) {
            if (inputActiveOnly && !this.IsInputActive) {
                yield break;
            }

            if (this.ScreenRect.Contains(uiPoint)) {
                // The condition filters only this widget. Components still search beneath it, and
                // this widget is yielded before their results.
                if (condition is null || condition.Invoke(this)) {
                    yield return this;
                }

                foreach (WidgetComponent component in this.Components) {
                    foreach (Widget w in component.GetWidgetsUnderPoint(uiPoint, inputActiveOnly, frontOccludesBack, condition)) {
                        yield return w;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Takes a point in screen-space (ScreenRect) and gets its
    /// matching point in local-space (LocalRect).
    /// <para/>
    /// While a unit square of LocalRect will cover the same amount of distance
    /// on-screen as a unit square from ScreenRect, the points themselves will
    /// not necessarily match up. This method performs this exact match up.
    /// </summary>
    public Vector2 ScreenToLocalPoint(Vector2 screenPoint) {
        // The offset subtracted is the parent's screen origin, because screen and local rects
        // differ only by it. For example, with a screen X of 150 and a local X of 50, 100 is
        // subtracted.
        screenPoint.X -= _screenRect.X - _localRect.X;
        screenPoint.Y -= _screenRect.Y - _localRect.Y;
        return screenPoint;
    }

    /// <summary>
    /// Takes a point in local-space (LocalRect) and gets its
    /// matching point in screen-space (ScreenRect).
    /// <para/>
    /// While a unit square of LocalRect will cover the same amount of distance
    /// on-screen as a unit square from ScreenRect, the points themselves will
    /// not necessarily match up. This method performs this exact match up.
    /// </summary>
    public Vector2 LocalToScreenPoint(Vector2 screenPoint) {
        screenPoint.X += _screenRect.X - _localRect.X;
        screenPoint.Y += _screenRect.Y - _localRect.Y;
        return screenPoint;
    }

    /// <summary>
    /// Takes a rect in screen-space (ScreenRect) and gets its
    /// matching rect in local-space (LocalRect).
    /// </summary>
    public Rect ScreenToLocalRect(Rect screenRect) {
        screenRect.X -= _screenRect.X - _localRect.X;
        screenRect.Y -= _screenRect.Y - _localRect.Y;
        return screenRect;
    }

    /// <summary>
    /// Takes a rect in local-space (LocalRect) and gets its
    /// matching rect in screen-space (ScreenRect).
    /// </summary>
    public Rect LocalToScreenRect(Rect screenRect) {
        screenRect.X += _screenRect.X - _localRect.X;
        screenRect.Y += _screenRect.Y - _localRect.Y;
        return screenRect;
    }


    #region IChildWidget implementation

    IWidgetStatus IChildWidget.Status {

        get {
            return this;
        }
    }

    void IChildWidget.SetParent(IWidgetParent parent) {

        if (parent is null) {
            throw new ArgumentNullException(nameof(parent));
        }

        // A widget accepts only one parent; UnsetParent must run before it can be parented again.
        if (this.Parent is not null) {
            throw new InvalidOperationException($"This {nameof(Gui.Widget)} already has a parent.");
        }

        // Parent is still null while Parenting runs and is set by the time Parented runs.
        this.Parenting?.Invoke(this, new ParentEventArgs(parent));

        this.Parent = parent;

        this.Parented?.Invoke(this, new ParentEventArgs(parent));
    }

    void IChildWidget.SetRootRecursive(IGuiRoot root) {
        // RootChanged fires only when the root actually differs.
        if (root != this.Root) {
            this.Root = root;
            this.RootChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    void IChildWidget.UnsetParent() {

        if (this.Parent is null) {
            throw new InvalidOperationException($"This {nameof(Gui.Widget)} has no parent.");
        }

        IWidgetParent prevParent = this.Parent;

        // Parent is still set during Unparenting, so handlers can unlink from it. It is already
        // null during Unparented.
        this.Unparenting?.Invoke(this, new ParentEventArgs(prevParent));

        this.Parent = null;

        this.Unparented?.Invoke(this, new ParentEventArgs(prevParent));
    }

    Graphics.RenderTrees.IRenderTreeNode IChildWidget.GetRenderNode() {
        return _renderNode;
    }

    /// <summary>
    /// Returns true when this widget consumes the mouse, which the parent passes on to later
    /// siblings as alreadyReacted. A widget whose sibling already reacted, or that is inactive, is
    /// treated as not containing the mouse, so it gets MouseLeft instead of MouseStayed.
    /// </summary>
    bool IChildWidget.OnMouseInParent(bool alreadyReacted) {
        bool reaction = false;

        // check whether or not the mouse is within our rect
        // and assign over to MouseEntered or MouseLeft state
        // accordingly

        bool contained = (!alreadyReacted && this.IsActive) ? (this.CustomShapeFunc?.Invoke(this, this.Root.UIMouseLocation) ?? this.ScreenRect.Contains(this.Root.UIMouseLocation)) : false;

        // Only one of entered, stayed or left runs per call. The frame in which the mouse enters
        // does not also raise MouseStayed.
        if (contained != this.IsMouseOver) {

            this.IsMouseOver = contained;

            if (contained) {
                // InputBlockMode.Always makes the widget consume the mouse even if no component
                // reacted.
                reaction = OnMouseEntered() || this.InputBlockMode == InputBlockMode.Always;
            }
            else {
                OnMouseLeft();
            }
        }
        else if (contained) {
            reaction = OnMouseStayed() || this.InputBlockMode == InputBlockMode.Always;
        }

        // Button handlers run only while the mouse is contained. Releases are checked before
        // presses.
        if (contained) {

            // check mouse button releases

            if (_mouseButtonReleasedHandlers is not null) {

                // The handlers are copied into a pooled list before they are invoked. A handler
                // may register or unregister handlers, and doing so on the dictionary during
                // enumeration would throw. The using block returns the list to the pool.
                using (TempList<KeyValuePair<IInputButton, EventHandler<InputButtonEventArgs>>> handlersCopy = TempList<KeyValuePair<IInputButton, EventHandler<InputButtonEventArgs>>>.Alloc()) {
                    handlersCopy.AddRange(_mouseButtonReleasedHandlers);

                    foreach ((IInputButton button, EventHandler<InputButtonEventArgs> handlers) in handlersCopy) {
                        if (button.WasReleased) {
                            handlers(this, new InputButtonEventArgs(button));
                        }
                    }
                }
            }

            // check mouse button presses

            if (_mouseButtonPressedHandlers is not null) {

                using (TempList<KeyValuePair<IInputButton, EventHandler<InputButtonEventArgs>>> handlersCopy = TempList<KeyValuePair<IInputButton, EventHandler<InputButtonEventArgs>>>.Alloc()) {
                    handlersCopy.AddRange(_mouseButtonPressedHandlers);

                    foreach ((IInputButton button, EventHandler<InputButtonEventArgs> handlers) in handlersCopy) {
                        if (button.WasPressed) {
                            handlers(this, new InputButtonEventArgs(button));
                        }
                    }
                }
            }

            // end button checking
        }

        // InputBlockMode.Never overrides everything, so the mouse always passes through to other
        // widgets.
        if (this.InputBlockMode == InputBlockMode.Never) {
            return false;
        }
        return reaction;
    }

    void IChildWidget.OnMouseLeftParent() {
        if (this.IsMouseOver) {
            this.IsMouseOver = false;
            OnMouseLeft();
        }
    }

    void IChildWidget.OnUIScaleChanged(float newScale) {
        // Components adjust first. RefreshRects then re-rounds the anchors against the Root's
        // current UIScale.
        foreach (WidgetComponent component in _components) {
            component.OnUIScaleChanged(newScale);
        }
        this.RefreshRects();
    }

    #endregion


    /// <summary>
    /// Contract method for derived classes to invoke to handle copying settings from another
    /// Widget of the same type.
    /// </summary>
    protected void DoCopySettingsFrom<TBaseWidget>(Action<TBaseWidget>? baseCopySettingsFrom, TBaseWidget sourceWidget, Action doCopy) where TBaseWidget : Widget {
        // Derived classes chain their copies through their base's copy, which re-enters this
        // method. Nested calls only run the copy steps, so RefreshAll, SettingsCopied and
        // OnAfterSettingsCopied run once, at the outermost call.
        if (_isCopyingSettings) {
            baseCopySettingsFrom?.Invoke(sourceWidget);
            doCopy();
            return;
        }
        try {
            _isCopyingSettings = true;
            // The base type's settings are copied before this type's own settings.
            baseCopySettingsFrom?.Invoke(sourceWidget);
            doCopy();
            this.ComponentToggles.RefreshAll();
            this.SettingsCopied?.Invoke(this, new SettingsCopiedEventArgs(sourceWidget, this));
            this.OnAfterSettingsCopied();
        }
        finally {
            // The flag is reset even when a copy step throws, so the next copy is not mistaken for
            // a nested one.
            _isCopyingSettings = false;
        }
    }

    /// <summary>
    /// Event method invoked after CopySettingsFrom is called.
    /// </summary>
    protected virtual void OnAfterSettingsCopied() {
    }

    private bool OnMouseEntered() {
        bool reaction = false;
        for (int i = 0; i < _components.Count; i++) {
            WidgetComponent c = _components[i];
            if (c.IsActive) {
                // The call is placed before the || so that every active component is notified even
                // after one has already reacted. Swapping the operands would let || skip the
                // remaining components.
                reaction = _components[i].OnMouseEntered() || reaction;
            }
        }
        this.MouseEntered?.Invoke(this, EventArgs.Empty);
        return reaction;
    }

    private bool OnMouseStayed() {
        bool reaction = false;
        for (int i = 0; i < _components.Count; i++) {
            WidgetComponent c = _components[i];
            if (c.IsActive) {
                reaction = _components[i].OnMouseStayed() || reaction;
            }
        }
        this.MouseStayed?.Invoke(this, EventArgs.Empty);
        return reaction;
    }

    private void OnMouseLeft() {
        for (int i = 0; i < _components.Count; i++) {
            WidgetComponent c = _components[i];
            if (c.IsActive) {
                _components[i].OnMouseLeft();
            }
        }
        this.MouseLeft?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Re-establishes links for frame-event handlers that were added while the widget had no
    /// parent.
    /// </summary>
    private void OnParented(object? sender, ParentEventArgs e) {

        // link parent's frame events
        if (e_beforeDraw is not null || e_beforeDrawDescendants is not null) {
            this.Parent.FrameEvents.BeforeFrameDrawDescendants += OnParentBeforeFrameDraw;
        }

        if (e_afterDraw is not null || e_afterDrawDescendants is not null) {
            this.Parent.FrameEvents.AfterFrameDrawDescendants += OnParentAfterFrameDraw;
        }

        if (e_beforeInput is not null || e_beforeInputDescendants is not null) {
            this.Parent.FrameEvents.BeforeFrameInputDescendants += OnParentBeforeFrameInput;
        }

        if (e_afterInput is not null || e_afterInputDescendants is not null) {
            this.Parent.FrameEvents.AfterFrameInputDescendants += OnParentAfterFrameInput;
        }

        // sync parent status
        this.Parent.WidgetStatus.Activated += OnParentActivated;
        this.Parent.WidgetStatus.Deactivated += OnParentDeactivated;

        _parentIsActive = this.Parent.WidgetStatus.IsActive;
        if (_parentIsActive && this.SelfActive) {
            // This also runs OnActivated, which starts tracking the parent's screen rect and
            // refreshes the rects.
            Activated?.Invoke(this, EventArgs.Empty);
        }

        this.Parent.WidgetStatus.RenderingActivated += OnParentRenderingActivated;
        this.Parent.WidgetStatus.RenderingDeactivated += OnParentRenderingDeactivated;

        _parentRenderingActive = this.Parent.WidgetStatus.IsRenderingActive;
        if (_parentRenderingActive && this.IsSelfRenderingActive) {
            RenderingActivated?.Invoke(this, EventArgs.Empty);
        }

        this.Parent.WidgetStatus.InputActivated += OnParentInputActivated;
        this.Parent.WidgetStatus.InputDeactivated += OnParentInputDeactivated;

        _parentInputActive = this.Parent.WidgetStatus.IsInputActive;
        if (_parentInputActive && this.SelfInputActive) {
            InputActivated?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Runs while Parent is still set. That matters because Deactivated triggers OnDeactivated,
    /// which unsubscribes from Parent.RectProvider.
    /// </summary>
    private void OnUnparenting(object? sender, ParentEventArgs e) {

        // unlink parent's frame events
        if (e_beforeDraw is not null || e_beforeDrawDescendants is not null) {
            this.Parent.FrameEvents.BeforeFrameDrawDescendants -= OnParentBeforeFrameDraw;
        }

        if (e_afterDraw is not null || e_afterDrawDescendants is not null) {
            this.Parent.FrameEvents.AfterFrameDrawDescendants -= OnParentAfterFrameDraw;
        }

        if (e_beforeInput is not null || e_beforeInputDescendants is not null) {
            this.Parent.FrameEvents.BeforeFrameInputDescendants -= OnParentBeforeFrameInput;
        }

        if (e_afterInput is not null || e_afterInputDescendants is not null) {
            this.Parent.FrameEvents.AfterFrameInputDescendants -= OnParentAfterFrameInput;
        }

        // desync parent status
        this.Parent.WidgetStatus.InputActivated -= OnParentInputActivated;
        this.Parent.WidgetStatus.InputDeactivated -= OnParentInputDeactivated;
        // Input and rendering are torn down first and active state last, which is the reverse of
        // the order used in OnParented.
        if (_parentInputActive) {
            _parentInputActive = false;
            if (this.SelfInputActive) {
                InputDeactivated?.Invoke(this, EventArgs.Empty);
            }
        }

        this.Parent.WidgetStatus.RenderingActivated -= OnParentRenderingActivated;
        this.Parent.WidgetStatus.RenderingDeactivated -= OnParentRenderingDeactivated;
        if (_parentRenderingActive) {
            _parentRenderingActive = false;
            if (this.IsSelfRenderingActive) {
                RenderingDeactivated?.Invoke(this, EventArgs.Empty);
            }
        }

        this.Parent.WidgetStatus.Activated -= OnParentActivated;
        this.Parent.WidgetStatus.Deactivated -= OnParentDeactivated;
        if (_parentIsActive) {
            _parentIsActive = false;
            if (this.SelfActive) {
                Deactivated?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    private void OnParentActivated(object? sender, EventArgs e) {
        // The guard stops a repeated notification from raising Activated twice.
        if (!_parentIsActive) {
            _parentIsActive = true;
            if (this.SelfActive) {
                Activated?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    private void OnParentDeactivated(object? sender, EventArgs e) {
        if (_parentIsActive) {
            _parentIsActive = false;
            if (this.SelfActive) {
                Deactivated?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    private void OnActivated(object? sender, EventArgs e) {
        // Rects follow the parent only while the widget is active. The immediate refresh picks up
        // parent changes that were missed while inactive.
        this.Parent.RectProvider.ScreenRectChanged += this.OnParentScreenRectChanged;
        this.OnParentScreenRectChanged(null, null);
    }

    private void OnDeactivated(object? sender, EventArgs e) {

        // Clears hover state so that a deactivated widget does not stay "mouse over". Components
        // get MouseLeft.
        if (this.IsMouseOver) {
            this.IsMouseOver = false;
            OnMouseLeft();
        }

        this.Parent.RectProvider.ScreenRectChanged -= OnParentScreenRectChanged;
        // Refreshes once more after unsubscribing, so the rects match the parent at the moment of
        // deactivation.
        this.OnParentScreenRectChanged(null, null);
    }

    private void OnParentScreenRectChanged(object? sender, RectEventArgs? e) {
        this.RefreshRects();
    }

    private void OnParentInputActivated(object? sender, EventArgs e) {
        if (!_parentInputActive) {
            _parentInputActive = true;
            if (this.SelfInputActive) {
                InputActivated?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    private void OnParentInputDeactivated(object? sender, EventArgs e) {
        if (_parentInputActive) {
            _parentInputActive = false;
            if (this.SelfInputActive) {
                InputDeactivated?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    private void OnParentRenderingActivated(object? sender, EventArgs e) {
        if (!_parentRenderingActive) {
            _parentRenderingActive = true;
            if (this.IsSelfRenderingActive) {
                RenderingActivated?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    private void OnParentRenderingDeactivated(object? sender, EventArgs e) {
        if (_parentRenderingActive) {
            _parentRenderingActive = false;
            if (this.IsSelfRenderingActive) {
                RenderingDeactivated?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>
    /// This widget's own handlers run before its descendants' handlers, and the sender is always
    /// this widget.
    /// </summary>
    private void OnParentBeforeFrameDraw(object? sender, EventArgs e) {
        this.e_beforeDraw?.Invoke(this, EventArgs.Empty);
        this.e_beforeDrawDescendants?.Invoke(this, EventArgs.Empty);
    }

    private void OnParentAfterFrameDraw(object? sender, EventArgs e) {
        e_afterDraw?.Invoke(this, EventArgs.Empty);
        e_afterDrawDescendants?.Invoke(this, EventArgs.Empty);
    }

    private void OnParentBeforeFrameInput(object? sender, EventArgs e) {
        e_beforeInput?.Invoke(this, EventArgs.Empty);
        e_beforeInputDescendants?.Invoke(this, EventArgs.Empty);
    }

    private void OnParentAfterFrameInput(object? sender, EventArgs e) {
        e_afterInput?.Invoke(this, EventArgs.Empty);
        e_afterInputDescendants?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Recomputes every derived rect from AnchorRect, Rect, the parent's screen rect and the Root's
    /// UI scale, then raises change events. Without a parent the parent rect is Rect.Zero, so the
    /// anchor rects have zero size at the origin and both LocalRect and ScreenRect equal Rect.
    /// </summary>
    private void RefreshRects() {

        // compute new rects
        Rect parentRect = this.Parent?.RectProvider.ScreenRect ?? Rect.Zero;

        // Anchors are fractions of the parent's size, measured from the parent's own origin. For
        // example, a parent 300 wide with AnchorRect X 0.25 and Width 0.5 gives a local anchor at
        // X 75 with width 150.
        _localAnchorRect = new(
                x: parentRect.Width * this.AnchorRect.X,
                y: parentRect.Height * this.AnchorRect.Y,
                width: parentRect.Width * this.AnchorRect.Width,
                height: parentRect.Height * this.AnchorRect.Height
        );

        // apply pixel perfect rounding

        if (this.Root is not null) {
            float scale = this.Root.UIScale;

            // Snaps each anchor value to a whole device pixel and converts it back to UI units.
            // For example, 150.5 at scale 1.5 is 225.75 device pixels, which rounds to 226, which
            // is 150.67 UI units. This step is skipped while there is no Root.
            _localAnchorRect.X = Mathx.Round(_localAnchorRect.X * scale) / scale;
            _localAnchorRect.Y = Mathx.Round(_localAnchorRect.Y * scale) / scale;
            _localAnchorRect.Width = Mathx.Round(_localAnchorRect.Width * scale) / scale;
            _localAnchorRect.Height = Mathx.Round(_localAnchorRect.Height * scale) / scale;
        }

        // The screen anchor is the local anchor shifted by the parent's screen origin. This is why
        // screen and local coordinates always differ by the same offset.
        _screenAnchorRect = new(
                x: parentRect.X + _localAnchorRect.X,
                y: parentRect.Y + _localAnchorRect.Y,
                width: _localAnchorRect.Width,
                height: _localAnchorRect.Height
        );

        Rect prevLocalRect = _localRect;
        // Rect is applied edge by edge on top of the anchor, so its size adds to the anchor's
        // size. For example, an anchor spanning 0 to 100 with Rect edges 10 and 30 gives a local
        // rect spanning 10 to 130.
        _localRect = Rect.FromEdges(
            left: _localAnchorRect.Left + this.Rect.Left,
            top: _localAnchorRect.Top + this.Rect.Top,
            right: _localAnchorRect.Right + this.Rect.Right,
            bottom: _localAnchorRect.Bottom + this.Rect.Bottom
        );

        Rect prevScreenRect = _screenRect;
        _screenRect = Rect.FromEdges(
            left: _screenAnchorRect.Left + this.Rect.Left,
            top: _screenAnchorRect.Top + this.Rect.Top,
            right: _screenAnchorRect.Right + this.Rect.Right,
            bottom: _screenAnchorRect.Bottom + this.Rect.Bottom
        );

        // raise events
        if (this._localRect != prevLocalRect) {
            LocalRectChanged?.Invoke(this, new RectEventArgs(_localRect, prevLocalRect));
            if (prevLocalRect.Location != _localRect.Location) {
                LocalRectLocationChanged?.Invoke(this, new RectEventArgs(_localRect, prevLocalRect));
            }
            if (prevLocalRect.Size != _localRect.Size) {
                this.LocalRectSizeChanged?.Invoke(this, new RectEventArgs(_localRect, prevLocalRect));
            }
        }

        if (this._screenRect != prevScreenRect) {
            this.ScreenRectChanged?.Invoke(this, new RectEventArgs(_screenRect, prevScreenRect));
            if (prevScreenRect.Location != _screenRect.Location) {
                this.ScreenRectLocationChanged?.Invoke(this, new RectEventArgs(_screenRect, prevScreenRect));
            }
            if (prevScreenRect.Size != _screenRect.Size) {
                this.ScreenRectSizeChanged?.Invoke(this, new RectEventArgs(_screenRect, prevScreenRect));
            }
        }
    }

    /// <summary>
    /// Attempts to disable the render node of this Widget.
    /// <para/>
    /// A Widget cannot disable its render node if it is currently
    /// queued to render.
    /// </summary>
    private void AttemptToDisableRenderNode() {
        // Returns when the widget was reactivated before a retry ran, or when rendering is already
        // off.
        if (this.SelfActive || !this.IsSelfRenderingActive) {
            return;
        }

        // While any component asks to keep rendering while inactive, disabling is deferred: a
        // one-shot handler retries just before the next draw, and it keeps re-queuing until no
        // component needs it.
        if (this.ShouldForceWidgetRenderingWhenInactive(false)) {
            this.BeforeFrameDraw += _BeforeNextDraw;
        }
        else {
            this.IsSelfRenderingActive = false;
        }

        void _BeforeNextDraw(object? sender, EventArgs e) {
            // The handler unsubscribes first, so it runs only once per deferral. The retry then
            // goes through the Root's one-time pre-draw callback.
            this.BeforeFrameDraw -= _BeforeNextDraw;
            this.Root.AddOneTimePreDrawCallback((IGuiRoot __) => {
                AttemptToDisableRenderNode();
            }, 800);
        }
    }

    protected bool ShouldForceWidgetRenderingWhenInactive(bool recurseToChainedWidgets) {
        // A single component requesting forced rendering is enough. Chained widgets are checked
        // only when recursion is asked for.
        if (this.Components.Any(c => c.ShouldForceWidgetRenderingWhenInactive())) {
            return true;
        }

        if (recurseToChainedWidgets) {
            foreach (Widget? widget in this.GetChainedWidgets(true)) {
                if (widget.ShouldForceWidgetRenderingWhenInactive(true)) {
                    return true;
                }
            }
        }
        return false;
    }

    bool IChildWidget.ShouldForceWidgetRenderingWhenInactive(bool recurseToChainedWidgets) {
        return this.ShouldForceWidgetRenderingWhenInactive(recurseToChainedWidgets);
    }


    #region public types

    /// <summary>
    /// Manager class that handles a Widget's WidgetComponents collection.
    /// </summary>
    public partial class WidgetComponents : ListBase<WidgetComponent> {

        /// <summary>
        /// Event raised after a WidgetComponent has been added.
        /// </summary>
        public event EventHandler<WidgetComponentEventArgs> Added {
            add {
                _widget._componentAddedEvent += value;
            }
            remove {
                _widget._componentAddedEvent -= value;
            }
        }

        /// <summary>
        /// Event raised after a WidgetComponent has been removed.
        /// </summary>
        public event EventHandler<WidgetComponentEventArgs> Removed {
            add {
                _widget._componentRemovedEvent += value;
            }
            remove {
                _widget._componentRemovedEvent -= value;
            }
        }

        /// <summary>
        /// Gets or sets the WidgetComponent at the specified index.
        /// </summary>
        public override WidgetComponent this[int index] {

            get {
                return _widget._components[index];
            }

            set {
                this.RemoveAt(index);
                this.Insert(index, value);
            }
        }

        /// <summary>
        /// Gets the number of WidgetComponents in this collection.
        /// </summary>
        public override int Count {

            get {
                return _widget._components.Count;
            }
        }

        /// <summary>
        /// Initializes a new WidgetComponents instance.
        /// </summary>
        public WidgetComponents(Widget widget) {
            if (widget is null) {
                throw new ArgumentNullException(nameof(widget));
            }
            _widget = widget;
        }

        /// <summary>
        /// Inserts the specified component at the specified index and attaches it
        /// to the owning widget.
        /// </summary>
        public override void Insert(int index, WidgetComponent component) {

            if (component is null) {
                throw new ArgumentNullException(nameof(component));
            }

            // A component can belong to one widget at a time.
            if (component.Widget is not null) {
                throw new InvalidOperationException($"The specified {nameof(WidgetComponent)} is already attached to a widget.");
            }

            // Attaching runs before the component is in the list. Widget is assigned only after
            // the insert, and Attached and Added run last.
            component.InvokeAttaching(_widget);
            _widget._components.Insert(index, component);
            // Render node children are kept at the same indices as _components. RemoveAt depends
            // on this when it removes by index.
            _widget._renderNode.Insert(index, component._renderNode);
            component._widget = _widget;
            component.InvokeAttached(_widget);

            _widget._componentAddedEvent?.Invoke(_widget, new WidgetComponentEventArgs(component));
        }

        /// <summary>
        /// Removes the WidgetComponent at the specified index.
        /// </summary>
        public override void RemoveAt(int index) {

            WidgetComponent component = _widget._components[index];

            component.InvokeDetaching(_widget);
            // Widget is cleared before the list removal, but Detached still receives the former
            // widget.
            component._widget = null;
            _widget._components.RemoveAt(index);
            _widget._renderNode.RemoveAt(index);
            component.InvokeDetached(_widget);

            _widget._componentRemovedEvent?.Invoke(_widget, new WidgetComponentEventArgs(component));
        }

        /// <summary>
        /// Clears all WidgetComponents from this collection.
        /// </summary>
        public override void Clear() {
            while (this.Count > 0) {
                // Removing from the end avoids shifting the remaining entries and keeps both lists
                // aligned at each step.
                this.RemoveAt(this.Count - 1);
            }
        }

        /// <summary>
        /// Gets an enumerator that iterates over WidgetComponents in this collection.
        /// </summary>
        public override IEnumerator<WidgetComponent> GetEnumerator() {
            return _widget._components.GetEnumerator();
        }

        /// <summary>
        /// Gets the first WidgetComponent of the specified type.
        /// </summary>
        public WidgetComponent Get(Type type) {
            if (type is null) {
                throw new ArgumentNullException(nameof(type));
            }
            // First throws InvalidOperationException when no component matches. TryGet returns
            // false instead.
            return _widget._components.First(type.IsInstanceOfType);
        }

        /// <summary>
        /// Gets the first WidgetComponent of the specified type.
        /// </summary>
        public T Get<T>() where T : WidgetComponent {
            // Matches derived types too, so the first assignable component wins.
            return (T)_widget._components.First(c => c is T);
        }

        /// <summary>
        /// Gets all of the WidgetComponents in this collectio that are of the specified type.
        /// </summary>
        public IEnumerable<WidgetComponent> GetAll(Type type) {
            if (type is null) {
                throw new ArgumentNullException(nameof(type));
            }
            return _widget._components.Where(type.IsInstanceOfType);
        }

        /// <summary>
        /// Gets all of the WidgetComponents in this collection that are of the specified type.
        /// </summary>
        public IEnumerable<T> GetAll<T>() where T : WidgetComponent {
            return _widget._components.OfType<T>();
        }

        /// <summary>
        /// Attempts to get he first WidgetComponent of the specified type within
        /// this collection.
        /// </summary>
        public bool TryGet(Type type, out WidgetComponent? component) {
            component = _widget._components.FirstOrDefault(type.IsInstanceOfType);
            return component is not null;
        }

        /// <summary>
        /// Attempts to get he first WidgetComponent of the specified type within
        /// this collection.
        /// </summary>
        public bool TryGet<T>(out T? component) where T : WidgetComponent {
            component = (T?)_widget._components.FirstOrDefault(c => c is T);
            return component is not null;
        }

        /// <summary>
        /// Returns true if this collection has any WidgetComponents of the
        /// specified type.
        /// </summary>
        public bool Has(Type type) {
            if (type is null) {
                throw new ArgumentNullException(nameof(type));
            }
            return _widget._components.Exists(type.IsInstanceOfType);
        }

        /// <summary>
        /// Returns true if this collection has any WidgetComponents of the
        /// specified type.
        /// </summary>
        public bool Has<T>() where T : WidgetComponent {
            return _widget._components.Exists(c => c is T);
        }
    }

    /// <summary>
    /// Casts Widget's render node's settings into a
    /// WidgetComponent-friendly API.
    /// </summary>
    public partial class WidgetRenderSettings {

        /// <summary>
        /// Gets or sets the screen rect this widget and its descendants are clipped to when drawn,
        /// or null for none.
        /// </summary>
        public Rect? Clipper {
            get => _widget._renderNode.Clipper;
            set => _widget._renderNode.Clipper = value;
        }

        /// <summary>
        /// Gets the transform this widget is drawn with (offset, scale and rotation about its
        /// anchor).
        /// </summary>
        public Graphics.Matrix TransformMatrix => _widget._renderNode.Transform;

        /// <summary>
        /// Gets the translation / offset to apply to this Widget when rendering.
        /// </summary>
        public Vector2 LocationOffset {

            get {
                return p_locationOffset;
            }
            internal set {

                if (value != p_locationOffset) {
                    p_locationOffset = value;
                    SetNeedsRefreshTransform();
                }
            }
        }

        /// <summary>
        /// Gets or sets the scale factor of this Widget when rendering.
        /// </summary>
        public Vector2 ScaleFactor {

            get {
                return p_scaleFactor;
            }
            set {

                if (value != p_scaleFactor) {
                    p_scaleFactor = value;
                    SetNeedsRefreshTransform();
                }
            }
        }

        /// <summary>
        /// Gets the rotation to apply to this Widget when rendering.
        /// </summary>
        public Angle Rotation {

            get {
                return p_rotation;
            }
            internal set {

                if (value != Rotation) {
                    p_rotation = value;
                    SetNeedsRefreshTransform();
                }
            }
        }

        /// <summary>
        /// Gets or sets the anchor in the widget by which location, rotation, and
        /// scale will be applied.
        /// </summary>
        public Vector2 TransformAnchor {

            get {
                return p_transformAnchor;
            }
            set {

                if (value != p_transformAnchor) {
                    p_transformAnchor = value;
                    SetNeedsRefreshTransform();
                }
            }
        }

        /// <summary>
        /// Gets or sets a color that will be used to scale over the drawn contents of this Widget
        /// when rendering.
        /// </summary>
        public Graphics.Color ColorScale {

            get {
                return _widget._renderNode.ColorScale;
            }

            // Color scale and performance mode write straight to the render node and need no
            // transform refresh.
            set {
                _widget._renderNode.ColorScale = value;
            }
        }

        /// <summary>
        /// Gets or sets the performance mode with which to queue and render this Widget.
        /// </summary>
        public Graphics.RenderTrees.RenderPerformanceMode PerformanceMode {

            get {
                return _widget._renderNode.PerformanceMode;
            }
            set {
                _widget._renderNode.PerformanceMode = value;
            }
        }

        /// <summary>
        /// Initializes a new WidgetRenderSettings instance.
        /// </summary>
        public WidgetRenderSettings(Widget widget) {

            // Defaults are scale one and an anchor at the widget's centre.
            p_scaleFactor = Vector2.One;
            p_transformAnchor = new Vector2(0.5f, 0.5f);

            if (widget is null) {
                throw new ArgumentNullException(nameof(widget));
            }

            _widget = widget;
            _widget.ScreenRectChanged += OnWidgetScreenRectChanged;
            _widget.RootChanged += OnWidgetRootChanged;
        }



        public void CopySettingsFrom(WidgetRenderSettings other) {
            if (other is null) {
                throw new ArgumentNullException(nameof(other));
            }

            this.LocationOffset = other.LocationOffset;
            this.ScaleFactor = other.ScaleFactor;
            this.Rotation = other.Rotation;
            this.TransformAnchor = other.TransformAnchor;
            this.ColorScale = other.ColorScale;
            this.PerformanceMode = other.PerformanceMode;
        }



        /// <summary>
        /// The transform depends on the widget's screen rect, so any rect change marks it for
        /// refresh.
        /// </summary>
        private void OnWidgetScreenRectChanged(object? sender, RectEventArgs? e) {
            this.SetNeedsRefreshTransform();
        }

        private void OnWidgetRootChanged(object? sender, EventArgs? e) {
            // Covers a refresh that was requested while there was no Root to queue it on.
            if (_needsRefreshTransform) {
                _widget.Root?.AddOneTimePreDrawCallback(RefreshRenderNodeTransform, 600);
            }
        }

        /// <summary>
        /// Queues a RefreshTransform call on the owning Widget's Root to occur before the next call to Draw.
        /// <para/>
        /// This ideally need only occur when values related to the transformation have changed.
        /// </summary>
        private void SetNeedsRefreshTransform() {
            // Repeated changes within a frame queue only one refresh. Without a Root nothing is
            // queued, but the flag stays set until a Root arrives.
            if (!_needsRefreshTransform) {
                _needsRefreshTransform = true;
                _widget.Root?.AddOneTimePreDrawCallback(RefreshRenderNodeTransform, 600);
            }
        }
    }

    #endregion
}
