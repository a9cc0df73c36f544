/*
 * Builds the single-player new-game dialog, with one tab for each mode in SPModes.ModesInOrder and
 * each tab holding that mode's config widget. _selectedMode follows the selected tab, and the
 * start button is enabled only while that config reports CanStartNewGame. Starting saves the
 * mode's ID as the default, swaps this dialog for a loading dialog and creates the game on a
 * background task. On success the runner is pushed as the new state; on failure the dialog comes
 * back with an error message.
 */
using Garvetix.Game;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Modes;
using Halfling.Application;
using Halfling.Gui;
using Halfling.Gui.Components.ToolTips;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Dialogs;
using Halfling.Geometry;
using Halfling.Gui.Components.Children;
using System;
using System.Reflection;
using System.Threading.Tasks;
using System.Threading;
using Halfling;
using Halfling.Gui.Components.Hierarchy;
using Halfling.Logging;

namespace Garvetix.Gui;

class NewGameDialog : DialogBase
{
	public event EventHandler<EventArgs> StartingNewGame;

	SPModeConfigGui _selectedMode;

	public NewGameDialog()
	{
		var toolTipLabel = new ToolTipLabel();
		AddDropTarget(toolTipLabel);
		ToolTipDisplay = toolTipLabel;

		var bigBox = new TabBox
		{
			AnchorRect = AnchorPresets.Center,
			Rect = Rect.FromEdges(-265, -265, 265, 265)
		};
		bigBox.TabsListBox.Children.BorderPadding = new(10);
		bigBox.TabsListBox.Children.WidgetPadding = new(10, 10);
		AddChild(bigBox);

		var okayCancelBox = new SimpleBox
		{
			DockMode = DockMode.Bottom,
			Height = 60,
			NineSlice = { Flags = NineSliceFlags.TopBorder },
			Children = { BorderPadding = new(10) }
		};
		bigBox.DockedChildren.Insert(0, okayCancelBox);

		var okayBtn = new Button(WidgetRules.Instance.OkayButton)
		{
			PercentileRect = new(0, 0, 50, 100),
			Right = -5,
			TextProvider = Strings.KeyString("NewGame/StartNewGame"),
			Hotkey = Inputs.General.Confirm
		};
		okayBtn.Clicked += OnOkayClicked;
		okayCancelBox.AddChild(okayBtn);

		var cancelBtn = new Button
		{
			PercentileRect = new(50, 0, 50, 100),
			Left = 5,
			TextProvider = Strings.KeyString("Misc/Cancel"),
			Hotkey = Inputs.General.Cancel
		};
		cancelBtn.Clicked += OnCancelClicked;
		okayCancelBox.AddChild(cancelBtn);

		foreach (var mode in SPModes.ModesInOrder)
		{
			// ConfigGuiType needs a parameterless constructor and must derive from
			// SPModeConfigGui, or this creation or cast throws.
			var configGui = (SPModeConfigGui)Activator.CreateInstance(mode.ConfigGuiType);
			bigBox.AddTab(mode.Metadata.NameKey, configGui, out var tabBtn);
			tabBtn.StateNormalTextRenderer.FontSize = 18;
			tabBtn.StateHighlightedTextRenderer.FontSize = 18;
			tabBtn.StatePressedTextRenderer.FontSize = 18;
			tabBtn.StateDisabledTextRenderer.FontSize = 18;
			tabBtn.SelectedTextRenderer.FontSize = 18;
			// Selecting a tab makes its config the one that drives the start button.
			tabBtn.Selected += (a, b) =>
			{
				_selectedMode = configGui;
				okayBtn.SelfInputActive = _selectedMode.CanStartNewGame;
			};

			// Only the tab whose mode ID matches the saved default is selected here; otherwise
			// whichever tab the box selected is kept. At least one tab must end up selected,
			// because _selectedMode is read after the loop.
			if (Settings.DefaultGameMode == mode.Metadata.ID)
			{
				tabBtn.IsSelected = true;
			}
			if (tabBtn.IsSelected)
			{
				_selectedMode = configGui;
			}
			// Every config's refresh reads the currently selected mode, not this config, so a
			// refresh from a hidden tab leaves the button matching the visible one.
			configGui.CanStartNewGameRefreshed += (a, b) =>
			{
				okayBtn.SelfInputActive = _selectedMode.CanStartNewGame;
			};
		}

		okayBtn.SelfInputActive = _selectedMode.CanStartNewGame;
		WidgetRules.AddDialogTweens(this);
	}

	async void OnOkayClicked(object sender, EventArgs e)
	{
		// The selected config's type must carry SPGameModeConfigAttribute. Its ID is saved before
		// creation, so a failed start still reopens on this tab.
		Settings.DefaultGameMode = ((SPGameModeConfigAttribute)Attribute.GetCustomAttribute(_selectedMode.GetType(), typeof(SPGameModeConfigAttribute))).ID;

		App.Director.PopState(this);

		var loading = new ZeroButtonDialog(Strings.GetText("NewGame/Starting"));
		App.Director.PushState(loading);

		// Creation runs on a thread-pool thread, so the UI keeps showing the loading dialog.
		var createTask = Task.Run(() => _selectedMode.CreateGame());
		try
		{
			await createTask;
		}
		catch (Exception ex)
		{
			Logger.Log(ex.ToString());
			App.Director.PopState(loading);
			// The loading dialog is replaced by this dialog again, so the player can change
			// settings and retry.
			App.Director.PushState(this);
			OneButtonDialog.Show(Strings.FormatText("Misc/LoadGameError", ex.GetBaseException().Message.EscapeForXml()));
			return;
		}
		var runner = createTask.Result;
		// The runner is tied to the thread that resumes after the await, not to the creation
		// thread.
		runner.SetMainThread(Thread.CurrentThread);

		App.Director.PopState(loading);

		// Listeners are notified after the loading dialog is gone and before the runner becomes
		// the active state.
		StartingNewGame?.Invoke(this, EventArgs.Empty);

		App.Director.PushState(runner);

		Metrics.OnNewGameStarted(runner.Mode.GetType().Name, false);

		// Keeps the time spent creating the game from counting as this frame's elapsed time.
		App.Clock.ResetThisFrameElapsedTime();
	}

	void OnCancelClicked(object sender, EventArgs e)
	{
		App.Director.PopState(this);
	}
}
