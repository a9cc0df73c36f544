/*
 * Runs a modal dialog that captures a key and mouse-button combination for a customizable input.
 * The static Show method pushes the dialog as an app state. Once that push completes, it returns
 * the captured combination, or the original input if the dialog was canceled. While the dialog is
 * open, Input checks every frame whether a listed key was just pressed, or a listed mouse button
 * was just pressed over the capture box. If so, it takes a snapshot of every listed button still
 * held and stores it in InputInfo, whose setter refreshes the label. The Clear and Default buttons
 * overwrite InputInfo, and the Okay and Cancel buttons set Canceled and pop the state.
 */
using Garvetix.Graphics;
using Garvetix.Localization;
using Garvetix.Input;
using Halfling;
using Halfling.Coordinates;
using Halfling.Assets;
using Halfling.Input;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Dialogs;
using Halfling.Maths;
using Halfling.Timing;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Point = Halfling.Geometry.Point;
using Rect = Halfling.Geometry.Rect;
using System.Linq;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Layout;

namespace Garvetix.Gui
{
    internal class CustomizeInputDialog : DialogBase
    {
        /// <summary>
        /// Mouse buttons that can be captured. They are checked only while the pointer is over
        /// _clickBox, so clicks elsewhere in the dialog, such as on its own buttons, never replace
        /// the combination.
        /// </summary>
        private static readonly MouseButton[] MOUSE_BUTTONS = new MouseButton[]
        {
            MouseButton.Left, MouseButton.Right,
            MouseButton.Middle, MouseButton.XButton1, MouseButton.XButton2
        };
        /// <summary>
        /// Keys that can trigger or join a capture; any other key is ignored. GetButtonsDown
        /// collects held keys in this array order, so a combination's keys follow this list, not
        /// the order they were pressed. Enter and Escape are in the list, so pressing either is
        /// recorded here as part of a combination.
        /// </summary>
        private static readonly ViKey[] KEYS = new ViKey[]
        {
            ViKey.F1,
            ViKey.F2,
            ViKey.F3,
            ViKey.F4,
            ViKey.D0,
            ViKey.D1,
            ViKey.D2,
            ViKey.D3,
            ViKey.D4,
            ViKey.D5,
            ViKey.D6,
            ViKey.D7,
            ViKey.D8,
            ViKey.D9,
            ViKey.A,
            ViKey.B,
            ViKey.C,
            ViKey.D,
            ViKey.E,
            ViKey.F,
            ViKey.G,
            ViKey.H,
            ViKey.I,
            ViKey.J,
            ViKey.K,
            ViKey.L,
            ViKey.M,
            ViKey.N,
            ViKey.O,
            ViKey.P,
            ViKey.Q,
            ViKey.R,
            ViKey.S,
            ViKey.T,
            ViKey.U,
            ViKey.V,
            ViKey.W,
            ViKey.X,
            ViKey.Y,
            ViKey.Z,
            ViKey.NumPad0,
            ViKey.NumPad1,
            ViKey.NumPad2,
            ViKey.NumPad3,
            ViKey.NumPad4,
            ViKey.NumPad5,
            ViKey.NumPad6,
            ViKey.NumPad7,
            ViKey.NumPad8,
            ViKey.NumPad9,
            ViKey.NumPadAdd,
            ViKey.NumPadDecimal,
            ViKey.NumPadDivide,
            ViKey.NumPadMultiply,
            ViKey.NumPadSubtract,
            ViKey.F5,
            ViKey.F6,
            ViKey.F7,
            ViKey.F8,
            ViKey.F9,
            ViKey.F10,
            ViKey.F11,
            ViKey.F12,
            ViKey.ExtendedLeft,
            ViKey.ExtendedRight,
            ViKey.ExtendedUp,
            ViKey.ExtendedDown,
            ViKey.ExtendedInsert,
            ViKey.ExtendedDelete,
            ViKey.ExtendedHome,
            ViKey.ExtendedEnd,
            ViKey.ExtendedPageUp,
            ViKey.ExtendedPageDown,
            ViKey.Enter,
            ViKey.Escape,
            ViKey.Tab,
            ViKey.Space,
            ViKey.Backspace,
            ViKey.CapsLock,
            ViKey.ScrollLock,
            ViKey.Pause,
            ViKey.BracketLeft,
            ViKey.BracketRight,
            ViKey.Semicolon,
            ViKey.Apostrophe,
            ViKey.Comma,
            ViKey.Period,
            ViKey.Slash,
            ViKey.BackslashExtended,
            ViKey.Backquote,
            ViKey.Minus,
            ViKey.Equals,
            ViKey.ShiftLeft,
            ViKey.ShiftRight,
            ViKey.AltLeft,
            ViKey.AltRight,
            ViKey.ControlLeft,
            ViKey.ControlRight,
            ViKey.WindowsLeft,
            ViKey.WindowsRight,
            ViKey.Menu,
            ViKey.Print
        };



