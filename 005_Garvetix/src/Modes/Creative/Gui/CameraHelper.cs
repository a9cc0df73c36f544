/*
 * A creative-mode window that records two camera poses (location, rotation, uniform scale) and
 * animates the simulation camera from one to the other over Duration with a chosen easing curve,
 * after an optional Delay. Config is stored on the current simulation's mode manager. OnEditorGui
 * edits the config and starts or stops a run by setting _startTime from App.Clock. OnUpdateCamera
 * runs before each frame draw: it turns elapsed time into progress and writes the pose to the
 * camera and its view controller targets. It clears _startTime when progress reaches 1. A run can
 * also begin when the simulation is unpaused, and it can flip interior display once, at
 * ToggleInteriorDelay after the start.
 */
using System;
using Halfling;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Quick;
using Halfling.Gui.Quick.Components;
using Halfling.Gui.Quick.WidgetModifiers;
using Halfling.Serialization;
using Garvetix.Game;
using Garvetix.Gui;
using Garvetix.Localization;
using Garvetix.Simulation.Cameras;
using Halfling.Timing;
using static System.Math;

namespace Garvetix.Modes.Creative.Gui;

internal class CameraHelper : QuickWindowBox
{
	[ReflectiveSerialization(Explicit = true)]
	public struct CameraTransform
	{
		[Serialize]
		public Vector2 Location;

		[Serialize]
		public Direction Rotation;

		[Serialize]
		public float UniformScale;
	}

	public enum TweenMode
	{
		Linear,
		EaseIn,
		EaseOut,
		EaseInOut
	}

	[ReflectiveSerialization(Explicit = true)]
	public class ConfigState
	{
		[Serialize(Optional = true)]
		public CameraTransform? Start;

		[Serialize(Optional = true)]
		public CameraTransform? End;

		[Serialize(Optional = true)]
		public Time Delay = 0f;

		[Serialize(Optional = true)]
		public Time Duration = 1f;

		[Serialize(Optional = true)]
		public TweenMode TweenMode;

		[Serialize(Optional = true)]
		public bool GoWhenUnpaused;

		[Serialize(Optional = true)]
		public Time ToggleInteriorDelay = 0f;
	}

	private readonly GameRoot _game;

	/// <summary>
	/// Non-null only while an animation runs, holding the App.Clock time it started; OnUpdateCamera
	/// does nothing while it is null.
	/// </summary>
	private Time? _startTime;

	/// <summary>
	/// Each simulation's mode manager holds its own config; this needs _game.Sim to be non-null and
	/// its mode to be a CreativeSimModeManager.
	/// </summary>
	public ConfigState Config => ((CreativeSimModeManager)_game.Sim.Mode).CameraHelperConfig ??= new ConfigState();

	public CameraHelper(GameRoot game)
		: base(null)
	{
		if (game == null)
		{
			throw new ArgumentNullException("game");
		}
		_game = game;
		base.TitleTextProvider = Strings.KeyString("CreativeMode/CameraHelper/Title");
		base.BoundsProvider = game.Gui.RootWidget;
		((WidgetChildren<Widget>)(object)base.Children).BorderPadding = new Borders(5f);
		base.Children.WidgetPadding = new Vector2(5f, 5f);
		base.QuickWidgetManager.Callback = (QuickGuiCallback)(object)Delegate.Combine((Delegate)(object)base.QuickWidgetManager.Callback, new QuickGuiCallback(OnEditorGui));
		base.BeforeFrameDraw += OnUpdateCamera;
		game.SwitchingSimulation += OnSwitchingSimulation;
		game.SwitchedSimulation += OnSwitchedSimulation;
		if (game.Sim != null)
		{
			OnSwitchedSimulation(null, null);
		}
		WidgetRules.AddDialogTweens(this, null);
	}

