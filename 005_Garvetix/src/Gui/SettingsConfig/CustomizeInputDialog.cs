/*
 * Runs a modal dialog that records a key and mouse-button combination for one custom input and
 * reports clashes with other bindings. Show builds the dialog, awaits the task from
 * App.Director.PushState, then returns either the captured combination or the caller's original
 * value, depending on Canceled, which Okay and Cancel set before popping the dialog. While the
 * dialog is open, Input polls the keyboard and, only over the click box, the mouse, and on each
 * new press it stores everything held into InputInfo. The InputInfo setter updates the displayed
 * text and recomputes conflicts against the shared input-state dictionary. The Clear and Default
 * buttons write InputInfo through the same setter.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Garvetix.Input;
using Garvetix.Localization;
using Halfling;
using Halfling.Application;
using Halfling.Gui;
using Halfling.Gui.Components.Text;
using Halfling.Input;

namespace Garvetix.Gui.SettingsConfig
{
    /// <summary>Dialog for customizing a specific input</summary>
    class CustomizeInputDialog : Halfling.Gui.Dialogs.DialogBase
    {
        #region Inputs

        /// <summary>The input to customize</summary>
        public CustomInput CustomInput { get; }

        /// <summary>Gets or sets the input info</summary>
        public CustomInputInfo InputInfo
        {
            get => p_inputInfo;
            set
            {
                // Only a real change updates the label and conflicts, so assigning the current
                // value again does nothing; the constructor relies on this when the starting input
                // is null.
                if (value != p_inputInfo)
                {
                    p_inputInfo = value;
                    // A null binding, from Clear or an empty snapshot, shows as blank text.
                    _buttonsLbl.Text = p_inputInfo?.ToString() ?? "";
                    RefreshConflicts();
                }
            }
        }
        private CustomInputInfo p_inputInfo;

        /// <summary>Gets a value indicating if the dialog was canceled</summary>
        public bool Canceled { get; private set; }

        #endregion
        #region Widgets

        private readonly SimpleBox _clickBox;
        private readonly Label _buttonsLbl;
        private readonly Label _conflictsLbl;

        #endregion
        #region Constructor

        /// <summary>
        /// curInput and defaultInput may be null and mean "no binding". inputStates is kept by
        /// reference and read again on every conflict refresh.
        /// </summary>
        public CustomizeInputDialog(CustomInput customInput, CustomInputInfo curInput, CustomInputInfo defaultInput, Dictionary<CustomInput, ControlBindingsTab.CustomInputState> inputStates)
        {
            if (customInput == null) { throw new ArgumentNullException(nameof(customInput)); }
            if (inputStates == null) { throw new ArgumentNullException(nameof(inputStates)); }
            CustomInput = customInput;
            _inputStates = inputStates;

            // Centered box 300 units wide (-150 to 150 around the anchor) whose height grows to
            // fit the docked header, click box and conflicts label.
            LayoutBox dialogBox = new LayoutBox {
                AnchorRect = AnchorPresets.Center,
                Left = -150f,
                Right = 150f,
                AutoSize = {
                    Anchor = new Halfling.Geometry.Vector2(0.5f, 0.5f),
                    AutoHeightMode = AutoSizeMode.AutoBounds,
                },
                DockedChildren = {
                    BorderPadding = new Borders(10f),
                    WidgetPadding = new Halfling.Geometry.Vector2(10f, 10f),
                    RemainderPadding = new Borders(0f, 10f, 0f, 0f),
                },
            };
            AddChild(dialogBox);

            var headerLabel = new Label {
                DockMode = DockMode.Top,
                TextProvider = Strings.KeyString("Inputs/PressKeyOrClick"),
                AutoSize = { AutoHeightMode = AutoSizeMode.AutoBounds },
            };
            dialogBox.DockedChildren.Add(headerLabel);

            _clickBox = new SimpleBox {
                DockMode = DockMode.Top,
                Height = 125f,
                NineSlice = {
                    Flags = NineSliceFlags.Fill,
                },
            };
            dialogBox.DockedChildren.Add(_clickBox);

            _buttonsLbl = new Label {
                AnchorRect = AnchorPresets.Fill,
                TextRenderer = {
                    FontSize = 24,
                    XmlFormatting = true,
                },
            };
            _clickBox.AddChild(_buttonsLbl);

            _conflictsLbl = new Label {
                DockMode = DockMode.Top,
                AutoSize = { AutoHeightMode = AutoSizeMode.AutoBounds },
                TextRenderer = { XmlFormatting = true },
            };
            dialogBox.DockedChildren.Add(_conflictsLbl);

            // Zero delay makes the conflict list appear as soon as the label is hovered; the large
            // MaxWidth and OversizeMode.None keep long entries on one line.
            var conflictsTip = new ToolTipLabel {
                ToolTipDisplayController = { Delay = 0f },
                AutoSize = { MaxWidth = 1000000f },
                TextRenderer = { 
                    OversizeMode = Halfling.Graphics.Text.OversizeMode.None,
                    Color = WidgetRules.Instance.BadTextColor,
                },
            };
            AddDropTarget(conflictsTip);
            _conflictsLbl.ToolTipDisplay = conflictsTip;

            // Clear and Default share a row, split at 50% with a 5-unit gap on each side of the
            // split; Okay and Cancel form a second row at Y = 60, which is the 50-unit height plus
            // a 10-unit gap.
            var clearButton = new Button {
                PercentileLeft = 0f,
                PercentileRight = 50f,
                Right = -5f,
                Height = 50f,
                TextProvider = Strings.KeyString("Inputs/Clear"),
            };
            // Clearing goes through the setter, so the conflict list also empties.
            clearButton.Clicked += (a, b) => InputInfo = null;
            dialogBox.AddChild(clearButton);

            var resetButton = new Button {
                PercentileLeft = 50f,
                PercentileRight = 100f,
                Left = 5f,
                Height = 50f,
                TextProvider = Strings.KeyString("Inputs/Default"),
            };
            resetButton.Clicked += (a, b) => InputInfo = defaultInput;
            dialogBox.AddChild(resetButton);

            var okayButton = new Button(WidgetRules.Instance.OkayButton) {
                PercentileLeft = 0f,
                PercentileRight = 50f,
                Right = -5f,
                Y = 60f,
                Height = 50f,
                TextProvider = Strings.KeyString("Misc/Okay"),
            };
            // Canceled is set before the pop, so Show reads the final choice once its awaited task
            // completes.
            okayButton.Clicked += (a, b) => {
                Canceled = false;
                App.Director.PopState(this);
            };
            dialogBox.AddChild(okayButton);

            var cancelButton = new Button {
                PercentileLeft = 50f,
                PercentileRight = 100f,
                Left = 5f,
                Y = 60f,
                Height = 50f,
                TextProvider = Strings.KeyString("Misc/Cancel"),
            };
            cancelButton.Clicked += (a, b) => {
                Canceled = true;
                App.Director.PopState(this);
            };
            dialogBox.AddChild(cancelButton);

            // With a non-null curInput, this assignment changes the field from null and triggers
            // RefreshConflicts.
            InputInfo = curInput;
            // With a null curInput, the setter sees null == null and skips the refresh, so the
            // conflicts label would stay without text unless this call is made.
            if (curInput == null) { RefreshConflicts(); }
            WidgetRules.AddDialogTweens(this, null);
        }

        #endregion
        #region Show

        /// <summary>
        /// Builds the dialog, shows it as a new director state, and returns the result once the
        /// pushed state's task completes.
        /// </summary>
        public static async Task<CustomInputInfo> Show(CustomInput customInput, CustomInputInfo curInput, CustomInputInfo defaultInput, Dictionary<CustomInput, ControlBindingsTab.CustomInputState> inputStates)
        {
            var cid = new CustomizeInputDialog(customInput, curInput, defaultInput, inputStates);
            await App.Director.PushState(cid);
            // Cancel discards any Clear, Default or captured change and returns the original
            // binding unchanged.
            if (cid.Canceled) { return curInput; }
            else { return cid.InputInfo; }
        }

        #endregion
        #region Input

        public override void Input()
        {
            base.Input();
            // The binding is rebuilt only on a fresh press, and releasing does not change it, so a
            // chord survives after it is let go. Holding LeftCtrl records {LeftCtrl}; then
            // pressing C records {LeftCtrl, C}; releasing both keeps {LeftCtrl, C}.
            if (ButtonsWerePressed())
            {
                GetButtonsDown(out ViKey[] keys, out MouseButton[] mouseButtons);
                // The binding becomes null only when neither array has entries at the moment of
                // the snapshot.
                InputInfo = keys != null || mouseButtons != null ? new CustomInputInfo(keys, mouseButtons) : null;
            }
        }
        /// <summary>Gets a value indicating if any inputs were just pressed</summary>
        private bool ButtonsWerePressed()
        {
            // Mouse buttons count only while the cursor is over the click box, so clicks on Okay,
            // Cancel, Clear or Default are not captured as bindings.
            if (_clickBox.IsMouseOver) { foreach (var btn in MOUSE_BUTTONS) {
                 if (App.Mouse[btn].WasPressed) { return true; }
            }}
            // Keys are checked wherever the mouse is. Escape and Return are in KEYS, so they are
            // recorded like any other key.
            foreach (var key in KEYS) {
                if (App.Keyboard[key].WasPressed) { return true; }
            }
            return false;
        }
        /// <summary>Gets the inputs that are being pressed down right now. Will be null if nothing is being pressed.</summary>
        private void GetButtonsDown(out ViKey[] keys, out MouseButton[] mouseButtons)
        {
            // Entries come out in the order of MOUSE_BUTTONS and KEYS, not in the order they were
            // pressed.
            var keysDown = new List<ViKey>();
            var mouseButtonsDown = new List<MouseButton>();

            // Uses the same click-box rule as ButtonsWerePressed, so a mouse button held outside
            // the box is left out of the snapshot.
            if (_clickBox.IsMouseOver) { foreach (var btn in MOUSE_BUTTONS) {
                 if (App.Mouse[btn]) { mouseButtonsDown.Add(btn); }
            }}
            foreach (var key in KEYS) {
                if (App.Keyboard[key]) { keysDown.Add(key); }
            }

            // An empty list becomes null, so Input can treat "nothing held" as no binding.
            keys = keysDown.Count > 0 ? keysDown.ToArray() : null;
            mouseButtons = mouseButtonsDown.Count > 0 ? mouseButtonsDown.ToArray() : null;
        }
        /// <summary>All mouse buttons we want to support customizations for</summary>
        private static readonly MouseButton[] MOUSE_BUTTONS = new[] {
            MouseButton.Left, MouseButton.Right, MouseButton.Middle, MouseButton.WheelUp, MouseButton.WheelDown,
        };
        /// <summary>All keys we want to support customizations for</summary>
        private static readonly ViKey[] KEYS = new[] {
            ViKey.Backspace, ViKey.Delete, ViKey.CapsLock, ViKey.PageDown,
            ViKey.Key0, ViKey.Key1, ViKey.Key2, ViKey.Key3, ViKey.Key4, ViKey.Key5, ViKey.Key6, ViKey.Key7, ViKey.Key8, ViKey.Key9, ViKey.A, ViKey.B, ViKey.C, ViKey.D, ViKey.E,
            ViKey.F, ViKey.G, ViKey.H, ViKey.I, ViKey.J, ViKey.K, ViKey.L, ViKey.M, ViKey.N, ViKey.O, ViKey.P, ViKey.Q, ViKey.R, ViKey.S, ViKey.T, ViKey.U, ViKey.V, ViKey.W,
            ViKey.X, ViKey.Y, ViKey.Z, ViKey.Up, ViKey.Down, ViKey.Left, ViKey.Right, ViKey.NumberPad0, ViKey.NumberPad1, ViKey.NumberPad2, ViKey.NumberPad3, ViKey.NumberPad4,
            ViKey.NumberPad5, ViKey.NumberPad6, ViKey.NumberPad7, ViKey.NumberPad8, ViKey.NumberPad9, ViKey.F1, ViKey.F2, ViKey.F3, ViKey.F4, ViKey.F5, ViKey.F6, ViKey.F7, ViKey.F8,
            ViKey.F9, ViKey.F10, ViKey.F11, ViKey.F12, ViKey.LeftShift, ViKey.RightShift, ViKey.LeftCtrl, ViKey.RightCtrl, ViKey.LeftAlt, ViKey.RightAlt, ViKey.LeftSuper,
            ViKey.RightSuper, ViKey.LeftMenu, ViKey.RightMenu, ViKey.Tab, ViKey.Return, ViKey.Escape, ViKey.Space, ViKey.PageUp, ViKey.End, ViKey.Home, ViKey.Print,
            ViKey.Insert, ViKey.Tilde, ViKey.Minus, ViKey.Equals, ViKey.LeftBracket, ViKey.RightBracket, ViKey.Backslash, ViKey.Semicolon, ViKey.Quote, ViKey.Comma,
            ViKey.Period, ViKey.Slash, ViKey.NumberPadAdd, ViKey.NumberPadSubtract, ViKey.NumberPadMultiply, ViKey.NumberPadDivide, ViKey.NumberPadDecimal, ViKey.Pause,
        };

        #endregion
        #region Refresh conflicts

        /// <summary>
        /// Shows the conflict count in the label and the conflicting names in its tooltip, one per
        /// line, or a no-conflicts message with no tooltip.
        /// </summary>
        private void RefreshConflicts()
        {
            var conflicts = GetConflicts();
            if (conflicts.Count > 0)
            {
                _conflictsLbl.TextProvider = Strings.KeyStringFmt("Settings/Controls/ConflictsFmt", conflicts.Count);
                var sb = new StringBuilder();
                // GetConflicts is run a second time here, and this second list supplies the
                // tooltip lines.
                foreach (var conflict in GetConflicts())
                {
                    // Each entry is XML-escaped, so characters in category or input names are
                    // shown literally rather than read as markup.
                    sb.AppendLine(StringTools.EscapeForXml(conflict));
                }
                // Trim drops the trailing newline left by the last AppendLine.
                _conflictsLbl.ToolTips.Text = sb.ToString().Trim();
            }
            else
            {
                _conflictsLbl.TextProvider = Strings.KeyString("Settings/Controls/NoConflicts");
                _conflictsLbl.ToolTips.Text = null;
            }
        }
        /// <summary>
        /// An entry is a conflict only when all three hold: it is a different input, its context
        /// conflicts with this input's context, and its state's binding conflicts with the
        /// candidate InputInfo. A null InputInfo yields an empty list.
        /// </summary>
        private List<string> GetConflicts()
        {
            var conflicts = new List<string>();
            if (InputInfo != null)
            {
                foreach (var (input, inputState) in _inputStates)
                {
                    if (input != CustomInput
                        && input.Context.ConflictsWith(CustomInput.Context)
                        && inputState.ConflictsWith(InputInfo, CustomInput))
                    {
                        // For example, category "Movement" and input "Jump" produce "● Movement ⯈
                        // Jump".
                        conflicts.Add($"● {inputState.CategoryName} ⯈ {inputState.InputName}");
                    }
                }
            }
            return conflicts;
        }
        /// <summary>
        /// Shared with the caller and keyed by input; only read here, never modified.
        /// </summary>
        private readonly Dictionary<CustomInput, ControlBindingsTab.CustomInputState> _inputStates;

        #endregion
    }
}
