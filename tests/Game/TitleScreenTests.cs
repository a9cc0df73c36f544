using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Garvetix;
using Garvetix.Game;
using Garvetix.Gui;
using Garvetix.Gui.SettingsConfig;
using Garvetix.Localization;
using Garvetix.Modes.Creative;
using Garvetix.News;
using Garvetix.Ships;
using Halfling;
using Halfling.Application;
using Halfling.Gui;
using Halfling.Gui.Dialogs;
using Halfling.Input;
using Halfling.Platforms;
using Xunit;
using static Tests.Game.BootedGame;

namespace Tests.Game;

/// <summary>
/// The title screen's jobs, each through its own button, in the game booted headless as its main
/// (<see cref="Bootstrap"/>) boots it: the Null window, graphics, input and audio over the host
/// stand-in, the data the game ships, a player folder of the test's own. The tests run the
/// director's frames themselves, as its main loop does; a restart is a shutdown and a new start
/// with the command line the game left to run.
/// </summary>
[Collection("Gui")]
public class TitleScreenTests : IDisposable
{
    private readonly BootedGame _game = new BootedGame();
    private LocalServices _services;

    public void Dispose()
    {
        _game.Dispose();
        _services?.Dispose();
    }

    [Fact]
    public void Boot_ReachesTheTitleScreen_WhoseNewGameButtonOpensTheSetup()
    {
        var title = Boot();
        Assert.IsType<HeadlessPlatform>(App.Platform);
        // Booting writes the settings file, so the player's settings survive a later crash.
        Assert.True(File.Exists(_game.GameApp.SettingsFile.FilePath));

        Click(title, "TitleScreen/NewGame");
        Assert.IsType<NewGameDialog>(App.Director.PeekState());
    }

    [Fact]
    public void Settings_ChangedAndOkayed_AreReadBackAfterARestart()
    {
        bool before = Settings.AllowShipDeselection;
        Click(Boot(), "TitleScreen/Settings");
        var dialog = Assert.IsType<SettingsDialog>(App.Director.PeekState());
        Click(dialog, "Settings/Gameplay/TabName");
        Click(dialog, "Settings/Gameplay/AllowShipDeselection");
        Click(dialog, "Misc/Okay");
        Assert.IsType<TitleScreen>(App.Director.PeekState());

        Restart(() => Settings.AllowShipDeselection = before);
        Assert.Equal(!before, Settings.AllowShipDeselection);
        Settings.AllowShipDeselection = before;
    }

    [Fact]
    public void Settings_CheckForUpdate_ShowsAnUnreadableVersionFileAsAnError_AndTheCurrentOneAsNoUpdate()
    {
        var title = Boot();
        string versionFile = null;
        _services = new LocalServices(path => path == "/version.txt" ? versionFile : null);
        Click(title, "TitleScreen/Settings");
        var dialog = Assert.IsType<SettingsDialog>(App.Director.PeekState());
        Click(dialog, "Settings/Misc/TabName");
        // First the services answer no version file, then the version of this build.
        foreach (var (file, shown) in new (string, string)[]
        {
            (null, Strings.FormatText("VersionCheck/ErrorFmt", "")),
            ("0.15.18\nhttp://127.0.0.1/notes\nhttp://127.0.0.1/{0}.zip\n", Strings.GetText("VersionCheck/NoUpdateMsg")),
        })
        {
            versionFile = file;
            Click(dialog, "Settings/Misc/CheckForUpdate");
            var message = RunFramesUntilTop<OneButtonDialog>();
            Assert.Contains(message.RootWidget.GetChainedWidgets(true).OfType<Label>(), l => l.Text.StartsWith(shown));
            Click(message.Button);
        }
    }

