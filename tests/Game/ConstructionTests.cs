using System.Linq;
using Garvetix.Game;
using Garvetix.Gui;
using Garvetix.Ships;
using Halfling.Geometry;
using Halfling.Gui;
using Xunit;
using static Tests.Game.BootedGame;

namespace Tests.Game;

/// <summary>Crew-built construction, driven through the build toolbox as a player builds.</summary>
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
    }
}
