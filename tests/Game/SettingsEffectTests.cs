using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Garvetix;
using Garvetix.Game;
using Garvetix.Ships;
using Garvetix.Ships.Rendering;
using Garvetix.Simulation.Cameras;
using Garvetix.Gui;
using Garvetix.Gui.SettingsConfig;
using Garvetix.Localization;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.Null;
using Halfling.Gui.Dialogs;
using Halfling.Input;
using Halfling.Scene2D;
using Halfling.Windows;
using Halfling.Windows.Null;
using Xunit;
using static Tests.Game.BootedGame;

namespace Tests.Game;

/// <summary>
/// The player's settings, each seen where it acts, grouped by the part they touch: the window,
/// the volume, the menu background and the version check at start; the camera in a game; the
/// ships' indicators, pings and drawings. A setting whose widget takes a click is changed in the
/// Settings dialog; the drop lists (the version check mode) and the rows scrolled out of sight,
/// which no click reaches yet, are set in <see cref="Settings"/> between steps (a restart reads
/// them back from the settings file).
/// </summary>
[Collection("Gui")]
public class SettingsEffectTests : IDisposable
{
    private static readonly PropertyInfo[] s_changed = new[]
    {
        nameof(Settings.ServicesUrl), nameof(Settings.VersionCheckMode), nameof(Settings.CycleMainMenuBackground),
        nameof(Settings.MainMenuBackgroundIndex), nameof(Settings.LockCursor), nameof(Settings.AnimateBackgrounds),
        nameof(Settings.MuteWhenUnfocused), nameof(Settings.StickyFocus), nameof(Settings.DirectControlAutoRotateView),
        nameof(Settings.DirectControlViewFollowsCursor), nameof(Settings.MiniviewLockRotation), nameof(Settings.MiniviewNotInCombatMode),
        nameof(Settings.ShowOffScreenBlips), nameof(Settings.PingNearbyEnemies), nameof(Settings.BackgroundGrid),
        nameof(Settings.ShowOnShipIndicators),
    }.Select(n => typeof(Settings).GetProperty(n)).ToArray();

    private readonly object[] _before = s_changed.Select(p => p.GetValue(null)).ToArray();
    private readonly BootedGame _game = new BootedGame();
    private LocalServices _services;

    /// <summary>
    /// Gives the settings back before the game's shutdown writes them into the player's settings
    /// file, which the boots of a test run share.
    /// </summary>
    public void Dispose()
    {
        for (int i = 0; i < s_changed.Length; i++)
            s_changed[i].SetValue(null, _before[i]);
        _game.Dispose();
        _services?.Dispose();
    }