	private void OnEditorGui(QuickGui gui)
	{
		gui.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
		DoAddUpdateLocationButtons("Start", ref Config.Start, gui);
		DoAddUpdateLocationButtons("End", ref Config.End, gui);
		using (gui.InlineLabelLayout(Strings.GetText("CreativeMode/CameraHelper/Delay")))
		{
			Config.Delay = (Time)gui.DoubleEditField((double)Config.Delay);
		}
		using (gui.InlineLabelLayout(Strings.GetText("CreativeMode/CameraHelper/Duration")))
		{
			Config.Duration = (Time)gui.DoubleEditField((double)Config.Duration);
		}
		using (gui.InlineLabelLayout(Strings.GetText("CreativeMode/CameraHelper/ToggleInteriorDelay")))
		{
			Config.ToggleInteriorDelay = (Time)gui.DoubleEditField((double)Config.ToggleInteriorDelay);
		}
		using (gui.InlineLabelLayout(Strings.GetText("CreativeMode/CameraHelper/Tween")))
		{
			// Each option's text key is built from the enum name, e.g.
			// "CreativeMode/CameraHelper/TweenMode/EaseIn".
			gui.EnumDropList(ref Config.TweenMode, (TweenMode tm) => Strings.GetText("CreativeMode/CameraHelper/TweenMode/" + tm));
		}
		gui.ToggleButton(ToggleButton.Style.CheckBox, Strings.GetText("CreativeMode/CameraHelper/GoWhenUnpaused"), ref Config.GoWhenUnpaused);
		if (!_startTime.HasValue)
		{
			// Start is enabled only when both poses are set and Duration is positive.
			bool arg = Config.Start.HasValue && Config.End.HasValue && Config.Duration > 0f;
			if (gui.Button(Strings.GetText("CreativeMode/CameraHelper/Start"), (IQuickWidgetModifier<Button>[])(object)new IQuickWidgetModifier<Button>[2]
			{
				QuickWidgetModifiers.Height(50f),
				arg ? null : QuickWidgetModifiers.InputDisabled
			}))
			{
				_startTime = App.Clock.Time;
			}
		}
		else if (gui.Button(Strings.GetText("CreativeMode/CameraHelper/Stop"), (IQuickWidgetModifier<Button>[])(object)new IQuickWidgetModifier<Button>[1] { QuickWidgetModifiers.Height(50f) }))
		{
			_startTime = null;
		}
	}

	private void OnUpdateCamera(object sender, EventArgs e)
	{
		if (!_startTime.HasValue)
		{
			return;
		}
		if (Config.ToggleInteriorDelay > 0f)
		{
			// This moment is measured from the start itself, not from start plus Delay.
			Time time = _startTime.Value + Config.ToggleInteriorDelay;
			// Flips exactly once, on the frame whose span crosses the moment: e.g. start 5, delay
			// 2, a frame at 7.05 with DeltaTime 0.15 has 7.05 >= 7 and 6.9 < 7, while the next
			// frame fails the second test.
			if (App.Clock.Time >= time && App.Clock.Time - App.Clock.DeltaTime < time)
			{
				Settings.ShowInteriors = !Settings.ShowInteriors;
			}
		}
		if (Config.Start.HasValue && Config.End.HasValue)
		{
			// Clock time minus Delay is placed on the span from start to start plus Duration, e.g.
			// start 10, Delay 1, Duration 4: at time 13 the shifted time 12 gives progress
			// (12-10)/4 = 0.5.
			float progress = Mathx.InverseLerp((float)_startTime.Value, (float)(_startTime.Value + Config.Duration), (float)(App.Clock.Time - Config.Delay));
			CameraNode camera = _game.Sim.Camera;
			camera.ViewController.ClearFocus();
			switch (Config.TweenMode)
			{
			case TweenMode.Linear:
				camera.Location = Vector2.Lerp(Config.Start.Value.Location, Config.End.Value.Location, progress);
				camera.Rotation = Direction.Lerp(Config.Start.Value.Rotation, Config.End.Value.Rotation, progress);
				camera.UniformScale = Mathx.Lerp(Config.Start.Value.UniformScale, Config.End.Value.UniformScale, progress);
				break;
			case TweenMode.EaseIn:
				camera.Location = Vector2.EaseIn(Config.Start.Value.Location, Config.End.Value.Location, progress);
				camera.Rotation = Direction.EaseIn(Config.Start.Value.Rotation, Config.End.Value.Rotation, progress);
				camera.UniformScale = Mathx.EaseIn(Config.Start.Value.UniformScale, Config.End.Value.UniformScale, progress);
				break;
			case TweenMode.EaseOut:
				camera.Location = Vector2.EaseOut(Config.Start.Value.Location, Config.End.Value.Location, progress);
				camera.Rotation = Direction.EaseOut(Config.Start.Value.Rotation, Config.End.Value.Rotation, progress);
				camera.UniformScale = Mathx.EaseOut(Config.Start.Value.UniformScale, Config.End.Value.UniformScale, progress);
				break;
			case TweenMode.EaseInOut:
				camera.Location = Vector2.EaseInOut(Config.Start.Value.Location, Config.End.Value.Location, progress);
				camera.Rotation = Direction.EaseInOut(Config.Start.Value.Rotation, Config.End.Value.Rotation, progress);
				camera.UniformScale = Mathx.EaseInOut(Config.Start.Value.UniformScale, Config.End.Value.UniformScale, progress);
				break;
			default:
				// A TweenMode value outside the four cases throws.
				throw new ArgumentOutOfRangeException();
			}
			// The view controller targets take the pose just written, matching what the View
			// button does.
			camera.ViewController.FRTargetRotation = camera.Rotation;
			camera.ViewController.FRTargetZoomScale = camera.UniformScale;
			// Ends the run once the shifted time reaches start plus Duration, e.g. at clock time
			// 15 in the example above.
			if (progress >= 1f)
			{
				_startTime = null;
			}
		}
	}

