using Halfling.Application;
using Halfling.Async;
using Halfling.Audio;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.RenderTrees;
using Halfling.Gui.Components.Hierarchy;
using Halfling.Gui.Components.Input;
using Halfling.Windows;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.ToolTips;
using Halfling.Serialization;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Halfling.Gui;

/// <summary>
/// An AppState that hosts a widget tree. RootWidget fills the UI space, which is the window's size
/// divided by GlobalUIScale; drop targets float above it. Each frame, input runs the deferred
/// callbacks (layout, auto-size), passes the mouse through the tree front to back and raises the
/// frame events; draw runs the pre-draw callbacks and renders the tree.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public class GuiRoot<TRoot> : AppState, IGuiRoot, IChildRaiseable, IWidgetStatus, IFrameEvents, ICursorRequester
    where TRoot : Widget {

    /// <summary>
    /// Gets or sets how many window pixels one UI unit covers, for every root.
    /// </summary>
    public static float GlobalUIScale {
        get => GuiRootGlobals.UIScale;
        set => GuiRootGlobals.UIScale = value;
    }

    /// <summary>
    /// Gets or sets a color every root's BackgroundColor is scaled by.
    /// </summary>
    public static Color GlobalBackgroundColorScale {
        get => GuiRootGlobals.BackgroundColorScale;
        set => GuiRootGlobals.BackgroundColorScale = value;
    }

    /// <summary>
    /// Gets or sets the audio group GUI sounds play in when their component names none.
    /// </summary>
    public static AudioGroup? GlobalDefaultAudioGroup {
        get => GuiRootGlobals.DefaultAudioGroup;
        set => GuiRootGlobals.DefaultAudioGroup = value;
    }

    public event EventHandler<EventArgs>? OutputRetrievable;

    /// <summary>
    /// Raised each input frame after the mouse has passed through the tree (and
    /// <see cref="Reacted"/> is known), together with the widgets' own AfterFrameInput handlers.
    /// </summary>
    public event EventHandler<EventArgs>? AfterFrameInput {
        add => e_afterFrameInput += value;
        remove => e_afterFrameInput -= value;
    }

    /// <summary>
    /// Raised each input frame after the deferred callbacks and before the mouse passes through the
    /// tree, together with the widgets' own BeforeFrameInput handlers.
    /// </summary>
    public event EventHandler<EventArgs>? BeforeFrameInput {
        add => e_beforeFrameInput += value;
        remove => e_beforeFrameInput -= value;
    }

    event EventHandler<EventArgs>? IWidgetStatus.Activated { add { } remove { } }
    event EventHandler<EventArgs>? IWidgetStatus.Deactivated { add { } remove { } }
    event EventHandler<EventArgs>? IWidgetStatus.InputActivated { add { } remove { } }
    event EventHandler<EventArgs>? IWidgetStatus.InputDeactivated { add { } remove { } }
    event EventHandler<EventArgs>? IWidgetStatus.RenderingActivated { add { } remove { } }
    event EventHandler<EventArgs>? IWidgetStatus.RenderingDeactivated { add { } remove { } }

    private event EventHandler<EventArgs>? e_beforeFrameDraw;
    private event EventHandler<EventArgs>? e_afterFrameDraw;
    private event EventHandler<EventArgs>? e_beforeFrameInput;
    private event EventHandler<EventArgs>? e_afterFrameInput;

    private readonly SimpleRectProvider _rectProvider;
    private readonly UntilIntTaskQueue _inputTasks = new UntilIntTaskQueue();
    private readonly UntilIntTaskQueue _drawTasks = new UntilIntTaskQueue();
    private readonly RenderTreeRoot _renderTree = new RenderTreeRoot();
    private readonly List<Widget> _dropTargets = new();
    private readonly PriorityQueue<Action<IGuiRoot>, (int, long)> _preDrawCallbacks = new();
    private readonly PriorityQueue<Action<IGuiRoot>, (int, long)> _preInputOrDrawCallbacks = new();
    private long _callbackCounter;
    private float _appliedUIScale;
    private Cursor? _requestedCursor;
    private TRoot? p_rootWidget;

    /// <summary>
    /// Gets or sets the widget that fills the UI space. Assigning one links it to this root.
    /// </summary>
    public TRoot RootWidget {
        get => p_rootWidget!;
        set {
            if (value != p_rootWidget) {
                if (p_rootWidget is not null) {
                    ((IChildWidget)p_rootWidget).UnsetParent();
                    _renderTree.Remove(((IChildWidget)p_rootWidget).GetRenderNode());
                }
                p_rootWidget = value;
                if (p_rootWidget is not null) {
                    ((IChildWidget)p_rootWidget).SetParent(this);
                    _renderTree.Insert(0, ((IChildWidget)p_rootWidget).GetRenderNode());
                    ((IChildWidget)p_rootWidget).SetRootRecursive(this);
                }
            }
        }
    }

    /// <summary>
    /// Gets or sets whether the screen is cleared to BackgroundColor before drawing.
    /// </summary>
    [Serialize(Optional = true)]
    public bool AutoClear { get; set; }

    /// <summary>
    /// Gets or sets the color drawn behind the widgets (when AutoClear) and whose alpha tells
    /// dialogs whether the states behind them show through.
    /// </summary>
    [Serialize(Optional = true)]
    public Color BackgroundColor { get; set; } = Color.Zero;

    /// <summary>
    /// Gets or sets whether the states below keep updating while this one is on top.
    /// </summary>
    [Serialize(Optional = true)]
    public bool UpdateParent { get; set; }

    /// <summary>
    /// Gets the rect of the UI space.
    /// </summary>
    public IRectProvider ScaledBoundsProvider => _rectProvider;

    /// <summary>
    /// Gets or sets the display that shows the tooltips of the widgets that name none.
    /// </summary>
    public IToolTipDisplay? ToolTipDisplay { get; set; }

    public IRectProvider RectProvider => _rectProvider;

    /// <summary>
    /// Gets whether a widget took the mouse in the last input frame, so what lies behind the
    /// tree (a game world) should leave it alone.
    /// </summary>
    public bool Reacted { get; private set; }

    public float UIScale => GlobalUIScale;

    public Vector2 UIMouseLocation => TransformToUI(App.Mouse.Location);

    public GuiRoot(TRoot? rootWidget, bool autoClear = false) {
        _rectProvider = new SimpleRectProvider(Rect.Zero, this);
        _appliedUIScale = GlobalUIScale;
        RefreshScreenRect();
        AutoClear = autoClear;

        if (rootWidget is not null) {
            RootWidget = rootWidget;
        }
    }

    public Vector2 TransformToUI(Vector2 windowPoint) {
        return windowPoint / UIScale;
    }

    public Rect TransformToUI(Rect windowRect) {
        return new Rect(windowRect.X / UIScale, windowRect.Y / UIScale, windowRect.Width / UIScale, windowRect.Height / UIScale);
    }

    public Vector2 TransformToPixels(Vector2 uiPoint) {
        return uiPoint * UIScale;
    }

    public Rect TransformToPixels(Rect uiRect) {
        return new Rect(uiRect.X * UIScale, uiRect.Y * UIScale, uiRect.Width * UIScale, uiRect.Height * UIScale);
    }

    public Matrix PixelToUIMatrix => Matrix.Scaling(1f / UIScale, 1f / UIScale);

    /// <summary>
    /// Gets or sets the audio group for widget sounds that name none.
    /// </summary>
    public AudioGroup? DefaultAudioGroup { get; set; }

    public void AddOneTimePreDrawCallback(Action<IGuiRoot> callback, int priority = 0) {
        if (callback is null) throw new ArgumentNullException(nameof(callback));
        _preDrawCallbacks.Enqueue(callback, (priority, _callbackCounter++));
    }

    public void AddOneTimePreInputOrDrawCallback(Action<IGuiRoot> callback, int priority = 0) {
        if (callback is null) throw new ArgumentNullException(nameof(callback));
        _preInputOrDrawCallbacks.Enqueue(callback, (priority, _callbackCounter++));
    }

    public void AddDropTarget(Widget widget) {
        if (widget is null) throw new ArgumentNullException(nameof(widget));
        if (_dropTargets.Contains(widget)) {
            return;
        }
        ((IChildWidget)widget).SetParent(this);
        _dropTargets.Add(widget);
        _renderTree.Add(((IChildWidget)widget).GetRenderNode());
        ((IChildWidget)widget).SetRootRecursive(this);
    }

    public void RemoveDropTarget(Widget widget) {
        if (_dropTargets.Remove(widget)) {
            ((IChildWidget)widget).UnsetParent();
            _renderTree.Remove(((IChildWidget)widget).GetRenderNode());
        }
    }

    /// <summary>
    /// Adds a child to the root widget.
    /// </summary>
    public void AddChild(Widget child) {
        if (RootWidget is LayoutBox<Widget, Widget> box) {
            box.AddChild(child);
        }
        else {
            throw new InvalidOperationException($"The root widget ({RootWidget?.GetType().Name ?? "null"}) takes no children.");
        }
    }

    /// <summary>
    /// Runs one input frame for the tree: the deferred callbacks, the frame events and the mouse,
    /// front (drop targets, last added first) to back.
    /// </summary>
    public virtual void Input() {
        _inputTasks.Value++;
        RefreshScreenRect();
        RunCallbacks(_preInputOrDrawCallbacks);

        e_beforeFrameInput?.Invoke(this, EventArgs.Empty);

        _requestedCursor = null;
        bool reacted = false;
        for (int i = _dropTargets.Count - 1; i >= 0; i--) {
            reacted = ((IChildWidget)_dropTargets[i]).OnMouseInParent(reacted) || reacted;
        }
        if (p_rootWidget is not null) {
            reacted = ((IChildWidget)p_rootWidget).OnMouseInParent(reacted) || reacted;
        }
        Reacted = reacted;

        // The state shows the cursor a widget asked for, or the director's default.
        SetStateCursor(_requestedCursor);

        e_afterFrameInput?.Invoke(this, EventArgs.Empty);
        OutputRetrievable?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Sleeps the async task (without blocking) until <paramref name="count"/> more input frames of
    /// this root have started; only a root on the director's stack that takes input gets them.
    /// </summary>
    public Task UntilInput(int count = 1) {
        return _inputTasks.UntilDelta(count);
    }

    /// <summary>
    /// Sleeps the async task (without blocking) until this root has finished drawing
    /// <paramref name="count"/> more frames.
    /// </summary>
    public Task UntilAfterDraw(int count = 1) {
        return _drawTasks.UntilDelta(count);
    }

    void ICursorRequester.RequestCursor(Cursor cursor) {
        _requestedCursor = cursor;
    }

    /// <summary>
    /// Draws the tree: runs the pending callbacks, then renders the widgets.
    /// </summary>
    public virtual void Draw() {
        RefreshScreenRect();
        RunCallbacks(_preInputOrDrawCallbacks);
        RunCallbacks(_preDrawCallbacks);

        e_beforeFrameDraw?.Invoke(this, EventArgs.Empty);

        if (App.Graphics is not null) {
            if (AutoClear) {
                Color c = BackgroundColor * GlobalBackgroundColorScale;
                App.Graphics.Clear(c);
            }
            using (App.Graphics.PushTransform(Matrix.Scaling(UIScale, UIScale))) {
                _renderTree.Draw(App.Graphics);
            }
        }

        e_afterFrameDraw?.Invoke(this, EventArgs.Empty);
        _drawTasks.Value++;
    }

    protected override void Input(Action inputParent) {
        Input();
    }

    protected override void Draw(Action drawParent) {
        Draw();
    }

    /// <summary>
    /// Runs callbacks in ascending priority until none are left, including those added meanwhile.
    /// </summary>
    private void RunCallbacks(PriorityQueue<Action<IGuiRoot>, (int, long)> queue) {
        while (queue.TryDequeue(out Action<IGuiRoot>? callback, out _)) {
            callback(this);
        }
    }

    private void RefreshScreenRect() {
        if (App.Window is not null) {
            IntVector2 size = App.Window.Size;
            _rectProvider.ScreenRect = new Rect(0, 0, size.X / UIScale, size.Y / UIScale);
        }

        if (_appliedUIScale != GlobalUIScale) {
            _appliedUIScale = GlobalUIScale;
            if (p_rootWidget is not null) {
                ((IChildWidget)p_rootWidget).OnUIScaleChanged(_appliedUIScale);
            }
            foreach (Widget widget in _dropTargets.ToArray()) {
                ((IChildWidget)widget).OnUIScaleChanged(_appliedUIScale);
            }
        }
    }

    /// <summary>
    /// Moves a drop target to the front of the others.
    /// </summary>
    void IChildRaiseable.RaiseToFront(Widget child) {
        int index = _dropTargets.IndexOf(child);
        if (index >= 0 && index != _dropTargets.Count - 1) {
            IRenderTreeNode node = ((IChildWidget)child).GetRenderNode();
            _dropTargets.RemoveAt(index);
            _dropTargets.Add(child);
            _renderTree.Remove(node);
            _renderTree.Add(node);
        }
    }

    #region IWidgetParent

    IFrameEvents IWidgetParent.FrameEvents => this;

    IWidgetStatus IWidgetParent.WidgetStatus => this;

    Widget? IWidgetParent.Widget => null;

    bool IWidgetStatus.IsActive => true;

    bool IWidgetStatus.IsInputActive => true;

    bool IWidgetStatus.IsRenderingActive => true;

    event EventHandler<EventArgs>? IFrameEvents.BeforeFrameDrawDescendants {
        add => e_beforeFrameDraw += value;
        remove => e_beforeFrameDraw -= value;
    }

    event EventHandler<EventArgs>? IFrameEvents.AfterFrameDrawDescendants {
        add => e_afterFrameDraw += value;
        remove => e_afterFrameDraw -= value;
    }

    event EventHandler<EventArgs>? IFrameEvents.BeforeFrameInputDescendants {
        add => e_beforeFrameInput += value;
        remove => e_beforeFrameInput -= value;
    }

    event EventHandler<EventArgs>? IFrameEvents.AfterFrameInputDescendants {
        add => e_afterFrameInput += value;
        remove => e_afterFrameInput -= value;
    }

    #endregion
}
