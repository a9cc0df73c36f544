using System.Linq;
using Garvetix.Data;
using Garvetix.Game.Gui;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Gui;
using Garvetix.Modes.Creative.Gui;
using Garvetix.Resources;
using Halfling.Geometry;
using Halfling.Gui;
using Xunit;
using static Tests.Game.BootedGame;
using static Tests.Game.PlayTests;

namespace Tests.Game;

/// <summary>
/// Salvage in a Creative game: two starter ships of the player placed from the ship library, the
/// first made a derelict (junk) by the Allegiance menu; the other's crew is ordered to salvage one
/// of the derelict's parts by the salvage order (MPSalvagePartInput) that the salvage tool
/// (SalvageCollectState) gives, through the game's input queue: no button or key of this version
/// starts that tool. The part's resources are collected by the order's auto-collect.
/// </summary>
[Collection("Gui")]
public class SalvageTests
{
    [Fact]
    public void CrewOrderedToSalvageADerelictsPart_TakesItApart()
    {
        using var boot = BootedGame.Start();
        var game = StartFromNewGameDialog("CreativeModeConfig/Name");
        var mouse = new SimMouse(game, null);
        PlaceStarterShips(game, mouse, (0, 0f), (0, 6f));
        var ship = game.Sim.Ships.Single(s => s.IsSelected);
        var derelict = game.Sim.Ships.Single(s => s != ship);

        mouse.DragWorld(derelict.WorldCenter, derelict.WorldCenter);
        var allegiance = game.Gui.RootWidget.GetChainedWidgets(true).OfType<ShipAllegianceMenu>().Single();
        var menu = game.Gui.RootWidget.GetChainedWidgets(true).OfType<MenuCategory>().First(m => m.GetChainedWidgets(true).Contains(allegiance));
        Click(menu);
        Click(allegiance);
        Click(allegiance.GetChainedWidgets(true).OfType<MenuToggleItem>().Last());
        Click(menu);
        Frames(2);
        Assert.True(derelict.IsJunk);

        mouse.DragWorld(ship.WorldCenter, ship.WorldCenter);
        // An airlock, the crew's way out, built beside the bridge.
        var airlock = ship.Rules.Parts.Single(p => p.ID.ToString() == "garvetix.airlock");
        var bridge = ship.Parts.Single(p => p.Rules.ID.ToString() == "garvetix.bridge").Location;
        var cell = new[] { new IntVector2(0, -1), new IntVector2(0, 1), new IntVector2(-1, 0), new IntVector2(1, 0) }.Select(d => bridge + d).First(c => ship.Parts[c] == null);
        Click(game.Gui.RootWidget, "Hud/BuildTip");
        var toolbox = game.Gui.ShipGui.BuildToolbox;
        // Built, not planned: the toolbox's blueprint mode off.
        if (Find(toolbox, "BuildBox/EditBlueprintsTip") is SelectableButton { IsSelected: true } blueprints)
            Click(blueprints);
        Click(toolbox.GetChainedWidgets(true).OfType<ListItem>().First(b => b.TextProvider == (airlock.IconNameKey ?? airlock.NameKey)));
        new SimMouse(game, ship).Drag(cell.X + 0.5f, cell.Y + 0.5f, cell.X + 0.5f, cell.Y + 0.5f);
        Assert.Equal(airlock, ship.Parts[cell]?.Rules);
        Click(game.Gui.RootWidget, "Hud/BuildTip");

        var part = derelict.Parts.First(p => p.Rules.Resources.Length > 0);
        var supplies = new ID<ResourceRules>("supplies");
        int stored = ship.Resources.GetResourceTotal(supplies, includeCarried: false);
        game.NetManager.EnqueueInput(new MPSalvagePartInput(ship, part, ship.Metadata.GetAutoCollectResourceTypes(), false));
        // The crew walks out by the airlock and takes the part apart in space.
        RunFramesUntil(() => part.IsDestroyed, "the part taken apart");
        Assert.Contains(ship.Crew.Assigned, c => c.SpaceCrew != null);
        // Taken apart by salvage, not shot to pieces: it yields at its resources' salvaged rates.
        Assert.Equal(1f, part.SalvageFraction);
        // What it was made of is left as a nugget, which the crew picks up and stores aboard.
        RunFramesUntil(() => ship.Resources.GetResourceTotal(supplies, includeCarried: false) > stored, "the yield stored aboard");
    }
}
