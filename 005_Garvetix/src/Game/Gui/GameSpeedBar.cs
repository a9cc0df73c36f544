using System;
using Garvetix.Game.Multiplayer;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Simulation;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Graphics.RenderTrees;
using Halfling.Gui;

namespace Garvetix.Game.Gui
{
	internal class GameSpeedBar : LayoutBox
	{
		public GameSpeedBar(GameRoot game, GameGui gameGui)
		{
			if (game == null)
				throw new ArgumentNullException("game");
			if (gameGui == null)
				throw new ArgumentNullException("gameGui");
			Game = game;
			// Forward ToolTipDisplay from game GUI.
			ToolTipDisplay = gameGui.ToolTipLabelBelow;
			// Button widths are set from Height, so the buttons stay square at 28.
			Height = 28f;
			AutoSize.AutoWidthMode = AutoSizeMode.Dynamic;
			NineSlice.Flags = NineSliceFlags.ScaleWidthWithAspect;
			Children.LayoutAlgorithm = LayoutAlgorithms.StretchLeftToRight;
			Children.WidgetPadding = new Vector2(2f, 2f);
			Children.ClipChildren = false;
			RenderSettings.PerformanceMode = RenderPerformanceMode.Normal;

			// Select and deselect are disabled so a click never toggles the button by itself. Its
			// selected state is set only from Sim.IsPaused in OnUpdatingUIState.
			_pauseBtn = new ToggledImageButton(gameGui.Rules.PauseSprite);
			_pauseBtn.Width = Height;
			_pauseBtn.ToolTips.TextProvider = Strings.KeyString("Hud/PauseTip");
			_pauseBtn.SelectionController.EnableSelect = false;
			_pauseBtn.SelectionController.EnableDeselect = false;
			_pauseBtn.Hotkey = Inputs.Game.PauseToggle;
			_pauseBtn.Clicked += OnPauseClicked;
			AddChild(_pauseBtn);

			_decreaseSpeedBtn = new ImageButton(gameGui.Rules.DecreaseSpeedSprite);
			_decreaseSpeedBtn.Width = Height;
			_decreaseSpeedBtn.ToolTips.TextProvider = Strings.KeyString("Hud/DecreaseSpeedTip");
			_decreaseSpeedBtn.Hotkey = Inputs.Game.DecreaseSpeed;
			_decreaseSpeedBtn.Clicked += OnDecreaseSpeedClicked;
			AddChild(_decreaseSpeedBtn);
			
			_speedLbl = new Label();
			_speedLbl.Width = 42f;
			_speedLbl.Text = "1x";
			AddChild(_speedLbl);
			
			_increaseSpeedBtn = new ImageButton(gameGui.Rules.IncreaseSpeedSprite);
			_increaseSpeedBtn.Width = Height;
			_increaseSpeedBtn.ToolTips.TextProvider = Strings.KeyString("Hud/IncreaseSpeedTip");
			_increaseSpeedBtn.Hotkey = Inputs.Game.IncreaseSpeed;
			_increaseSpeedBtn.Clicked += OnIncreaseSpeedClicked;
			AddChild(_increaseSpeedBtn);

			this.Components.Add(WidgetFader.ShowWhenMapHidden(game, true, true, new Vector2(0f, -50f)));

			this.BeforeDrawWhileActive(OnUpdatingUIState);
		}

		public void TogglePaused()
		{
			// The change goes through the net manager as an input rather than being set directly.
			// It is based on the displayed value, so a second press before the first input lands
			// toggles from the same state.
			Game.NetManager.EnqueueInput(new MPSetPausedInput(!Sim.IsPaused.Displayed));
		}

		public void IncreaseSpeed()
		{
			// BinarySearch assumes Speeds is sorted ascending. A negative result is the bitwise
			// complement of the insertion index, so ~i - 1 is the nearest lower speed. For
			// example, a clock scale of 1.5 between speeds 1 and 2 gives that of speed 1, and the
			// next step is 2.
			int i = Array.BinarySearch(Speeds, new GameSpeed(Sim.ClockScale.Displayed));
			// An off-list scale below every speed gives -1 here, so the step goes to Speeds[0].
			if (i < 0)
				i = ~i - 1;
			if (i < Speeds.Length - 1)
				Game.NetManager.EnqueueInput(new MPSetClockScaleInput(Speeds[i + 1].Speed));
		}

		public void DecreaseSpeed()
		{
			// On a miss, ~i is the nearest speed above the current scale, so stepping to i - 1
			// lands on the nearest lower speed. A scale above every speed gives Speeds.Length, so
			// the step goes to the top speed.
			int i = Array.BinarySearch(Speeds, new GameSpeed(Sim.ClockScale.Displayed));
			if (i < 0)
				i = ~i;
			if (i > 0)
				Game.NetManager.EnqueueInput(new MPSetClockScaleInput(Speeds[i - 1].Speed));
		}

		private void OnPauseClicked(object sender, EventArgs e)
		{
			TogglePaused();
		}

		private void OnDecreaseSpeedClicked(object sender, EventArgs e)
		{
			DecreaseSpeed();
		}

		private void OnIncreaseSpeedClicked(object sender, EventArgs e)
		{
			IncreaseSpeed();
		}

		private void OnUpdatingUIState(object sender, EventArgs e)
		{
			_pauseBtn.IsSelected = Sim.IsPaused.Displayed;
			// The buttons disable only at the ends of the list. A scale between two speeds still
			// allows a step in both directions.
			_decreaseSpeedBtn.SelfInputActive = Sim.ClockScale.Displayed > Speeds[0].Speed;
			_decreaseSpeedBtn.ImageSprite.Shader =
				_decreaseSpeedBtn.SelfInputActive ? null : 
				Garvetix.Gui.WidgetRules.Instance.DisabledIconShader;
			_increaseSpeedBtn.SelfInputActive = Sim.ClockScale.Displayed < Speeds[Speeds.Length - 1].Speed;
			_increaseSpeedBtn.ImageSprite.Shader =
				_increaseSpeedBtn.SelfInputActive ? null :
				Garvetix.Gui.WidgetRules.Instance.DisabledIconShader;

			// In developer mode, pressing the decrease hotkey while already at the lowest speed
			// drops the clock scale to 0.01.
			if (GameApp.IsDeveloperMode &&
				!_decreaseSpeedBtn.SelfInputActive &&
				_decreaseSpeedBtn.Hotkey.WasPressed)
			{
				Game.NetManager.EnqueueInput(new MPSetClockScaleInput(0.01f));
			}

			// Speeds are matched by exact float equality. Any scale off the list, such as 0.01,
			// shows as a two-decimal number instead of a localized name.
			if (Speeds.TryFind(sc => sc.Speed.Equals(Sim.ClockScale.Displayed), out GameSpeed speedCfg))
			{
				_speedLbl.TextProvider = speedCfg.NameKey;
			}
			else
			{
				// TextProvider is cleared first so the plain Text set below is the text that gets
				// shown.
				_speedLbl.TextProvider = null;
				_speedLbl.Text = $"{Sim.ClockScale.Displayed:.00}";
			}
		}

		public GameRoot Game { get; }
		public SimRoot Sim
		{
			get { return Game.Sim; }
		}
		public GameSpeed[] Speeds
		{
			get { return Sim.Rules.GameSpeeds; }
		}
		
		private readonly ToggledImageButton _pauseBtn;
		private readonly ImageButton _decreaseSpeedBtn;
		private readonly Label _speedLbl;
		private readonly ImageButton _increaseSpeedBtn;
	}
}
