using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.RenderTrees;
using Halfling.Gui.Components;
using Halfling.Gui.Components.Animation;
using Halfling.Gui.Components.AutoSizing;
using Halfling.Gui.Components.Hierarchy;
using Halfling.Gui.Components.Input;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Toggles;
using Halfling.Gui.Components.ToolTips;
using Halfling.Gui.Components.Triggers;
using Halfling.Input;
using Halfling.Serialization;
using System;
using System.Collections.Generic;


#nullable enable


namespace Halfling.Gui;


public partial class Widget : IRectProvider {

    private static Widget? p_default;

    private string? p_name;
    private Rect p_anchorRect;
    private Rect p_rect;
    private bool p_selfActive;
    private bool p_selfInputActive;
    private bool p_hasIdentityTransform;
    private DockMode p_dockMode;
    private bool p_ignoreInLayout;

    private Rect _screenRect;
    private Rect _localRect;
    private Rect _screenAnchorRect;
    private Rect _localAnchorRect;

    private bool _parentIsActive;
    private bool _parentInputActive;
    private bool _parentRenderingActive;

    private readonly List<WidgetComponent> _components;
    private readonly InternalNode _renderNode;

    private Dictionary<IInputButton, EventHandler<InputButtonEventArgs>>? _mouseButtonPressedHandlers;
    private Dictionary<IInputButton, EventHandler<InputButtonEventArgs>>? _mouseButtonReleasedHandlers;

    private bool _isCopyingSettings;

    private EventHandler<WidgetComponentEventArgs>? _componentAddedEvent;
    private EventHandler<WidgetComponentEventArgs>? _componentRemovedEvent;


    /// <summary>
    /// Gets the parent this Widget is linked to, or null.
    /// </summary>
    public IWidgetParent? Parent { get; private set; }

    /// <summary>
    /// Gets the GUI root this Widget was last placed under, or null.
    /// </summary>
    public IGuiRoot? Root { get; private set; }

    /// <summary>
    /// Gets this Widget's components, in drawing order.
    /// </summary>
    public WidgetComponents Components { get; }

    /// <summary>
    /// Gets the toggles that drive the active state of this Widget's components (and of
    /// other widgets) from conditions such as the input state.
    /// </summary>
    public ActiveStateToggleCollection ComponentToggles { get; }

    /// <summary>
    /// Gets the settings applied to this Widget's render node.
    /// </summary>
    public WidgetRenderSettings RenderSettings { get; }

    /// <summary>
    /// Gets the component that tweens this Widget's render settings.
    /// </summary>
    public WidgetAnimator Animator { get; }

    /// <summary>
    /// Gets the triggers attached to this Widget.
    /// </summary>
    public WidgetTriggerManager Triggers { get; }

    /// <summary>
    /// Gets the component that provides this Widget's tooltip text.
    /// </summary>
    public WidgetToolTips ToolTips { get; }

    /// <summary>
    /// Gets the component that sizes this Widget to its desired size.
    /// </summary>
    public WidgetAutoSizeController AutoSize { get; }

    /// <summary>
    /// Gets or sets how this Widget passes the mouse on to the widgets behind it.
    /// </summary>
    [Serialize(Optional = true)]
    public InputBlockMode InputBlockMode { get; set; }

    /// <summary>
    /// Gets or sets a hit test used in place of the screen rect: given this Widget and the UI
    /// mouse location, it returns whether the mouse is over the Widget.
    /// </summary>
    public Func<Widget, Vector2, bool>? CustomShapeFunc { get; set; }

    /// <summary>
    /// Gets or sets the display that shows tooltips of this Widget and its children.
    /// </summary>
    public IToolTipDisplay? ToolTipDisplay { get; set; }

    /// <summary>
    /// Gets a value indicating whether the mouse is over this Widget and not taken by a widget in
    /// front of it.
    /// </summary>
    public bool IsMouseOver { get; private set; }

    /// <summary>
    /// Gets or sets data the owner attaches to this Widget.
    /// </summary>
    public object? UserData { get; set; }

    /// <summary>
    /// Gets the per-frame events this Widget raises for its descendants.
    /// </summary>
    internal IFrameEvents FrameEvents => this;


    public partial class WidgetComponents {

        private readonly Widget _widget;
    }


    public partial class WidgetRenderSettings {

        private readonly Widget _widget;
        private Vector2 p_locationOffset;
        private Vector2 p_scaleFactor;
        private Angle p_rotation;
        private Vector2 p_transformAnchor;
        private bool _needsRefreshTransform;

        /// <summary>
        /// Rebuilds the render node's transform: the widget is scaled and rotated about its
        /// TransformAnchor point (0 to 1 within its screen rect), then moved by LocationOffset.
        /// </summary>
        private void RefreshRenderNodeTransform(IGuiRoot root) {
            _needsRefreshTransform = false;

            bool identity = p_locationOffset == Vector2.Zero && p_scaleFactor == Vector2.One && p_rotation == Angle.Zero;
            _widget.HasIdentityTransform = identity;

            if (identity) {
                _widget._renderNode.Transform = Matrix.Identity;
                return;
            }

            Rect rect = _widget.ScreenRect;
            Vector2 anchor = new Vector2(rect.X + rect.Width * p_transformAnchor.X, rect.Y + rect.Height * p_transformAnchor.Y);

            // The right-most factor applies first: about the anchor, scale, then rotate, then move
            // back and by the offset.
            _widget._renderNode.Transform =
                Matrix.Translation(anchor + p_locationOffset) *
                Matrix.RotationZ(p_rotation.ToRadians()) *
                Matrix.Scaling(p_scaleFactor.X, p_scaleFactor.Y) *
                Matrix.Translation(-anchor);
        }
    }
}
