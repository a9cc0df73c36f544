/*
 * Presents the camera options as an editable settings page and keeps the user's edits apart from
 * the live Settings values until they are committed. Each option starts as a private copy read
 * from Settings when the tab object is constructed. CreateSettingsGui builds drop lists, sliders
 * and toggles seeded from those copies, and their change events write back into the copies only.
 * HasChanges compares each copy with the current Settings value, and ApplySettings pushes all
 * copies into Settings in one pass. Some controls are shown or hidden depending on another
 * control's state, but their values are still kept and applied while hidden.
 */
using System;
using System.Collections.Generic;
using Halfling.Gui;
using Halfling.Gui.Components.DataBinding;
using Garvetix.Localization;

namespace Garvetix.Gui.SettingsConfig
{
    /// <summary>
    /// Holds one pending field per camera option; widgets edit only those fields, so Settings stay
    /// unchanged while the user is editing and change only when ApplySettings runs.
    /// </summary>
    class CameraSettingsTab : SettingsTab
    {
        /// <summary>
        /// Pending copies are captured by field initializers when the instance is constructed, not
        /// when the GUI is built, so the widgets show the values Settings had at construction time.
        /// </summary>
        private EdgePanMode _edgePanMode = Settings.EdgePanMode;
        private float       _edgePanSpeed = Settings.EdgePanSpeed;
        private float       _keyPanSpeed = Settings.KeyboardPanSpeed;
        private float       _keyZoomSpeed = Settings.KeyboardZoomSpeed;
        /// <summary>
        /// KeyboardRotSpeed is an Angle and is converted to float here so a ScrollBar can edit it.
        /// HasChanges and ApplySettings cast it back to Angle, so this float uses the same unit as
        /// that conversion, which is also the unit of the slider bounds built from
        /// Angle.FromDegrees.
        /// </summary>
        private float       _keyRotSpeed = (float)Settings.KeyboardRotSpeed; 
        private bool        _enableMouseWheelZoom = Settings.EnableMouseWheelZoom;
        private float       _wheelZoomSpeed = Settings.MouseWheelZoomSpeed;
        private bool        _invertWheelZoom = Settings.InvertMouseWheelZoom;
        private bool        _wheelZoomAtCursor = Settings.MouseWheelZoomAtCursor;
        private bool        _directControlViewFollowsCursor = Settings.DirectControlViewFollowsCursor;
        private bool        _directControlAutoZoom = Settings.DirectControlAutoZoomView;
        private bool        _directControlAutoRotate = Settings.DirectControlAutoRotateView;
        private bool        _autoTrack = Settings.AutoTrackOnScreenShips;
        private bool        _stickyFocus = Settings.StickyFocus;
        private bool        _showMidpointFocusWidget = Settings.ShowMidpointFocusWidget;
        private bool        _rotateMinimap = Settings.RotateMinimap;
        /// <summary>
        /// The two miniview modes are separate enums with different option lists; the non-combat
        /// list offered below has no ShowEnemy entry.
        /// </summary>
        private MiniviewCombatMode     _miniviewCombatMode = Settings.MiniviewInCombatMode;
        private MiniviewNonCombatMode  _miniviewNonCombatMode = Settings.MiniviewNotInCombatMode;
        private bool        _miniviewLockRotation = Settings.MiniviewLockRotation;

        /// <summary>
        /// Fixed order of entries in the edge-pan drop list. BindToData creates one ListItem per
        /// entry in this order, and a stored mode missing from this list cannot be shown as
        /// selected, which triggers the Analog fallback when the GUI is built.
        /// </summary>
        private static readonly List<EdgePanMode> SELECTABLE_EDGE_PAN_MODES = new List<EdgePanMode>
        {
            EdgePanMode.None,
            EdgePanMode.Analog,
            EdgePanMode.EightWay,
        };

        /// <summary>
        /// Each entry here needs a case in the item factory in CreateSettingsGui, whose default
        /// branch throws ArgumentOutOfRangeException while the drop list is being bound.
        /// </summary>
        private static readonly List<MiniviewCombatMode> SELECTABLE_MINIVIEW_COMBAT_MODES =
            new List<MiniviewCombatMode>
            {
                MiniviewCombatMode.DontShow,
                MiniviewCombatMode.ShowPlayer,
                MiniviewCombatMode.ShowEnemy,
                MiniviewCombatMode.Auto,
            };

