using Halfling.Gui.Components.Rects;
using Halfling.Scene2D;
using System;

namespace Halfling.Gui.Components.Scene;

/// <summary>
/// Shows a scene viewport over a widget: the viewport's screen area follows the widget's screen
/// rect, the viewport draws its scene before the widgets of each frame are drawn, and, with
/// EnableViewportInput, it hands the mouse to the scene while the widget accepts input.
/// </summary>
public class WidgetSceneViewportController : WidgetComponent {

    private readonly Widget _areaWidget;
    private SceneViewport? p_viewport;

    /// <summary>
    /// Gets or sets the viewport shown; null shows nothing.
    /// </summary>
    public SceneViewport? Viewport {
        get => p_viewport;
        set {
            p_viewport = value;
            RefreshViewportRect();
        }
    }

    /// <summary>
    /// Gets or sets whether the scene gets the mouse input each frame.
    /// </summary>
    public bool EnableViewportInput { get; set; } = true;

    /// <summary>
    /// Shows <paramref name="viewport"/> over <paramref name="areaWidget"/> (usually the widget the
    /// controller is added to).
    /// </summary>
    public WidgetSceneViewportController(SceneViewport? viewport, Widget areaWidget) {
        _areaWidget = areaWidget ?? throw new ArgumentNullException(nameof(areaWidget));
        _areaWidget.ScreenRectChanged += OnAreaScreenRectChanged;
        Viewport = viewport;
    }

    public void CopySettingsFrom(WidgetSceneViewportController other) {
        if (other is null) throw new ArgumentNullException(nameof(other));
        base.CopySettingsFrom(other);
        EnableViewportInput = other.EnableViewportInput;
    }

    protected override void OnComponentActivated() {
        Widget!.BeforeFrameDraw += OnBeforeFrameDraw;
        Widget.BeforeFrameInput += OnBeforeFrameInput;
        RefreshViewportRect();
    }

    protected override void OnComponentDeactivated() {
        Widget!.BeforeFrameDraw -= OnBeforeFrameDraw;
        Widget.BeforeFrameInput -= OnBeforeFrameInput;
    }

    private void OnAreaScreenRectChanged(object? sender, RectEventArgs e) {
        RefreshViewportRect();
    }

    private void RefreshViewportRect() {
        if (p_viewport != null) {
            p_viewport.ScreenRect = _areaWidget.ScreenRect;
        }
    }

    private void OnBeforeFrameDraw(object? sender, EventArgs e) {
        if (Widget != null && Widget.IsRenderingActive) {
            p_viewport?.Draw();
        }
    }

    private void OnBeforeFrameInput(object? sender, EventArgs e) {
        if (EnableViewportInput && Widget != null && Widget.IsInputActive) {
            p_viewport?.Input();
        }
    }
}
