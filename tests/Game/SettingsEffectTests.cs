using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Garvetix;
using Garvetix.Gui;
using Garvetix.Gui.SettingsConfig;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui.Dialogs;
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
/// Settings dialog; the drop lists (the version check mode) and the scrolled rows that no click
/// reaches yet are set in <see cref="Settings"/> before the step, as the settings file would.
/// </summary>
[Collection("Gui")]
public class SettingsEffectTests : IDisposable
{
    private static readonly PropertyInfo[] s_changed = new[]
    {
        nameof(Settings.ServicesUrl), nameof(Settings.VersionCheckMode), nameof(Settings.CycleMainMenuBackground),
        nameof(Settings.MainMenuBackgroundIndex), nameof(Settings.LockCursor), nameof(Settings.AnimateBackgrounds),
        nameof(Settings.MuteWhenUnfocused),
    }.Select(n => typeof(Settings).GetProperty(n)).ToArray();

    private readonly object[] _before = s_changed.Select(p => p.GetValue(null)).ToArray();
    private readonly ConcurrentQueue<string> _requests = new ConcurrentQueue<string>();
    private HttpListener _services;

    public void Dispose()
    {
        _services?.Close();
        for (int i = 0; i < s_changed.Length; i++)
            s_changed[i].SetValue(null, _before[i]);
    }

    [Fact]
    public void TitleScreen_CursorLockMuteBackgroundAndVersionCheck_FollowTheSettings()
    {
        Serve("0.15.18\nhttp://127.0.0.1/notes\nhttp://127.0.0.1/{0}.zip\n");
        Settings.VersionCheckMode = VersionCheckMode.Off;
        Settings.CycleMainMenuBackground = false;
        Settings.MainMenuBackgroundIndex = 5;
        using var game = new BootedGame();
        var title = game.Boot();
        // The news is asked for after the version check would be.
        RunFramesUntil(() => _requests.Contains("/news.txt"), "the news check");
        Assert.DoesNotContain("/version.txt", _requests);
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

        // Checking for updates (a drop list) and cycling the menu background (a row of the Misc tab
        // scrolled out of sight): the next start asks the services for the version, and shows the
        // next menu background.
        Settings.VersionCheckMode = VersionCheckMode.Stable;
        Settings.CycleMainMenuBackground = true;
        game.Shutdown();
        game.Boot();
        RunFramesUntil(() => _requests.Contains("/version.txt"), "the version check");
        Assert.Equal(Mathx.Wrap(6, GameApp.Rules.Menus.MainMenuBackgrounds.Length), Settings.MainMenuBackgroundIndex);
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

    /// <summary>
    /// A local HTTP listener on a free port, set as Settings.ServicesUrl: it answers every request
    /// with <paramref name="body"/> and keeps each one's path.
    /// </summary>
    private void Serve(string body)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Settings.ServicesUrl = $"http://127.0.0.1:{port}/";
        _services = new HttpListener();
        _services.Prefixes.Add(Settings.ServicesUrl);
        _services.Start();
        Task.Run(async () =>
        {
            while (true)
            {
                var context = await _services.GetContextAsync();
                _requests.Enqueue(context.Request.Url.AbsolutePath);
                context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(body));
                context.Response.Close();
            }
        });
    }
}