        /// <summary>
        /// Same contract as the combat list: entries are bound in this order, and each needs a
        /// matching case in its factory, or building the page throws.
        /// </summary>
        private static readonly List<MiniviewNonCombatMode> SELECTABLE_MINIVIEW_NON_COMBAT_MODES =
            new List<MiniviewNonCombatMode>
            {
                MiniviewNonCombatMode.DontShow,
                MiniviewNonCombatMode.ShowPlayer,
                MiniviewNonCombatMode.Auto,
            };

        /// <summary>
        /// Returns true as soon as any pending field differs from its Settings value; the || chain
        /// short-circuits, so later comparisons are skipped after the first difference. Floats are
        /// compared with Equals, which is exact and has no tolerance, so moving a slider away and
        /// back counts as no change only if it lands on exactly the original value.
        /// </summary>
        public override bool HasChanges()
        {
            return
                Settings.EdgePanMode != _edgePanMode                                    ||
                !Settings.EdgePanSpeed.Equals(_edgePanSpeed)                            ||
                !Settings.KeyboardPanSpeed.Equals(_keyPanSpeed)                         ||
                !Settings.KeyboardZoomSpeed.Equals(_keyZoomSpeed)                       ||
                Settings.KeyboardRotSpeed != (Halfling.Geometry.Angle)_keyRotSpeed      ||
                Settings.EnableMouseWheelZoom != _enableMouseWheelZoom                  ||
                !Settings.MouseWheelZoomSpeed.Equals(_wheelZoomSpeed)                   ||
                Settings.InvertMouseWheelZoom != _invertWheelZoom                       ||
                Settings.MouseWheelZoomAtCursor != _wheelZoomAtCursor                   ||
                Settings.DirectControlViewFollowsCursor != _directControlViewFollowsCursor||
                Settings.DirectControlAutoZoomView != _directControlAutoZoom            ||
                Settings.DirectControlAutoRotateView != _directControlAutoRotate        ||
                Settings.AutoTrackOnScreenShips != _autoTrack                           ||
                Settings.StickyFocus != _stickyFocus                                    ||
                Settings.ShowMidpointFocusWidget != _showMidpointFocusWidget            ||
                Settings.RotateMinimap != _rotateMinimap                                ||
                Settings.MiniviewInCombatMode != _miniviewCombatMode                    ||
                Settings.MiniviewNotInCombatMode != _miniviewNonCombatMode              ||
                Settings.MiniviewLockRotation != _miniviewLockRotation;
        }

