using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Garvetix;
using Garvetix.Bullets;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.GalaxyMap;
using Garvetix.Gui;
using Garvetix.Gui.Multiplayer;
using Garvetix.Gui.SettingsConfig;
using Garvetix.Localization;
using Garvetix.Game.Multiplayer;
using Garvetix.Modes;
using Garvetix.Modes.Career;
using Garvetix.Modes.Pvp.BuildBattle;
using Garvetix.Multiplayer;
using Garvetix.Ships;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Dialogs;
using Halfling.Logging;
using Halfling.Network;
using Halfling.Platforms;
using Xunit;
using static Tests.Game.BootedGame;

namespace Tests.Game;

/// <summary>
/// Parts of the game that its start, main loop and game states set going: the official servers,
/// the freeze log, the mode's rules of a game, and a damaged save's load.
/// </summary>
[Collection("Gui")]
public class StartedPartsTests : IDisposable
{
    private readonly BootedGame _game = new BootedGame();
    private LocalServices _services;

    public void Dispose()
    {
        _game.Dispose();
        _services?.Dispose();
    }

    [Fact]
    public void OfficialServers_DownloadedAtStart_AreListedInTheOnlineLobby()
    {
        // The game runs in a process of its own (see OfficialServers), whose services are a
        // listener here.
        _services = new LocalServices(path => path == "/servers.txt" ? "OfficialServers [ { Name = \"Official 1\"; Address = \"127.0.0.1\"; Port = 1 } ]\n" : null);
        var start = new ProcessStartInfo("dotnet") { ArgumentList = { typeof(StartedPartsTests).Assembly.Location, "servers", Settings.ServicesUrl } };
        start.Environment["XDG_DATA_HOME"] = _game.DataHome.FullName;
        using var process = Process.Start(start);
        Assert.True(process.WaitForExit(BootedGame.Timeout * 2));
        Assert.Equal(0, process.ExitCode);
    }

    /// <summary>
    /// The game of <see cref="OfficialServers_DownloadedAtStart_AreListedInTheOnlineLobby"/>, in this test assembly
    /// started as a program (see <see cref="Tests.Server.Player"/>), with the services at <paramref name="servicesUrl"/>:
    /// once the official servers are downloaded, the title screen's Multiplayer opens the online lobby, which lists them.
    /// </summary>
    internal static int OfficialServers(string servicesUrl)
    {
        Settings.ServicesUrl = servicesUrl;
        using var booted = BootedGame.Start();
        RunFramesUntil(() => ServerListManager.OfficialServers.Any(s => s.Name == "Official 1"), "the official servers");
        Click(Assert.IsType<TitleScreen>(App.Director.PeekState()), "TitleScreen/Multiplayer");
        var lobby = RunFramesUntilTop<OnlineLobbyScreen>();
        Assert.Contains(lobby.RootWidget.GetChainedWidgets(true).OfType<SelectableButton>(), b => b.Text == "Official 1");
        return 0;
    }

    [Fact]
    public void MainLoop_HeldStillPastTheDetectorsLimit_WritesTheFrozenStacksToTheLog()
    {
        var dataHome = Directory.CreateTempSubdirectory("garvetix-freeze-");
        try
        {
            var start = new ProcessStartInfo("dotnet") { ArgumentList = { typeof(StartedPartsTests).Assembly.Location, "freeze" } };
            start.Environment["XDG_DATA_HOME"] = dataHome.FullName;
            using var process = Process.Start(start);
            Assert.True(process.WaitForExit(TimeSpan.FromSeconds(120)));
            string log = File.ReadAllText(Directory.GetFiles(dataHome.FullName, "log.txt", SearchOption.AllDirectories).Single());
            Assert.Contains("Game froze for longer than", log);
            // The helper's stacks show the main thread where it was held.
            Assert.Contains(nameof(HoldMainLoop), log);
        }
        finally
        {
            dataHome.Delete(true);
        }
    }

    /// <summary>
    /// The game of <see cref="MainLoop_HeldStillPastTheDetectorsLimit_WritesTheFrozenStacksToTheLog"/>, in this test
    /// assembly started as a program (see <see cref="Tests.Server.Player"/>): once the title screen is up, a frame
    /// holds the main loop until the log has the frozen stacks, then the game exits.
    /// </summary>
    internal static int Freeze()
    {
        TitleScreenTests.RunAppUntilTitle(_ =>
        {
            HoldMainLoop();
            GameApp.UserExit();
        });
        return Environment.ExitCode;
    }