        /// <summary>
        /// Capture area. Mouse buttons count toward a combination only while the pointer is over
        /// it.
        /// </summary>
        private readonly SimpleBox _clickBox;
        /// <summary>
        /// Child of _clickBox that fills it and shows the current combination as text, with
        /// XmlFormatting turned on.
        /// </summary>
        private readonly Label _buttonsLbl;

        private CustomInputInfo p_inputInfo;
        public CustomInputInfo InputInfo
        {
            get => p_inputInfo;
            set
            {
                // The label is refreshed only when the value actually changes. A null value shows
                // as empty text.
                if (value != p_inputInfo)
                {
                    p_inputInfo = value;

                    _buttonsLbl.Text = p_inputInfo?.ToString() ?? "";
                }
            }
        }

        /// <summary>
        /// Stays false unless the Cancel button sets it. If the state is popped without the Okay or
        /// Cancel button, Show still returns the captured InputInfo.
        /// </summary>
        public bool Canceled { get; private set; }



        public CustomizeInputDialog(CustomInputInfo curInput, CustomInputInfo defaultInput)
        {
            var layoutBox = new LayoutBox();
            layoutBox.AnchorRect = AnchorPresets.Center;
            // A 300 by 300 box offset by half its size from a centre anchor, so it sits centred on
            // screen.
            layoutBox.Rect = new Rect(-150, -150, 300, 300);
            layoutBox.Children.BorderPadding = new Borders(10);
            AddChild(layoutBox);

            var actionLbl = new Label();
            actionLbl.TextProvider = Strings.KeyString("Inputs/PressKeyOrClick");
            // Rows are given in percent of the box: prompt 0 to 20, capture box 20 to 60, Clear
            // and Default 60 to 80, Okay and Cancel 80 to 100. Each button pair splits the width
            // 50/50, with Top += 10 and a 5-pixel inner gap on each side.
            actionLbl.PercentileRect = new Rect(0, 0, 100,20);
            actionLbl.TextRenderer.Padding = new Borders(10);
            layoutBox.AddChild(actionLbl);

            _clickBox = new SimpleBox();
            _clickBox.PercentileRect = new Rect(0, 20, 100, 40);
            _clickBox.NineSlice.Flags = NineSliceFlags.InnerMask | NineSliceFlags.NE | NineSliceFlags.NW | NineSliceFlags.SE | NineSliceFlags.SW;
            layoutBox.AddChild(_clickBox);

            _buttonsLbl = new Label();
            _buttonsLbl.AnchorRect = AnchorPresets.Fill;
            _buttonsLbl.TextRenderer.FontSize = 24;
            _buttonsLbl.TextRenderer.XmlFormatting = true;
            _clickBox.AddChild(_buttonsLbl);


            var clearBtn = new Button();
            clearBtn.PercentileRect = new Rect(0, 60, 50, 20);
            clearBtn.Top += 10;
            clearBtn.Right -= 5;
            clearBtn.TextProvider = Strings.KeyString("Inputs/Clear");
            clearBtn.Clicked += (a, b) =>
            {
                // Null means no binding, and Show returns it as the result unless the dialog is
                // canceled.
                InputInfo = null;
            };
            layoutBox.AddChild(clearBtn);

            var defaultBtn = new Button();
            defaultBtn.PercentileRect = new Rect(50, 60, 50, 20);
            defaultBtn.Top += 10;
            defaultBtn.Left += 5;
            defaultBtn.TextProvider = Strings.KeyString("Inputs/Default");
            defaultBtn.Clicked += (a, b) =>
            {
                // Assigns the same defaultInput object that was passed in, which may itself be
                // null.
                InputInfo = defaultInput;
            };
            layoutBox.AddChild(defaultBtn);

            var okayBtn = new Button(WidgetRules.Instance.OkayButton);
            okayBtn.PercentileRect = new Rect(0, 80, 50, 20);
            okayBtn.Top += 10;
            okayBtn.Right -= 5;
            okayBtn.TextProvider = Strings.KeyString("Misc/Okay");
            okayBtn.Clicked += (a, b) =>
            {
                Canceled = false;
                // With Canceled false, Show returns whatever InputInfo holds at this moment.
                App.Director.PopState(this);
            };
            layoutBox.AddChild(okayBtn);

            var cancelBtn = new Button();
            cancelBtn.PercentileRect = new Rect(50, 80, 50, 20);
            cancelBtn.Top += 10;
            cancelBtn.Left += 5;
            cancelBtn.TextProvider = Strings.KeyString("Misc/Cancel");
            cancelBtn.Clicked += (a, b) =>
            {
                Canceled = true;
                App.Director.PopState(this);
            };
            layoutBox.AddChild(cancelBtn);



            // This runs after _buttonsLbl is created because the setter writes to it. If curInput
            // is null, it equals the initial null field, so the label update is skipped.
            InputInfo = curInput;
            WidgetRules.AddDialogTweens(this);
        }



