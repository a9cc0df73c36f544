/*
 * A creative-mode window that measures average frames and simulation ticks per second over a
 * chosen span of real time. While a run is on, it can also switch the game's full-throttle debug
 * mode on and collect JetBrains profiler data. Frame draws advance a private real-time clock and
 * add up elapsed time and frames. Fixed-update events from the current simulation add up ticks. A
 * run starts from the Start button or, if enabled, when the simulation is unpaused. It ends at
 * Stop or once the added-up time passes Duration.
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
using Halfling.Scene2D;
using Halfling.Serialization;
using Garvetix.Game;
using Garvetix.Gui;
using Garvetix.Localization;
using Halfling.Timing;
using JetBrains.Profiler.Api;

namespace Garvetix.Modes.Creative.Gui;

internal class BenchmarkHelper : QuickWindowBox
{
	[ReflectiveSerialization(Explicit = true)]
	public class ConfigState
	{
		[Serialize(Optional = true)]
		public bool GoWhenUnpaused;

		[Serialize(Optional = true)]
		public bool FullThrottle;

		[Serialize(Optional = true)]
		public Time Duration = 10f;
	}

	private readonly GameRoot _game;

	/// <summary>
	/// Advanced only in OnFrame, so its DeltaTime is the real time between two draws of this
	/// window.
	/// </summary>
	private readonly RealTimeClock _clock = new RealTimeClock();

	private bool _isRunning;

	private Time _time;

	private int _totalFrames;

	private int _totalTicks;

	/// <summary>
	/// Config is kept on the game mode manager rather than on this window, and ??= creates defaults
	/// on first read; the cast requires the current mode to be a CreativeGameModeManager.
	/// </summary>
	public ConfigState Config => ((CreativeGameModeManager)_game.Mode).BenchmarkHelperConfig ??= new ConfigState();

	public BenchmarkHelper(GameRoot game)
		: base(null)
	{
		if (game == null)
		{
			throw new ArgumentNullException("game");
		}
		_game = game;
		base.TitleTextProvider = Strings.KeyString("CreativeMode/BenchmarkHelper/Title");
		base.BoundsProvider = game.Gui.RootWidget;
		((WidgetChildren<Widget>)(object)base.Children).BorderPadding = new Borders(5f);
		base.Children.WidgetPadding = new Vector2(5f, 5f);
		// Delegate.Combine appends OnEditorGui to any callback already registered instead of
		// replacing it.
		base.QuickWidgetManager.Callback = (QuickGuiCallback)(object)Delegate.Combine((Delegate)(object)base.QuickWidgetManager.Callback, new QuickGuiCallback(OnEditorGui));
		base.BeforeFrameDraw += OnFrame;
		game.SwitchingSimulation += OnSwitchingSimulation;
		game.SwitchedSimulation += OnSwitchedSimulation;
		// A simulation that already exists raises no SwitchedSimulation event, so its handlers are
		// attached here directly.
		if (game.Sim != null)
		{
			OnSwitchedSimulation(null, null);
		}
		WidgetRules.AddDialogTweens(this, null);
	}

	private void Start()
	{
		// Every Start zeroes the counters, so a Start during a run (for example from OnUnpaused)
		// begins the measurement again.
		_time = 0f;
		_totalFrames = 0;
		_totalTicks = 0;
		_isRunning = true;
		// Full throttle is changed only when the option is set, and Stop checks the same option to
		// switch it back.
		if (Config.FullThrottle)
		{
			_game.DebugTools.FullThrottle = true;
		}
		MeasureProfiler.StartCollectingData();
	}

	private void Stop()
	{
		_isRunning = false;
		if (Config.FullThrottle)
		{
			_game.DebugTools.FullThrottle = false;
		}
		MeasureProfiler.StopCollectingData();
		// Saves the collected profiler snapshot under this name.
		MeasureProfiler.SaveData("Benchmark Helper");
	}

	private void OnEditorGui(QuickGui gui)
	{
		gui.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
		gui.Label(Strings.FormatText("CreativeMode/BenchmarkHelper/TimeFmt", _time), (IQuickWidgetModifier<Label>[])(object)new IQuickWidgetModifier<Label>[1] { QuickWidgetModifiers.TextAlignLeft });
		gui.Label(Strings.FormatText("CreativeMode/BenchmarkHelper/FramesFmt", _totalFrames), (IQuickWidgetModifier<Label>[])(object)new IQuickWidgetModifier<Label>[1] { QuickWidgetModifiers.TextAlignLeft });
		// Average rate is frames over elapsed seconds, e.g. 600 frames in 10 s shows 60.
		gui.Label(Strings.FormatText("CreativeMode/BenchmarkHelper/FpsFmt", _totalFrames / _time), (IQuickWidgetModifier<Label>[])(object)new IQuickWidgetModifier<Label>[1] { QuickWidgetModifiers.TextAlignLeft });
		gui.Label(Strings.FormatText("CreativeMode/BenchmarkHelper/TicksFmt", _totalTicks), (IQuickWidgetModifier<Label>[])(object)new IQuickWidgetModifier<Label>[1] { QuickWidgetModifiers.TextAlignLeft });
		gui.Label(Strings.FormatText("CreativeMode/BenchmarkHelper/TpsFmt", _totalTicks / _time), (IQuickWidgetModifier<Label>[])(object)new IQuickWidgetModifier<Label>[1] { QuickWidgetModifiers.TextAlignLeft });
		using (gui.InlineLabelLayout(Strings.GetText("CreativeMode/BenchmarkHelper/Duration")))
		{
			Config.Duration = (Time)gui.DoubleEditField((double)Config.Duration);
		}
		gui.ToggleButton(ToggleButton.Style.CheckBox, Strings.GetText("CreativeMode/BenchmarkHelper/GoWhenUnpaused"), ref Config.GoWhenUnpaused);
		gui.ToggleButton(ToggleButton.Style.CheckBox, Strings.GetText("CreativeMode/BenchmarkHelper/FullThrottle"), ref Config.FullThrottle);
		if (!_isRunning)
		{
			// The Start button gets InputDisabled only when Duration is not positive.
			bool arg = Config.Duration > 0f;
			if (gui.Button(Strings.GetText("CreativeMode/BenchmarkHelper/Start"), (IQuickWidgetModifier<Button>[])(object)new IQuickWidgetModifier<Button>[2]
			{
				QuickWidgetModifiers.Height(50f),
				arg ? null : QuickWidgetModifiers.InputDisabled
			}))
			{
				Start();
			}
		}
		else if (gui.Button(Strings.GetText("CreativeMode/BenchmarkHelper/Stop"), (IQuickWidgetModifier<Button>[])(object)new IQuickWidgetModifier<Button>[1] { QuickWidgetModifiers.Height(50f) }))
		{
			Stop();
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
		_game.Sim.AfterFixedUpdate += OnFixedUpdate;
	}

	private void OnUnpaused(object sender, EventArgs e)
	{
		if (Config.GoWhenUnpaused)
		{
			Start();
		}
	}

	private void OnFrame(object sender, EventArgs e)
	{
		// The clock is advanced on every frame, running or not, so DeltaTime covers only the last
		// frame and not the idle time before a run.
		_clock.AdvanceRealTime();
		if (_isRunning)
		{
			_totalFrames++;
			_time += _clock.DeltaTime;
			// Strictly greater, so the run ends on the first frame whose total passes Duration,
			// e.g. at 10.01 s for a Duration of 10.
			if (_time > Config.Duration)
			{
				Stop();
			}
		}
	}

	private void OnFixedUpdate(object sender, FixedUpdateEventArgs e)
	{
		if (_isRunning)
		{
			// Counted only while running, one per fixed simulation step.
			_totalTicks++;
		}
	}
}
