using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Garvetix;
using Garvetix.Game;
using Garvetix.Gui;
using Garvetix.Gui.Multiplayer;
using Garvetix.Gui.SettingsConfig;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Recording;
using Garvetix.Ships;
using Garvetix.Ships.Parts.Crew;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Dialogs;
using Halfling.Input;
using Halfling.Windows;
using Xunit;
using static Tests.Game.BootedGame;

namespace Tests.Game;

/// <summary>
/// The keys the game reads wherever the player is, pressed through the booted game's scripted
/// keyboard, and the crew tool's and the game chat's keys; the GIF recorder switched on in the
/// Settings dialog's Recorder tab.
/// </summary>
[Collection("Gui")]
public class GlobalKeyTests
{
    [Fact]
    public void GlobalKeys_ToggleTheWindow_SaveAScreenshot_OpenFeedbackOnce_TakeKeysInTheCaptureDialog_AndDeleteClearsSquadTargets()
    {
        using var boot = BootedGame.Start();
        var title = Assert.IsType<TitleScreen>(App.Director.PeekState());

        // Alt+Enter: full screen (borderless, as preferred by default), then the resizable window.
        Assert.Equal(WindowMode.Resizable, App.Window.WindowMode);
        Press(InputButtonID.Alt, InputButtonID.Enter);
        Assert.Equal(WindowMode.BorderlessFullScreen, App.Window.WindowMode);
        Press(InputButtonID.Alt, InputButtonID.Enter);
        Assert.Equal(WindowMode.Resizable, App.Window.WindowMode);

        // Ctrl+Alt+C: the drawn screen in the save dialog, whose Quick Save writes a PNG.
        var screenshots = Files((string)Paths.ScreenshotsFolder);
        Press(InputButtonID.Control, InputButtonID.Alt, InputButtonID.C);
        var save = Assert.IsType<SaveMediaDialog>(App.Director.PeekState());
        Click(save, "SaveMedia/QuickSave");
        var png = Assert.Single(Files((string)Paths.ScreenshotsFolder).Except(screenshots));
        Assert.EndsWith(".png", png);
        File.Delete(png);
        Click(Assert.IsType<TwoButtonDialog>(App.Director.PeekState()).Option1Button);
        Click(save, "Misc/Cancel");
        Assert.Same(title, App.Director.PeekState());

        // F11: Feedback, once however often it is pressed.
        Press(InputButtonID.F11);
        Press(InputButtonID.F11);
        Assert.Single(App.Director.States.OfType<FeedbackDialog>());
        App.Director.PopState(App.Director.PeekState());

        // While the key capture dialog takes a key, F11 is that key, not Feedback. The key taken
        // for Emulate Right Click is Insert.
        Click(title, "TitleScreen/Settings");
        var settings = Assert.IsType<SettingsDialog>(App.Director.PeekState());
        Click(settings, "Settings/Controls/TabName");
        Click(settings, "Inputs/General/Name");
        var binding = settings.RootWidget.GetChainedWidgets(true).OfType<SimpleBox>()
            .First(row => row.Children.OfType<Label>().Any(l => l.TextProvider is KeyString { Key: "Inputs/General/EmulateRightClick" }))
            .Children.OfType<Button>().First();
        var page = settings.RootWidget.GetChainedWidgets(true).OfType<ScrollBox>().Last(box => box.GetChainedWidgets(true).Contains(binding));
        for (int i = 0; i < 50 && binding.ScreenRect.Bottom > page.ScreenRect.Bottom; i++)
            Click(page.VerticalScrollBar.IncrementButton);
        Click(binding);
        var capture = Assert.IsType<CustomizeInputDialog>(App.Director.PeekState());
        Press(InputButtonID.F11);
        Assert.Same(capture, App.Director.PeekState());
        Assert.DoesNotContain(App.Director.States, s => s is FeedbackDialog);
        Press(InputButtonID.Insert);
        Click(capture, "Misc/Okay");
        Click(settings, "Misc/Okay");

        // In a Career game Ctrl+Alt+C shows the game's view. With the starter ship's quarters
        // (its squad) selected by the crew toolbox's target tool and given the turret as their
        // target by a left click counted as the right one (Insert held), Delete (the Clear
        // Targets button's key) clears the target.
        var game = StartFromNewGameDialog("CareerModeConfig/Name");
        Frames(60);
        Press(InputButtonID.Control, InputButtonID.Alt, InputButtonID.C);
        Click(Assert.IsType<SaveMediaDialog>(App.Director.PeekState()), "Misc/Cancel");
        Assert.Same(game, App.Director.PeekState());

        var ship = game.Sim.Ships.LocalPlayerSignificantShips.Single();
        var quarters = ship.Parts.Single(p => CrewSource.GetOnPart(p) != null);
        var turret = ship.Parts.First(p => p.Rules.CanBeCrewSourceTarget);
        Click(game.Gui.RootWidget, "Hud/CrewTip");
        Click(game.Gui.RootWidget, "CrewBox/TargetToolTip");
        var centre = (Vector2)quarters.Location + new Vector2(0.5f, 0.5f);
        MoveTo(game, ship, centre - new Vector2(0.2f, 0.2f));
        Input.SetMouseDown(true);
        Frames(1);
        MoveTo(game, ship, centre + new Vector2(0.2f, 0.2f));
        Input.SetMouseDown(false);
        Frames(2);
        MoveTo(game, ship, (Vector2)turret.Location + new Vector2(0.5f, 0.5f));
        Input.SetDown(InputButtonID.Insert, true);
        Press(InputButtonID.MouseLeft);
        Input.SetDown(InputButtonID.Insert, false);
        Frames(5);
        Assert.Equal(new[] { turret }, CrewSource.GetOnPart(quarters).TargetedParts);
        Press(InputButtonID.Delete);
        Frames(5);
        Assert.Empty(CrewSource.GetOnPart(quarters).TargetedParts ?? []);
        // The bindings outlive the boot in this process.
        Inputs.General.EmulateRightClick.Primary = null;
    }