    private static void HoldMainLoop()
    {
        SpinWait.SpinUntil(() =>
        {
            using var reader = new StreamReader(new FileStream(Logger.LogFile!, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            return reader.ReadToEnd().Contains("ManagedThreadId");
        }, TimeSpan.FromSeconds(90));
    }

    [Fact]
    public void CareerGame_MenusSettingsMakeThePlayerInvulnerable_SoARaidersHitsDoNoDamage_AndAnArrivalShowsTheSystemsName_AndAJunkShipCatchesNoFire()
    {
        using var boot = BootedGame.Start();
        GameRoot game = StartFromNewGameDialog("CareerModeConfig/Name");
        var mode = Assert.IsType<CareerGameModeManager>(game.Mode);
        var ship = game.Sim.Ships.LocalPlayerSignificantShips.Single();
        Assert.False(ship.IsInvulnerable);

        // The game menu's Settings has the current game's tab, under the mode's name; the
        // combat difficulty chosen there becomes the game's, and with it the mode's rule that
        // the player's ships take no hits.
        Click(game.Gui.RootWidget, "Hud/Menu");
        Click(Assert.IsType<GameMenu>(App.Director.PeekState()).RootWidget, "GameMenu/Settings");
        var settings = Assert.IsType<SettingsDialog>(App.Director.PeekState());
        Click(settings, "CareerModeConfig/Name");
        var combatDifficulty = settings.RootWidget.GetChainedWidgets(true).OfType<DropList>()
            .Single(d => d.ToolTips.TextProvider is KeyString { Key: "CareerModeConfig/CombatDifficultyTip" });
        Click(combatDifficulty);
        Click(combatDifficulty.ListBox.Children.OfType<ListItem>().Single(i => i.Text == "Invulnerable"));
        Click(settings, "Misc/Okay");
        App.Director.PopState(Assert.IsType<GameMenu>(App.Director.PeekState()));
        RunFramesUntil(() => mode.CombatDifficulty.IsPlayerInvulnerable, "the new combat difficulty");
        Assert.True(ship.IsInvulnerable);
        Assert.False(new EffectFilter(EffectFilter.Defaults.Enemy).ValidateHitShip(ship, null, null));

        // Arriving at another system shows its name.
        var dest = game.CurrentMapNode.Connections.First();
        Click(game.Gui.GlobalGui.ToggleMapButton);
        RunFramesUntil(() => game.MapDisplayFactor >= 1, "the map");
        var pixel = game.Map.Viewport.TransformScreenPointFromWorld(dest.Location);
        Input.MoveMouse((int)pixel.X, (int)pixel.Y);
        Frames(1);
        Input.SetMouseDown(true);
        Frames(1);
        Input.SetMouseDown(false);
        Frames(2);
        var flyOut = game.Gui.RootWidget.GetChainedWidgets(true).OfType<MapNodeFlyOut>().Single(f => f.Node == dest);
        Click(Find(flyOut, "GalaxyMap/PlotCourse"));
        var jump = game.Gui.FtlJumpGui.GetChainedWidgets(true).OfType<Button>().Single(b => b.ToolTips.TextProvider is KeyString { Key: "Hud/FtlDoJumpTip" });
        RunFramesUntil(() => game.Gui.FtlJumpGui.SelfActive && ship.Ftl.IsReadyToJump, "the charged drive");
        Click(jump);
        RunFramesUntil(() => game.CurrentMapNode == dest, "the jump");
        Assert.NotNull(dest.Name);
        Assert.Contains(game.Gui.RootWidget.Children.OfType<Label>(), l => l.Text == dest.Name);

        // The raider waiting there fires at the ship, whose parts its hits leave whole.
        RunFramesUntil(() => game.Sim.Ships.Any(s => s.IsEnemiesWith(ship)), "the raider");
        var raider = game.Sim.Ships.First(s => s.IsEnemiesWith(ship));
        // The derelict it came with is the junk ship there on arrival (the ship's return fire may
        // later junk the raider, or pieces of it).
        var derelict = game.Sim.Ships.Single(s => s.IsJunk);
        var arrival = game.Sim.LogicalTime;
        // The arrival and the raider's hails pause the game; the player resumes it each time.
        void RunUnpaused(Func<bool> done, string what)
        {
            while (!done())
            {
                RunFramesUntil(() => game.Sim.Paused || done(), what);
                if (game.Sim.Paused)
                    Click(game.Gui.RootWidget.GetChainedWidgets(true).OfType<Button>().Single(b => b.ToolTips.TextProvider is KeyString { Key: "Hud/PauseTip" }));
            }
        }
        RunUnpaused(() => raider.Weapons.LastWeaponFireTime > arrival, "the raider's fire");
        // The turret's bullet sets the raider's magazine on fire.
        ShootTheMagazine(game, ship, raider);
        Assert.True(raider.Fires.FireCount > 0);
        var end = game.Sim.LogicalTime + Halfling.Timing.Time.FromSeconds(5);
        RunUnpaused(() => game.Sim.LogicalTime >= end, "the raider's hits");
        Assert.All(ship.Parts, p => Assert.Equal(0, p.Damage));
        Assert.Equal(0, ship.DestroyedParts.Count);

        // The derelict the raider came with, a junk ship, takes the same hit without catching fire.
        ShootTheMagazine(game, ship, derelict);
        Assert.Equal(0, derelict.Fires.FireCount);
        App.Director.PopState(game);
    }

    /// <summary>
    /// The shipped turret's bullet, of <paramref name="shooter"/>, fired at <paramref name="target"/>'s
    /// magazine from beside its open side; the frames run until it has hit.
    /// </summary>
    internal static void ShootTheMagazine(GameRoot game, Ship shooter, Ship target)
    {
        var magazine = target.Parts.Single(p => p.Rules.ID.ToString() == "garvetix.magazine");
        var from = target.TransformPointToWorld(magazine.LocalCenter + new Vector2(1, 0));
        var bullet = new Bullet(GameApp.Rules.GetBulletRules(new ID<BulletRules>("garvetix.bullet")), new BulletParams(game.Sim, shooter,
            shooter.Parts.First(), default, magazine, target, from, from.DirectionTo(magazine.DetWorldCenter), Vector2.Zero, Vector2.Zero, game.Sim.LogicalTime), null);
        game.Sim.Bullets.Add(bullet);
        RunFramesUntil(() => !game.Sim.Bullets.Contains(bullet), "the bullet's hit");
    }

    [Fact]
    public void BuildBattle_InTheBuildPhase_NoShipCanBeHit()
    {
        using var boot = BootedGame.Start();
        // Two players, each bringing the shipped starter ship, as the lobby hands them on.
        using var lobby = new ModeTests.HostGameInfo();
        var setup = (MPModeConfigGui)Activator.CreateInstance(MPModes.ModesByID["BuildBattleMode"].ConfigGuiType, lobby);
        byte[] shipFile = File.ReadAllBytes(Paths.DataFolder / "ships" / "Starter.ship.png");
        var players = new List<MPPlayerInit>();
        for (int i = 0; i < 2; i++)
        {
            players.Add(new MPPlayerInit(new MessengerID((ulong)i + 1), MachineID.Zero, $"Player {i + 1}", i, true, i == 0, false, null));
            players[i].Ships.Add(new MPShipInit(shipFile, shipFile, "Starter", 0));
        }
        GameRoot game = setup.CreateMPGameInit(players, 1).CreateGame(SPManager.Create);
        setup.Dispose();
        App.Director.PushState(game);
        Frames(2);
        Assert.True(Assert.IsType<BuildBattleGameModeManager>(game.Mode).IsBuildPhase);
        var ships = game.Sim.Ships.Where(s => s.Metadata.PlayerIndex >= 0).ToList();
        Assert.Equal(2, ships.Count);
        Assert.All(ships, s => Assert.False(new EffectFilter(EffectFilter.Defaults.Enemy).ValidateHitShip(s, ships.First(o => o != s), null)));
        App.Director.PopState(game);
    }

    [Fact]
    public void DamagedSave_LoadedFromTheTitleScreen_EndsInTheLoadErrorDialog()
    {
        // On its way to this dialog the failed load passes ErrorReporter.OnLoadGameError, which
        // sends nothing in this build (Steam.IsInitialized is false without Steam).
        using var boot = BootedGame.Start();
        string file = Path.Combine(Directory.CreateDirectory(Paths.SavedGamesFolder).FullName, "damaged.savedgame");
        File.WriteAllText(file, "not a saved game");
        try
        {
            Click(Assert.IsType<TitleScreen>(App.Director.PeekState()).RootWidget, "TitleScreen/LoadGame");
            var load = Assert.IsType<LoadSaveGameDialog>(App.Director.PeekState());
            var list = load.RootWidget.GetChainedWidgets(true).OfType<ListBox<ImageListItem>>().Single();
            var item = list.Children.Single(i => (string)i.UserData == "damaged");
            Click(item, () => list.SelectedWidget == item);
            Click(load, "LoadSaveGame/OkayLoad");
            var error = RunFramesUntilTop<OneButtonDialog>();
            Assert.StartsWith(Strings.FormatText("Misc/LoadGameError", ""), error.MessageLabel.Text);
            Click(error.Button);
            RunFramesUntilTop<TitleScreen>();
        }
        finally
        {
            File.Delete(file);
        }
    }
}
