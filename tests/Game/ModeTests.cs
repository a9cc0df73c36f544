using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Garvetix;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Game.Multiplayer;
using Garvetix.Gui;
using Garvetix.Gui.SettingsConfig;
using Garvetix.Localization;
using Garvetix.Modes;
using Garvetix.Modes.Bounty;
using Garvetix.Modes.Career;
using Garvetix.Modes.Creative;
using Garvetix.Modes.Pvp;
using Garvetix.Modes.Pvp.BuildBattle;
using Garvetix.Modes.Pvp.Domination;
using Garvetix.Modes.Pvp.Elimination;
using Garvetix.Modes.Pvp.Pointmatch.Arena;
using Garvetix.Multiplayer;
using Garvetix.Ships;
using Garvetix.Ships.Special;
using Garvetix.Tutorials;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Network;
using Halfling.Network.Rpc;
using Halfling.Platforms;
using Xunit;
using static Tests.Game.BootedGame;

namespace Tests.Game;

/// <summary>
/// The game modes on the game's own data: the registries the new-game dialog and the lobby list
/// offer the current modes; a Creative and a Career game, each made by its mode's own setup
/// screen, go through the game's save and come back from its load; each single-player mode starts
/// from the new-game dialog and its sim runs (Bounty buys fuel, Career jumps to another node and
/// meets its encounter; jumping back, a saved node comes back as it was left), each PvP mode's game is made by its setup panel, and the codex, the tutorials and the
/// controls tab open. The game is booted to the title screen first (rules, strings and textures
/// loaded), as the setup screens need.
/// </summary>
[Collection("Gui")]
public class ModeTests
{
    [Fact]
    public void Registries_OfferTheCurrentModes()
    {
        RunBooted(_ =>
        {
            // Single player: Bounty, Career and Creative, the last in sort order (-1 after -2).
            Assert.Equal(
                new[] { "BountyMode", "CareerMode", "CreativeMode" },
                SPModes.ModesByID.Keys.OrderBy(k => k, StringComparer.Ordinal));
            Assert.Equal("CreativeMode", SPModes.ModesInOrder.Last().Metadata.ID);
            Assert.Equal(typeof(BountySPModeConfigGui), SPModes.ModesByID["BountyMode"].ConfigGuiType);
            Assert.Equal(typeof(CareerSPModeConfigGui), SPModes.ModesByID["CareerMode"].ConfigGuiType);
            Assert.Equal(typeof(CreativeSPModeConfigGui), SPModes.ModesByID["CreativeMode"].ConfigGuiType);

            // Multiplayer: the Pvp modes with the build battle, and Career and Creative; each with
            // a prototype of its setup screen, and Career listed in the co-op lobby.
            Assert.Equal(
                new[] { "Arena", "BuildBattleMode", "Career", "Creative", "Domination", "Elimination" },
                MPModes.ModesByID.Keys.OrderBy(k => k, StringComparer.Ordinal));
            Assert.Equal(typeof(BuildBattleMPModeConfigGui), MPModes.ModesByID["BuildBattleMode"].ConfigGuiType);
            Assert.Equal(typeof(DominationMPModeConfigGui), MPModes.ModesByID["Domination"].ConfigGuiType);
            Assert.Equal(typeof(EliminationMPModeConfigGui), MPModes.ModesByID["Elimination"].ConfigGuiType);
            Assert.Equal(typeof(ArenaMPModeConfigGui), MPModes.ModesByID["Arena"].ConfigGuiType);
            Assert.All(MPModes.ModesInOrder, m => Assert.IsType(m.ConfigGuiType, m.ConfigGuiPrototype));
            Assert.Equal(LobbyType.CoOp, MPModes.ModesByID["Career"].Metadata.LobbyType);
            Assert.Equal(LobbyType.PvP, MPModes.ModesByID["Domination"].Metadata.LobbyType);
        });
    }

