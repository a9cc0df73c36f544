/*
 * Builds the in-game pause menu as a dialog over a running game and routes its buttons to other
 * dialogs or to state changes on App.Director. Whether the new-game, save and load buttons are
 * enabled is read from the game's NetManager and Mode once, in the constructor. Handlers that
 * leave the game pop this menu first and then the game state it was opened over. Between
 * PushedDelayed and PoppedDelayed the menu listens to FeedbackDialog's static screenshot events,
 * so it can hide its rendering while a screenshot is taken.
 */
using Halfling;
using Halfling.Application;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Dialogs;
using Halfling.Input;
using System;

namespace Garvetix.Game.Gui;

class GameMenu : DialogBase
{
	/// <summary>
	/// The game state this menu was opened over. New game, load and quit-to-menu pop it right after
	/// popping the menu.
	/// </summary>
	private readonly GameRoot _game;

	public GameMenu(GameRoot game)
	{
		if (game is null)
			throw new ArgumentNullException(nameof(game));

		_game = game;

		// Outer layout box.
		ToolTipLabel? toolTipDisplay = new ToolTipLabel();
		AddDropTarget(toolTipDisplay);
		ToolTipDisplay = toolTipDisplay;

		LayoutBox layoutHolder = new LayoutBox();
		layoutHolder.AnchorRect = AnchorPresets.Fill;
		layoutHolder.NineSlice.Flags = NineSliceFlags.None;
		AddChild(layoutHolder);

		// Inner layout box.
		LayoutBox innerLayoutHolder = new LayoutBox();
		innerLayoutHolder.AnchorRect = AnchorPresets.Center;
		innerLayoutHolder.AutoSize.AutoWidthMode = AutoSizeMode.FitToContents;
		innerLayoutHolder.AutoSize.AutoHeightMode = AutoSizeMode.FitToContents;
		innerLayoutHolder.AutoSize.Anchor = new Vector2(0.5f, 0.5f);
		innerLayoutHolder.DockedChildren.BorderPadding = new Borders(10);
		innerLayoutHolder.Children.WidgetPadding = new Vector2(10, 10);
		innerLayoutHolder.Children.LayoutAlgorithm = LayoutAlgorithms.StretchLeftToRight;
		layoutHolder.AddChild(innerLayoutHolder);

		// Left (main) control holder.
		LayoutBox layoutPanel = new LayoutBox();
		layoutPanel.NineSlice.Flags = NineSliceFlags.None;
		layoutPanel.Width = 180;
		layoutPanel.AutoSize.AutoHeightMode = AutoSizeMode.FitToContents;
		layoutPanel.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
		layoutPanel.Children.WidgetPadding = new Vector2(10, 10);
		innerLayoutHolder.AddChild(layoutPanel);

		Button newGameButton = new Button();
		// Evaluated only here, so a change in AllowLoadNewGame while the menu is open does not
		// update the button.
		newGameButton.SelfInputActive = game.NetManager.AllowLoadNewGame;
		newGameButton.Height = 50;
		newGameButton.TextProvider = Localization.Strings.KeyString("GameMenu/NewGame");
		newGameButton.ToolTips.TextProvider = Localization.Strings.KeyString("GameMenu/NewGameTip");
		layoutPanel.AddChild(newGameButton);
		newGameButton.Clicked += OnNewGameClicked;

		Button saveAsButton = new Button();
		// For example, if AllowSaveGame is true, AlwaysUpdate is false and IsGameSavingBlocked is
		// true, the result is false: the button is disabled and shows the CantSaveGameTip text set
		// below.
		saveAsButton.SelfInputActive = (game.Mode.AllowSaveGame && (game.NetManager.AlwaysUpdate || !game.IsGameSavingBlocked));
		saveAsButton.Height = 50;
		saveAsButton.TextProvider = Localization.Strings.KeyString("GameMenu/SaveGame");
		saveAsButton.ToolTips.TextProvider = Localization.Strings.KeyString("GameMenu/SaveGameTip");
		saveAsButton.ToolTips.InputDisabledTextProvider = Localization.Strings.KeyString("GameMenu/CantSaveGameTip");
		layoutPanel.AddChild(saveAsButton);
		saveAsButton.Clicked += OnSaveAsClicked;

		Button loadButton = new Button();
		loadButton.SelfInputActive = game.NetManager.AllowLoadNewGame;
		loadButton.Height = 50;
		loadButton.TextProvider = Localization.Strings.KeyString("GameMenu/LoadGame");
		loadButton.ToolTips.TextProvider = Localization.Strings.KeyString("GameMenu/LoadGameTip");
		layoutPanel.AddChild(loadButton);
		loadButton.Clicked += OnLoadClicked;

		// Separates the menu in left and right groups of buttons.
		MenuSeparator separator = new MenuSeparator();
		separator.Width = 2;
		innerLayoutHolder.AddChild(separator);

		// Right (secondary) control holder.
		LayoutBox rightPanel = new LayoutBox();
		rightPanel.NineSlice.Flags = NineSliceFlags.None;
		rightPanel.Width = 180;
		rightPanel.AutoSize.AutoHeightMode = AutoSizeMode.FitToContents;
		rightPanel.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
		rightPanel.Children.WidgetPadding = new Vector2(10, 10);
		innerLayoutHolder.AddChild(rightPanel);

		Button tutorialsButton = new Button();
		tutorialsButton.Height = 50;
		tutorialsButton.TextProvider = Localization.Strings.KeyString("GameMenu/Tutorials");
		tutorialsButton.ToolTips.TextProvider = Localization.Strings.KeyString("GameMenu/TutorialsTip");
		rightPanel.AddChild(tutorialsButton);
		tutorialsButton.Clicked += OnTutorialsClicked;

		Button settingsButton = new Button();
		settingsButton.Height = 50;
		settingsButton.TextProvider = Localization.Strings.KeyString("GameMenu/Settings");
		settingsButton.ToolTips.TextProvider = Localization.Strings.KeyString("GameMenu/SettingsTip");
		rightPanel.AddChild(settingsButton);
		settingsButton.Clicked += OnSettingsClicked;

		Button feedbackButton = new Button();
		feedbackButton.Height = 50;
		feedbackButton.TextProvider = Localization.Strings.KeyString("GameMenu/Feedback");
		feedbackButton.ToolTips.TextProvider = Localization.Strings.KeyString("GameMenu/FeedbackTip");
		rightPanel.AddChild(feedbackButton);
		feedbackButton.Clicked += OnFeedbackClicked;

		LayoutBox inGameButtonHolder = new LayoutBox();
		inGameButtonHolder.NineSlice.Flags = NineSliceFlags.None;
		inGameButtonHolder.Height = 85;
		// Docked to the bottom of the inner box, outside its stretched left-to-right children, so
		// the resume and quit pair spans under both columns.
		inGameButtonHolder.DockMode = DockMode.Bottom;
		inGameButtonHolder.Children.BorderPadding = new Borders(0, 35, 0, 0);
		innerLayoutHolder.DockedChildren.Add(inGameButtonHolder);
		{
			Button resumeButton = new Button(Garvetix.Gui.WidgetRules.Instance.OkayButton);
			resumeButton.AnchorRect = new Rect(0.5f, 0, 0, 1);
			// With a zero-width anchor at the horizontal centre, edges -155 and -5 give a 150-wide
			// button ending 5 left of centre. The quit button mirrors this at 5 to 155, leaving a
			// 10 gap between the two.
			resumeButton.Rect = Rect.FromEdges(-155, 0, -5, 0);
			resumeButton.TextProvider = Localization.Strings.KeyString("GameMenu/Resume");
			// Pressing the general Cancel input acts like clicking resume, which closes the menu.
			resumeButton.Hotkey = Garvetix.Input.Inputs.General.Cancel;
			resumeButton.ToolTips.TextProvider = Localization.Strings.KeyString("GameMenu/ResumeTip");
			inGameButtonHolder.AddChild(resumeButton);
			resumeButton.Clicked += OnResumeClicked;
	
			Button quitButton = new Button();
			quitButton.AnchorRect = new Rect(0.5f, 0, 0, 1);
			quitButton.Rect = Rect.FromEdges(5, 0, 155, 0);
			quitButton.TextProvider = Localization.Strings.KeyString("GameMenu/Quit");
			quitButton.ToolTips.TextProvider = Localization.Strings.KeyString("GameMenu/QuitTip");
			inGameButtonHolder.AddChild(quitButton);
			quitButton.Clicked += OnQuitClicked;
		}

		// Called after every child is built, so the dialog tweens apply to the finished tree.
		Garvetix.Gui.WidgetRules.AddDialogTweens(this, null);
	}

