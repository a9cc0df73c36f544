/*
 * Displays a scene through a viewport held by a controller component bound to the widget's
 * NineSlice. Constructors without an explicit template copy settings from the lazily built
 * Default. CopySettingsFrom copies the base settings and then the controller's settings.
 */
using Halfling.Gui.Components.Scene;
using Halfling.Scene2D;
using Halfling.Serialization;

namespace Halfling.Gui
{
	[SerializeContent(Explicit = true)]
	public partial class SceneViewport : StaticWidget
	{
		/// <summary>
		/// Default is built with a null template, so building it does not read Default again. It
		/// takes its settings from StaticWidget.Default instead.
		/// </summary>
		public static SceneViewport Default { get { if (p_default == null) {p_default = new SceneViewport(null, null); p_default.CopySettingsFrom(StaticWidget.Default); } return p_default; } set { p_default = value; } }

		public Viewport Viewport { get { return ViewportController.Viewport; } set { ViewportController.Viewport = value; } }

		public SceneViewport(Viewport viewport, SceneViewport copySettingsFrom) : base((StaticWidget)null)
		{
			// The controller must exist before CopySettingsFrom runs below, because that call
			// copies into ViewportController.
			ViewportController = new WidgetSceneViewportController(viewport, NineSlice);
			Components.Add(ViewportController);

			if (copySettingsFrom != null)
				CopySettingsFrom(copySettingsFrom);
		}

		public SceneViewport(Viewport viewport) : this(viewport, Default) { }

		public SceneViewport(SceneViewport copySettingsFrom) : this(null, copySettingsFrom) { }

		public SceneViewport() : this(null, Default) {}

		public void CopySettingsFrom(SceneViewport other)
		{
			if (other == null)
				throw new System.ArgumentNullException(nameof(other));

			DoCopySettingsFrom(base.CopySettingsFrom, other, () => {
				ViewportController.CopySettingsFrom(other.ViewportController);
			});
		}
	}
}
