using Halfling.Gui;
using Halfling.Gui.Components.Scene;

namespace Halfling.Scene2D
{
    /// <summary>
    /// A widget that shows a <see cref="SceneViewport"/> in its area: its viewport controller keeps
    /// the viewport's screen area on the widget, draws the scene there and hands it input.
    /// </summary>
    public class SceneViewportWidget : StaticWidget
    {
        public SceneViewportWidget(SceneViewport viewport)
            : base(null)
        {
            ViewportController = new WidgetSceneViewportController(viewport, this);
            Components.Add(ViewportController);
        }

        public WidgetSceneViewportController ViewportController { get; }

        public SceneViewport Viewport
        {
            get => ViewportController.Viewport;
            set => ViewportController.Viewport = value;
        }
    }
}
