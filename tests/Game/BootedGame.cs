using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Garvetix;
using Garvetix.Game;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Localization;
using Halfling;
using Halfling.Application;
using Halfling.Events;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Components;
using Halfling.Input;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Scrolling;
using Tests.Engine.Gui;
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
        UseScriptedInput();
        SynchronizationContext.SetSynchronizationContext(App.Director.SynchronizationContext);
        return RunFramesUntilTop<TitleScreen>();
    }

    /// <summary>The mouse and keyboard of the game booted last, which the tests drive.</summary>
    public static ScriptedInput Input { get; private set; }

    /// <summary>
    /// Makes a scripted input the game's: the widgets' mouse button and the game's inputs (those
    /// of the arrays too) are bound anew to it, as they are when a player's bindings are read.
    /// </summary>
    public static ScriptedInput UseScriptedInput()
    {
        App.Input = Input = new ScriptedInput();
        Widget.GlobalDefaultInteractionButton = App.Mouse.LeftButton;
        foreach (var type in typeof(Inputs).GetNestedTypes())
            foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.Static))
                foreach (var input in field.GetValue(null) is CustomInput[] array ? array : new[] { field.GetValue(null) as CustomInput })
                {
                    if (input == null)
                        continue;
                    var primary = input.Primary;
                    input.Primary = null;
                    input.Primary = primary;
                }
        return Input;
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

    /// <summary>Holds <paramref name="keys"/> down for a frame, then lets them go for a frame.</summary>
    public static void Press(params InputButtonID[] keys)
    {
        foreach (var key in keys)
            Input.SetDown(key, true);
        Frames(1);
        foreach (var key in keys)
            Input.SetDown(key, false);
        Frames(1);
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
    /// Clicks <paramref name="button"/> as a player does (<see cref="PressAndRelease"/>); it fails
    /// unless the click reaches the button, and on any other shown, enabled button of the screen
    /// that a player could not click (<see cref="Unreachable"/>). Then it runs the two frames that
    /// carry its handler's awaits on (a widget that was hidden stops drawing a frame later).
    /// </summary>
    public static void Click(Button button)
    {
        bool clicked = false;
        EventHandler<EventArgs> onClicked = (_, _) => clicked = true;
        button.ClickController.Clicked += onClicked;
        try
        {
            PressAndRelease(button, () => clicked);
        }
        finally
        {
            button.ClickController.Clicked -= onClicked;
        }
        Frames(2);
    }

    /// <summary>Clicks <paramref name="field"/> as a player does, which focuses it for typing.</summary>
    public static void Click(TextEditField field) => PressAndRelease(field, () => field.FocusController.IsFocused);

    /// <summary>
    /// Clicks <paramref name="widget"/> (a label that takes a click, say) as a player does; fails
    /// unless <paramref name="reached"/> then holds. Then it runs the two frames that a button's
    /// click runs.
    /// </summary>
    public static void Click(Widget widget, Func<bool> reached)
    {
        PressAndRelease(widget, reached);
        Frames(2);
    }

    /// <summary>
    /// Once a frame has shown <paramref name="widget"/>, moves the mouse to its centre, inside the
    /// window, and presses and releases the left button there, each a frame; fails unless
    /// <paramref name="reached"/> then holds.
    /// </summary>
    private static void PressAndRelease(Widget widget, Func<bool> reached)
    {
        // The player sees the widget once a frame has laid it out.
        Frames(1);
        var rect = widget.ScreenRect;
        var root = widget.Root;
        Assert.NotNull(root);
        Assert.Null(Unreachable(widget, false));
        // The other shown (not drawn fully transparent), enabled buttons of the screen (the root's
        // widget and the tree the widget is in, an open menu's say) must take a player's click too.
        var screen = new[] { Top(widget), root.GetType().GetProperty("RootWidget")?.GetValue(root) as Widget }.OfType<Widget>().Distinct();
        Assert.Empty(screen.SelectMany(w => w.GetChainedWidgets(true).Prepend(w)).Distinct().OfType<Button>()
            .Where(b => b != widget && b.IsActive && b.IsInputActive && b.RenderSettings.ColorScale.A > 0)
            .Select(b => Unreachable(b, InScrolledContent(b))).OfType<string>());
        var centre = rect.Center * root.UIScale;
        Input.MoveMouse((int)centre.X, (int)centre.Y);
        Frames(1);
        Input.SetMouseDown(true);
        Frames(1);
        Input.SetMouseDown(false);
        Frames(1);
        Assert.True(reached(), $"The click at {rect.Center} did not reach {Name(widget)}; {Outside(widget, rect.Center)}.");
    }

    /// <summary>
    /// Why a player could not click <paramref name="widget"/>: it has no area, or its centre lies
    /// out of the window or out of an ancestor's rect; null when nothing stops the click. A widget
    /// in a scroll box's contents (<paramref name="scrolled"/>) is reached by scrolling, so only its
    /// area counts.
    /// </summary>
    private static string Unreachable(Widget widget, bool scrolled)
    {
        var rect = widget.ScreenRect;
        if (!(rect.Width > 0 && rect.Height > 0))
            return $"{Name(widget)} has no area.";
        if (scrolled)
            return null;
        var centre = rect.Center * widget.Root.UIScale;
        if (!(centre.X >= 0 && centre.Y >= 0 && centre.X < App.Window.Size.X && centre.Y < App.Window.Size.Y))
            return $"{Name(widget)} lies out of the {App.Window.Size.X}x{App.Window.Size.Y} window.";
        for (var parent = ParentOf(widget); parent != null; parent = ParentOf(parent))
            if (!parent.ScreenRect.Contains(rect.Center))
                return $"{Name(widget)} lies outside its ancestor {Name(parent)}.";
        return null;
    }

    /// <summary>Whether <paramref name="widget"/> lies in the scrolled contents (not the bars) of a scroll box.</summary>
    private static bool InScrolledContent(Widget widget)
    {
        for (var w = widget; w != null; w = ParentOf(w))
            if (w.Parent is WidgetComponent children and not IRectProvider && children.Widget.Components.OfType<WidgetScrollBarController>().Any())
                return true;
        return false;
    }

    private static Widget ParentOf(Widget w) => w.Parent as Widget ?? (w.Parent as WidgetComponent)?.Widget;

    private static Widget Top(Widget widget)
    {
        while (ParentOf(widget) is { } parent)
            widget = parent;
        return widget;
    }

    private static string Name(Widget widget) => $"{widget.GetType().Name} \"{(widget as Button)?.Text}\" {widget.ScreenRect}";

    /// <summary>The first parent of <paramref name="widget"/> not holding <paramref name="point"/>, or what lies over it there.</summary>
    private static string Outside(Widget widget, Vector2 point)
    {
        var rootWidget = widget;
        for (var parent = ParentOf(widget); parent != null; parent = ParentOf(parent))
        {
            if (!parent.ScreenRect.Contains(point))
                return "it lies outside its parent " + Name(parent);
            rootWidget = parent;
        }
        var top = rootWidget.GetWidgetsUnderPoint(point, true, true).LastOrDefault();
        return "the widget there is " + (top == null ? "none" : Name(top));
    }

    public static void Click(Widget root, string label) => Click(Find(root, label));

    public static void Click<TRoot>(GuiRoot<TRoot> root, string label) where TRoot : Widget => Click(Find(root, label));
}