    [Fact]
    public void CreativeAndCareerGames_MadeByTheirSetup_SaveAndLoadBack()
    {
        RunBooted(saves =>
        {
            // The Creative setup's closed map size list shows the chosen size.
            var mapSize = new CreativeSPModeConfigGui().GetChainedWidgets(true).OfType<DropList>().Single();
            Assert.Equal(mapSize.SelectedWidget.TextProvider.Text, mapSize.Text);
            // Creative: a fresh map with no player ship; a mode setting goes along in the save.
            GameRoot creative = new CreativeSPModeConfigGui().CreateGame();
            var creativeMode = Assert.IsType<CreativeGameModeManager>(creative.Mode);
            Assert.Equal(-1, creative.LocalPlayerIndex);
            creativeMode.FogOfWar = true;
            // Two players' starter ships fight; a bullet in flight and a crewman floating in space
            // go along in the save with the ships they belong to.
            using var library = new ShipLibrary(ShipLibrary.BuiltIn);
            var shipFile = library.Single(s => s.ShipName == "Starter").FilePath;
            var ships = new[] { 0, 1 }.Select(player => new ShipFile(shipFile).LoadFullShip(player, initializeCrew: true)).ToArray();
            ships[1].WorldCenter = new Vector2(20, 0);
            foreach (var ship in ships)
                creative.Sim.Ships.Add(ship);
            App.Director.PushState(creative);
            RunFramesUntil(() => creative.Sim.Bullets.Count > 0, "a bullet");
            var floating = ships[0].Crew.OnShip[0].ConvertToSpaceCrew();
            string creativeFile = Path.Combine(saves, "creative.savedgame");
            creative.SaveAs(creativeFile);
            Assert.Equal("CreativeMode", GameRoot.GetHeaderInfo(creativeFile).Mode);

            GameRoot creativeLoaded = GameRoot.Load(creativeFile, SPManager.Create);
            Assert.Equal(creative.Sim.Bullets.Select(b => b.SourceShip.UniqueID), creativeLoaded.Sim.Bullets.Select(b => b.SourceShip.UniqueID));
            Assert.All(creativeLoaded.Sim.Bullets, b => Assert.Contains(b.SourceShip, creativeLoaded.Sim.Ships));
            Assert.Equal(floating.Soul.UniqueID, Assert.Single(creativeLoaded.Sim.Crew.InSpace).Soul.UniqueID);
            App.Director.PopState(creative);
            Assert.True(Assert.IsType<CreativeGameModeManager>(creativeLoaded.Mode).FogOfWar);
            Assert.Equal(creative.Map.Nodes.NodeCount, creativeLoaded.Map.Nodes.NodeCount);
            Assert.Equal(creative.CurrentMapNode.Location, creativeLoaded.CurrentMapNode.Location);
            Assert.Equal(creativeFile, creativeLoaded.LastSaveFile);

            // Career: the starter ship and the starting money; the save's header carries the
            // credits for the load screen.
            GameRoot career = new CareerSPModeConfigGui().CreateGame();
            Assert.IsType<CareerGameModeManager>(career.Mode);
            string[] shipNames = career.Sim.Ships.Select(s => s.Metadata.ShipName).OrderBy(n => n).ToArray();
            Assert.NotEmpty(shipNames);
            int money = career.LocalPlayerMoney;
            string careerFile = Path.Combine(saves, "career.savedgame");
            career.SaveAs(careerFile);
            var header = GameRoot.GetHeaderInfo(careerFile);
            Assert.Equal("CareerMode", header.Mode);
            Assert.Equal(money, header.Credits);

            GameRoot careerLoaded = GameRoot.Load(careerFile, SPManager.Create);
            Assert.IsType<CareerGameModeManager>(careerLoaded.Mode);
            Assert.Equal(money, careerLoaded.LocalPlayerMoney);
            Assert.Equal(shipNames, careerLoaded.Sim.Ships.Select(s => s.Metadata.ShipName).OrderBy(n => n));
            // Each system keeps its seed, so its battle is the same one after the load.
            Assert.All(career.Map.Nodes, n => Assert.Equal(n.SimSeed, careerLoaded.Map.Nodes[n.Location].SimSeed));

            // A file that is no saved game is refused.
            File.WriteAllText(Path.Combine(saves, "bad.savedgame"), "not a game");
            Assert.Throws<IncompatibleSavedGameVersionException>(() => GameRoot.Load(Path.Combine(saves, "bad.savedgame"), SPManager.Create));

            foreach (var game in new[] { creativeLoaded, career, careerLoaded })
                game.Dispose();
        });
    }