    [Fact]
    public void TitleScreen_CursorLockMuteBackgroundAndVersionCheck_FollowTheSettings()
    {
        // Set for the next start, which reads them back from the settings file: no version check
        // (a drop list), the menu background kept (a row of the Misc tab scrolled out of sight).
        _game.Boot();
        _services = new LocalServices(_ => "0.15.18\nhttp://127.0.0.1/notes\nhttp://127.0.0.1/{0}.zip\n");
        Settings.VersionCheckMode = VersionCheckMode.Off;
        Settings.CycleMainMenuBackground = false;
        Settings.MainMenuBackgroundIndex = 5;
        var title = Restart();
        // The news is asked for after the version check would be.
        RunFramesUntil(() => Requested("/news.txt"), "the news check");
        Assert.False(Requested("/version.txt"));
        Assert.Equal(5, Settings.MainMenuBackgroundIndex);
        Assert.False(Input.IsMouseTrapped);

        // The menu background drifts until Animate Backgrounds is turned off; Lock Cursor traps
        // the mouse once applied.
        Assert.True(BackgroundDrifts(title));
        Click(title, "TitleScreen/Settings");
        var dialog = Assert.IsType<SettingsDialog>(App.Director.PeekState());
        Click(dialog, "Settings/Graphics/TabName");
        Click(dialog, "Settings/Graphics/LockCursor");
        Click(dialog, "Settings/Graphics/AnimateBackgrounds");
        Click(dialog, "Misc/Okay");
        Assert.True(Input.IsMouseTrapped);
        Assert.False(BackgroundDrifts(title));

        // The master volume is 0 while the window is unfocused, and back when it has the focus;
        // with Mute When Unfocused turned off in the Audio tab it stays.
        var window = App.Window;
        var focus = new FocusWindow();
        App.Window = focus;
        try
        {
            var master = AudioGroups.Effects.ParentGroup;
            focus.Focused = false;
            Frames(1);
            Assert.Equal(0f, master.Volume);
            focus.Focused = true;
            Frames(1);
            Assert.Equal(Settings.MasterVolume, master.Volume);

            Click(title, "TitleScreen/Settings");
            dialog = Assert.IsType<SettingsDialog>(App.Director.PeekState());
            Click(dialog, "Settings/Audio/TabName");
            Click(dialog, "Settings/Audio/MuteWhenUnfocused");
            Click(dialog, "Misc/Okay");
            focus.Focused = false;
            Frames(1);
            Assert.Equal(Settings.MasterVolume, master.Volume);
        }
        finally
        {
            App.Window = window;
        }

        // With the version check and the cycling on, the next start asks the services for the
        // version, and shows the next menu background; the cursor locked is trapped from the start.
        Settings.VersionCheckMode = VersionCheckMode.Stable;
        Settings.CycleMainMenuBackground = true;
        Restart();
        Assert.True(Input.IsMouseTrapped);
        RunFramesUntil(() => Requested("/version.txt"), "the version check");
        Assert.Equal(Mathx.Wrap(6, GameApp.Rules.Menus.MainMenuBackgrounds.Length), Settings.MainMenuBackgroundIndex);
    }

    [Fact]
    public void Camera_StickyFocusDirectControlViewAndMiniviewRotation_FollowTheSettings()
    {
        // The Camera tab's rows for these lie scrolled out of sight, and the miniview's mode is a
        // drop list: they are set here. The miniview shows the selected Career starter ship.
        _game.Boot();
        Settings.MiniviewNotInCombatMode = MiniviewNonCombatMode.ShowPlayer;
        Settings.StickyFocus = true;
        Settings.DirectControlAutoRotateView = true;
        Settings.DirectControlViewFollowsCursor = false;
        Settings.MiniviewLockRotation = true;
        var game = StartFromNewGameDialog("CareerModeConfig/Name");
        var ship = game.Sim.Ships.LocalPlayerSignificantShips.Single();
        var view = game.Sim.Camera.ViewController;
        Frames(2);
        Assert.Null(MiniviewView(game).FrameOfRotation);
        Assert.Single(FocusThenPan(game, ship));
        // In direct control, with the cursor away from the centre, the view turns with the ship
        // and stays on it; out of it, the view stops turning.
        ToggleDirectControl();
        Assert.IsType<UnbreakableFrameOfRotation>(view.FrameOfRotation);
        Assert.True(view.FocusTargets.Single().WorldCenter.DistanceTo(ship.WorldCenter) < 0.01f);
        ToggleDirectControl();
        Assert.Null(view.FrameOfRotation);

        Settings.StickyFocus = false;
        Settings.DirectControlAutoRotateView = false;
        Settings.DirectControlViewFollowsCursor = true;
        Settings.MiniviewLockRotation = false;
        // The miniview lets the ship go and takes it again.
        Settings.MiniviewNotInCombatMode = MiniviewNonCombatMode.DontShow;
        Frames(1);
        Settings.MiniviewNotInCombatMode = MiniviewNonCombatMode.ShowPlayer;
        Frames(1);
        Assert.Equal(ship, MiniviewView(game).FrameOfRotation);
        Assert.Empty(FocusThenPan(game, ship));
        ToggleDirectControl();
        Assert.Null(view.FrameOfRotation);
        Assert.True(view.FocusTargets.Single().WorldCenter.DistanceTo(ship.WorldCenter) > 0.5f);
    }

