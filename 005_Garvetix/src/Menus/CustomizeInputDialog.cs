/*
 * Shows a modal dialog in which the user rebinds one input by pressing keys or clicking mouse
 * buttons, and hands back the chosen binding. Show builds the dialog, pushes it as a state and
 * waits until Okay or Cancel pops it. While the dialog is open, each Input pass checks whether
 * anything was newly pressed. If so, it rebuilds InputInfo from every key held and from every
 * mouse button held while the cursor is over the click box. Clear and Default set InputInfo
 * directly. The property setter keeps the displayed text in step with the stored value.
 */
using Garvetix.Input;
using Garvetix.Localization;
using Halfling;
using Halfling.Application;
using Halfling.Gui;
using Halfling.Gui.Dialogs;
using Halfling.Input;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Halfling.Geometry;

namespace Garvetix.Menus
{
    class CustomizeInputDialog : DialogBase
    {
        /// <summary>
        /// Every MouseButton value, scanned on each frame while the dialog is open.
        /// </summary>
        private static readonly MouseButton[] MOUSE_BUTTONS =
            ((MouseButton[])Enum.GetValues(typeof(MouseButton)))
            .ToArray();

        /// <summary>
        /// Every ViKey value; any of them can become part of a binding.
        /// </summary>
        private static readonly ViKey[] KEYS =
            ((ViKey[])Enum.GetValues(typeof(ViKey)))
            .ToArray();

        private readonly SimpleBox _clickBox;
        private readonly Label _buttonsLbl;
        private CustomInputInfo p_inputInfo;
        /// <summary>
        /// The setter changes state and refreshes the label only when the new value differs, so
        /// reassigning the same binding does no work. A null value shows an empty label.
        /// </summary>
        public CustomInputInfo InputInfo
        {
            get => p_inputInfo;
            set
            {
                if (value != p_inputInfo)
                {
                    p_inputInfo = value;
                    _buttonsLbl.Text = p_inputInfo?.ToString() ?? "";
                }
            }
        }
        /// <summary>
        /// Set by Okay (false) or Cancel (true) just before the dialog pops itself; Show reads it
        /// to choose which binding to return.
        /// </summary>
        public bool Canceled { get; private set; }

        /// <exception cref="ArgumentException" />
        public CustomizeInputDialog(CustomInputInfo curInput, CustomInputInfo defaultInput)
        {
            // A fixed 300×300 box centred on the screen. Children use percentage rows: prompt
            // 0–20%, click box 20–60%, Clear/Default 60–80%, Okay/Cancel 80–100%.
            var box = new LayoutBox
            {
                AnchorRect = AnchorPresets.Center,
                Rect = new Rect(-150, -150, 300, 300),
            };
            box.Children.BorderPadding = new Borders(10);
            AddChild(box);

            var lbl = new Label
            {
                TextProvider = Strings.KeyString("Inputs/PressKeyOrClick"),
                PercentileRect = new Rect(0, 0, 100, 20),
                TextRenderer =
                {
                    Padding = new Borders(10),
                },
            };
            box.AddChild(lbl);

            // Area the user clicks on: mouse buttons count only while the cursor is over it, so
            // clicks on the dialog's buttons are not captured as a binding.
            _clickBox = new SimpleBox
            {
                PercentileRect = new Rect(0, 20, 100, 40),
                NineSlice =
                {
                    Flags =
                        NineSliceFlags.MiddleHorizontal |
                        NineSliceFlags.MiddleVertical,
                },
            };
            box.AddChild(_clickBox);

            _buttonsLbl = new Label
            {
                AnchorRect = AnchorPresets.Fill,
                TextRenderer =
                {
                    FontSize = 24,
                    XmlFormatting = true
                }
            };
            _clickBox.AddChild(_buttonsLbl);
            
            var clearBtn = new Button
            {
                PercentileRect = new Rect(0, 60, 50, 20),
            };
            // Moves each button down 10 px from the row above and pulls the two halves 5 px apart
            // each, giving a 10 px gap between them.
            clearBtn.Top += 10;
            clearBtn.Right -= 5;
            clearBtn.TextProvider = Strings.KeyString("Inputs/Clear");
            clearBtn.Clicked += (a, b) =>
            {
                // Clearing leaves no binding; if Okay follows, Show returns null.
                InputInfo = null;
            };
            box.AddChild(clearBtn);

            var defaultBtn = new Button
            {
                PercentileRect = new Rect(50, 60, 50, 20),
            };
            defaultBtn.Top += 10;
            defaultBtn.Left += 5;
            defaultBtn.TextProvider = Strings.KeyString("Inputs/Default");
            defaultBtn.Clicked += (a, b) =>
            {
                // Assigns the same defaultInput instance passed to the constructor.
                InputInfo = defaultInput;
            };
            box.AddChild(defaultBtn);

            var okayBtn = new Button(WidgetRules.Instance.OkayButton)
            {
                PercentileRect = new Rect(0, 80, 50, 20),
            };
            okayBtn.Top += 10;
            okayBtn.Right -= 5;
            okayBtn.TextProvider = Strings.KeyString("Misc/Okay");
            okayBtn.Clicked += (a, b) =>
            {
                Canceled = false;
                App.Director.PopState(this);
            };
            box.AddChild(okayBtn);

            var cancelBtn = new Button
            {
                PercentileRect = new Rect(50, 80, 50, 20),
            };
            cancelBtn.Top += 10;
            cancelBtn.Left += 5;
            cancelBtn.TextProvider = Strings.KeyString("Misc/Cancel");
            cancelBtn.Clicked += (a, b) =>
            {
                Canceled = true;
                App.Director.PopState(this);
            };
            box.AddChild(cancelBtn);

            // Assigned after _buttonsLbl exists, because the setter writes to that label.
            InputInfo = curInput;
            WidgetRules.AddDialogTweens(this);
        }