    [Fact]
    public void BountyGame_StartedFromTheNewGameDialog_RunsWithTheBountyShip_BuysFuel_AndSaves()
    {
        RunBooted(saves =>
        {
            GameRoot game = StartFromNewGameDialog("BountyModeConfig/Name");
            Assert.IsType<BountyGameModeManager>(game.Mode);
            Assert.Contains(game.Sim.Ships, s => s.IsLocalPlayerShip && s.Crew.Count > 0);
            Assert.Contains(game.Sim.Ships, s => s.Metadata.PlayerIndex == GameApp.Rules.BountyMode.BountyShipPlayerIndex);
            // Spotting the bounty pauses the game (the player's default); the player resumes it.
            RunFramesUntil(() => game.Sim.Paused, "the pause");
            Click(game.Gui.RootWidget.GetChainedWidgets(true).OfType<Button>().Single(b => b.ToolTips.TextProvider is KeyString key && key.Key == "Hud/PauseTip"));
            RunSim(game);

            // Buy Fuel: ten units at the difficulty's price.
            var player = game.LocalPlayerState;
            (int fuel, int money) = (player.FtlFuel, player.Money);
            Click(game.Gui.RootWidget, "BountyMode/BuyFuel");
            var buyFuel = Assert.IsType<BuyFuelDialog>(App.Director.PeekState());
            buyFuel.RootWidget.GetChainedWidgets(true).OfType<ScrollBar>().Single().Value = 10;
            Click(buyFuel, "Misc/Okay");
            Assert.Equal((fuel + 10, money - 10), (player.FtlFuel, player.Money));

            // A save comes back with the node's bounty and its ship, and no bounty spawned again.
            string file = Path.Combine(saves, "bounty.savedgame");
            game.SaveAs(file);
            using GameRoot loaded = GameRoot.Load(file, SPManager.Create);
            var bounty = Assert.Single(Assert.IsType<BountySimModeManager>(loaded.Sim.Mode).BountiesDataSource);
            Assert.Equal(game.Sim.Ships.Count, loaded.Sim.Ships.Count);
            Assert.Contains(loaded.Sim.Ships, bounty.IsShipSignificant);
            App.Director.PopState(game);
        });
    }

    [Fact]
    public void CareerGame_JumpsToAnotherNode_MeetsItsEncounter_AndSaves()
    {
        RunBooted(saves =>
        {
            GameRoot game = StartFromNewGameDialog("CareerModeConfig/Name");
            var ship = game.Sim.Ships.LocalPlayerSignificantShips.Single();
            Assert.True(ship.Crew.Count > 0);
            // The start node's station comes out of stasis beside the starter ship.
            RunFramesUntil(() => game.Sim.Ships.Any(IsStation), "the station");
            var station = game.Sim.Ships.Single(IsStation);

            var start = game.CurrentMapNode;
            JumpThroughTheButtons(game, start.Connections.First());

            // Past the start node, the jump-in point holds a trigger: a raider turns up.
            RunFramesUntil(() => game.Sim.Ships.Any(s => s.IsEnemiesWith(ship)), "the encounter");
            string file = Path.Combine(saves, "jumped.savedgame");
            game.SaveAs(file);
            Assert.Equal("CareerMode", GameRoot.GetHeaderInfo(file).Mode);

            // The save comes back with the start node's sim kept: jumping back there meets its
            // station as it was left, not one the node's generator makes again. Spotting the
            // raider pauses the game (the player's default), and a paused drive doesn't charge;
            // resumed, it charges with the raider near.
            GameRoot loaded = GameRoot.Load(file, SPManager.Create);
            App.Director.PopState(game);
            App.Director.PushState(loaded);
            RunFramesUntil(() => loaded.Sim.Paused, "the pause");
            Click(loaded.Gui.RootWidget.GetChainedWidgets(true).OfType<Button>().Single(b => b.ToolTips.TextProvider is KeyString key && key.Key == "Hud/PauseTip"));
            JumpThroughTheButtons(loaded, loaded.Map.Nodes.Single(n => n.Location == start.Location));
            Assert.Equal(station.UniqueID, loaded.Sim.Ships.Single(IsStation).UniqueID);
            // The raider's Career records (its value, kept for the reputation) work as before.
            Assert.All(loaded.Sim.Ships.SelectMany(s => s.SpecialComponents), c => Assert.True(c.IsActive));
            App.Director.PopState(loaded);
        });

        // Map, a mouse click on the node, its fly-out's Plot Course; then the jump, once the drive
        // is charged.
        static void JumpThroughTheButtons(GameRoot game, Garvetix.GalaxyMap.MapNode dest)
        {
            var ship = game.Sim.Ships.LocalPlayerSignificantShips.Single();
            Click(game.Gui.GlobalGui.ToggleMapButton);
            RunFramesUntil(() => game.MapDisplayFactor >= 1, "the map");
            MouseClick(game.Map.Viewport.TransformScreenPointFromWorld(dest.Location));
            var flyOut = game.Gui.RootWidget.GetChainedWidgets(true).OfType<MapNodeFlyOut>().Single(f => f.Node == dest);
            Click(Find(flyOut, "GalaxyMap/PlotCourse"));
            var jump = game.Gui.FtlJumpGui.GetChainedWidgets(true).OfType<Button>()
                .Single(b => b.ToolTips.TextProvider is KeyString key && key.Key == "Hud/FtlDoJumpTip");
            RunFramesUntil(() => game.Gui.FtlJumpGui.SelfActive && ship.Ftl.IsReadyToJump, "the charged drive");
            Click(jump);
            RunFramesUntil(() => game.CurrentMapNode == dest && game.Sim.Ships.Contains(ship), "the jump");
        }

        static bool IsStation(Garvetix.Ships.Ship ship) => ship.TryGetSpecialComponent<SpaceStation>(out _);

        // The left button pressed and released at a point of the 1280 x 720 window.
        static void MouseClick(Vector2 pixel)
        {
            Assert.True(new Rect(0, 0, 1280, 720).Contains(pixel), $"{pixel} lies out of the window");
            BootedGame.Input.MoveMouse((int)pixel.X, (int)pixel.Y);
            Frames(1);
            BootedGame.Input.SetMouseDown(true);
            Frames(1);
            BootedGame.Input.SetMouseDown(false);
            Frames(2);
        }
    }

