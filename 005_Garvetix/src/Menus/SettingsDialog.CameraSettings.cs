/*
 * Copies the camera group's pending values into the global Settings when the dialog applies its
 * changes; nothing here reads the widgets directly.
 */
using Garvetix.Localization;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Components.Text;
using Halfling.Windows;

namespace Garvetix.Menus
{
	partial class SettingsDialog
	{
		private partial class CameraSettings : SettingsGroup
		{
			public override void ApplySettings() {
				Settings.EdgePanMode = this._edgePanMode;
				Settings.EdgePanSpeed = this._edgePanSpeed;
				Settings.KeyboardPanSpeed = this._keyPanSpeed;
				Settings.KeyboardZoomSpeed = this._keyZoomSpeed;
				// The cast turns the stored keyboard rotation speed into the Angle type that
				// Settings holds, so the field and the setting need not share a type.
				Settings.KeyboardRotSpeed = (Angle) this._keyRotSpeed;
				Settings.MouseWheelZoomSpeed = this._wheelZoomSpeed;
				Settings.InvertMouseWheelZoom = this._invertWheelZoom;
				Settings.MouseWheelZoomAtCursor = this._wheelZoomAtCursor;
				Settings.StickyFocus = this._stickyFocus;
				Settings.MiniviewInCombatMode = this._miniviewCombatMode;
				Settings.MiniviewNotInCombatMode = this._miniviewNonCombatMode;
				Settings.MiniviewLockRotation = this._miniviewLockRotation;
			}
		}
	}
}
