/*
 * Shows a confirmation dialog after display settings change and counts down fifteen seconds,
 * reapplying a saved Settings snapshot unless the player keeps the change. For a revert to restore
 * the previous state, the snapshot must be taken with Settings.FromCurrent before the window is
 * changed; DiffersFromCurrent reports whether anything changed since then. Draw lowers the timer
 * only while this dialog is the top state and calls OnRevert when it reaches zero. Keep just pops
 * the dialog, while Revert applies the snapshot, sets WasReverted, and then pops.
 */
using Garvetix.Graphics;
using Garvetix.Localization;
using Garvetix.Input;
using Halfling;
using Halfling.Coordinates;
using Halfling.Assets;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.RenderTrees;
using Halfling.Gui;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Dialogs;
using Halfling.Gui.Layout;
using Halfling.Logging;
using Halfling.Maths;
using Halfling.Timing;
using Halfling.Windows;
using System;
using Rect = Halfling.Geometry.Rect;

namespace Garvetix.Gui
{
    internal class DisplayRevertDialog : DialogBase
    {
        /// <summary>
        /// Countdown length in seconds, which is also the first number shown.
        /// </summary>
        private const float REVERT_SECONDS = 15;



        private readonly Settings _revertTo;

        private readonly Label _timeRemainingLbl;
        /// <summary>
        /// Shown rounded up, so 14.2 seconds left displays as 15 and the label reads 0 only once
        /// time has run out.
        /// </summary>
        private float _timeRemaining = REVERT_SECONDS;

        public bool WasReverted { get; private set; }



        public DisplayRevertDialog(Settings revertTo)
        {
            _revertTo = revertTo ?? throw new ArgumentNullException(nameof(revertTo));

            var lbox = new LayoutBox();
            lbox.AnchorRect = AnchorPresets.Center;
            // X of -200 with a width of 400 centres the box horizontally. Its height comes from
            // AutoSize around the docked children.
            lbox.X = -200;
            lbox.Width = 400;
            lbox.AutoSize.AutoHeightMode = AutoSizeMode.Vertical;
            lbox.AutoSize.Anchor = new Vector2D(0.5f, 0.5f);
            lbox.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
            lbox.DockedChildren.BorderPadding = new Borders(10, 10, 10, 10);
            lbox.RenderSettings.PerformanceMode = RenderPerformanceMode.NeverUseQuads;
            AddChild(lbox);


            var btnBox = new LayoutBox();
            btnBox.Height = 50;
            btnBox.DockMode = Halfling.Gui.DockMode.Bottom;
            btnBox.NineSlice.SelfActive = false;
            // The buttons dock to the bottom, while the message and timer labels dock to the top
            // in the order they are added.
            lbox.DockedChildren.Add(btnBox);

            var okayBtn = (new Button(WidgetRules.Instance.OkayButton));
            okayBtn.PercentileRect = new Rect(0f, 0f, 49f, 100f);
            okayBtn.TextProvider = Strings.KeyString("Settings/KeepSettings");
            btnBox.AddChild(okayBtn);
            okayBtn.Clicked += OnKeep;

            var cancelBtn = new Button();
            cancelBtn.PercentileRect = new Rect(51f, 0f, 49f, 100f);
            cancelBtn.TextProvider = Strings.KeyString("Settings/RevertSettings");
            // The general Cancel hotkey triggers a revert, not a keep.
            cancelBtn.Hotkey = Inputs.General.Cancel;
            btnBox.AddChild(cancelBtn);
            cancelBtn.Clicked += OnRevert;


            var msgLbl = new Label();
            msgLbl.TextProvider = Strings.KeyString("Settings/SettingsChanged");
            msgLbl.DockMode = Halfling.Gui.DockMode.Top;
            msgLbl.AutoSize.AutoHeightMode = AutoSizeMode.Vertical;
            lbox.DockedChildren.Add(msgLbl);

            _timeRemainingLbl = new Label();
            _timeRemainingLbl.DockMode = Halfling.Gui.DockMode.Top;
            _timeRemainingLbl.AutoSize.AutoHeightMode = AutoSizeMode.Vertical;
            _timeRemainingLbl.Text = Mathx.Ceiling(_timeRemaining).ToString();
            _timeRemainingLbl.TextRenderer.FontSize = 32;
            _timeRemainingLbl.TextRenderer.Padding = new Borders(0, 20, 0, 20);
            lbox.DockedChildren.Add(_timeRemainingLbl);
            


            WidgetRules.AddDialogTweens(this);
        }