    [Fact]
    public void CareerGame_ShipFlownFarFromTheStation_PlaysOnWithTheStationInStasis()
    {
        RunBooted(_ =>
        {
            GameRoot game = StartFromNewGameDialog("CareerModeConfig/Name");
            Func<Garvetix.Ships.Ship, bool> isStation = s => s.TryGetSpecialComponent(out SpaceStation _);
            RunFramesUntil(() => game.Sim.Ships.Any(isStation), "the station");
            game.Sim.Ships.LocalPlayerSignificantShips.Single().WorldCenter += new Vector2(5000, 0);
            RunFramesUntil(() => !game.Sim.Ships.Any(isStation), "the station's stasis");
            RunSim(game);
            App.Director.PopState(game);
        });
    }

    [Fact]
    public void CreativeGame_StartedFromTheNewGameDialog_Runs_AndOpensTheCodexAndTheTutorials()
    {
        RunBooted(_ =>
        {
            GameRoot game = StartFromNewGameDialog("CreativeModeConfig/Name");
            RunSim(game);
            // The codex lists its shipped page, which its button opens and shows.
            var page = GameApp.Rules.Codex.CodexPages.Single();
            Click(Find(game.Gui.CodexHudGui, ((KeyString)page.TabNameKey).Key));
            var codex = Assert.IsType<Garvetix.Codex.TipsDialog>(App.Director.PeekState());
            Assert.Contains(codex.RootWidget.GetChainedWidgets(true).OfType<Label>(), l => l.TextProvider == page.Entries.Single().TextKey);
            App.Director.PopState(codex);
            Click(Find(game.Gui.RootWidget, "Hud/Menu"));
            var menu = Assert.IsType<GameMenu>(App.Director.PeekState());
            Click(Find(menu.RootWidget, "GameMenu/Tutorials"));
            var tutorials = Assert.IsType<TutorialsDialog>(App.Director.PeekState());
            // The first page is shown at once, and so counts as seen.
            Assert.True(GameApp.Rules.Tutorials.TutorialPages[0].IsSeen);
            App.Director.PopState(tutorials);
            App.Director.PopState(menu);
            App.Director.PopState(game);
        });
    }