    [Fact]
    public void Mods_ListsTheLocalMods_AndTheEnabledOnesOverrideAppliesAfterTheRestart()
    {
        var title = Boot();
        // C is broken: its ID has no dot.
        foreach (var name in new[] { "A", "B", "C" })
        {
            Directory.CreateDirectory(Paths.UserModsFolder / name);
            File.WriteAllText(Paths.UserModsFolder / name / "mod.txt",
                $"ID = \"{(name == "C" ? "" : "test.")}{name}\"\nName = \"Test {name}\"\nCompatibleGameVersions = [\"0.15.18\"]\n"
                + $"Actions [ {{ Action = \"Overrides\"; OverrideIn = \"Crew\"; Overrides {{ CostPerCrew = {(int)name[0]} }} }} ]\n");
        }
        try
        {
            Click(title, "TitleScreen/Mods");
            // The broken mod's error shows over the dialog, which lists the good ones.
            var error = Assert.IsType<ExceptionDialog>(App.Director.PeekState());
            Assert.Contains("Mod ID 'C' must be in the form", error.ExceptionField.Text);
            Click(error.Button);
            var dialog = Assert.IsType<ModsDialog>(App.Director.PeekState());
            Assert.Equal(2, dialog.RootWidget.GetChainedWidgets(true).OfType<ListItem>().Count(i => i.Text.StartsWith("Mod Off: Test ")));
            // Uninstalling a mod whose folder is already gone shows the error, then the dialog again.
            Directory.Delete(Paths.UserModsFolder / "B", true);
            var b = Find(dialog.RootWidget, "Mod Off: Test B");
            Input.MoveMouse((int)b.ScreenRect.Center.X, (int)b.ScreenRect.Center.Y);
            Frames(1);
            Press(InputButtonID.MouseRight);
            var dropTargets = (List<Widget>)typeof(GuiRoot<LayoutBox>).GetField("_dropTargets", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(dialog);
            Click(dropTargets.OfType<ContextMenu>().Single().GetChainedWidgets(true).OfType<Button>().Single(i => i.Text == Strings.GetText("Mods/UninstallMod")));
            Click(Assert.IsType<TwoButtonDialog>(App.Director.PeekState()).Option1Button);
            Click(RunFramesUntilTop<ExceptionDialog>().Button);
            Assert.Same(dialog, App.Director.PeekState());
            Click(dialog, "Mod Off: Test A");
            Click(dialog, "Mods/Activate");
            Click(dialog, "Misc/Okay");
            Click(Assert.IsType<TwoButtonDialog>(App.Director.PeekState()), "Restart Now");

            Restart();
            Assert.Equal(new[] { "A" }, Settings.EnabledMods);
            Assert.Equal('A', GameApp.Rules.Crew.CostPerCrew);
        }
        finally
        {
            Directory.Delete(Paths.UserModsFolder, true);
        }
    }

    [Fact]
    public void Ships_ListsAShip_WhosePlayTestStartsACreativeGameWithIt_UnderTheDeveloperGui()
    {
        var title = Boot("--dev");
        var subfolder = ShipLibrary.SavedShips.Folder / "Fleet";
        Directory.CreateDirectory((string)subfolder);
        File.Copy((string)(Paths.DataFolder / "ships" / "Starter.ship.png"), (string)(subfolder / "Copy.ship.png"));
        Click(title, "TitleScreen/Ships");
        var dialog = Assert.IsType<ShipLibraryDialog>(App.Director.PeekState());
        var folders = () => dialog.RootWidget.GetChainedWidgets(true).OfType<ShipFolderItem>();
        var ships = () => dialog.RootWidget.GetChainedWidgets(true).OfType<ImageListItem>().Select(i => (SavedShip)i.UserData);
        var folderList = dialog.RootWidget.GetChainedWidgets(true).OfType<DropList<ShipFolderItem>>().Single();
        Click(folderList);
        // A subfolder of the player's ships, once its folder is expanded, is chosen as a folder is.
        Click(folders().Single(f => f.LibraryParams == ShipLibrary.SavedShips).ShowToggle);
        Click(folders().Single(f => f.LibraryParams.Folder == subfolder).Item);
        Assert.Contains(ships(), s => s.FilePath.Filename == "Copy.ship.png");
        // The ships that come with the game: the starter ship among them.
        Click(folderList);
        Click(folders().Single(f => f.LibraryParams == ShipLibrary.BuiltIn).Item);
        var ship = dialog.RootWidget.GetChainedWidgets(true).OfType<ImageListItem>().Single(i => ((SavedShip)i.UserData).FilePath.Filename == "Starter.ship.png");
        Click(ship);
        Click(dialog, "ShipLibrary/Okay/PlayTest");

        var game = RunFramesUntilTop<GameRoot>();
        Assert.IsType<CreativeGameModeManager>(game.Mode);
        Assert.Contains(game.Sim.Ships, s => s.Metadata.ShipName == ((SavedShip)ship.UserData).ShipName);
        // The developer GUI offers the game's debug menu, whose Edit GameRoot opens an editor.
        App.Director.RunFrame();
        Click(App.Dev, "Sim");
        Click(App.Dev, "Edit GameRoot");
        Assert.True(Find(App.Dev, "Close GameRoot").IsActive);
    }

    [Fact]
    public void Credits_ShowTheLinesOfTheCreditsFile()
    {
        Click(Boot(), "TitleScreen/Credits");
        var credits = Assert.IsType<CreditsMenu>(App.Director.PeekState());
        var shown = credits.RootWidget.GetChainedWidgets(true).OfType<Label>().Select(l => l.Text).ToArray();
        // A line is a heading, or two columns split at its '|'.
        foreach (var line in File.ReadLines(Paths.CreditsFile))
            Assert.All(line.Split('|').Take(2), column => Assert.Contains(column.Trim(), shown));
    }

    [Fact]
    public void Feedback_IsPostedToTheServices()
    {
        var title = Boot();
        _services = new LocalServices(_ => "Thanks");
        Click(title, "TitleScreen/Feedback");
        var dialog = Assert.IsType<FeedbackDialog>(App.Director.PeekState());
        // The e-mail field is docked, so it comes before the text; it is typed in once clicked.
        var fields = dialog.RootWidget.GetChainedWidgets(true).OfType<TextEditField>().ToArray();
        Click(fields[0]);
        Input.Type("player@example.com");
        Frames(1);
        fields[1].Text = "The ship is too fast.";
        // The screenshot box takes clicks; it is cleared again, as the headless graphics take no
        // screenshots.
        Click(dialog, "Feedback/AttachScreenshot");
        Click(dialog, "Feedback/AttachScreenshot");
        Click(dialog, "Feedback/Submit");

        var thanks = RunFramesUntilTop<OneButtonDialog>();
        Assert.Contains(thanks.RootWidget.GetChainedWidgets(true).OfType<Label>(), l => l.Text == "Thanks");
        Assert.Single(_services.Requests, r => r.StartsWith("/feedback_report.php?replyto=player%40example.com") && r.Contains("The ship is too fast."));
    }

    [Fact]
    public void News_IsReadFromTheServices_CountsTheUnread_AndKeepsAnAlertHidden()
    {
        Boot();
        _services = new LocalServices(_ => "Articles [ { ID = \"n1\"; Items [ { Type = \"Text\"; Text = \"Docks open.\" } ] } ]\n"
            + "Alerts [ { Type = \"Link\"; ID = \"a1\"; Text = \"Sale\"; Link = \"http://127.0.0.1/\" } ]\n");
        Settings.ShowNewsOnStartup = false;
        var title = Restart();
        RunFramesUntil(() => NewsChecker.Articles.Count > 0, "the news");

        Click(title, "TitleScreen/HideAlert");
        Click(Assert.IsType<TwoButtonDialog>(App.Director.PeekState()), "Misc/Okay");
        Assert.Contains("a1", Settings.HiddenNewsAlerts);
        Click(title, Strings.FormatText("TitleScreen/NewsFmt", 1));
        Assert.IsType<NewsDialog>(App.Director.PeekState());
    }

    [Fact]
    public void Exit_EndsTheMainLoop_WithExitCodeZero()
    {
        // Once a frame has shown it, the mouse moved onto Exit, pressed a frame later and released
        // the next: the main loop runs the frames, so Click can't (a click that misses ends the
        // loop by a crash).
        RunAppUntilTitle(title =>
        {
            var input = UseScriptedInput();
            var exit = Find(title, "TitleScreen/Exit");
            int frame = 0;
            App.Director.FrameStarting += (_, _) =>
            {
                if (++frame == 2)
                    input.MoveMouse((int)exit.ScreenRect.Center.X, (int)exit.ScreenRect.Center.Y);
                input.SetMouseDown(frame == 3);
                if (frame > 10)
                    throw new InvalidOperationException("Exit was not clicked.");
            };
        });
        Assert.Equal(0, Environment.ExitCode);
    }

    [Fact]
    public void Crash_InTheMainLoop_SendsItsMetricsReportBeforeTheProcessEnds()
    {
        _services = new LocalServices(_ => "");
        foreach (bool enableMetrics in new[] { false, true })
        {
            var start = new ProcessStartInfo("dotnet") { ArgumentList = { typeof(TitleScreenTests).Assembly.Location, "crash", Settings.ServicesUrl, enableMetrics.ToString() } };
            using var process = Process.Start(start);
            Assert.True(process.WaitForExit(BootedGame.Timeout));
            Assert.Equal(1, process.ExitCode);
            // Metrics sends the exception on, if allowed (Steam is not running, so the error reporter sends none).
            Assert.Equal(enableMetrics, _services.Requests.Any(r => r.StartsWith("/metrics.php\nevent=exception&type=System.InvalidOperationException")));
        }
    }

    /// <summary>
    /// The crash of <see cref="Crash_InTheMainLoop_SendsItsMetricsReportBeforeTheProcessEnds"/>, in this test assembly
    /// started as a program (see <see cref="Tests.Server.Player"/>): the game's main runs, and once the title screen is
    /// up an error is raised in its main loop, with the services at <paramref name="servicesUrl"/>.
    /// </summary>
    internal static int Crash(string servicesUrl, bool enableMetrics)
    {
        RunAppUntilTitle(_ =>
        {
            Settings.ServicesUrl = servicesUrl;
            Settings.EnableMetrics = enableMetrics;
            throw new InvalidOperationException("Test crash");
        });
        return Environment.ExitCode;
    }

    private TitleScreen Boot(params string[] args) => _game.Boot(args);

    /// <summary>
    /// Shuts the game down (which saves the settings), runs <paramref name="forget"/> to drop what
    /// only this process knows, and boots again with the options of the command line the game
    /// left to run (none when it left none).
    /// </summary>
    private TitleScreen Restart(Action forget = null)
    {
        var args = GameApp.FileToRunOnExit?.args.Split(' ').Where(a => a.StartsWith("--")).ToArray() ?? [];
        GameApp.FileToRunOnExit = null;
        _game.Shutdown();
        forget?.Invoke();
        return Boot(args);
    }

    /// <summary>
    /// Runs the game's main (<see cref="Bootstrap.RunApp"/>) on this thread until its main loop
    /// ends; once the title screen is up, <paramref name="onTitle"/> runs in a frame.
    /// </summary>
    internal static void RunAppUntilTitle(Action<TitleScreen> onTitle)
    {
        var director = App.Director;
        Task.Run(() =>
        {
            if (SpinWait.SpinUntil(() => App.Director != director && App.Director.PeekState() is TitleScreen, BootedGame.Timeout))
                App.Director.SynchronizationContext.Post(() => onTitle((TitleScreen)App.Director.PeekState()));
        });
        ForgetEarlierBootsLanguageSubscribers();
        Bootstrap.RunApp(Array.Empty<string>());
    }
}