        /// <summary>
        /// Writes every pending field into Settings, including values whose controls are currently
        /// hidden, such as the wheel-zoom speed while wheel zoom is off. Afterwards HasChanges
        /// returns false, provided Settings give back the values exactly as they were stored.
        /// </summary>
        public override void ApplySettings()
        {
            Settings.EdgePanMode = _edgePanMode;
            Settings.EdgePanSpeed = _edgePanSpeed;
            Settings.KeyboardPanSpeed = _keyPanSpeed;
            Settings.KeyboardZoomSpeed = _keyZoomSpeed;
            // Uses the same Angle conversion as HasChanges; if the two differ, the tab could
            // report changes right after applying them.
            Settings.KeyboardRotSpeed = (Halfling.Geometry.Angle)_keyRotSpeed;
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

        /// <summary>
        /// Builds six category boxes on the page in this order: pan, zoom, focus, direct control,
        /// minimap and miniview. Each control is initialised from a pending field, and its change
        /// handler writes only that field. Dependent controls subscribe to their parent control's
        /// event and switch SelfActive, so they hide and show as the parent changes.
        /// </summary>
        public override void CreateSettingsGui(ScrollBox page)
        {
            // Each box returned by CreateCategoryBox receives the controls that follow, up to the
            // next CreateCategoryBox call.
            var panSettingsBox = CreateCategoryBox(page, Localization.Strings.KeyString("Settings/Camera/PanLbl"));

            var edgePanMode = new DropList();
            edgePanMode.ToolTips.TextProvider = Localization.Strings.KeyString("Settings/Camera/EdgePanTip");
            // BindToData calls the factory once per mode in SELECTABLE_EDGE_PAN_MODES and returns
            // a binding that maps each mode to its ListItem and back. The selection, visibility
            // and change handlers below all go through this binding.
            var edgePanModeBinding = edgePanMode.ListBox.Children.BindToData(SELECTABLE_EDGE_PAN_MODES, mode =>
            {
                var button = new ListItem();
                switch(mode)
                {
                    case EdgePanMode.None:
                        button.TextProvider = Localization.Strings.KeyString("Settings/Camera/EdgePanNone");
                        button.ToolTips.TextProvider = Localization.Strings.KeyString("Settings/Camera/EdgePanNoneTip");
                        break;
                    case EdgePanMode.Analog:
                        button.TextProvider = Localization.Strings.KeyString("Settings/Camera/EdgePanAnalog");
                        button.ToolTips.TextProvider = Localization.Strings.KeyString("Settings/Camera/EdgePanAnalogTip");
                        break;
                    case EdgePanMode.EightWay:
                        button.TextProvider = Localization.Strings.KeyString("Settings/Camera/EdgePanEightWay");
                        button.ToolTips.TextProvider = Localization.Strings.KeyString("Settings/Camera/EdgePanEightWayTip");
                        break;
                }

                return button;
            });
            // Preselects the widget for the stored mode if the list has one, and falls back to
            // Analog otherwise. The selection handler is attached only after this assignment, so
            // this initial selection does not write _edgePanMode; after a fallback the field still
            // holds the unlisted mode until the user picks one.
            edgePanMode.SelectedWidget = edgePanModeBinding.HasWidgetForData(_edgePanMode)
                ? edgePanModeBinding.GetWidgetForData(Settings.EdgePanMode)
                : edgePanModeBinding.GetWidgetForData(EdgePanMode.Analog);
            panSettingsBox.AddChild(UITools.WrapInLabeledBox(edgePanMode, Localization.Strings.KeyString("Settings/Camera/EdgePan"), 40, 32));
            // Reads the mode back through the binding from whichever ListItem is now selected,
            // rather than from the event arguments.
            edgePanMode.ListBox.SelectionManager.WidgetSelected += (a, b) =>
            {
                _edgePanMode = edgePanModeBinding.GetDataForWidget(edgePanMode.SelectedWidget);
            };

            var edgePanSpeed = new ScrollBar(ScrollBar.Direction.Horizontal);
            edgePanSpeed.ToolTips.TextProvider = Localization.Strings.KeyString("Settings/Camera/EdgePanSpeedTip");
            // The slider runs from 10 to 100 in the units of Settings.EdgePanSpeed; its starting
            // value comes from the pending field, not from Settings.
            edgePanSpeed.MinValue = 10;
            edgePanSpeed.MaxValue = 100;
            edgePanSpeed.Value = _edgePanSpeed;
            // Gives the paddle a fixed 28-pixel size instead of one sized by the range; every
            // slider on this page uses the same setting.
            edgePanSpeed.Paddle.RectController.PaddleSizeMode = PaddleSizeMode.Pixels;
            edgePanSpeed.Paddle.RectController.PaddlePixelSize = 28;
            var edgePanSpeedBox = UITools.WrapInLabeledBox(edgePanSpeed, Localization.Strings.KeyString("Settings/Camera/EdgePanSpeed"), 50, 32);
            panSettingsBox.AddChild(edgePanSpeedBox);
            // The edge-pan speed row is hidden when the selected mode is None and shown for Analog
            // or EightWay. It reads the selected widget, so after a fallback to Analog the row
            // starts visible.
            edgePanSpeedBox.SelfActive = edgePanModeBinding.GetDataForWidget(edgePanMode.SelectedWidget) != EdgePanMode.None;
            // A second subscriber on the same WidgetSelected event, separate from the one that
            // updates _edgePanMode; both read the same SelectedWidget, so their order does not
            // matter.
            edgePanMode.ListBox.SelectionManager.WidgetSelected += (a, b) =>
            {
                edgePanSpeedBox.SelfActive = edgePanModeBinding.GetDataForWidget(edgePanMode.SelectedWidget) != EdgePanMode.None;
            };
            // Each slider movement overwrites the pending speed with no rounding, so HasChanges
            // sees any value that is not identical.
            edgePanSpeed.ValueChanged += (a, b) => 
            { 
                _edgePanSpeed = edgePanSpeed.Value;
            };

            var keyPanSpeed = new ScrollBar(ScrollBar.Direction.Horizontal);
            keyPanSpeed.ToolTips.TextProvider = Localization.Strings.KeyString("Settings/Camera/KeyPanSpeedTip");
            keyPanSpeed.MinValue = 10;
            keyPanSpeed.MaxValue = 100;
            keyPanSpeed.Value = _keyPanSpeed;
            keyPanSpeed.Paddle.RectController.PaddleSizeMode = PaddleSizeMode.Pixels;
            keyPanSpeed.Paddle.RectController.PaddlePixelSize = 28;
            panSettingsBox.AddChild(UITools.WrapInLabeledBox(keyPanSpeed, Localization.Strings.KeyString("Settings/Camera/KeyPanSpeed"), 50, 32));
            keyPanSpeed.ValueChanged += (a, b) =>
            {
                _keyPanSpeed = keyPanSpeed.Value;
            };

            var keyRotSpeed = new ScrollBar(ScrollBar.Direction.Horizontal);
            keyRotSpeed.ToolTips.TextProvider = Localization.Strings.KeyString("Settings/Camera/KeyRotSpeedTip");
            // Both bounds are Angle values cast to float, so the slider covers 10 to 360 degrees
            // in the same float unit as _keyRotSpeed.
            keyRotSpeed.MinValue = (float)Halfling.Geometry.Angle.FromDegrees(10);
            keyRotSpeed.MaxValue = (float)Halfling.Geometry.Angle.FromDegrees(360);
            keyRotSpeed.Value = _keyRotSpeed;
            keyRotSpeed.Paddle.RectController.PaddleSizeMode = PaddleSizeMode.Pixels;
            keyRotSpeed.Paddle.RectController.PaddlePixelSize = 28;
            panSettingsBox.AddChild(UITools.WrapInLabeledBox(keyRotSpeed, Localization.Strings.KeyString("Settings/Camera/KeyRotSpeed"), 50, 32));
            keyRotSpeed.ValueChanged += (a, b) =>
            {
                _keyRotSpeed = keyRotSpeed.Value;
            };

            var zoomSettingsBox = CreateCategoryBox(page, Localization.Strings.KeyString("Settings/Camera/ZoomLbl"));

            var keyZoomSpeed = new ScrollBar(ScrollBar.Direction.Horizontal);
            keyZoomSpeed.ToolTips.TextProvider = Localization.Strings.KeyString("Settings/Camera/KeyZoomSpeedTip");
            // The keyboard zoom slider runs from 1.44 to 100 and, unlike the wheel-zoom controls
            // below, does not depend on the wheel-zoom toggle.
            keyZoomSpeed.MinValue = 1.44f;
            keyZoomSpeed.MaxValue = 100;
            keyZoomSpeed.Value = _keyZoomSpeed;
            keyZoomSpeed.Paddle.RectController.PaddleSizeMode = PaddleSizeMode.Pixels;
            keyZoomSpeed.Paddle.RectController.PaddlePixelSize = 28;
            zoomSettingsBox.AddChild(UITools.WrapInLabeledBox(keyZoomSpeed, Localization.Strings.KeyString("Settings/Camera/KeyZoomSpeed"), 50, 32));
            keyZoomSpeed.ValueChanged += (a, b) =>
            {
                _keyZoomSpeed = keyZoomSpeed.Value;
            };

            // Master toggle for wheel zoom. Four handlers subscribe to its SelectionChanged event:
            // one stores the flag, and three show or hide the speed row, the invert toggle and the
            // zoom-at-cursor toggle.
            var enableWheelZoom = new ToggleButton();
            enableWheelZoom.TextProvider = Localization.Strings.KeyString("Settings/Camera/EnableMouseWheelZoom");
            enableWheelZoom.ToolTips.TextProvider = Localization.Strings.KeyString("Settings/Camera/EnableMouseWheelZoomTip");
            enableWheelZoom.Height = 32;
            enableWheelZoom.IsSelected = _enableMouseWheelZoom;
            zoomSettingsBox.AddChild(enableWheelZoom);
            // Only this handler writes _enableMouseWheelZoom; the other subscribers change
            // visibility only.
            enableWheelZoom.SelectionChanged += (a, b) => 
            { 
                _enableMouseWheelZoom = enableWheelZoom.IsSelected;
            };

            var wheelZoomSpeed = new ScrollBar(ScrollBar.Direction.Horizontal);
            wheelZoomSpeed.ToolTips.TextProvider = Localization.Strings.KeyString("Settings/Camera/WheelZoomSpeedTip");
            // Its range of 1.03 to 1.25 is far narrower than the other sliders', and the stored
            // value is passed to the slider unchanged.
            wheelZoomSpeed.MinValue = 1.03f;
            wheelZoomSpeed.MaxValue = 1.25f;
            wheelZoomSpeed.Value = _wheelZoomSpeed;
            wheelZoomSpeed.Paddle.RectController.PaddleSizeMode = PaddleSizeMode.Pixels;
            wheelZoomSpeed.Paddle.RectController.PaddlePixelSize = 28;
            var wheelZoomSpeedBox = UITools.WrapInLabeledBox(wheelZoomSpeed, Localization.Strings.KeyString("Settings/Camera/WheelZoomSpeed"), 50, 32);
            zoomSettingsBox.AddChild(wheelZoomSpeedBox);
            // Initial visibility follows the toggle's current state, which was set from
            // _enableMouseWheelZoom a few lines above.
            wheelZoomSpeedBox.SelfActive = enableWheelZoom.IsSelected;
            // Keeps the row in step when the user flips the toggle; hiding it leaves
            // _wheelZoomSpeed untouched, so that value is still applied.
            enableWheelZoom.SelectionChanged += (a, b) =>
            {
                wheelZoomSpeedBox.SelfActive = enableWheelZoom.IsSelected;
            };
            wheelZoomSpeed.ValueChanged += (a, b) =>
            {
                _wheelZoomSpeed = wheelZoomSpeed.Value;
            };

            var invertWheelZoom = new ToggleButton();
            invertWheelZoom.TextProvider = Localization.Strings.KeyString("Settings/Camera/InvertWheelZoom");
            invertWheelZoom.ToolTips.TextProvider = Localization.Strings.KeyString("Settings/Camera/InvertWheelZoomTip");
            invertWheelZoom.Height = 32;
            invertWheelZoom.IsSelected = _invertWheelZoom;
            // Set before AddChild and before its own handler is attached, so the toggle enters the
            // box already hidden when wheel zoom is off.
            invertWheelZoom.SelfActive = enableWheelZoom.IsSelected;
            enableWheelZoom.SelectionChanged += (a, b) =>
            {
                invertWheelZoom.SelfActive = enableWheelZoom.IsSelected;
            };
            zoomSettingsBox.AddChild(invertWheelZoom);
            invertWheelZoom.SelectionChanged += (a, b) => 
            { 
                _invertWheelZoom = invertWheelZoom.IsSelected;
            };

            var wheelZoomAtCursor = new ToggleButton();
            wheelZoomAtCursor.TextProvider = Localization.Strings.KeyString("Settings/Camera/WheelZoomAtCursor");
            wheelZoomAtCursor.ToolTips.TextProvider = Localization.Strings.KeyString("Settings/Camera/WheelZoomAtCursorTip");
            wheelZoomAtCursor.Height = 32;
            wheelZoomAtCursor.IsSelected = _wheelZoomAtCursor;
            // Depends on the wheel-zoom toggle in the same way as the invert option; its own value
            // is kept and applied even while hidden.
            wheelZoomAtCursor.SelfActive = enableWheelZoom.IsSelected;
            enableWheelZoom.SelectionChanged += (a, b) =>
            {
                wheelZoomAtCursor.SelfActive = enableWheelZoom.IsSelected;
            };
            zoomSettingsBox.AddChild(wheelZoomAtCursor);
            wheelZoomAtCursor.SelectionChanged += (a, b) =>
            {
                _wheelZoomAtCursor = wheelZoomAtCursor.IsSelected;
            };

            var focusSettingsBox = CreateCategoryBox(page, Localization.Strings.KeyString("Settings/Camera/FocusLbl"));

            // The focus, direct-control and minimap toggles follow one pattern: seed IsSelected
            // from the pending field, add the toggle to its box, then copy IsSelected back into
            // the field on each SelectionChanged. None of them depends on another control.
            var autoTrack = new ToggleButton();
            autoTrack.TextProvider = Localization.Strings.KeyString("Settings/Camera/AutoTrack");
            autoTrack.ToolTips.TextProvider = Localization.Strings.KeyString("Settings/Camera/AutoTrackTip");
            autoTrack.Height = 32;
            autoTrack.IsSelected = _autoTrack;
            focusSettingsBox.AddChild(autoTrack);
            autoTrack.SelectionChanged += (a, b) =>
            {
                _autoTrack = autoTrack.IsSelected;
            };

            var stickyFocus = new ToggleButton();
            stickyFocus.TextProvider = Localization.Strings.KeyString("Settings/Camera/StickyFocus");
            stickyFocus.ToolTips.TextProvider = Localization.Strings.KeyString("Settings/Camera/StickyFocusTip");
            stickyFocus.Height = 32;
            stickyFocus.IsSelected = _stickyFocus;
            focusSettingsBox.AddChild(stickyFocus);
            stickyFocus.SelectionChanged += (a, b) =>
            {
                _stickyFocus = stickyFocus.IsSelected;
            };

            var shouMidpointFocusWidget = new ToggleButton();
            shouMidpointFocusWidget.TextProvider = Localization.Strings.KeyString("Settings/Camera/ShowMidpointFocusWidget");
            shouMidpointFocusWidget.ToolTips.TextProvider = Localization.Strings.KeyString("Settings/Camera/ShowMidpointFocusWidgetTip");
            shouMidpointFocusWidget.Height = 32;
            shouMidpointFocusWidget.IsSelected = _showMidpointFocusWidget;
            focusSettingsBox.AddChild(shouMidpointFocusWidget);
            shouMidpointFocusWidget.SelectionChanged += (a, b) =>
            {
                _showMidpointFocusWidget = shouMidpointFocusWidget.IsSelected;
            };

            // These three toggles write only the direct-control fields, which HasChanges and
            // ApplySettings compare and store like the others.
            var directControlSettingsBox = CreateCategoryBox(page, Localization.Strings.KeyString("Settings/Camera/DirectControlLbl"));

            var followCursor = new ToggleButton();
            followCursor.TextProvider = Localization.Strings.KeyString("Settings/Camera/DirectControlViewFollowsCursor");
            followCursor.ToolTips.TextProvider = Localization.Strings.KeyString("Settings/Camera/DirectControlViewFollowsCursorTip");
            followCursor.Height = 32;
            followCursor.IsSelected = _directControlViewFollowsCursor;
            directControlSettingsBox.AddChild(followCursor);
            followCursor.SelectionChanged += (a, b) =>
            {
                _directControlViewFollowsCursor = followCursor.IsSelected;
            };

            var autoZoom = new ToggleButton();
            autoZoom.TextProvider = Localization.Strings.KeyString("Settings/Camera/DirectControlAutoZoom");
            autoZoom.ToolTips.TextProvider = Localization.Strings.KeyString("Settings/Camera/DirectControlAutoZoomTip");
            autoZoom.Height = 32;
            autoZoom.IsSelected = _directControlAutoZoom;
            directControlSettingsBox.AddChild(autoZoom);
            autoZoom.SelectionChanged += (a, b) =>
            {
                _directControlAutoZoom = autoZoom.IsSelected;
            };

            var autoRotate = new ToggleButton();
            autoRotate.TextProvider = Localization.Strings.KeyString("Settings/Camera/DirectControlAutoRotate");
            autoRotate.ToolTips.TextProvider = Localization.Strings.KeyString("Settings/Camera/DirectControlAutoRotateTip");
            autoRotate.Height = 32;
            autoRotate.IsSelected = _directControlAutoRotate;
            directControlSettingsBox.AddChild(autoRotate);
            autoRotate.SelectionChanged += (a, b) =>
            {
                _directControlAutoRotate = autoRotate.IsSelected;
            };

            // The minimap box holds a single toggle bound to _rotateMinimap.
            var minimapSettingsBox = CreateCategoryBox(page, Localization.Strings.KeyString("Settings/Camera/MinimapLbl"));

            var rotateMinimap = new ToggleButton();
            rotateMinimap.TextProvider = Localization.Strings.KeyString("Settings/Camera/RotateMinimap");
            rotateMinimap.ToolTips.TextProvider = Localization.Strings.KeyString("Settings/Camera/RotateMinimapTip");
            rotateMinimap.Height = 32;
            rotateMinimap.IsSelected = _rotateMinimap;
            minimapSettingsBox.AddChild(rotateMinimap);
            rotateMinimap.SelectionChanged += (a, b) =>
            {
                _rotateMinimap = rotateMinimap.IsSelected;
            };

            // The miniview box holds both mode drop lists and the lock-rotation toggle.
            var miniviewSettingsBox = CreateCategoryBox(page, Localization.Strings.KeyString("Settings/Camera/MiniviewLbl"));

            var miniviewcombatmode = new DropList();
            miniviewcombatmode.ToolTips.TextProvider = Localization.Strings.KeyString("Settings/Camera/MiniviewCombatModeLblTip");
            // The factory builds one ListItem per mode in SELECTABLE_MINIVIEW_COMBAT_MODES. Unlike
            // the edge-pan factory, it throws for a mode with no case, so a list entry added
            // without a case makes CreateSettingsGui fail.
            var miniviewcombatmodeBinding = miniviewcombatmode.ListBox.Children.BindToData(SELECTABLE_MINIVIEW_COMBAT_MODES, mode =>
            {
                var button = new ListItem();
                switch (mode)
                {
                    case MiniviewCombatMode.DontShow:
                        button.TextProvider = Localization.Strings.KeyString("Settings/Camera/MiniviewCombatMode/DontShow");
                        button.ToolTips.TextProvider = Localization.Strings.KeyString("Settings/Camera/MiniviewCombatMode/DontShowTip");
                        break;
                    case MiniviewCombatMode.ShowPlayer:
                        button.TextProvider = Localization.Strings.KeyString("Settings/Camera/MiniviewCombatMode/ShowPlayer");
                        button.ToolTips.TextProvider = Localization.Strings.KeyString("Settings/Camera/MiniviewCombatMode/ShowPlayerTip");
                        break;
                    case MiniviewCombatMode.ShowEnemy:
                        button.TextProvider = Localization.Strings.KeyString("Settings/Camera/MiniviewCombatMode/ShowEnemy");
                        button.ToolTips.TextProvider = Localization.Strings.KeyString("Settings/Camera/MiniviewCombatMode/ShowEnemyTip");
                        break;
                    case MiniviewCombatMode.Auto:
                        button.TextProvider = Localization.Strings.KeyString("Settings/Camera/MiniviewCombatMode/Auto");
                        button.ToolTips.TextProvider = Localization.Strings.KeyString("Settings/Camera/MiniviewCombatMode/AutoTip");
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(mode), mode, null);
                }

                return button;
            });
            // Here both the membership test and the lookup use the pending field. An unlisted
            // stored mode is shown as Auto, while _miniviewCombatMode keeps its value because the
            // handler below is attached only after this assignment.
            miniviewcombatmode.SelectedWidget = miniviewcombatmodeBinding.HasWidgetForData(_miniviewCombatMode)
                ? miniviewcombatmodeBinding.GetWidgetForData(_miniviewCombatMode)
                : miniviewcombatmodeBinding.GetWidgetForData(MiniviewCombatMode.Auto);
            miniviewSettingsBox.AddChild(UITools.WrapInLabeledBox(miniviewcombatmode, Localization.Strings.KeyString("Settings/Camera/MiniviewCombatModeLbl"), 40, 32));
            // Changes _miniviewCombatMode only when the user picks an entry, after which
            // HasChanges can see a difference.
            miniviewcombatmode.ListBox.SelectionManager.WidgetSelected += (a, b) =>
            {
                _miniviewCombatMode = miniviewcombatmodeBinding.GetDataForWidget(miniviewcombatmode.SelectedWidget);
            };

            var miniviewnoncombatmode = new DropList();
            miniviewnoncombatmode.ToolTips.TextProvider = Localization.Strings.KeyString("Settings/Camera/MiniviewNonCombatModeLblTip");
            var miniviewnoncombatmodeBinding = miniviewnoncombatmode.ListBox.Children.BindToData(SELECTABLE_MINIVIEW_NON_COMBAT_MODES, mode =>
            {
                var button = new ListItem();
                switch (mode)
                {
                    case MiniviewNonCombatMode.DontShow:
                        button.TextProvider = Localization.Strings.KeyString("Settings/Camera/MiniviewNonCombatMode/DontShow");
                        button.ToolTips.TextProvider = Localization.Strings.KeyString("Settings/Camera/MiniviewNonCombatMode/DontShowTip");
                        break;
                    case MiniviewNonCombatMode.ShowPlayer:
                        button.TextProvider = Localization.Strings.KeyString("Settings/Camera/MiniviewNonCombatMode/ShowPlayer");
                        button.ToolTips.TextProvider = Localization.Strings.KeyString("Settings/Camera/MiniviewNonCombatMode/ShowPlayerTip");
                        break;
                    case MiniviewNonCombatMode.Auto:
                        button.TextProvider = Localization.Strings.KeyString("Settings/Camera/MiniviewNonCombatMode/Auto");
                        button.ToolTips.TextProvider = Localization.Strings.KeyString("Settings/Camera/MiniviewNonCombatMode/AutoTip");
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(mode), mode, null);
                }

                return button;
            });
            // Same scheme for the non-combat mode, with Auto as the fallback. For example, a
            // stored value outside the three listed modes is displayed as Auto, yet HasChanges
            // stays false until the user picks an entry.
            miniviewnoncombatmode.SelectedWidget = miniviewnoncombatmodeBinding.HasWidgetForData(_miniviewNonCombatMode)
                ? miniviewnoncombatmodeBinding.GetWidgetForData(_miniviewNonCombatMode)
                : miniviewnoncombatmodeBinding.GetWidgetForData(MiniviewNonCombatMode.Auto);
            miniviewSettingsBox.AddChild(UITools.WrapInLabeledBox(miniviewnoncombatmode, Localization.Strings.KeyString("Settings/Camera/MiniviewNonCombatModeLbl"), 40, 32));
            miniviewnoncombatmode.ListBox.SelectionManager.WidgetSelected += (a, b) =>
            {
                _miniviewNonCombatMode = miniviewnoncombatmodeBinding.GetDataForWidget(miniviewnoncombatmode.SelectedWidget);
            };

