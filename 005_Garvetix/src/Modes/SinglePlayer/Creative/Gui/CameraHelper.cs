/*
 * Runs a creative-mode window that glides the camera from a saved start view to a saved end view.
 * The immediate-mode GUI callback edits a ConfigState that lives on the CreativeSimModeManager
 * rather than on the window, and a Start press records the clock time. Before each frame is drawn,
 * OnUpdateCamera turns the time since that moment into an eased position between the two views. It
 * keeps moving the camera until the end is reached or Stop clears the start time. Unpause events
 * from the current simulation can restart the glide, and the subscription moves to each new
 * simulation when the game switches.
 */
using Halfling;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Quick;
using Halfling.Gui.Quick.Components;
using Halfling.Serialization;
using Halfling.Timing;
using Garvetix.Game;
using Garvetix.Gui;
using Garvetix.Localization;
using System;
using Garvetix.Modes.SinglePlayer.Creative;
using Garvetix.Simulation.Cameras;
using ViewController = Garvetix.Simulation.Cameras.ViewController;

namespace Garvetix.Modes.SinglePlayer.Creative.Gui
{
    class CameraHelper : QuickWindowBox
    {
        /// <summary>
        /// Reads the config through the simulation's mode, so the cast throws if that mode is not a
        /// CreativeSimModeManager. A ConfigState is created on first access and then reused, so the
        /// settings follow the simulation mode and not this window instance.
        /// </summary>
        public ConfigState Config
        {
            get
            {
                var m = (CreativeSimModeManager)_game.Sim.Mode;
                return m.CameraHelperConfig ?? (m.CameraHelperConfig = new ConfigState());
            }
        }

        readonly GameRoot _game;

        /// <summary>
        /// The clock time at which the running glide started, or null when no glide is running.
        /// OnEditorGui and OnUnpaused set it, and OnUpdateCamera does nothing while it is null.
        /// </summary>
        Time? _startTime;

        public CameraHelper(GameRoot game)
            : base(default)
        {
            if (game == null) throw new ArgumentNullException(nameof(game));

            _game = game;
            TitleTextProvider = Strings.KeyString("CreativeMode/CameraHelper/Title");
            Children.BorderPadding = new Borders(5);
            Children.WidgetPadding = new Vector2D(5, 5);
            // OnEditorGui is called back by the quick widget manager to build the window's
            // widgets. BeforeFrameDraw drives the camera motion once per drawn frame.
            QuickWidgetManager.Callback += OnEditorGui;
            BeforeFrameDraw += OnUpdateCamera;
            // The pair of simulation-switch handlers moves the Unpaused subscription from the
            // outgoing simulation to the incoming one.
            game.SwitchingSimulation += OnSwitchingSimulation;
            game.SwitchedSimulation += OnSwitchedSimulation;
            WidgetRules.AddDialogTweens(this);
        }


