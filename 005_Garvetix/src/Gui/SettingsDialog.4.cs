/*
 * Two nested groups of a partial settings dialog. CameraSettings copies camera movement, zoom,
 * behavior and minimap values out of Settings into private fields as each instance is built, so
 * edits act on those copies. It also holds fixed lists of enum values that can be offered as
 * choices. DesignerSettings.ApplySettings goes the other way and writes its own fields back into
 * Settings, one assignment per setting.
 */
using Halfling.Gui.Dialogs;
using System.Collections.Generic;

namespace Garvetix.Gui
{
    partial class SettingsDialog : DialogBase
    {
        private partial class CameraSettings : SettingsGroup
        {
            // Camera Movement
            private EdgePanMode _edgePanMode = Settings.EdgePanMode;
            private float _edgePanSpeed = Settings.EdgePanSpeed;
            private float _keyPanSpeed = Settings.KeyboardPanSpeed;
            private float _keyZoomSpeed = Settings.KeyboardZoomSpeed;
            /// <summary>
            /// KeyboardRotSpeed is explicitly cast, so the copy kept for editing is a float
            /// whatever numeric type the setting itself has.
            /// </summary>
            private float _keyRotSpeed = (float)Settings.KeyboardRotSpeed;

            // Camera Zoom
            private bool _enableMouseWheelZoom = Settings.EnableMouseWheelZoom;
            private float _wheelZoomSpeed = Settings.MouseWheelZoomSpeed;
            private bool _invertWheelZoom = Settings.InvertMouseWheelZoom;
            private bool _wheelZoomAtCursor = Settings.MouseWheelZoomAtCursor;

            // Camera Behavior
            private bool _directControlViewFollowsCursor = Settings.DirectControlViewFollowsCursor;
            private bool _directControlAutoZoom = Settings.DirectControlAutoZoomView;
            private bool _directControlAutoRotate = Settings.DirectControlAutoRotateView;
            private bool _autoTrack = Settings.AutoTrackOnScreenShips;
            private bool _stickyFocus = Settings.StickyFocus;
            private bool _showMidpointFocusWidget = Settings.ShowMidpointFocusWidget;

            // Miniview/Minimap
            private bool _rotateMinimap = Settings.RotateMinimap;
            private MiniviewCombatMode _miniviewCombatMode = Settings.MiniviewInCombatMode;
            private MiniviewNonCombatMode _miniviewNonCombatMode = Settings.MiniviewNotInCombatMode;
            private bool _miniviewLockRotation = Settings.MiniviewLockRotation;

            /// <summary>
            /// The constructor is empty because all of the work is in the field initializers. They
            /// run on each construction, so a new instance captures whatever the Settings values
            /// are at that moment.
            /// </summary>
            public CameraSettings()
            {
            }

            /// <summary>
            /// These choice lists are static readonly, so every instance shares them. Only the
            /// references are fixed; the List contents themselves could still be changed.
            /// </summary>
            private static readonly List<EdgePanMode>
                SELECTABLE_EDGE_PAN_MODES = new List<EdgePanMode>() { EdgePanMode.None, EdgePanMode.Analog, EdgePanMode.EightWay };
            /// <summary>
            /// The combat list has four entries: DontShow, ShowPlayer, ShowEnemy and Auto.
            /// </summary>
            private static readonly List<MiniviewCombatMode>
                SELECTABLE_MINIVIEW_COMBAT_MODES = new List<MiniviewCombatMode>() { MiniviewCombatMode.DontShow, MiniviewCombatMode.ShowPlayer, MiniviewCombatMode.ShowEnemy, MiniviewCombatMode.Auto };
            /// <summary>
            /// Unlike the combat list, the non-combat list has no ShowEnemy entry, so it holds
            /// three values.
            /// </summary>
            private static readonly List<MiniviewNonCombatMode>
                SELECTABLE_MINIVIEW_NON_COMBAT_MODES = new List<MiniviewNonCombatMode>() { MiniviewNonCombatMode.DontShow, MiniviewNonCombatMode.ShowPlayer, MiniviewNonCombatMode.Auto };
        }
        private partial class DesignerSettings : SettingsGroup
        {
            /// <summary>
            /// Overwrites each listed Settings member with the matching field, with no checks or
            /// conversions, so every value is written exactly as it stands.
            /// </summary>
            public override void ApplySettings()
            {
                Settings.BuildAutoFocus = _buildAutoFocus;
                Settings.BuildAutoRotate = _buildAutoRotate;
                Settings.BuildAutoInteriors = _buildAutoInteriors;
                Settings.BuildAllowOverwrite = _buildAllowOverwrite;
                Settings.GrabLeavesCorridors = _grabLeavesCorridors;
                Settings.BuildAutoDoors = _buildAutoDoors;
                Settings.BuildEnforceCrewAccess = _buildEnforceCrewAccess;

                Settings.AutoHireCrew = _autoHireCrew;
                Settings.BlueprintAutoPause = _blueprintAutoPause;
                Settings.ShowInvalidBlueprints = _showInvalidBlueprints;
                Settings.ShowAutoRemovedParts = _showAutoRemovedParts;

                Settings.PartToolTipsDefaultToStats = _partToolTipsDefaultToStats;
                // DefaultBuildTool and RowsOfParts are assigned here along with the tooltip flag.
                Settings.DefaultBuildTool = _defaultBuildTool;
                Settings.RowsOfParts = _rowsOfParts;

                Settings.PaintAutoFocus = _paintAutoFocus;
                Settings.PaintAutoRotate = _paintAutoRotate;
                Settings.PaintAllowOverwrite = _paintAllowOverwrite;
                Settings.ShowAutoRemovedDecals = _showAutoRemovedDecals;
                Settings.DefaultDecalTool = _defaultDecalTool;

                // The crew and repair groups write their focus and rotate flags in the same
                // pattern as the build and paint groups.
                Settings.CrewAutoFocus = _crewAutoFocus;
                Settings.CrewAutoRotate = _crewAutoRotate;

                Settings.RepairAutoFocus = _repairAutoFocus;
                Settings.RepairAutoRotate = _repairAutoRotate;
                Settings.RepairAutoDoors = _repairAutoDoors;
            }
        }
    }
}
