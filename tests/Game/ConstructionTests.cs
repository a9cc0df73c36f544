using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Garvetix;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Gui;
using Garvetix.Gui.Multiplayer;
using Garvetix.Modes;
using Garvetix.Modes.Pvp.BuildBattle;
using Garvetix.Multiplayer;
using Garvetix.Ships;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Network;
using Halfling.Platforms;
using Xunit;
using static Tests.Game.BootedGame;

namespace Tests.Game;

/// <summary>
/// Construction, driven through the build toolbox as a player builds: crew-built in Career, at
/// once in Build Battle's build phase.
/// </summary>
[Collection("Gui")]
public class ConstructionTests
{
    [Fact]
    public void Career_PlacedPart_IsQueuedThenBuiltByTheCrew()
    {
        using var boot = BootedGame.Start();
        GameRoot game = StartFromNewGameDialog("CareerModeConfig/Name");
        var ship = game.Sim.Ships.LocalPlayerSignificantShips.Single();
        var battery = ship.Rules.Parts.Single(p => p.ID.ToString() == "garvetix.battery");
        var cell = ship.Parts.Select(p => p.Location + new IntVector2(0, -1)).First(c => ship.Parts[c] == null);
        Frames(3);
        Click(game.Gui.RootWidget, "Hud/BuildTip");
        var toolbox = game.Gui.ShipGui.BuildToolbox;
        if (Find(toolbox, "BuildBox/EditBlueprintsTip") is SelectableButton { IsSelected: true } blueprints)
            Click(blueprints);
        Click(toolbox.GetChainedWidgets(true).OfType<ListItem>().First(b => b.TextProvider == (battery.IconNameKey ?? battery.NameKey)));
        var pixel = game.Sim.Viewport.TransformScreenPointFromWorld(ship.TransformPointToWorld(new Vector2(cell.X + 0.5f, cell.Y + 0.5f)));
        BootedGame.Input.MoveMouse((int)pixel.X, (int)pixel.Y);
        Frames(1);
        BootedGame.Input.SetMouseDown(true);
        Frames(1);
        BootedGame.Input.SetMouseDown(false);
        Frames(2);

        // Queued for the crew, not placed at once; then placed under construction and finished.
        Assert.True(ship.ConstructionManager.IsConstructionQueued(cell));
        Assert.False(ship.Parts[cell] is { IsUnderConstruction: false });
        RunFramesUntil(() => ship.Parts[cell] is { IsUnderConstruction: true }, "the crew starting the battery");
        RunFramesUntil(() => ship.Parts[cell] is { IsUnderConstruction: false } part && part.Rules == battery, "the built battery");
        Assert.Equal(battery.MaxHealth, ship.Parts[cell].Health);
        Assert.False(ship.ConstructionManager.IsConstructionQueued(cell));

        // The crew's paths: a search from one walkable set of cells finds that set first, at no distance.
        var set = ship.Parts.First(p => p.ContiguousPathSets.Count > 0).ContiguousPathSets[0].Item1;
        Assert.Equal((set, 0), ship.PathContiguity.SearchSetsFrom(set).First());
        // Built on, the ship's design is unsaved, so the ship, lost, is saved among the lost ships: the first
        // one too, before their folder exists (the ship library makes it once opened).
        Assert.True(ship.Metadata.HasUnsavedChanges);
        if (Directory.Exists(Paths.LostShipsFolder))
            Directory.Delete(Paths.LostShipsFolder, true);
        game.Sim.Ships.Remove(ship, false, true);
        RunFramesUntil(() => Directory.Exists(Paths.LostShipsFolder) && Directory.GetFiles(Paths.LostShipsFolder, "*.ship.png").Length == 1, "the lost ship saved");
    }

    [Fact]
    public void BuildBattle_PartPlacedInTheBuildPhase_IsBuiltAtOnce()
    {
        using var boot = BootedGame.Start();
        // Two players as the lobby hands them on; each gets the mode's empty build ship.
        using var lobby = new ModeTests.HostGameInfo();
        var setup = (MPModeConfigGui)Activator.CreateInstance(MPModes.ModesByID["BuildBattleMode"].ConfigGuiType, lobby);
        var players = new List<MPPlayerInit>();
        for (int i = 0; i < 2; i++)
            players.Add(new MPPlayerInit(new MessengerID((ulong)i + 1), MachineID.Zero, $"Player {i + 1}", i, true, i == 0, false, null));
        GameRoot game = setup.CreateMPGameInit(players, 1).CreateGame(SPManager.Create);
        setup.Dispose();
        App.Director.PushState(game);
        Frames(3);
        Assert.True(Assert.IsType<BuildBattleGameModeManager>(game.Mode).IsBuildPhase);
        var ship = game.Sim.Ships.Single(s => s.Metadata.PlayerIndex == game.LocalPlayerIndex);
        Assert.Empty(ship.Parts);
        Assert.Equal(ConstructionMode.InstantCredits, game.Sim.Mode.GetConstructionMode(ship));
        var bridge = ship.Rules.Parts.Single(p => p.ID.ToString() == "garvetix.bridge");
        var airlock = ship.Rules.Parts.Single(p => p.ID.ToString() == "garvetix.airlock");
        ListItem Button(Garvetix.Ships.Parts.PartRules part) => game.Gui.ShipGui.BuildToolbox.GetChainedWidgets(true).OfType<ListItem>().First(b => b.TextProvider == (part.IconNameKey ?? part.NameKey));

        // The build phase opens the build toolbox on the player's ship. The airlock is off the
        // mode's parts whitelist, so its button takes no click; the bridge is on it.
        Click(Button(airlock), () => !Button(airlock).IsSelected);
        Click(Button(bridge));
        var pixel = game.Sim.Viewport.TransformScreenPointFromWorld(ship.TransformPointToWorld(new Vector2(0.5f, 0.5f)));
        BootedGame.Input.MoveMouse((int)pixel.X, (int)pixel.Y);
        Frames(1);
        int money = game.LocalPlayerSpendableMoney;
        BootedGame.Input.SetMouseDown(true);
        Frames(1);
        BootedGame.Input.SetMouseDown(false);
        Frames(2);

        Assert.True(ship.Parts.Single() is { IsUnderConstruction: false } part && part.Rules == bridge);
        Assert.Equal(money - bridge.Cost, game.LocalPlayerSpendableMoney);
        App.Director.PopState(game);
    }
}