        /// <summary>
        /// The result depends on how the dialog closes. For example, if the user clears the binding
        /// and then presses Cancel, Show returns curInput unchanged; if they press Okay instead, it
        /// returns null.
        /// </summary>
        public static async Task<CustomInputInfo> Show(CustomInputInfo curInput, CustomInputInfo defaultInput)
        {
            var cid = new CustomizeInputDialog(curInput, defaultInput);
            await App.Director.PushState(cid);
            if (cid.Canceled)
                return curInput;


            return cid.InputInfo;
        }



        /// <summary>
        /// A new combination is built only on a frame where something was newly pressed. Releasing
        /// buttons never changes InputInfo, so the last combination stays until the next press.
        /// </summary>
        public override void Input()
        {
            base.Input();

            if (ButtonsWerePressed())
            {
                // Reads everything currently held, not just the new press. Holding Ctrl and then
                // pressing K first captures [ControlLeft] and then, on K's frame, keys [K,
                // ControlLeft] in KEYS order.
                GetButtonsDown(out ViKey[] keys, out MouseButton[] mouseButtons);
                // If no listed button is still held on the press frame, both arrays come back null
                // and InputInfo becomes null.
                InputInfo = (keys != null || mouseButtons != null) ? new CustomInputInfo(keys, mouseButtons) : null;
            }
        }
        /// <summary>
        /// Returns true as soon as any listed mouse button (only while over _clickBox) or listed
        /// key reports WasPressed this frame.
        /// </summary>
        private bool ButtonsWerePressed()
        {
            if (_clickBox.IsMouseOver)
            {
                foreach (var mb in MOUSE_BUTTONS)
                    if (App.Mouse[mb].WasPressed)
                        return true;
            }

            foreach (var key in KEYS)
                if (App.Keyboard[key].WasPressed)
                    return true;


            return false;
        }
        private void GetButtonsDown(out ViKey[] keys, out MouseButton[] mouseButtons)
        {
            List<ViKey> keyList = new List<ViKey>();
            List<MouseButton> mouseButtonsList = new List<MouseButton>();

            if (_clickBox.IsMouseOver)
            {
                foreach (var mb in MOUSE_BUTTONS)
                    if (App.Mouse[mb])
                        mouseButtonsList.Add(mb);
            }

            foreach (var key in KEYS)
                if (App.Keyboard[key])
                    keyList.Add(key);


            // Empty lists become null rather than empty arrays, which Input relies on to tell
            // whether anything was held.
            keys = keyList.Count > 0 ? keyList.ToArray() : null;
            mouseButtons = mouseButtonsList.Count > 0 ? mouseButtonsList.ToArray() : null;
        }
    }
}