        void OnEditorGui(QuickGui gui)
        {
            gui.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;

            // Config returns the same ConfigState object each time, so the ref passed here points
            // at its stored field and a Set press writes straight into the saved config.
            TransformRow("Start", ref Config.Start);

            TransformRow("End", ref Config.End);

            using (gui.InlineLabelLayout(Strings.GetText("CreativeMode/CameraHelper/Delay")))
                Config.Delay = gui.DoubleEditField(Config.Delay);
            using (gui.InlineLabelLayout(Strings.GetText("CreativeMode/CameraHelper/Duration")))
                Config.Duration = gui.DoubleEditField(Config.Duration);
            using (gui.InlineLabelLayout(Strings.GetText("CreativeMode/CameraHelper/Tween")))
            {
                gui.EnumDropList(
                    ref Config.TweenMode,
                    tm => Strings.GetText("CreativeMode/CameraHelper/TweenMode/" + tm));
            }
            gui.ToggleButton(
                default(ToggleButton.Style),
                Strings.GetText("CreativeMode/CameraHelper/GoWhenUnpaused"),
                ref Config.GoWhenUnpaused);

            // Start is offered only while no glide is running. It is disabled until both views are
            // set and Duration is positive, so the interpolation range in OnUpdateCamera has a
            // nonzero width.
            if (_startTime == null)
            {
                bool enabled = Config.Start != null &&
                               Config.End != null &&
                               Config.Duration > 0;
                if (gui.Button(
                    Strings.GetText("CreativeMode/CameraHelper/Start"),
                    QuickWidgetModifiers.Height(50),
                    enabled ? null : QuickWidgetModifiers.InputDisabled))
                {
                    _startTime = App.Clock.Time;
                }
            }
            else
            {
                if (gui.Button(
                    Strings.GetText("CreativeMode/CameraHelper/Stop"),
                    QuickWidgetModifiers.Height(50)))
                {
                    _startTime = null;
                }
            }

            // Builds one row: a View button that jumps the camera to the stored transform, a Set
            // button that captures the current camera, and a label showing the stored values or
            // the "None" text.
            void TransformRow(string keyPrefix, ref CameraTransform? ct)
            {
                using (gui.LayoutRegion(
                    null,
                    QuickWidgetModifiers.MinAutoHeight(28)))
                {
                    string transformText;
                    if (ct is CameraTransform t)
                        transformText = Strings.FormatText(
                            "CreativeMode/CameraHelper/" + keyPrefix + "Fmt",
                            t.Location.X,
                            t.Location.Y,
                            t.Rotation,
                            t.UniformScale);
                    else
                        transformText = Strings.GetText(
                            "CreativeMode/CameraHelper/" + keyPrefix + "None");

                    if (gui.Button(
                        Strings.GetText("CreativeMode/CameraHelper/View"),
                        QuickWidgetModifiers.Dock(DockMode.Left),
                        QuickWidgetModifiers.Width(75),
                        ct == null ? QuickWidgetModifiers.InputDisabled : null))
                    {
                        // The view controller's rotation and zoom targets are set to the values
                        // just applied, so they agree with the camera that was placed.
                        _game.Sim.Camera.Location = ct.Value.Location;
                        _game.Sim.Camera.Rotation = ct.Value.Rotation;
                        _game.Sim.Camera.UniformScale = ct.Value.UniformScale;
                        _game.Sim.Camera.ViewController.FRTargetRotation = _game.Sim.Camera.Rotation;
                        _game.Sim.Camera.ViewController.FRTargetZoomScale = _game.Sim.Camera.UniformScale;
                    }

                    if (gui.Button(
                        Strings.GetText("CreativeMode/CameraHelper/Set"),
                        QuickWidgetModifiers.Dock(DockMode.Left),
                        QuickWidgetModifiers.Width(75)))
                    {
                        ct = new CameraTransform
                        {
                            Location = _game.Sim.Camera.Location,
                            Rotation = _game.Sim.Camera.Rotation,
                            UniformScale = _game.Sim.Camera.UniformScale
                        };
                    }

                    gui.Label(
                        transformText,
                        QuickWidgetModifiers.TextAlignLeft,
                        QuickWidgetModifiers.WrapText,
                        QuickWidgetModifiers.Dock(DockMode.Fill),
                        QuickWidgetModifiers.AutoHeight);
                }
            }
        }

