using Halfling.Geometry;
using Halfling.Graphics;
using System;

namespace Halfling.Gui.Components.DragAndDrop;

/// <summary>
/// Lets its widget be dragged: pressing the interaction button on the widget and moving the
/// mouse a few units starts a drag carrying Data; DragWidget follows the cursor meanwhile, and
/// releasing the button over a target that accepts the drag drops it there.
/// </summary>
public class WidgetDragAndDropSource : WidgetComponent {

    /// <summary>
    /// How far, in UI units, the mouse moves with the button held before a drag starts.
    /// </summary>
    private const float DragThreshold = 4f;

    private bool _pressed;
    private Vector2 _pressLocation;
    private bool _dragging;
    private Vector2 _dragWidgetOffset;
    private Color _colorBeforeDrag;
    private IGuiRoot? _dragRoot;

    /// <summary>
    /// Gets the source whose drag is in progress, or null.
    /// </summary>
    internal static WidgetDragAndDropSource? CurrentDrag { get; private set; }

    /// <summary>
    /// Gets or sets the data a drop hands to the target.
    /// </summary>
    public object? Data { get; set; }

    /// <summary>
    /// Gets or sets the widget shown at the cursor while dragging (its Location is its offset from
    /// the cursor); null for none.
    /// </summary>
    public Widget? DragWidget { get; set; }

    /// <summary>
    /// Gets or sets the color the source widget is tinted with while it is dragged; null leaves it
    /// as it is.
    /// </summary>
    public Color? ColorScaleWhileDragging { get; set; }

    public WidgetDragAndDropSource(object? data) {
        Data = data;
    }

    protected override void OnComponentActivated() {
        Widget!.BeforeFrameInput += OnBeforeFrameInput;
    }

    protected override void OnComponentDeactivated() {
        Widget!.BeforeFrameInput -= OnBeforeFrameInput;
        _pressed = false;
        EndDrag(null);
    }

    private void OnBeforeFrameInput(object? sender, EventArgs e) {
        Widget? widget = Widget;
        IGuiRoot? root = widget?.Root;
        if (widget == null || root == null) {
            return;
        }
        var button = Halfling.Gui.Widget.GlobalDefaultInteractionButton;
        Vector2 mouse = root.UIMouseLocation;

        if (!_dragging) {
            if (button.WasPressed && widget.IsMouseOver && widget.IsInputActive) {
                _pressed = true;
                _pressLocation = mouse;
            }
            else if (_pressed && button.IsDown && (mouse - _pressLocation).Length > DragThreshold) {
                StartDrag(root, mouse);
            }
            else if (!button.IsDown) {
                _pressed = false;
            }
        }

        if (_dragging) {
            if (button.IsDown) {
                MoveDrag(mouse);
            }
            else {
                _pressed = false;
                EndDrag(mouse);
            }
        }
    }

    private void StartDrag(IGuiRoot root, Vector2 mouse) {
        if (CurrentDrag != null) {
            return;
        }
        _dragging = true;
        _dragRoot = root;
        CurrentDrag = this;
        if (ColorScaleWhileDragging is Color color) {
            _colorBeforeDrag = Widget!.RenderSettings.ColorScale;
            Widget.RenderSettings.ColorScale = color;
        }
        if (DragWidget != null) {
            _dragWidgetOffset = DragWidget.Location;
            root.AddDropTarget(DragWidget);
            DragWidget.SelfInputActive = false;
        }
        MoveDrag(mouse);
    }

    private void MoveDrag(Vector2 mouse) {
        if (DragWidget != null) {
            DragWidget.ScreenRect = new Rect(mouse + _dragWidgetOffset, DragWidget.ScreenRect.Size);
        }
        foreach (var target in WidgetDragAndDropTarget.s_activeTargets.ToArray()) {
            target.RefreshState(Widget, Data, mouse);
        }
    }

    /// <summary>
    /// Ends the drag; with a mouse location, drops on the innermost accepting target under it.
    /// </summary>
    private void EndDrag(Vector2? dropAt) {
        if (!_dragging) {
            return;
        }
        _dragging = false;
        CurrentDrag = null;
        Widget source = Widget!;
        if (ColorScaleWhileDragging != null) {
            source.RenderSettings.ColorScale = _colorBeforeDrag;
        }
        if (DragWidget != null) {
            DragWidget.Location = _dragWidgetOffset;
            _dragRoot?.RemoveDropTarget(DragWidget);
        }
        _dragRoot = null;

        WidgetDragAndDropTarget? dropTarget = null;
        if (dropAt is Vector2 point) {
            float bestArea = float.MaxValue;
            foreach (var target in WidgetDragAndDropTarget.s_activeTargets) {
                Rect rect = target.Widget!.ScreenRect;
                if (rect.Contains(point) && target.Accepts(source, Data) && rect.Width * rect.Height < bestArea) {
                    bestArea = rect.Width * rect.Height;
                    dropTarget = target;
                }
            }
        }
        foreach (var target in WidgetDragAndDropTarget.s_activeTargets.ToArray()) {
            target.RefreshState(null, null, default);
        }
        dropTarget?.Receive(source, Data);
    }
}
