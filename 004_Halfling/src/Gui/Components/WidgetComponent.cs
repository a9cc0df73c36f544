using Halfling.Geometry;
using Halfling.Graphics.RenderTrees;
using Halfling.Gui.Components.Toggles;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Halfling.Gui.Components;

/// <summary>
/// A part of a Widget: its graphics, its input handling, its children. A component belongs to one
/// widget at a time (Widget.Components) and owns a render node that the widget keeps at the same
/// index as the component.
/// <para/>
/// A component is active when its widget is active and its own SelfActive is true.
/// </summary>
public abstract class WidgetComponent : IActiveStateToggled {

    /// <summary>
    /// Occurs when the component becomes fully active (its widget is active and SelfActive is true).
    /// </summary>
    public event EventHandler<EventArgs>? Activated;

    /// <summary>
    /// Occurs when the component stops being fully active.
    /// </summary>
    public event EventHandler<EventArgs>? Deactivated;

    /// <summary>
    /// Occurs when SelfActive is toggled on.
    /// </summary>
    public event EventHandler<EventArgs>? SelfActivated;

    /// <summary>
    /// Occurs when SelfActive is toggled off.
    /// </summary>
    public event EventHandler<EventArgs>? SelfDeactivated;

    internal Widget? _widget;

    /// <summary>
    /// The node under which this component places what it draws. The owning widget inserts it into
    /// its own render node.
    /// </summary>
    protected internal readonly InternalNode _renderNode;

    private bool _selfActive;
    private bool _isActive;
    private bool _detaching;
    private List<PendingCallback>? _pendingCallbacks;

    /// <summary>
    /// Gets the Widget this component is attached to, or null.
    /// </summary>
    public Widget? Widget => _widget;

    /// <summary>
    /// Gets a value indicating whether this component is attached to an active widget and is
    /// itself SelfActive.
    /// </summary>
    public bool IsActive => _isActive;

    /// <summary>
    /// Gets or sets whether this component is active by itself.
    /// </summary>
    public bool SelfActive {
        get => _selfActive;
        set {
            if (value != _selfActive) {
                _selfActive = value;
                _renderNode.IsEnabled = value;

                if (value) {
                    SelfActivated?.Invoke(this, EventArgs.Empty);
                }
                else {
                    SelfDeactivated?.Invoke(this, EventArgs.Empty);
                }
                RefreshIsActive();
            }
        }
    }

    bool IActiveStateToggled.Active {
        get => SelfActive;
        set => SelfActive = value;
    }

    protected WidgetComponent() {
        _selfActive = true;
        _renderNode = new InternalNode() { Name = GetType().Name + "._renderNode" };
    }

    /// <summary>
    /// Copies SelfActive from another component.
    /// </summary>
    public void CopySettingsFrom(WidgetComponent other) {
        if (other is null) throw new ArgumentNullException(nameof(other));
        SelfActive = other.SelfActive;
    }

    /// <summary>
    /// Gets the widgets that this component chains to its widget (children, pop-ups...).
    /// </summary>
    public virtual IEnumerable<Widget> GetChainedWidgets() {
        return Enumerable.Empty<Widget>();
    }

    /// <summary>
    /// Gets the widgets this component holds that lie under the given UI point. Components without
    /// widgets of their own return none.
    /// </summary>
    public virtual IEnumerable<Widget> GetWidgetsUnderPoint(Vector2 uiPoint, bool inputActiveOnly, bool frontOccludesBack, Predicate<Widget>? condition) {
        return Enumerable.Empty<Widget>();
    }

    #region widget notifications

    /// <summary>
    /// Called when the mouse enters the widget. Returns true when the component reacts to it, which
    /// makes the widget consume the mouse.
    /// </summary>
    protected internal virtual bool OnMouseEntered() {
        return false;
    }

    /// <summary>
    /// Called each input frame while the mouse stays over the widget. Returns true when the
    /// component reacts to it.
    /// </summary>
    protected internal virtual bool OnMouseStayed() {
        return false;
    }

    /// <summary>
    /// Called when the mouse leaves the widget, or the widget stops being hovered.
    /// </summary>
    protected internal virtual void OnMouseLeft() {
    }

    /// <summary>
    /// Called when the root's UI scale changes.
    /// </summary>
    protected internal virtual void OnUIScaleChanged(float newScale) {
    }

    /// <summary>
    /// Returns true while this component needs its widget to keep rendering although the widget
    /// has been deactivated (a fade-out, for example).
    /// </summary>
    protected internal virtual bool ShouldForceWidgetRenderingWhenInactive() {
        return false;
    }

