using System;
using System.IO;
using System.Linq;
using System.Threading;
using Garvetix;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Gui;
using Garvetix.Modes;
using Garvetix.Modes.Bounty;
using Garvetix.Modes.Career;
using Garvetix.Modes.Creative;
using Garvetix.Modes.Pvp.BuildBattle;
using Garvetix.Modes.Pvp.Domination;
using Garvetix.Modes.Pvp.Elimination;
using Garvetix.Modes.Pvp.Pointmatch.Arena;
using Garvetix.Multiplayer;
using Halfling;
using Xunit;

namespace Tests.Game;

/// <summary>
/// The game modes on the game's own data: the registries the new-game dialog and the lobby list
/// offer the current modes, and a Creative and a Career game, each made by its mode's own setup
/// screen, go through the game's save and come back from its load. The game is booted to the
/// title screen first (rules, strings and textures loaded), as the setup screens need.
/// </summary>
[Collection("Gui")]
public class ModeTests
{
    private static readonly TimeSpan LoadTimeout = TimeSpan.FromSeconds(60);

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
            // Creative: a fresh map with no player ship; a mode setting goes along in the save.
            GameRoot creative = new CreativeSPModeConfigGui().CreateGame();
            var creativeMode = Assert.IsType<CreativeGameModeManager>(creative.Mode);
            Assert.Equal(-1, creative.LocalPlayerIndex);
            creativeMode.FogOfWar = true;
            string creativeFile = Path.Combine(saves, "creative.savedgame");
            creative.SaveAs(creativeFile);
            Assert.Equal("CreativeMode", GameRoot.GetHeaderInfo(creativeFile).Mode);

            GameRoot creativeLoaded = GameRoot.Load(creativeFile, SPManager.Create);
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

            // A file that is no saved game is refused.
            File.WriteAllText(Path.Combine(saves, "bad.savedgame"), "not a game");
            Assert.Throws<IncompatibleSavedGameVersionException>(() => GameRoot.Load(Path.Combine(saves, "bad.savedgame"), SPManager.Create));

            foreach (var game in new[] { creative, creativeLoaded, career, careerLoaded })
                game.Dispose();
        });
    }

    /// <summary>
    /// Boots the game in a player folder of the test's own up to the title screen, runs
    /// <paramref name="test"/> with a folder for its saves, and shuts the game down.
    /// </summary>
    private static void RunBooted(Action<string> test)
    {
        var dataHome = Directory.CreateTempSubdirectory("garvetix-modes-");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome.FullName);
        var prevContext = SynchronizationContext.Current;
        try
        {
            var gameApp = Bootstrap.Start(Array.Empty<string>());
            SynchronizationContext.SetSynchronizationContext(App.Director.SynchronizationContext);
            var deadline = DateTime.UtcNow + LoadTimeout;
            while (App.Director.PeekState() is not TitleScreen)
            {
                Assert.True(DateTime.UtcNow < deadline, "The title screen did not come up.");
                App.Director.RunFrame();
            }
            test(dataHome.CreateSubdirectory("saves").FullName);
            Bootstrap.Shutdown(gameApp);
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(prevContext);
            dataHome.Delete(true);
        }
    }
}