        /// <summary>
        /// Returns the original curInput when cancelled, otherwise whatever InputInfo holds at the
        /// moment Okay was clicked, which may be null after Clear.
        /// </summary>
        public static async Task<CustomInputInfo> Show(CustomInputInfo curInput, CustomInputInfo defaultInput)
        {
            var cid = new CustomizeInputDialog(curInput, defaultInput);
            await App.Director.PushState(cid);
            if (cid.Canceled) return curInput;
            return cid.InputInfo;
        }

        public override void Input()
        {
            base.Input();
            // Rebuilds only on a fresh press, so a chord grows as keys are added. Holding Ctrl and
            // then pressing S records both, because the press of S triggers a scan of everything
            // held at that moment.
            if (ButtonsWerePressed())
            {
                GetButtonsDown(out ViKey[] keys, out MouseButton[] mouseButtons);
                // GetButtonsDown gives null rather than an empty array for an empty group, so a
                // binding may have only keys or only mouse buttons.
                if (keys != null || mouseButtons != null) InputInfo = new CustomInputInfo(keys, mouseButtons);
                else InputInfo = null;
            }
        }

        /// <summary>
        /// True as soon as any tracked key, or any mouse button over the click box, reports
        /// WasPressed this frame; otherwise false.
        /// </summary>
        private bool ButtonsWerePressed()
        {
            if (_clickBox.IsMouseOver)
            {
                foreach (var btn in MOUSE_BUTTONS)
                {
                    if (App.Mouse[btn].WasPressed) return true;
                }
            }

            foreach (var key in KEYS)
            {
                if (App.Keyboard[key].WasPressed) return true;
            }

            return false;
        }

        /// <summary>
        /// Collects every key and every mouse button (mouse only over the click box) whose state
        /// reads as held, and returns each list as an array, or as null when the list is empty.
        /// </summary>
        private void GetButtonsDown(out ViKey[] keys, out MouseButton[] mouseButtons)
        {
            var keysL = new List<ViKey>();
            var mouseButtonsL = new List<MouseButton>();
            if (_clickBox.IsMouseOver)
            {
                foreach (var btn in MOUSE_BUTTONS)
                {
                    if (App.Mouse[btn])
                    {
                        mouseButtonsL.Add(btn);
                    }
                }
            }

            foreach (var key in KEYS)
            {
                if (App.Keyboard[key])
                {
                    keysL.Add(key);
                }
            }

            keys = keysL.Count > 0 ? keysL.ToArray() : null;
            mouseButtons = mouseButtonsL.Count > 0 ? mouseButtonsL.ToArray() : null;
        }
    }
}