	protected override void PushedDelayed()
	{
		base.PushedDelayed();

		// The events are static, so subscribing only while pushed and unsubscribing in
		// PoppedDelayed keeps a popped menu from reacting to screenshots or staying referenced by
		// the events.
		Garvetix.Gui.FeedbackDialog.TakingScreenshot += OnTakingScreenshot;
		Garvetix.Gui.FeedbackDialog.TookScreenshot += OnTookScreenshot;
	}

	protected override void PoppedDelayed()
	{
		base.PoppedDelayed();

		Garvetix.Gui.FeedbackDialog.TakingScreenshot -= OnTakingScreenshot;
		Garvetix.Gui.FeedbackDialog.TookScreenshot -= OnTookScreenshot;
	}

	private void OnTakingScreenshot(object? sender, EventArgs e)
	{
		// Scales the root widget's colour to transparent so the menu does not appear in the
		// feedback screenshot. OnTookScreenshot restores White.
		RootWidget.RenderSettings.ColorScale = Halfling.Graphics.Color.TransparentWhite;
	}

	private void OnTookScreenshot(object? sender, EventArgs e)
	{
		RootWidget.RenderSettings.ColorScale = Halfling.Graphics.Color.White;
	}

	private async void OnNewGameClicked(object? sender, EventArgs e)
	{
		// The handler is async void, so it returns to the caller at this await and continues when
		// the confirmation dialog closes.
		TwoButtonDialog.DialogResponse r = await TwoButtonDialog.Show(Localization.Strings.GetText("GameMenu/ConfirmNewGame"));
		// Okay (the first button) confirms; any other response leaves the game running.
		if (r == TwoButtonDialog.DialogResponse.Option1)
		{
			Garvetix.Gui.NewGameDialog dialog = new Garvetix.Gui.NewGameDialog();
			// Only when the new-game dialog actually starts a game are this menu and then the game
			// popped. Cancelling that dialog leaves both in place.
			dialog.StartingNewGame += (_, _) =>
				{
					App.Director.PopState(this);
					App.Director.PopState(_game);
				};
			App.Director.PushState(dialog);
		}
	}

