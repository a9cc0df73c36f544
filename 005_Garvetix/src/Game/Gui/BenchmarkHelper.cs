/*
 * Times a benchmark run in an editor window by counting rendered frames and fixed simulation ticks
 * over a set duration, then shows time, frames, FPS, ticks and TPS. Start resets the counters,
 * turns on full throttle in the debug tools when that option is set, and starts JetBrains profiler
 * collection. Stop undoes both and saves the collected data. OnFrame advances a real-time clock
 * and, while running, adds frames and elapsed time until the duration is passed, while
 * OnFixedUpdate adds ticks. The simulation switch handlers move the Unpaused and AfterFixedUpdate
 * subscriptions from the old simulation to the new one, so a run can also start on unpause.
 */
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Quick;
using Halfling.Math;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Timing;
using JetBrains.Profiler.Api;
using System;

namespace Garvetix.Game.Gui
{
	class BenchmarkHelper : QuickWindowBox
	{

		readonly RealTimeClock _clock;
		readonly GameRoot _game;

		bool _isRunning;
		Time _time;
		int _totalFrames, _totalTicks;

		/// <summary>
		/// Gets the config state of the benchmark helper.
		/// </summary>
		public ConfigState Config
		{
			// Kept on GameRoot and created with default values on first read, so every access,
			// including the ref toggles in OnEditorGui, works on one shared instance.
			get { return _game.BenchmarkHelperConfig ?? (_game.BenchmarkHelperConfig = new ConfigState()); }
		}

		[ReflectiveSerialization(Explicit = true)]
		public class ConfigState
		{
			[Serialize(Optional = true)] public bool GoWhenUnpaused = false;
			[Serialize(Optional = true)] public bool FullThrottle = false;
			[Serialize(Optional = true)] public Time Duration = 10;
		}

		void Start()
		{
			_time = 0;
			_totalFrames = 0;
			_totalTicks = 0;
			_isRunning = true;
			if (Config.FullThrottle && _game.DebugTools != null)
			{
				_game.DebugTools.FullThrottle = true;
			}
			MeasureProfiler.StartCollectingData();
		}

		void Stop()
		{
			_isRunning = false;
			if (Config.FullThrottle && _game.DebugTools != null)
			{
				_game.DebugTools.FullThrottle = false;
			}
			MeasureProfiler.StopCollectingData();
			MeasureProfiler.SaveData("Benchmark Helper");
		}

		void OnEditorGui(QuickGui gui)
		{

			gui.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;

			gui.Label($"Time: {_time:.00}", QuickWidgetModifiers.TextAlignLeft);
			gui.Label($"Frames: {_totalFrames}", QuickWidgetModifiers.TextAlignLeft);
			// Average over the run so far: for example, 600 frames in 10.00 of time shows 60.
			gui.Label($"FPS: {((float)_totalFrames / _time):.0}", QuickWidgetModifiers.TextAlignLeft);
			gui.Label($"Ticks: {_totalTicks}", QuickWidgetModifiers.TextAlignLeft);
			gui.Label($"TPS: {((float)_totalTicks / _time):.0}", QuickWidgetModifiers.TextAlignLeft);

			using (gui.InlineLabelLayout("Duration"))
			{
				Config.Duration = gui.DoubleEditField(Config.Duration);
			}
			gui.ToggleButton(ToggleButton.Style.Checkbox, "Go When Unpaused", ref Config.GoWhenUnpaused);
			if (_game.DebugTools != null)
			{
				gui.ToggleButton(ToggleButton.Style.Checkbox, "Fun Full Throttle", ref Config.FullThrottle);
			}

			if (!_isRunning)
			{
				var canGo = Config.Duration > 0;
				if (gui.Button("GO",
					QuickWidgetModifiers.Height(50),
					canGo ? null : QuickWidgetModifiers.InputDisabled))
				{
					Start();
				}
			}
			else
			{
				if (gui.Button("STOP",
					QuickWidgetModifiers.Height(50)))
				{
					Stop();
				}
			}

		}

		void OnSwitchingSimulation(object sender, EventArgs e)
		{
			if (_game.Sim != null)
			{
				_game.Sim.Unpaused -= OnUnpaused;
				_game.Sim.AfterFixedUpdate -= OnFixedUpdate;
			}
		}

		void OnSwitchedSimulation(object sender, EventArgs e)
		{
			_game.Sim.Unpaused += OnUnpaused;
			_game.Sim.AfterFixedUpdate += OnFixedUpdate;
		}

		void OnUnpaused(object sender, EventArgs e)
		{
			if (Config.GoWhenUnpaused)
			{
				Start();
			}
		}

		void OnFrame(object sender, EventArgs e)
		{
			_clock.AdvanceRealTime();
			if (_isRunning)
			{
				_totalFrames += 1;
				_time += _clock.DeltaTime;
				// The comparison is strict, so the run ends on the first frame that pushes _time
				// past Duration. With Duration 10 and frames of 0.016, it stops at about 10.016.
				if (_time > Config.Duration)
				{
					Stop();
					SelfActive = true;
				}
			}
		}

		void OnFixedUpdate(object sender, FixedUpdateEventArgs e)
		{
			if (_isRunning)
			{
				_totalTicks += 1;
			}
		}

	}

}