    [Fact]
    public void Indicators_OffScreenBlipsAndEnemyPing_FollowTheSettings()
    {
        // Show Off Screen Blips and Ping Nearby Enemies off (the Gameplay tab's rows for them lie
        // scrolled out of sight).
        _game.Boot();
        Settings.ShowOffScreenBlips = false;
        Settings.PingNearbyEnemies = false;

        // The player's ship, an enemy beside it, and a second ship of the player's (which makes
        // the player the one playing); zoomed in (Ctrl+=), the enemy is off the screen.
        var game = StartFromNewGameDialog("CreativeModeConfig/Name");
        var mouse = new PlayTests.SimMouse(game, null);
        PlayTests.PlaceStarterShips(game, mouse, (0, 0f), (1, 15f), (0, 30f));
        var enemy = game.Sim.Ships.Single(s => s.Metadata.PlayerIndex == 1);
        Input.SetDown(InputButtonID.Control, true);
        Input.SetDown(InputButtonID.Equals, true);
        Frames(3);
        Input.SetDown(InputButtonID.Control, false);
        Input.SetDown(InputButtonID.Equals, false);
        Frames(10);
        Assert.False(game.Gui.HasIndicatorFor(enemy));

        // Its blip shows once the setting is back, without a ping (whose auto-slow, by default,
        // pauses the game).
        Settings.ShowOffScreenBlips = true;
        Frames(10);
        Assert.True(game.Gui.HasIndicatorFor(enemy));
        Assert.False(game.Sim.IsPaused.Confirmed);

        // Hidden and shown again with the ping back on, it pings.
        Settings.ShowOffScreenBlips = false;
        Frames(2);
        Settings.ShowOffScreenBlips = true;
        Settings.PingNearbyEnemies = true;
        Frames(10);
        Assert.True(game.Sim.IsPaused.Confirmed);
    }

    [Fact]
    public void Drawing_BackgroundGridAndOnShipIndicators_FollowTheSettings()
    {
        // Background Grid off (its Graphics row lies scrolled out of sight); the frames' draws
        // are counted, and the ships handed to the indicators render stage (the shipped ships
        // have no layers there).
        _game.Boot();
        Settings.BackgroundGrid = false;
        var game = StartFromNewGameDialog("CreativeModeConfig/Name");
        var gfx = App.Graphics;
        var draws = new DrawRecorder(App.Window);
        App.Graphics = draws;
        var probe = new IndicatorsStageProbe(game.Sim.Rendering.ShipIndicatorsStage);
        game.Sim.Components.Add(probe);
        try
        {
            // The grid's lines, in an empty sim.
            Frames(2);
            Assert.Equal(0, draws.Count<Seg>());
            Settings.BackgroundGrid = true;
            Frames(2);
            Assert.True(draws.Count<Seg>() > 0);

            // A new ship's indicators, until Show On Ship Indicators (a Gameplay row scrolled out
            // of sight) is turned off.
            Click(game.Gui.RootWidget, "CreativeMode/NewShip");
            Click(game.Gui.RootWidget, ((KeyString)GameApp.Rules.Ships.First().NameKey).Key);
            Frames(2);
            Assert.Equal(1, probe.Queued);
            Settings.ShowOnShipIndicators = false;
            Frames(2);
            Assert.Equal(0, probe.Queued);
        }
        finally
        {
            App.Graphics = gfx;
        }
    }

    /// <summary>The Null graphics, keeping how many primitives of each type the last frame drew.</summary>
    private sealed class DrawRecorder : NullGraphicsManager
    {
        private Dictionary<Type, int> _drawing = new Dictionary<Type, int>();
        private Dictionary<Type, int> _drawn = new Dictionary<Type, int>();

        public DrawRecorder(Window window) : base(window) { }

        public int Total => _drawn.Values.Sum();

        public int Count<T>() => _drawn.GetValueOrDefault(typeof(T));

        public override DrawEnder BeginDraw()
        {
            (_drawn, _drawing) = (_drawing, new Dictionary<Type, int>());
            return base.BeginDraw();
        }

        public override void Draw<T>(in T primitive) => Add(typeof(T), 1);