	private void OnSwitchingSimulation(object sender, EventArgs e)
	{
		if (_game.Sim != null)
		{
			_game.Sim.Unpaused -= OnUnpaused;
		}
	}

	private void OnSwitchedSimulation(object sender, EventArgs e)
	{
		_game.Sim.Unpaused += OnUnpaused;
	}

	private void OnUnpaused(object sender, EventArgs e)
	{
		if (Config.GoWhenUnpaused)
		{
			// Unpausing sets a new start time even during a run, so the animation begins again
			// from the Start pose.
			_startTime = App.Clock.Time;
		}
	}

	/// <summary>
	/// ct is passed by ref so the Set button writes straight into Config.Start or Config.End.
	/// </summary>
	private void DoAddUpdateLocationButtons(string keyPrefix, ref CameraTransform? ct, QuickGui gui)
	{
		// keyPrefix picks the key, e.g. "Start" gives "CreativeMode/CameraHelper/StartFmt", filled
		// with X, Y, rotation and scale, or "StartNone" while unset.
		string text = (ct.HasValue ? Strings.FormatText("CreativeMode/CameraHelper/" + keyPrefix + "Fmt", ct.Value.Location.X, ct.Value.Location.Y, ct.Value.Rotation, ct.Value.UniformScale) : Strings.GetText("CreativeMode/CameraHelper/" + keyPrefix + "None"));
		using (gui.LayoutRegion(null, QuickWidgetModifiers.MinAutoHeight(28f)))
		{
			// The buttons dock to the right first, so the label docked Fill takes the width left
			// over.
			if (gui.Button(Strings.GetText("CreativeMode/CameraHelper/View"), (IQuickWidgetModifier<Button>[])(object)new IQuickWidgetModifier<Button>[3]
			{
				QuickWidgetModifiers.Dock(DockMode.Right),
				QuickWidgetModifiers.Width(75f),
				ct.HasValue ? null : QuickWidgetModifiers.InputDisabled
			}))
			{
				// View is disabled while ct is unset, so ct.Value is read here only when a pose
				// exists.
				_game.Sim.Camera.Location = ct.Value.Location;
				_game.Sim.Camera.Rotation = ct.Value.Rotation;
				_game.Sim.Camera.UniformScale = ct.Value.UniformScale;
				_game.Sim.Camera.ViewController.FRTargetRotation = _game.Sim.Camera.Rotation;
				_game.Sim.Camera.ViewController.FRTargetZoomScale = _game.Sim.Camera.UniformScale;
			}
			if (gui.Button(Strings.GetText("CreativeMode/CameraHelper/Set"), (IQuickWidgetModifier<Button>[])(object)new IQuickWidgetModifier<Button>[2]
			{
				QuickWidgetModifiers.Dock(DockMode.Right),
				QuickWidgetModifiers.Width(75f)
			}))
			{
				// Set stores the camera's current pose, replacing any earlier value.
				ct = new CameraTransform
				{
					Location = _game.Sim.Camera.Location,
					Rotation = _game.Sim.Camera.Rotation,
					UniformScale = _game.Sim.Camera.UniformScale
				};
			}
			gui.Label(text, (IQuickWidgetModifier<Label>[])(object)new IQuickWidgetModifier<Label>[4]
			{
				QuickWidgetModifiers.TextAlignLeft,
				QuickWidgetModifiers.WrapText,
				QuickWidgetModifiers.Dock(DockMode.Fill),
				QuickWidgetModifiers.AutoHeight
			});
		}
	}
}
