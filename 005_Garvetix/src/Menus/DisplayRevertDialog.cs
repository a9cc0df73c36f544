/*
 * Lets the user confirm new display settings within a time limit, and restores the previous ones
 * otherwise. The nested Settings class snapshots the window mode, the borderless preference, the
 * full-screen mode, the monitor, vsync and the high-DPI mode. It can compare a snapshot with the
 * live values or write the snapshot back. The dialog is given the snapshot taken before the
 * change. It counts down in Draw and reverts when the time runs out. Keep closes it without
 * touching anything, and Revert (or the Cancel hotkey) reapplies the snapshot before closing.
 */
using Garvetix.Localization;
using Halfling;
using Halfling.Application;
using Halfling.Graphics.RenderTrees;
using Halfling.Gui;
using Halfling.Gui.Dialogs;
using Halfling.Logging;
using Halfling.Timing;
using Halfling.Windows;
using System;
using Garvetix.Input;

namespace Garvetix.Menus
{
    class DisplayRevertDialog : DialogBase
    {
        /// <summary>
        /// Immutable snapshot of display-related values, taken partly from App.Window and partly
        /// from Garvetix.Settings. It can be created only through FromCurrent.
        /// </summary>
        public class Settings
        {
            public readonly WindowMode WindowMode;
            public readonly bool PreferBorderlessWindowToggle;
            public readonly ScreenMode FullScreenMode;
            public readonly int MonitorIndex;
            public readonly VSyncMode VSync;
            public readonly bool HighDpiMode;

            private Settings()
            {
                WindowMode = App.Window.WindowMode;
                PreferBorderlessWindowToggle = Garvetix.Settings.PreferBorderlessWindowToggle;
                FullScreenMode = App.Window.FullScreenMode;
                MonitorIndex = App.Window.MonitorIndex;
                VSync = App.Window.VSync;
                HighDpiMode = Garvetix.Settings.HighDpiMode;
            }

            /// <summary>
            /// True when any one of the six stored values differs from its live counterpart.
            /// </summary>
            public bool DiffersFromCurrent()
            {
                return
                    WindowMode != App.Window.WindowMode ||
                    PreferBorderlessWindowToggle != Garvetix.Settings.PreferBorderlessWindowToggle ||
                    FullScreenMode != App.Window.FullScreenMode ||
                    MonitorIndex != App.Window.MonitorIndex ||
                    VSync != App.Window.VSync ||
                    HighDpiMode != Garvetix.Settings.HighDpiMode;
            }

            /// <summary>
            /// Writes all six values back in a fixed order, including those that have not changed.
            /// </summary>
            public void Apply()
            {
                App.Window.WindowMode = WindowMode;
                Garvetix.Settings.PreferBorderlessWindowToggle = PreferBorderlessWindowToggle;
                App.Window.FullScreenMode = FullScreenMode;
                App.Window.MonitorIndex = MonitorIndex;
                App.Window.VSync = VSync;
                Garvetix.Settings.HighDpiMode = HighDpiMode;
            }

            public static Settings FromCurrent()
            {
                return new Settings();
            }
        }

        /// <summary>
        /// Length of the countdown, in seconds, before the settings revert automatically.
        /// </summary>
        private const float REVERT_SECONDS = 15;

        private readonly Settings _revertTo;
        private readonly Label _timeRemainingLbl;
        /// <summary>
        /// Fractional seconds left. It starts at REVERT_SECONDS and falls below zero on the frame
        /// that triggers the revert.
        /// </summary>
        private float _timeRemaining = REVERT_SECONDS;

        public DisplayRevertDialog(Settings revertTo)
        {
            // A snapshot is required, since reverting dereferences it without a check.
            if (revertTo == null) throw new ArgumentNullException(nameof(revertTo));
            _revertTo = revertTo;
            // 400 px wide box centred horizontally, whose height grows to fit docked children:
            // message and countdown at the top, and the button row docked at the bottom.
            var box = new LayoutBox
            {
                AnchorRect = AnchorPresets.Center,
                X = -200,
                Width = 400,
                AutoSize =
                {
                    AutoHeightMode = AutoSizeMode.Enlarge,
                    Anchor = new Vector2D(0.5f, 0.5f),
                },
                Children =
                {
                    LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom,
                },
                DockedChildren =
                {
                    BorderPadding = new Borders(10, 10, 10, 10),
                },
                RenderSettings =
                {
                    PerformanceMode = RenderPerformanceMode.Sprites,
                },
            };
            AddChild(box);

            var revertButtonsBox = new LayoutBox
            {
                Height = 50,
                DockMode = DockMode.Bottom,
                NineSlice =
                {
                    SelfActive = false
                }
            };
            box.DockedChildren.Add(revertButtonsBox);

            var keepBtn = new Button(WidgetRules.Instance.OkayButton)
            {
                PercentileRect = new Rect(0, 0, 49, 100),
                TextProvider = Strings.KeyString("Settings/KeepSettings"),
            };
            revertButtonsBox.AddChild(keepBtn);
            keepBtn.Clicked += OnKeep;

            var revertBtn = new Button
            {
                PercentileRect = new Rect(51, 0, 49, 100),
                TextProvider = Strings.KeyString("Settings/RevertSettings"),
                Hotkey = Inputs.General.Cancel,
            };
            revertButtonsBox.AddChild(revertBtn);
            revertBtn.Clicked += OnRevert;

            var settingsChangedLbl = new Label
            {
                TextProvider = Strings.KeyString("Settings/SettingsChanged"),
                DockMode = DockMode.Top,
                AutoSize =
                {
                    AutoHeightMode = AutoSizeMode.Enlarge,
                },
            };
            box.DockedChildren.Add(settingsChangedLbl);

            _timeRemainingLbl = new Label
            {
                DockMode = DockMode.Top,
                AutoSize =
                {
                    AutoHeightMode = AutoSizeMode.Enlarge,
                },
                Text = Mathx.Ceiling(_timeRemaining).ToString(),
                TextRenderer =
                {
                    FontSize = 32,
                    Padding = new Borders(0, 20, 0, 20),
                },
            };
            box.DockedChildren.Add(_timeRemainingLbl);

            WidgetRules.AddDialogTweens(this);
        }

        /// <summary>
        /// The countdown runs on draw frames and only while this dialog is the top state, so it
        /// pauses if another state is pushed above it. Each frame subtracts the clock's delta time,
        /// updates the label and reverts once the remaining time is at most zero.
        /// </summary>
        public override void Draw()
        {
            if (App.Director.PeekState() == this)
            {
                _timeRemaining -= App.Clock.DeltaTime;
                _timeRemainingLbl.Text = Mathx.Ceiling(_timeRemaining).ToString();
                if (_timeRemaining <= 0)
                {
                    OnRevert(null, null);
                }
            }
            base.Draw();
        }

        /// <summary>
        /// Keeping needs no action: the new settings are already live, so the dialog just pops.
        /// </summary>
        private void OnKeep(object sender, EventArgs e)
        {
            App.Director.PopState(this);
        }

        /// <summary>
        /// Shared by the Revert button and the countdown, which passes null sender and args. It
        /// reapplies the snapshot, logs the revert and pops the dialog.
        /// </summary>
        private void OnRevert(object sender, EventArgs e)
        {
            _revertTo.Apply();
            Logger.Log("Settings reverted.");
            App.Director.PopState(this);
        }
    }
}