        public override void Draw<T>(GraphicsArray<T> array, int start, int count) => Add(typeof(T), count);

        public override void DrawInterleaved<T1, T2>(GraphicsArray<T1> array1, GraphicsArray<T2> array2, int start, int count) => Add(typeof(T1), count);

        public override void DrawInterleaved<T1, T2, T3>(GraphicsArray<T1> array1, GraphicsArray<T2> array2, GraphicsArray<T3> array3, int start, int count) => Add(typeof(T1), count);

        private void Add(Type type, int count) => _drawing[type] = _drawing.GetValueOrDefault(type) + count;
    }

    /// <summary>
    /// Drawn after the ships and before their indicators stage: keeps how many ships the stage
    /// was given to draw.
    /// </summary>
    private sealed class IndicatorsStageProbe : SceneComponent
    {
        private readonly object _stage;

        public IndicatorsStageProbe(object stage)
        {
            _stage = stage;
            RenderBucket = 59;
        }

        public int Queued { get; private set; }

        protected override void Draw(SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect) =>
            Queued = ((System.Collections.IList)_stage.GetType().GetField("_toRender", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(_stage)!).Count;
    }

    /// <summary>
    /// A middle click on the ship focuses the camera on it; the Left key then pans. Gives the
    /// camera's focus after the pan.
    /// </summary>
    private static ICollection<IFocusTarget> FocusThenPan(GameRoot game, Ship ship)
    {
        var view = game.Sim.Camera.ViewController;
        var pixel = game.Sim.Viewport.TransformScreenPointFromWorld(ship.WorldCenter);
        Input.MoveMouse((int)pixel.X, (int)pixel.Y);
        Frames(1);
        Input.SetDown(InputButtonID.MouseMiddle, true);
        Frames(1);
        Input.SetDown(InputButtonID.MouseMiddle, false);
        Frames(1);
        Assert.NotEmpty(view.FocusTargets);
        Input.SetDown(InputButtonID.Left, true);
        Frames(2);
        Input.SetDown(InputButtonID.Left, false);
        Frames(1);
        return view.FocusTargets.ToList();
    }

    /// <summary>Ctrl+D, the direct control key, with the cursor near the window's corner; then a few frames.</summary>
    private static void ToggleDirectControl()
    {
        Input.MoveMouse(1200, 100);
        Input.SetDown(InputButtonID.Control, true);
        Input.SetDown(InputButtonID.D, true);
        Frames(1);
        Input.SetDown(InputButtonID.Control, false);
        Input.SetDown(InputButtonID.D, false);
        Frames(10);
    }

    private static BaseViewController MiniviewView(GameRoot game)
    {
        var node = typeof(Garvetix.Game.Gui.Miniview).GetField("_camNode", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(game.Gui.Miniview)!;
        return (BaseViewController)node.GetType().GetProperty("ViewController")!.GetValue(node)!;
    }

    /// <summary>Shuts the game down, which writes the settings, and starts it again.</summary>
    private TitleScreen Restart()
    {
        _game.Shutdown();
        return _game.Boot();
    }

    /// <summary>Whether the camera of the title screen's background moves over a few frames.</summary>
    private static bool BackgroundDrifts(TitleScreen title)
    {
        var camera = (SceneCamera)typeof(MenuBackground).GetField("_cam", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(title.Background)!;
        var before = camera.Node.Location;
        Frames(3);
        return camera.Node.Location != before;
    }

    /// <summary>A window without a display whose focus the test gives and takes.</summary>
    private sealed class FocusWindow : NullWindow
    {
        public FocusWindow()
            : base(WindowMode.ResizableWindow, default, default, default, false, VSyncMode.Off, Halfling.Platforms.AntialiasMode.Disable, 0, 0, "Focus")
        {
        }

        public bool Focused { get; set; } = true;

        public override bool IsFocused => Focused;
    }

    /// <summary>Whether the services were asked for <paramref name="path"/>.</summary>
    private bool Requested(string path) => _services.Requests.Any(r => r.Split('?', '\n')[0] == path);
}