        /// <summary>
        /// Maps time to progress with delay and duration. For example, with a start at 10, Delay 2,
        /// Duration 4 and the clock at 14, the sample is 14 - 2 = 12, giving (12 - 10) / 4 = 0.5.
        /// Progress is 0 once the delay has passed and 1 after a further Duration.
        /// </summary>
        void OnUpdateCamera(object sender, EventArgs e)
        {
            if (_startTime == null || Config.Start == null || Config.End == null)
                return;

            float lerp = Mathx.InverseLerp(
                (float)_startTime.Value,
                (float)(_startTime.Value + Config.Duration),
                (float)(App.Clock.Time - Config.Delay));
            CameraNode cam = _game.Sim.Camera;
            // The focus is cleared on every frame the glide runs, so the camera is positioned only
            // by the values written below.
            cam.ViewController.ClearFocus(true);

            // Every mode applies the same curve to location, rotation and scale. An enum value
            // outside the four defined ones, for example one read from serialized config, throws.
            switch (Config.TweenMode)
            {
                case TweenMode.Linear:
                    cam.Location = Vector2D.Lerp(Config.Start.Value.Location, Config.End.Value.Location, lerp);
                    cam.Rotation = Direction.Lerp(Config.Start.Value.Rotation, Config.End.Value.Rotation, lerp);
                    cam.UniformScale = Mathx.Lerp(Config.Start.Value.UniformScale, Config.End.Value.UniformScale, lerp);
                    break;
                case TweenMode.EaseIn:
                    cam.Location = Vector2D.EaseIn(Config.Start.Value.Location, Config.End.Value.Location, lerp);
                    cam.Rotation = Direction.EaseIn(Config.Start.Value.Rotation, Config.End.Value.Rotation, lerp);
                    cam.UniformScale = Mathx.EaseIn(Config.Start.Value.UniformScale, Config.End.Value.UniformScale, lerp);
                    break;
                case TweenMode.EaseOut:
                    cam.Location = Vector2D.EaseOut(Config.Start.Value.Location, Config.End.Value.Location, lerp);
                    cam.Rotation = Direction.EaseOut(Config.Start.Value.Rotation, Config.End.Value.Rotation, lerp);
                    cam.UniformScale = Mathx.EaseOut(Config.Start.Value.UniformScale, Config.End.Value.UniformScale, lerp);
                    break;
                case TweenMode.EaseInOut:
                    cam.Location = Vector2D.EaseInOut(Config.Start.Value.Location, Config.End.Value.Location, lerp);
                    cam.Rotation = Direction.EaseInOut(Config.Start.Value.Rotation, Config.End.Value.Rotation, lerp);
                    cam.UniformScale = Mathx.EaseInOut(Config.Start.Value.UniformScale, Config.End.Value.UniformScale, lerp);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
            // The view controller's targets are kept equal to the tweened camera, as the View
            // button also does.
            cam.ViewController.FRTargetRotation = cam.Rotation;
            cam.ViewController.FRTargetZoomScale = cam.UniformScale;

            // The glide ends when progress reaches 1, leaving the camera on the end view.
            if (lerp >= 1)
                _startTime = null;
        }

        void OnSwitchingSimulation(object sender, EventArgs e)
        {
            // Only comes into play if we're switching back to editor
            if (_game.Sim != null)
                _game.Sim.Unpaused -= OnUnpaused;
        }

        void OnSwitchedSimulation(object sender, EventArgs e)
        {
            _game.Sim.Unpaused += OnUnpaused;
        }

        void OnUnpaused(object sender, EventArgs e)
        {
            // With GoWhenUnpaused set and a positive duration, every unpause restarts the glide
            // from the start view.
            if (Config.GoWhenUnpaused && Config.Duration > 0)
                _startTime = App.Clock.Time;
        }



        #region Config

        /// <summary>
        /// The saved camera-helper settings. Start and End stay null until captured with Set. A
        /// null view disables its View button and blocks starting a glide.
        /// </summary>
        [ReflectiveSerialization(Explicit = true)]
        public class ConfigState
        {
            [Serialize(Optional = true)]
            public Time Delay = 0;
            [Serialize(Optional = true)]
            public Time Duration = 1;
            [Serialize(Optional = true)]
            public TweenMode TweenMode;
            [Serialize(Optional = true)]
            public bool GoWhenUnpaused;

            [Serialize(Optional = true)]
            public CameraTransform? Start;
            [Serialize(Optional = true)]
            public CameraTransform? End;
        }

        public enum TweenMode
        {
            Linear,
            EaseIn,
            EaseOut,
            EaseInOut
        }

        /// <summary>
        /// A snapshot of the camera's location, rotation and uniform scale, captured by Set and
        /// applied by View and by the glide.
        /// </summary>
        [ReflectiveSerialization(Explicit = true)]
        public struct CameraTransform
        {
            [Serialize]
            public Vector2D Location;
            [Serialize]
            public Direction Rotation;
            [Serialize]
            public float UniformScale;
        }

        #endregion
    }
}