	private void OnSaveAsClicked(object? sender, EventArgs e)
	{
		_game.PromptToSave();
	}

	private async void OnLoadClicked(object? sender, EventArgs e)
	{
		TwoButtonDialog.DialogResponse r = await TwoButtonDialog.Show(Localization.Strings.GetText("GameMenu/ConfirmLoadGame"));
		if (r != TwoButtonDialog.DialogResponse.Option1)
			return;

		// A null file name means no save was chosen, and the current game is kept.
		string? fileName = await Garvetix.Gui.LoadSaveGameDialog.Show(Garvetix.Gui.LoadSaveGameDialogMode.Load, null, null);
		if (fileName is null)
			return;

		// A null result means the load failed, and the current game and menu stay as they are. The
		// replacement is only swapped in once loading has succeeded.
		GameRoot? game = await GameRoot.TryLoadAsync(fileName, (g) => new Multiplayer.SPManager(g), true, true, true);
		if (game is not null)
		{
			App.Director.PopState(this);
			App.Director.PopState(_game);
			App.Director.PushState(game);
			// Resetting after the swap keeps the time the load took from counting as elapsed time
			// in the new game's frame.
			App.Clock.ResetThisFrameElapsedTime();
		}
	}

	private static void OnTutorialsClicked(object? sender, EventArgs e)
	{
		App.Director.PushState(new Tutorials.TutorialsDialog());
	}

	private void OnSettingsClicked(object? sender, EventArgs e)
	{
		App.Director.PushState(new Garvetix.Gui.SettingsConfig.SettingsDialog(_game.Mode));
	}

	private static void OnFeedbackClicked(object? sender, EventArgs e)
	{
		App.Director.PushState(new Garvetix.Gui.FeedbackDialog());
	}

	private async void OnQuitClicked(object? sender, EventArgs e)
	{
		// The branches are checked in order, so when aborting is allowed it replaces the
		// quit-to-desktop option even if that is also allowed.
		if (_game.NetManager.AllowAbortGame)
		{
			ThreeButtonDialog.DialogResponse r = await ThreeButtonDialog.Show(_game.NetManager.QuitGameText, Localization.Strings.GetText("GameMenu/QuitToMenu"), Localization.Strings.GetText("GameMenu/Abort"));
			// Button2 is quit-to-menu in every branch. Any other response not handled below leaves
			// the game running.
			if (r == ThreeButtonDialog.DialogResponse.Button2)
			{
				App.Director.PopState(this);
				App.Director.PopState(_game);
			}
			else if (r == ThreeButtonDialog.DialogResponse.Button3)
			{
				// Abort pops only the menu and leaves the game state for NetManager.Abort to deal
				// with.
				App.Director.PopState(this);
				_game.NetManager.Abort();
			}
		}
		else if (_game.NetManager.AllowQuitToDesktop)
		{
			ThreeButtonDialog.DialogResponse r = await ThreeButtonDialog.Show(_game.NetManager.QuitGameText, Localization.Strings.GetText("GameMenu/QuitToMenu"), Localization.Strings.GetText("GameMenu/QuitToDesktop"));
			if (r == ThreeButtonDialog.DialogResponse.Button2)
			{
				App.Director.PopState(this);
				App.Director.PopState(_game);
			}
			else if (r == ThreeButtonDialog.DialogResponse.Button3)
			{
				// Exits the whole application without popping any state first.
				GameApp.UserExit();
			}
		}
		else
		{
			// This is the fallback when neither abort nor desktop quit is allowed: only
			// quit-to-menu or dismiss are offered.
			TwoButtonDialog.DialogResponse r = await TwoButtonDialog.Show(_game.NetManager.QuitGameText, Localization.Strings.GetText("GameMenu/QuitToMenu"));
			if (r == TwoButtonDialog.DialogResponse.Option1)
			{
				App.Director.PopState(this);
				App.Director.PopState(_game);
			}
		}
	}

	private void OnResumeClicked(object? sender, EventArgs e)
	{
		// Only the menu is popped, returning control to the game underneath.
		App.Director.PopState(this);
	}
}