        public override void Draw()
        {
            // The countdown pauses whenever another state sits above this one, so time spent in a
            // dialog stacked on top does not count.
            if (App.Director.PeekState() == this)
            {
                // At 60 frames per second this removes about 0.0167 per frame, so a full countdown
                // takes about 900 frames.
                _timeRemaining -= App.Clock.DeltaTime;
                _timeRemainingLbl.Text = Mathx.Ceiling(_timeRemaining).ToString();


                // Running out of time behaves exactly like pressing Revert, with null sender and
                // args.
                if (_timeRemaining <= 0)
                    OnRevert(null, null);
            }

            base.Draw();
        }



        /// <summary>
        /// WasReverted stays false, so the new settings remain in place.
        /// </summary>
        private void OnKeep(object sender, EventArgs e)
        {
            App.Director.PopState(this);
        }

        private void OnRevert(object sender, EventArgs e)
        {
            // The snapshot is applied before popping, so the old display settings are restored by
            // the time the caller can read WasReverted.
            _revertTo.Apply();
            Logger.Log("Settings reverted.");
            WasReverted = true;
            App.Director.PopState(this);
        }



        /// <summary>
        /// An immutable snapshot of six display values, some from App.Window and some from
        /// Garvetix.Settings.
        /// </summary>
        public class Settings
        {
            public readonly WindowMode WindowMode;
            public readonly bool PreferBorderlessWindowToggle;

            public readonly ScreenMode FullScreenMode;
            public readonly int MonitorIndex;
            public readonly VSyncMode VSync;

            public readonly DpiScaleMode DpiScaleMode;



            /// <summary>
            /// Private, so snapshots can only be created through FromCurrent, which reads the live
            /// values at call time.
            /// </summary>
            private Settings()
            {
                WindowMode = App.Window.WindowMode;
                PreferBorderlessWindowToggle = Garvetix.Settings.PreferBorderlessWindowToggle;
                FullScreenMode = App.Window.FullScreenMode;
                MonitorIndex = App.Window.MonitorIndex;
                VSync = App.Window.VSync;
                DpiScaleMode = Garvetix.Settings.DpiScaleMode;
            }



            /// <summary>
            /// Returns true if any of the six captured values differs from its live counterpart.
            /// </summary>
            public bool DiffersFromCurrent()
            {
                return WindowMode != App.Window.WindowMode ||
                    PreferBorderlessWindowToggle != Garvetix.Settings.PreferBorderlessWindowToggle ||
                    FullScreenMode != App.Window.FullScreenMode ||
                    MonitorIndex != App.Window.MonitorIndex ||
                    VSync != App.Window.VSync ||
                    DpiScaleMode != Garvetix.Settings.DpiScaleMode;
            }

            /// <summary>
            /// Writes each captured value back to the same property it was read from, in
            /// declaration order.
            /// </summary>
            public void Apply()
            {
                App.Window.WindowMode = WindowMode;
                Garvetix.Settings.PreferBorderlessWindowToggle = PreferBorderlessWindowToggle;
                App.Window.FullScreenMode = FullScreenMode;
                App.Window.MonitorIndex = MonitorIndex;
                App.Window.VSync = VSync;
                Garvetix.Settings.DpiScaleMode = DpiScaleMode;
            }



            public static Settings FromCurrent() => new Settings();
        }
    }
}
