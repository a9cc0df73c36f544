/*
 * Shows the callee AI's current dialogue on a scrollable comms page as a text label above a column
 * of reply buttons. The constructor checks its arguments, may pause the game when the two ships
 * are enemies, builds the label and the button box, and hooks OnUpdatingUIState to run before
 * input while the page is active. Each refresh fetches the exchange from the callee's AI again,
 * hides the window when there is none, and reuses, adds or removes buttons to match the exchange's
 * list. A click runs that entry's handler and may close the window.
 */
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships;
using Garvetix.Ships.AI;
using Garvetix.Ships.AI.CommsModules;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui;
using System;

namespace Garvetix.Modes.Career.Comms
{
  internal class CommDialogueTab
  {
    public GameRoot Game { get; }

    public Ship Caller { get; }

    public Ship Callee { get; }

    private AIDialogueModule.DialogueExchange _currentDialogue;

    private Label _mainLabel;
    private CommWindow _window;
    private LayoutBox<Button, Widget> _dialogueButtonsBox;

    public CommDialogueTab(ScrollBox pageBox, GameRoot game, Ship caller, Ship callee, CommWindow window)
    {
      if (pageBox is null) throw new ArgumentNullException(nameof(pageBox));
      if (game is null) throw new ArgumentNullException(nameof(game));
      if (caller is null) throw new ArgumentNullException(nameof(caller));
      if (callee is null) throw new ArgumentNullException(nameof(callee));
      // Callee.AI is read on every refresh, so a ship without an AI is rejected here rather than
      // failing later.
      if (callee.AI is null) throw new ArgumentException("The callee ship does not have an AI attached to it.", nameof(callee));

      Game = game;
      Caller = caller;
      Callee = callee;
      _window = window;

      // The pause is sent as a queued multiplayer input, and only when the setting is on and the
      // current mode treats the two ships' player indices as enemies.
      if (Settings.PauseOnOpenDialogueWithEnemy)
      {
        var distinction = Game.Sim.Mode.AreEnemies(caller.Metadata.PlayerIndex, callee.Metadata.PlayerIndex);
        if (distinction)
        {
          Game.NetManager.EnqueueInput(new MPSetPausedInput(true));
        }
      }

      pageBox.ScrollBarController.ShowVertical = ScrollBarShowMode.Auto;
      pageBox.ScrollBarController.ShowHorizontal = ScrollBarShowMode.Auto;

      pageBox.Children.LayoutAlgorithm = LayoutAlgorithms.CenterMiddleByColumn;
      pageBox.Children.WidgetPadding = new Vector2(30);
      pageBox.Children.BorderPadding = new Borders(50);

      _mainLabel = new Label();
      _mainLabel.AutoSize.AutoHeightMode = AutoSizeMode.Shrink;
      _mainLabel.TextRenderer.XmlFormatting = true;
      _mainLabel.PercentileWidth = 100;
      _mainLabel.NineSlice.Flags = NineSliceFlags.None;
      pageBox.Children.Add(_mainLabel);
      
      _dialogueButtonsBox = new LayoutBox<Button, Widget>();
      _dialogueButtonsBox.NineSlice.Flags = NineSliceFlags.None;
      _dialogueButtonsBox.Children.WidgetPadding = new Vector2(30);
      _dialogueButtonsBox.Children.LayoutAlgorithm = LayoutAlgorithms.CenterTop;
      _dialogueButtonsBox.PercentileWidth = 100;
      _dialogueButtonsBox.AutoSize.AutoHeightMode = AutoSizeMode.Shrink;
      pageBox.Children.Add(_dialogueButtonsBox);

      pageBox.BeforeInputWhileActive(OnUpdatingUIState);
      // Runs once now so the label and buttons are filled before the first input pass.
      OnUpdatingUIState(null, EventArgs.Empty);
    }

    private void OnUpdatingUIState(object sender, EventArgs e)
    {
      // Stored so ButtonPressed reads the same exchange whose buttons are on screen.
      _currentDialogue = Callee.AI.GetDialogueExchange(Caller);
      if (_currentDialogue == null)
      {
        // A null exchange ends the conversation; the label and buttons are left as they were.
        _window.SelfActive = false;
        return;
      }
      _mainLabel.Text = _currentDialogue.PrimaryDialogue;

      int buttonIndex = 0;
      foreach (var dialogueButton in _currentDialogue.Buttons)
      {
        if (_dialogueButtonsBox.Children.Count <= buttonIndex)
        {
          // Add a new button.
          var button = new Button();
          button.Height = 60;
          button.PercentileWidth = 25;
          // Copies the loop counter so each handler keeps its own index; the third button created
          // captures 2.
          int index = buttonIndex;
          button.Clicked += (a, b) => ButtonPressed(index);
          _dialogueButtonsBox.Children.Add(button);
        }
        // Set button content, activeness, etc.
        _dialogueButtonsBox.Children[buttonIndex].Text = dialogueButton.Text;
        _dialogueButtonsBox.Children[buttonIndex].ToolTips.Text = dialogueButton.Tooltip;
        _dialogueButtonsBox.Children[buttonIndex].SelfActive = true;

        buttonIndex++;
      }
      // Drops surplus buttons from the end: with 4 buttons left from the last exchange and 2
      // entries now, children 2 and 3 go, and children 0 and 1 still map to indices 0 and 1.
      while (_dialogueButtonsBox.Children.Count > buttonIndex)
      {
        _dialogueButtonsBox.Children.RemoveAt(_dialogueButtonsBox.Children.Count - 1);
      }
    }

    void ButtonPressed(int buttonIndex)
    {
      // The index refers to the exchange stored at the last refresh, and OnClick may be null.
      _currentDialogue.Buttons[buttonIndex].OnClick?.Invoke(null, EventArgs.Empty);
      if (_currentDialogue.Buttons[buttonIndex].CloseOnClick)
      {
        _window.SelfActive = false;
      }
    }

  }
}
