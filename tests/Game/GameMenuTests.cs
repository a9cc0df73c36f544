using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Gui;
using Garvetix.Localization;
using Garvetix.Modes.Creative;
using Halfling;
using Halfling.Gui.Dialogs;
using Xunit;
using static Tests.Game.BootedGame;

namespace Tests.Game;

/// <summary>
/// The answers of the in-game menu's dialogs, as a player gives them: a Creative game made by its
/// setup screen is opened from the HUD's menu button, and each dialog's buttons are clicked.
/// </summary>
[Collection("Gui")]
public class GameMenuTests
{
    [Fact]
    public void GameMenuDialogs_DoWhatTheirButtonsSay()
    {
        using var boot = BootedGame.Start();
        var title = App.Director.PeekState();
        GameRoot game = new CreativeSPModeConfigGui().CreateGame();
        App.Director.PushState(game);
        App.Director.RunFrame();
        // The HUD's menu button is as wide as its text, on the screen.
        var menuButton = Find(game.Gui.RootWidget, "Hud/Menu");
        Assert.InRange(menuButton.ScreenRect.Right, 1, game.Gui.RootWidget.ScreenRect.Right);
        Click(menuButton);
        var menu = Assert.IsType<GameMenu>(App.Director.PeekState());

        // New game asks first: Cancel keeps the game, Okay goes on to the new game's setup.
        Click(Find(menu.RootWidget, "GameMenu/NewGame"));
        Click(Assert.IsType<TwoButtonDialog>(App.Director.PeekState()).Option2Button);
        Assert.Same(menu, App.Director.PeekState());
        Click(Find(menu.RootWidget, "GameMenu/NewGame"));
        Click(Assert.IsType<TwoButtonDialog>(App.Director.PeekState()).Option1Button);
        App.Director.PopState(Assert.IsType<NewGameDialog>(App.Director.PeekState()));
        App.Director.RunFrame();

        // Quit offers [Quit To Menu | Quit To Desktop | Cancel]: Cancel keeps the game, Quit To
        // Menu goes back to the title screen.
        Click(Find(menu.RootWidget, "GameMenu/Quit"));
        var quit = Assert.IsType<ThreeButtonDialog>(App.Director.PeekState());
        Assert.Equal(Strings.GetText("GameMenu/QuitToMenu"), quit.Option1Button.Text);
        Assert.Equal(Strings.GetText("GameMenu/QuitToDesktop"), quit.Option2Button.Text);
        Click(quit.Option3Button);
        Assert.Same(menu, App.Director.PeekState());
        Assert.True(App.Director.ContainsState(game));
        Click(Find(menu.RootWidget, "GameMenu/Quit"));
        Click(Assert.IsType<ThreeButtonDialog>(App.Director.PeekState()).Option1Button);
        Assert.Same(title, App.Director.PeekState());
        Assert.False(App.Director.ContainsState(game));
    }
}