    /// <summary>
    /// Called after the component has been attached to a widget.
    /// </summary>
    protected virtual void OnComponentAttached(Widget widget) {
    }

    /// <summary>
    /// Called when the component is being detached from a widget, after it has been deactivated;
    /// Widget is still set.
    /// </summary>
    protected virtual void OnComponentDetached(Widget widget) {
    }

    /// <summary>
    /// Called when the component becomes fully active.
    /// </summary>
    protected virtual void OnComponentActivated() {
    }

    /// <summary>
    /// Called when the component stops being fully active.
    /// </summary>
    protected virtual void OnComponentDeactivated() {
    }

    #endregion

    #region callbacks

    /// <summary>
    /// Runs the callback once before the root's next draw. When onlyIfActive is set, the call waits
    /// for as long as the component is inactive. Without a root the call waits for one.
    /// </summary>
    protected void AddOneTimePreGuiDrawCallback(Action callback, bool onlyIfActive, int priority) {
        AddPendingCallback(new PendingCallback(callback, onlyIfActive, priority, false));
    }

    /// <summary>
    /// Runs the callback once before the root's next input or draw, whichever comes first. When
    /// onlyIfActive is set, the call waits for as long as the component is inactive. Without a
    /// root the call waits for one.
    /// </summary>
    protected void AddOneTimePreGuiInputOrDrawCallback(Action callback, bool onlyIfActive, int priority) {
        AddPendingCallback(new PendingCallback(callback, onlyIfActive, priority, true));
    }

    private void AddPendingCallback(PendingCallback callback) {
        IGuiRoot? root = _widget?.Root;
        if (root is not null && (!callback.OnlyIfActive || _isActive)) {
            Schedule(root, callback);
        }
        else {
            (_pendingCallbacks ??= new List<PendingCallback>()).Add(callback);
        }
    }

    private void Schedule(IGuiRoot root, PendingCallback callback) {
        Action<IGuiRoot> run = _ => {
            // The component may have been deactivated or moved since it was queued; such a call
            // waits again rather than running out of place.
            if ((callback.OnlyIfActive && !_isActive) || _widget?.Root is null) {
                (_pendingCallbacks ??= new List<PendingCallback>()).Add(callback);
                return;
            }
            callback.Callback();
        };

        if (callback.InputOrDraw) {
            root.AddOneTimePreInputOrDrawCallback(run, callback.Priority);
        }
        else {
            root.AddOneTimePreDrawCallback(run, callback.Priority);
        }
    }

    private void FlushPendingCallbacks() {
        IGuiRoot? root = _widget?.Root;
        if (_pendingCallbacks is null || root is null) {
            return;
        }

        List<PendingCallback> pending = _pendingCallbacks;
        _pendingCallbacks = null;
        foreach (PendingCallback callback in pending) {
            if (!callback.OnlyIfActive || _isActive) {
                Schedule(root, callback);
            }
            else {
                (_pendingCallbacks ??= new List<PendingCallback>()).Add(callback);
            }
        }
    }

    private readonly record struct PendingCallback(Action Callback, bool OnlyIfActive, int Priority, bool InputOrDraw);

    #endregion

    #region attaching

    internal void InvokeAttaching(Widget widget) {
    }

    internal void InvokeAttached(Widget widget) {
        widget.Activated += OnWidgetActiveChanged;
        widget.Deactivated += OnWidgetActiveChanged;
        widget.RootChanged += OnWidgetRootChanged;
        OnComponentAttached(widget);
        RefreshIsActive();
        FlushPendingCallbacks();
    }

    /// <summary>
    /// Runs while Widget is still set, so the component deactivates and detaches with its widget at
    /// hand.
    /// </summary>
    internal void InvokeDetaching(Widget widget) {
        widget.Activated -= OnWidgetActiveChanged;
        widget.Deactivated -= OnWidgetActiveChanged;
        widget.RootChanged -= OnWidgetRootChanged;
        _detaching = true;
        RefreshIsActive();
        OnComponentDetached(widget);
    }

    internal void InvokeDetached(Widget widget) {
        _detaching = false;
    }

    private void OnWidgetActiveChanged(object? sender, EventArgs e) {
        RefreshIsActive();
    }

    private void OnWidgetRootChanged(object? sender, EventArgs e) {
        FlushPendingCallbacks();
    }

    private void RefreshIsActive() {
        bool active = _selfActive && !_detaching && _widget is not null && _widget.IsActive;
        if (active != _isActive) {
            _isActive = active;
            if (active) {
                OnComponentActivated();
                Activated?.Invoke(this, EventArgs.Empty);
                FlushPendingCallbacks();
            }
            else {
                OnComponentDeactivated();
                Deactivated?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    #endregion
}
