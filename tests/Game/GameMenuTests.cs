using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Garvetix;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Gui;
using Garvetix.Localization;
using Garvetix.Modes.Creative;
using Halfling;
using Halfling.Events;
using Halfling.Gui;
using Halfling.Gui.Dialogs;
using Xunit;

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
        var dataHome = Directory.CreateTempSubdirectory("garvetix-menu-");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome.FullName);
        var prevContext = SynchronizationContext.Current;
        try
        {
            ForgetEarlierBootsLanguageSubscribers();
            var gameApp = Bootstrap.Start(Array.Empty<string>());
            SynchronizationContext.SetSynchronizationContext(App.Director.SynchronizationContext);
            var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(60);
            while (App.Director.PeekState() is not TitleScreen)
            {
                Assert.True(DateTime.UtcNow < deadline, "The title screen did not come up.");
                App.Director.RunFrame();
            }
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

            Bootstrap.Shutdown(gameApp);
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(prevContext);
            dataHome.Delete(true);
        }
    }

    /// <summary>
    /// Drops what earlier boots in this process subscribed to the language event: the tooltips
    /// of their games' parts would be rebuilt on this boot's language load, before its rules exist.
    /// </summary>
    internal static void ForgetEarlierBootsLanguageSubscribers()
    {
        const BindingFlags nonPublicStatic = BindingFlags.NonPublic | BindingFlags.Static;
        typeof(Strings).GetField(nameof(Strings.LanguageLoaded), nonPublicStatic)!.SetValue(null, null);
        var staticEvents = (Dictionary<EventInfo, object>)typeof(WeakEventHandler).GetField("s_staticEvents", nonPublicStatic)!.GetValue(null)!;
        lock (staticEvents)
            staticEvents.Remove(typeof(Strings).GetEvent(nameof(Strings.LanguageLoaded))!);
    }

    private static Button Find(Widget root, string textKey) =>
        root.GetChainedWidgets(true).OfType<Button>().Single(b => b.TextProvider is KeyString key && key.Key == textKey);

    /// <summary>Clicks the button and runs the frames that carry its handler's awaits on.</summary>
    private static void Click(Button button)
    {
        button.ClickController.Click();
        App.Director.RunFrame();
        App.Director.RunFrame();
    }
}