    [Fact]
    public void TeamChatKey_InAHostedGame_FlipsTeamOnlyWhileThePlayerTypes()
    {
        // A LAN Creative game (a game with teams) hosted alone, on a free port of this machine.
        int port;
        using (var socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            port = ((IPEndPoint)socket.Client.LocalEndPoint!).Port;
        using var boot = BootedGame.Start("--port", port.ToString());
        Click(Assert.IsType<TitleScreen>(App.Director.PeekState()).RootWidget, "TitleScreen/Multiplayer");
        Click(RunFramesUntilTop<LobbyScreen>().RootWidget, "LobbyScreen/LAN");
        Click(RunFramesUntilTop<LobbyScreen>().RootWidget, "LobbyScreen/HostGame");
        var setup = RunFramesUntilTop<GameSetupScreen>();
        setup.RootWidget.GetChainedWidgets(true).OfType<DropList<ListItem>>()
            .SelectMany(d => d.ListBox.Children).First(i => "Creative".Equals(i.UserData)).IsSelected = true;
        Click(setup.RootWidget, "NewGame/StartNewGame");
        var game = RunFramesUntilTop<GameRoot>();
        var teamOnly = game.Gui.RootWidget.GetChainedWidgets(true).OfType<ToggleButton>().Single(t => t.TextProvider is KeyString { Key: "Chat/TeamOnly" });
        Assert.False(teamOnly.IsSelected);

        // Enter opens the chat for typing; Ctrl+T flips Team Only, and again.
        Press(InputButtonID.Enter);
        Press(InputButtonID.Control, InputButtonID.T);
        Assert.True(teamOnly.IsSelected);
        Press(InputButtonID.Control, InputButtonID.T);
        Assert.False(teamOnly.IsSelected);
    }

    [Fact]
    public void GifKey_WithTheRecorderOn_OpensTheRecordingInTheSaveDialog_WhoseQuickSaveWritesAGif()
    {
        using var boot = BootedGame.Start();
        var title = Assert.IsType<TitleScreen>(App.Director.PeekState());
        try
        {
            // With the recorder off nothing is kept, and the key opens nothing.
            Frames(5);
            Press(InputButtonID.Control, InputButtonID.Alt, InputButtonID.G);
            Assert.Same(title, App.Director.PeekState());

            Click(title, "TitleScreen/Settings");
            var settings = Assert.IsType<SettingsDialog>(App.Director.PeekState());
            Click(settings, "Settings/GifRecorder/TabName");
            Click(settings, "Settings/GifRecorder/Enable");
            Click(settings, "Misc/Okay");
            Assert.True(Settings.EnableGifRecorder);

            // The frames drawn since are kept; the key hands them to the save dialog.
            RunFramesUntil(() => GifRecorder.GetRecordedFrames(false).Length >= 3, "three recorded frames");
            var gifs = Files((string)Paths.GifsFolder);
            Press(InputButtonID.Control, InputButtonID.Alt, InputButtonID.G);
            Click(Assert.IsType<SaveMediaDialog>(App.Director.PeekState()), "SaveMedia/QuickSave");
            RunFramesUntil(() => App.Director.PeekState() is TwoButtonDialog, "the saved message");
            var gif = Assert.Single(Files((string)Paths.GifsFolder).Except(gifs));
            Assert.EndsWith(".gif", gif);
            File.Delete(gif);
        }
        finally
        {
            Settings.EnableGifRecorder = false;
        }
    }

    /// <summary>
    /// The files of <paramref name="folder"/>. The player folder is fixed on its first use in
    /// the process, so other tests' pictures may lie there too; the tests here delete their own.
    /// </summary>
    private static string[] Files(string folder) => Directory.Exists(folder) ? Directory.GetFiles(folder) : [];

    /// <summary>Moves the mouse over a point of <paramref name="ship"/>, for a frame.</summary>
    private static void MoveTo(GameRoot game, Ship ship, Vector2 shipPoint)
    {
        var pixel = game.Sim.Viewport.TransformScreenPointFromWorld(ship.TransformPointToWorld(shipPoint));
        Input.MoveMouse((int)pixel.X, (int)pixel.Y);
        Frames(1);
    }
}