            // Follows the same toggle pattern as the focus options; it has no dependency on either
            // miniview drop list.
            var miniviewlockrotation = new ToggleButton();
            miniviewlockrotation.TextProvider = Localization.Strings.KeyString("Settings/Camera/MiniviewLockRotation");
            miniviewlockrotation.ToolTips.TextProvider = Localization.Strings.KeyString("Settings/Camera/MiniviewLockRotationTip");
            miniviewlockrotation.Height = 32;
            miniviewlockrotation.IsSelected = _miniviewLockRotation;
            miniviewSettingsBox.AddChild(miniviewlockrotation);
            miniviewlockrotation.SelectionChanged += (a, b) => 
            { 
                _miniviewLockRotation = miniviewlockrotation.IsSelected;
            };

            // Registers location tweens on the children of the page and of the pan, zoom, focus
            // and miniview boxes; the pan and zoom boxes contain the rows whose SelfActive is
            // switched by the handlers above.
            WidgetRules.AddChildrenLocationTweens(page.Children);
            WidgetRules.AddChildrenLocationTweens(panSettingsBox.Children);
            WidgetRules.AddChildrenLocationTweens(zoomSettingsBox.Children);
            WidgetRules.AddChildrenLocationTweens(focusSettingsBox.Children);
            WidgetRules.AddChildrenLocationTweens(miniviewSettingsBox.Children);
        }
    }
}
