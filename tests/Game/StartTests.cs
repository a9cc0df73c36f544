using System;
using System.IO;
using System.Linq;
using System.Threading;
using Garvetix;
using Garvetix.Gui;
using Garvetix.Gui.SettingsConfig;
using Garvetix.Localization;
using Halfling;
using Halfling.Application;
using Halfling.Gui;
using Halfling.Platforms;
using Xunit;

namespace Tests.Game;

/// <summary>
/// The game's start on this machine: Bootstrap brings it up on the headless platform (the Null
/// window, graphics, input and audio over the host stand-in), the loading state loads the data the
/// game ships and sets the title screen, and the title screen's buttons open the screens behind
/// them. The test runs the director's frames itself, as its main loop does.
/// </summary>
[Collection("Gui")]
public class StartTests
{
    private static readonly TimeSpan LoadTimeout = TimeSpan.FromSeconds(60);

    [Fact]
    public void Bootstrap_LoadsToTheTitleScreen_WhoseButtonsOpenNewGameAndSettings()
    {
        // The player's folder (settings, logs) is one of this test's own.
        var dataHome = Directory.CreateTempSubdirectory("garvetix-start-");
        var prevDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome.FullName);
        var prevContext = SynchronizationContext.Current;
        try
        {
            var gameApp = Bootstrap.Start(Array.Empty<string>());
            SynchronizationContext.SetSynchronizationContext(App.Director.SynchronizationContext);
            Assert.IsType<HeadlessPlatform>(App.Platform);

            var title = RunFramesUntilTop<TitleScreen>();
            // Booting writes the settings file, so the player's settings survive a later crash.
            Assert.True(File.Exists(gameApp.SettingsFile.FilePath));

            Click(title, "TitleScreen/NewGame");
            var newGame = Assert.IsType<NewGameDialog>(App.Director.PeekState());
            App.Director.PopState(newGame);
            App.Director.RunFrame();
            Assert.Same(title, App.Director.PeekState());

            Click(title, "TitleScreen/Settings");
            var settings = Assert.IsType<SettingsDialog>(App.Director.PeekState());
            App.Director.PopState(settings);
            App.Director.RunFrame();
            Assert.Same(title, App.Director.PeekState());

            Bootstrap.Shutdown(gameApp);
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(prevContext);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", prevDataHome);
            dataHome.Delete(true);
        }
    }

    /// <summary>
    /// Runs frames until a <typeparamref name="T"/> is the top state; the data loads on a thread
    /// of its own meanwhile, and a failed load (a data error) is thrown by the next frame.
    /// </summary>
    private static T RunFramesUntilTop<T>() where T : AppState
    {
        var deadline = DateTime.UtcNow + LoadTimeout;
        while (App.Director.PeekState() is not T)
        {
            Assert.True(DateTime.UtcNow < deadline, $"{typeof(T).Name} did not come up; the top state is {App.Director.PeekState()?.GetType().Name}.");
            App.Director.RunFrame();
        }
        return (T)App.Director.PeekState();
    }

    /// <summary>
    /// Clicks the title screen's button labelled with the string <paramref name="textKey"/>, then
    /// runs a frame.
    /// </summary>
    private static void Click(TitleScreen title, string textKey)
    {
        var button = title.RootWidget.GetChainedWidgets(true).OfType<Button>()
            .Single(b => b.TextProvider is KeyString key && key.Key == textKey);
        button.ClickController.Click();
        App.Director.RunFrame();
    }
}
