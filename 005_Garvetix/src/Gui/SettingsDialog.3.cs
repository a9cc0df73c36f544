/*
 * Holds camera, mouse-wheel, direct-control and minimap choices for the settings dialog's camera
 * group in private fields, and writes them into the global Settings when ApplySettings is called.
 */
using Halfling.Gui;
using Halfling.Gui.Menus;
using Halfling.Gui.Dialogs;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Localization;

namespace Garvetix.Gui
{
	partial class SettingsDialog		:	DialogBase
	{
		#region SettingsGroups

		partial class CameraSettings		:	SettingsGroup
		{
			/// <summary>
			/// Each field backs one Settings property, and some names differ: _keyPanSpeed feeds
			/// KeyboardPanSpeed, and _autoTrack feeds AutoTrackOnScreenShips.
			/// </summary>
			EdgePanMode _edgePanMode;
			float _edgePanSpeed;
			float _keyPanSpeed;
			float _keyZoomSpeed;
			float _keyRotSpeed;
			bool _enableMouseWheelZoom;
			float _wheelZoomSpeed;
			bool _invertWheelZoom;
			bool _wheelZoomAtCursor;
			bool _directControlViewFollowsCursor;
			bool _directControlAutoZoom;
			bool _directControlAutoRotate;
			bool _autoTrack;
			bool _stickyFocus;
			bool _showMidpointFocusWidget;
			bool _rotateMinimap;
			/// <summary>
			/// Combat and non-combat miniview modes are separate enums, so each state keeps its own
			/// choice.
			/// </summary>
			MiniviewCombatMode _miniviewCombatMode;
			MiniviewNonCombatMode _miniviewNonCombatMode;
			bool _miniviewLockRotation;

			/// <summary>
			/// Copies all nineteen fields straight across, unchanged apart from the rotation-speed
			/// cast, so any range limits depend on the Settings setters.
			/// </summary>
			public override void ApplySettings()
			{
				Settings.EdgePanMode = _edgePanMode;
				Settings.EdgePanSpeed = _edgePanSpeed;
				Settings.KeyboardPanSpeed = _keyPanSpeed;
				Settings.KeyboardZoomSpeed = _keyZoomSpeed;
				// Only this value is stored as a float and becomes an Angle through an explicit
				// cast here.
				Settings.KeyboardRotSpeed = (Angle)_keyRotSpeed;
				Settings.EnableMouseWheelZoom = _enableMouseWheelZoom;
				Settings.MouseWheelZoomSpeed = _wheelZoomSpeed;
				Settings.InvertMouseWheelZoom = _invertWheelZoom;
				Settings.MouseWheelZoomAtCursor = _wheelZoomAtCursor;
				Settings.DirectControlViewFollowsCursor = _directControlViewFollowsCursor;
				Settings.DirectControlAutoZoomView = _directControlAutoZoom;
				Settings.DirectControlAutoRotateView = _directControlAutoRotate;
				Settings.AutoTrackOnScreenShips = _autoTrack;
				Settings.StickyFocus = _stickyFocus;
				Settings.ShowMidpointFocusWidget = _showMidpointFocusWidget;
				Settings.RotateMinimap = _rotateMinimap;
				Settings.MiniviewInCombatMode = _miniviewCombatMode;
				Settings.MiniviewNotInCombatMode = _miniviewNonCombatMode;
				Settings.MiniviewLockRotation = _miniviewLockRotation;
			}
		}

		#endregion
	}
}
