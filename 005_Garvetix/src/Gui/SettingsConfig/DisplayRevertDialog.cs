/*
 * Asks the player to confirm new display settings and restores the earlier ones unless they
 * confirm within a countdown. A Settings snapshot of window mode, full-screen mode, monitor, VSync
 * and two game settings is taken with FromCurrent. The dialog is built around that snapshot. Draw
 * counts down from REVERT_SECONDS while the dialog is the top state. The keep button only pops the
 * dialog. The revert button or expiry re-applies the snapshot, sets WasReverted and pops.
 */
using Garvetix.Input;
using Garvetix.Localization;
using Halfling;
using Halfling.Application;
using Halfling.Gui;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Dialogs;
using Halfling.Logging;
using Halfling.Timing;
using Halfling.Windows;
using System;

namespace Garvetix.Gui.SettingsConfig
{
	internal class DisplayRevertDialog : DialogBase
	{
		/// <summary>
		/// Values are read from App.Window and Garvetix.Settings in the constructor, and instances
		/// come only from FromCurrent, so each one records the live state at that moment.
		/// </summary>
		public class Settings
		{
			public readonly WindowMode WindowMode;
			public readonly bool PreferBorderlessWindowToggle;
			public readonly ScreenMode FullScreenMode;
			public readonly int MonitorIndex;
			public readonly VSyncMode VSync;
			public readonly DpiScaleMode DpiScaleMode;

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
			/// Returns true when any single captured value no longer matches its live counterpart,
			/// for example when only VSync was changed.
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
			/// Writes each captured value back in the same order it was read, so afterwards
			/// DiffersFromCurrent returns false unless a setter changes the value.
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

			public static Settings FromCurrent()
			{
				return new Settings();
			}
		}

		private const float REVERT_SECONDS = 15f;

		/// <summary>
		/// Decremented by frame delta time in Draw, so the countdown follows the clock rather than
		/// the frame count.
		/// </summary>
		private float _timeRemaining = REVERT_SECONDS;
		private readonly Settings _revertTo;
		private readonly Label _timeRemainingLbl;

		/// <summary>
		/// Set only by OnRevert, so after the dialog pops a caller can tell whether the old
		/// settings were restored.
		/// </summary>
		public bool WasReverted { get; private set; }

		public DisplayRevertDialog(Settings revertTo)
		{
			// Without a snapshot there is nothing to restore, so construction fails at once.
			if (revertTo == null)
				throw new ArgumentNullException(nameof(revertTo));

			_revertTo = revertTo;

			var mainPanel = new LayoutBox()
			{
				AnchorRect = AnchorPresets.Center,
				X = -200,
				Width = 400,
				AutoSize =
				{
					AutoHeightMode = AutoSizeMode.GrowOnly,
					Anchor = new Halfling.Geometry.Vector2(0.5f, 0.5f)
				},
				Children =
				{
					LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom
				},
				DockedChildren =
				{
					BorderPadding = new Borders(10, 10, 10, 10)
				},
				RenderSettings =
				{
					PerformanceMode = Halfling.Graphics.RenderTrees.RenderPerformanceMode.Static
				}
			};
			AddChild(mainPanel);

			var buttonContainer = new LayoutBox()
			{
				Height = 50,
				DockMode = DockMode.Bottom,
				NineSlice =
				{
					SelfActive = false
				}
			};
			mainPanel.DockedChildren.Add(buttonContainer);

			// The buttons split the container by percentage, with keep at 0–49 and revert at
			// 51–100, leaving a 2 percent gap; Confirm triggers keep and Cancel triggers revert.
			var keepButton = new Button(WidgetRules.Instance.OkayButton)
			{
				PercentileRect = new Halfling.Geometry.Rect(0, 0, 49, 100),
				TextProvider = Strings.KeyString("Settings/KeepSettings"),
				Hotkey = Inputs.General.Confirm
			};
			buttonContainer.AddChild(keepButton);
			keepButton.Clicked += OnKeep;

			var revertButton = new Button()
			{
				PercentileRect = new Halfling.Geometry.Rect(51, 0, 49, 100),
				TextProvider = Strings.KeyString("Settings/RevertSettings"),
				Hotkey = Inputs.General.Cancel
			};
			buttonContainer.AddChild(revertButton);
			revertButton.Clicked += OnRevert;

			var descriptionLbl = new Label()
			{
				TextProvider = Strings.KeyString("Settings/SettingsChanged"),
				DockMode = DockMode.Top,
				AutoSize =
				{
					AutoHeightMode = AutoSizeMode.GrowOnly
				}
			};
			mainPanel.DockedChildren.Add( descriptionLbl );

			_timeRemainingLbl = new Label()
			{
				DockMode = DockMode.Top,
				AutoSize =
				{
					AutoHeightMode = AutoSizeMode.GrowOnly
				}
			};

			// Ceiling shows whole seconds rounded up, so 14.2 seconds remaining reads as 15.
			_timeRemainingLbl.Text = Mathx.Ceiling(_timeRemaining).ToString();
			_timeRemainingLbl.TextRenderer.FontSize = 32;
			_timeRemainingLbl.TextRenderer.Padding = new Borders(0, 20, 0, 20);
			mainPanel.DockedChildren.Add(_timeRemainingLbl);

			WidgetRules.AddDialogTweens(this);
		}

		public override void Draw()
		{
			// The countdown runs only while this dialog is on top of the state stack, so it pauses
			// when another state is pushed above it.
			if (App.Director.PeekState() == this)
			{
				_timeRemaining -= App.Clock.DeltaTime;
				_timeRemainingLbl.Text = Mathx.Ceiling(_timeRemaining).ToString();
				// Expiry takes the same path as the revert button, passing null sender and args,
				// which OnRevert does not read.
				if (_timeRemaining <= 0)
					OnRevert(null, null);
			}
			base.Draw();
		}

		private void OnKeep(object sender, EventArgs e)
		{
			// Keeping leaves the current settings in effect and WasReverted false.
			App.Director.PopState(this);
		}

		private void OnRevert(object sender, EventArgs e)
		{
			// The snapshot is applied before the pop, so the old display state is in place when
			// control leaves the dialog.
			_revertTo.Apply();
			Logger.Log("Settings reverted.");
			WasReverted = true;
			App.Director.PopState(this);
		}
	}
}
