/*
 * Hosts a 2D scene viewport inside a widget through an attached controller component, and exposes
 * the controller's viewport as its own property. Construction attaches the controller, bound to
 * the widget's nine-slice, and then optionally copies settings from another instance. The
 * parameterless and viewport-only constructors take those settings from a shared default that is
 * created lazily.
 */
using System;

using Halfling.Gui.Components.Scene;

namespace Halfling.Gui
{
    [Serialization.SerializeContent(Explicit = true)]
    public partial class SceneViewport : StaticWidget
    {
        public static SceneViewport Default
        {
            get
            {
                if (p_default == null)
                {
                    // Passing a null copy source avoids reading Default inside its own
                    // construction, which would recurse.
                    p_default = new SceneViewport(null, null);
                    p_default.CopySettingsFrom(StaticWidget.Default);
                }
                return p_default;
            }
            set
            {
                // Assigning null makes the next read build a fresh default from
                // StaticWidget.Default.
                p_default = value;
            }
        }

        public Scene.Dim2.Viewport Viewport
        {
            get => ViewportController.Viewport;
            set => ViewportController.Viewport = value;
        }

        public SceneViewport(Scene.Dim2.Viewport viewport, SceneViewport copySettingsFrom)
            : base(null)
        {
            // Internal components
            ViewportController = new WidgetSceneViewportController(viewport, NineSlice);
            // The controller must exist before any settings copy, because the copy reaches into
            // both controllers.
            Components.Add(ViewportController);

            // Copy renderable settings
            if (copySettingsFrom != null)
            {
                CopySettingsFrom(copySettingsFrom);
            }
        }

        public SceneViewport(Scene.Dim2.Viewport viewport)
            : this(viewport, Default)
        {

        }

        public SceneViewport(SceneViewport copySettingsFrom)
            : this(null, copySettingsFrom)
        {

        }

        public SceneViewport()
            : this(null, Default)
        {

        }

        public void CopySettingsFrom(SceneViewport other)
        {
            if (other == null) { throw new ArgumentNullException("other"); }
            DoCopySettingsFrom(base.CopySettingsFrom, other, () =>
            {
                // The controller's settings travel in the callback, alongside the base widget's
                // copy.
                ViewportController.CopySettingsFrom(other.ViewportController);
            });
        }
    }
}