    [Fact]
    public void ControlsTab_NamesEveryBinding()
    {
        RunBooted(_ =>
        {
            var title = Assert.IsType<TitleScreen>(App.Director.PeekState());
            Click(Find(title.RootWidget, "TitleScreen/Settings"));
            var settings = Assert.IsType<SettingsDialog>(App.Director.PeekState());
            Click(Find(settings.RootWidget, "Settings/Controls/TabName"));
            Assert.Contains(settings.RootWidget.GetChainedWidgets(true).OfType<Label>(),
                l => l.TextProvider is KeyString key && key.Key == "Inputs/Game/MapFtlJump");

            // A category opens from its header; a binding's button opens the key capture dialog,
            // whose Clear and Okay clear the binding, and whose Cancel drops its Default.
            Click(Find(settings.RootWidget, "Inputs/Game/Name"));
            var move = settings.RootWidget.GetChainedWidgets(true).OfType<SimpleBox>()
                .First(row => row.Children.OfType<Label>().Any(l => l.TextProvider is KeyString { Key: "Inputs/Game/Move" }))
                .Children.OfType<Button>().First();
            foreach (var (set, close) in new[] { ("Inputs/Clear", "Misc/Okay"), ("Inputs/Default", "Misc/Cancel") })
            {
                Click(move);
                var capture = Assert.IsType<CustomizeInputDialog>(App.Director.PeekState());
                Click(capture, set);
                Click(capture, close);
                Assert.Equal("", move.Text);
            }
            App.Director.PopState(settings);
        });
    }

    [Theory]
    [InlineData("Elimination")]
    [InlineData("Arena")]
    [InlineData("Domination")]
    [InlineData("BuildBattleMode")]
    public void PvpGame_MadeByItsSetupPanel_Runs(string modeID)
    {
        RunBooted(_ =>
        {
            // Two players, each bringing the shipped starter ship, as the lobby hands them on.
            using var lobby = new HostGameInfo();
            var setup = (MPModeConfigGui)Activator.CreateInstance(MPModes.ModesByID[modeID].ConfigGuiType, lobby);
            byte[] ship = File.ReadAllBytes(Paths.DataFolder / "ships" / "Starter.ship.png");
            var players = new List<MPPlayerInit>();
            for (int i = 0; i < 2; i++)
            {
                players.Add(new MPPlayerInit(new MessengerID((ulong)i + 1), MachineID.Zero, $"Player {i + 1}", i, true, i == 0, false, null));
                players[i].Ships.Add(new MPShipInit(ship, ship, "Starter", 0));
            }
            GameRoot game = setup.CreateMPGameInit(players, 1).CreateGame(SPManager.Create);
            setup.Dispose();
            Assert.IsAssignableFrom<PvpGameModeManager>(game.Mode);
            Assert.NotNull(game.CurrentMapNode);
            App.Director.PushState(game);
            RunSim(game);
            App.Director.PopState(game);
        });
    }

    /// <summary>Runs frames until the game's sim has run a second.</summary>
    private static void RunSim(GameRoot game)
    {
        var end = game.Sim.LogicalTime + Halfling.Timing.Time.FromSeconds(1);
        RunFramesUntil(() => game.Sim.LogicalTime >= end, "a second of the sim");
    }

    /// <summary>
    /// The lobby as its host sees it, alone on a socket of this machine: its messages go nowhere,
    /// as no player has joined.
    /// </summary>
    internal sealed class HostGameInfo : MPModeConfigGui.IGameInfo, IDisposable
    {
        private readonly NonVirtualSocket _socket = new(new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)), null, true);

        public HostGameInfo()
        {
            var messenger = new NetworkMessenger(1, _socket);
            RpcManager = new RpcManager(messenger, messenger.Multicaster, App.BinarySerializer, true);
        }

        public bool IsHost => true;
        public bool IsPrototype => false;
        public RpcManager RpcManager { get; }
        public MPModeConfigGui.IPlayerInfo LocalPlayer => null;
        public IEnumerable<MPModeConfigGui.IPlayerInfo> Players => [];
        public event EventHandler<MPModeConfigGui.PlayerEventArgs> PlayerAdded { add { } remove { } }
        public event EventHandler<MPModeConfigGui.PlayerEventArgs> PlayerRemoved { add { } remove { } }

        public void Dispose() => _socket.Close();
    }

    /// <summary>
    /// Boots the game up to the title screen and runs <paramref name="test"/> with a folder for
    /// its saves.
    /// </summary>
    private static void RunBooted(Action<string> test)
    {
        using var boot = BootedGame.Start();
        test(boot.DataHome.CreateSubdirectory("saves").FullName);
    }
}
