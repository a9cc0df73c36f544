/*
 * Builds the full-screen game-over overlay that blocks input to everything beneath it. A centred
 * column holds a large game-over label, a line naming the fame title the player is remembered by,
 * and a row of buttons. Buttons appear only on the host, each gated by a flag on the game root.
 * Each click handler forwards to the game root, its network manager or the app director. The
 * overlay fades in from transparent over two seconds and is shown only while the map is hidden.
 */
using Garvetix.Localization;
using System;
using System.Diagnostics.CodeAnalysis;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Gui;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics.Text;
using Halfling.Gui;

namespace Garvetix.Modes.Career;

class GameOverGui : SimpleBox
{
  readonly GameRoot _game;

  public GameOverGui(GameRoot game)
    : base()
  {
    // The handlers call into _game, so a null game is rejected up front.
    if (game is null)
      throw new ArgumentNullException(nameof(game));

    _game = game;
    NineSlice.Flags = NineSliceFlags.None;
    AnchorRect = AnchorPresets.Fill;
    InputBlockMode = InputBlockMode.BlockAll;

    LayoutBox vbox = new()
    {
      NineSlice = { Flags = NineSliceFlags.None },
      AnchorRect = AnchorPresets.Center,
      AutoSize = { AutoWidthMode = AutoSizeMode.Spring, AutoHeightMode = AutoSizeMode.Spring, Anchor = new Vector2(0.5f) },
      Children = { LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom, WidgetPadding = new(20) },
      InputBlockMode = InputBlockMode.BlockAll,
    };
    AddChild(vbox);

    Label gameOverLabel = new()
    {
      TextProvider = Strings.KeyString("CareerMode/GameOver"),
      TextRenderer =
      {
        Font = WidgetRules.Instance.ShadowGlowFont,
        FontSize = 48,
        Color = WidgetRules.Instance.BadTextColor,
        HAlignment = HAlignment.Center,
        VAlignment = VAlignment.Middle,
      },
      AutoSize = { AutoWidthMode = AutoSizeMode.Spring, AutoHeightMode = AutoSizeMode.Spring },
    };
    vbox.AddChild(gameOverLabel);

    // The cast requires a career game mode and throws for any other mode.
    CareerGameModeManager mode = (CareerGameModeManager)game.Mode;
    // The fame title's localized text is fetched once here, so the label does not follow later
    // title changes.
    string title = mode.GetCurrentFameTitle().NameKey.Text;
    Label titleLabel = new()
    {
      TextProvider = Strings.KeyStringFmt("CareerMode/RememberedAsFmt", title),
      TextRenderer =
      {
        Font = WidgetRules.Instance.ShadowGlowFont,
        HAlignment = HAlignment.Center,
        VAlignment = VAlignment.Middle,
        XmlFormatting = true,
      },
      AutoSize = { AutoWidthMode = AutoSizeMode.Spring, AutoHeightMode = AutoSizeMode.Spring },
    };
    vbox.AddChild(titleLabel);

    LayoutBox buttonBox = new()
    {
      NineSlice = { Flags = NineSliceFlags.None },
      Children = { LayoutAlgorithm = LayoutAlgorithms.CenterTop, WidgetPadding = new(20), BorderPadding = new(10) },
      AutoSize = { AutoWidthMode = AutoSizeMode.Spring, AutoHeightMode = AutoSizeMode.Spring },
      InputBlockMode = InputBlockMode.BlockAll,
    };
    vbox.AddChild(buttonBox);
    // Non-host players see only the labels, with no buttons.
    if (game.NetManager.IsHost)
    {
      if (game.AllowLoadGame)
      {
        Button loadButton = new(WidgetRules.Instance.FlatButton)
        {
          Size = new Vector2(200, 50),
          TextProvider = Strings.KeyString("GameMenu/LoadGame"),
        };
        loadButton.Clicked += OnLoadClicked;
        buttonBox.AddChild(loadButton);

        Button quickLoadButton = new(WidgetRules.Instance.FlatButton)
        {
          SelfInputActive = game.LastSaveFile != null,
          Size = new Vector2(200, 50),
          TextProvider = Strings.KeyString("CareerMode/LoadLastSave"),
        };
        quickLoadButton.Clicked += OnQuickLoadClicked;
        buttonBox.AddChild(quickLoadButton);
      }

      if (game.AllowNewGame)
      {
        Button newGameButton = new(WidgetRules.Instance.FlatButton)
        {
          Size = new Vector2(200, 50),
          TextProvider = Strings.KeyString("GameMenu/NewGame"),
        };
        newGameButton.Clicked += OnNewGameClicked;
        buttonBox.AddChild(newGameButton);
      }

      if (game.NetManager.AllowAbortGame)
      {
        Button abortButton = new(WidgetRules.Instance.FlatButton)
        {
          Size = new Vector2(200, 50),
          TextProvider = Strings.KeyString("GameMenu/Abort"),
        };
        abortButton.Clicked += OnAbortClicked;
        buttonBox.AddChild(abortButton);
      }

      // Quit is the only button every host always gets.
      Button quitButton = new(WidgetRules.Instance.FlatButton)
      {
        Size = new Vector2(200, 50),
        TextProvider = Strings.KeyString("GameMenu/QuitToMenu"),
      };
      quitButton.Clicked += OnQuitClicked;
      buttonBox.AddChild(quitButton);
    }

    Components.Add(WidgetFader.ShowWhenMapHidden(game, true));
    // Tweens from fully transparent white to the widget's color over 2 seconds with ease-out.
    Animator.TweenColorFrom(Halfling.Graphics.Color.TransparentWhite, 2f, Mathx.EaseOut);
  }

  void OnLoadClicked(object sender, EventArgs e)
  {
    _game.PromptToLoad();
  }

  void OnQuickLoadClicked(object sender, EventArgs e)
  {
    _game.QuickLoad();
  }

  void OnNewGameClicked(object sender, EventArgs e)
  {
    _game.PromptNewGame();
  }

  void OnQuitClicked(object sender, EventArgs e)
  {
    // Pops this game's state off the director's stack, returning to whatever state lies beneath
    // it.
    App.Director.PopState(_game);
  }

  void OnAbortClicked(object sender, EventArgs e)
  {
    _game.NetManager.Abort();
  }
}
