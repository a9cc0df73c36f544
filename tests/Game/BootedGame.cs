using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Garvetix;
using Garvetix.Game;
using Garvetix.Gui;
using Garvetix.Localization;
using Halfling;
using Halfling.Application;
using Halfling.Events;
using Halfling.Gui;
using Xunit;

namespace Tests.Game;

/// <summary>
/// The game booted headless in a test as its main (<see cref="Bootstrap"/>) boots it: the Null
/// window, graphics, input and audio over the host stand-in, the data the game ships, a player
/// folder (XDG_DATA_HOME) of the test's own; and the frames and clicks the game tests drive it
/// with. The tests run the director's frames themselves, as its main loop does.
/// </summary>
internal sealed class BootedGame : IDisposable
{
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);

    private readonly string _prevDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly SynchronizationContext _prevContext = SynchronizationContext.Current;

    public BootedGame()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome.FullName);
    }

    public DirectoryInfo DataHome { get; } = Directory.CreateTempSubdirectory("garvetix-");
    public GameApp GameApp { get; private set; }

    /// <summary>A game booted to its title screen.</summary>
    public static BootedGame Start(params string[] args)
    {
        var game = new BootedGame();
        game.Boot(args);
        return game;
    }

    /// <summary>Starts the game with <paramref name="args"/> and runs frames until the title screen is up.</summary>
    public TitleScreen Boot(params string[] args)
    {
        ForgetEarlierBootsLanguageSubscribers();
        GameApp = Bootstrap.Start(args);
        SynchronizationContext.SetSynchronizationContext(App.Director.SynchronizationContext);
        return RunFramesUntilTop<TitleScreen>();
    }

    public void Shutdown()
    {
        if (GameApp != null)
            Bootstrap.Shutdown(GameApp);
        GameApp = null;
    }

    public void Dispose()
    {
        Shutdown();
        // The tooltips of a game played here must not outlive it into a later boot's loading.
        ForgetEarlierBootsLanguageSubscribers();
        SynchronizationContext.SetSynchronizationContext(_prevContext);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _prevDataHome);
        DataHome.Delete(true);
    }

    /// <summary>
    /// The game boots once a process: what earlier boots subscribed to the language event (the
    /// tooltips of their games' parts, which static events keep) would be rebuilt on this boot's
    /// language load, before its rules exist. The tests, which boot again, drop them.
    /// </summary>
    public static void ForgetEarlierBootsLanguageSubscribers()
    {
        const BindingFlags nonPublicStatic = BindingFlags.NonPublic | BindingFlags.Static;
        typeof(Strings).GetField(nameof(Strings.LanguageLoaded), nonPublicStatic)!.SetValue(null, null);
        var staticEvents = (Dictionary<EventInfo, object>)typeof(WeakEventHandler).GetField("s_staticEvents", nonPublicStatic)!.GetValue(null)!;
        lock (staticEvents)
            staticEvents.Remove(typeof(Strings).GetEvent(nameof(Strings.LanguageLoaded))!);
    }

    /// <summary>
    /// Title screen, New Game, the mode's tab, Start: the frames run until the game is the top
    /// state.
    /// </summary>
    public static GameRoot StartFromNewGameDialog(string modeNameKey)
    {
        Click(Find(Assert.IsType<TitleScreen>(App.Director.PeekState()).RootWidget, "TitleScreen/NewGame"));
        var dialog = Assert.IsType<NewGameDialog>(App.Director.PeekState());
        Click(Find(dialog.RootWidget, modeNameKey));
        Click(Find(dialog.RootWidget, "NewGame/StartNewGame"));
        return RunFramesUntilTop<GameRoot>();
    }

    /// <summary>
    /// Runs frames until a <typeparamref name="T"/> is the top state; the data loads on a thread
    /// of its own meanwhile, and a failed load (a data error) is thrown by the next frame.
    /// </summary>
    public static T RunFramesUntilTop<T>() where T : AppState
    {
        RunFramesUntil(() => App.Director.PeekState() is T, typeof(T).Name);
        return (T)App.Director.PeekState();
    }

    public static void RunFramesUntil(Func<bool> done, string what)
    {
        var deadline = DateTime.UtcNow + Timeout;
        while (!done())
        {
            Assert.True(DateTime.UtcNow < deadline, $"Waited in vain for {what}; the top state is {App.Director.PeekState()?.GetType().Name}.");
            App.Director.RunFrame();
        }
    }

    public static void Frames(int count)
    {
        for (int i = 0; i < count; i++)
            App.Director.RunFrame();
    }

    /// <summary>
    /// The active button under <paramref name="root"/> labelled, or tool-tipped, with the string
    /// <paramref name="label"/> (its key), or showing the text <paramref name="label"/>.
    /// </summary>
    public static Button Find(Widget root, string label) =>
        root.GetChainedWidgets(true).OfType<Button>().First(b => b.IsActive
            && (b.TextProvider is KeyString key && key.Key == label || b.ToolTips.TextProvider is KeyString tip && tip.Key == label || b.Text == label));

    public static Button Find<TRoot>(GuiRoot<TRoot> root, string label) where TRoot : Widget => Find(root.RootWidget, label);

    /// <summary>
    /// Clicks <paramref name="button"/>, then runs the two frames that carry its handler's awaits
    /// on (a widget that was hidden stops drawing a frame later).
    /// </summary>
    public static void Click(Button button)
    {
        button.ClickController.Click();
        Frames(2);
    }

    public static void Click(Widget root, string label) => Click(Find(root, label));

    public static void Click<TRoot>(GuiRoot<TRoot> root, string label) where TRoot : Widget => Click(Find(root, label));
}
