using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Game;
using Garvetix.Gui;
using Garvetix.Game.Gui;
using Garvetix.Game.SelectionStates;
using Garvetix.GalaxyMap;
using Garvetix.Localization;
using Garvetix.Modes.Career;
using Garvetix.Modes.Career.Comms;
using Garvetix.Modes.Career.Missions;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Resources;
using Garvetix.Ships.Special;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Components.Text;
using Xunit;
using static Tests.Game.BootedGame;

namespace Tests.Game;

/// <summary>
/// The Career hooks that were left unconnected, each driven as a player drives the game, from the
/// new-game dialog on the shipped data.
/// </summary>
[Collection("Gui")]
public class CareerHookTests
{
    [Fact]
    public void RaiderOffersSurrender_AnsweredInTheCommWindow_IsTaken()
    {
        // The raider, no stronger than the player's ship, hails it to offer its surrender; with
        // the ship selected, the comms box's Accept opens the comm window on its Dialogue tab.
        using var boot = BootedGame.Start();
        var (ship, raider, mode, window) = CommWindowAtTheRaidersHail(hitFirst: false);
        Assert.Contains(window.GetChainedWidgets(true).OfType<ListItem>(), t => t.IsSelected && t.ToolTips.TextProvider is KeyString { Key: "CommWindow/Dialogue" });
        Click(window, Strings.FormatText("Dialogue/Surrender/AISurrender"));
        RunFramesUntil(() => mode.SurrenderedAIs.Contains(raider.UniqueID), "the surrender");
        Assert.False(raider.IsEnemiesWith(ship));
        Assert.False(raider.IsHumanPlayerShip);
        // A truce added again (a player's surrender truces all of its team) extends this one.
        mode.AddTruce(raider, mode.Rules.Dialogue.AISurrenderDuration);
        Assert.False(raider.IsEnemiesWith(ship));
    }

    [Fact]
    public void PlayersSurrender_AnsweredInTheCommWindow_CostsItsPrice()
    {
        // Hit, the player's ship is worth less than the raider, which hails to demand its
        // surrender; Player Surrender pays the price, and the truced raider is neither the player's
        // enemy nor a human player's ship.
        using var boot = BootedGame.Start();
        var (ship, raider, mode, window) = CommWindowAtTheRaidersHail(hitFirst: true);
        var player = ship.Sim.Game.GetPlayerState(ship.Sim.Game.LocalPlayerIndex);
        (int money, int price) = (player.Money, mode.GetSurrenderForPrice(ship, raider)!.Value);
        Click(window, Strings.FormatText("Dialogue/Surrender/PlayerSurrender"));
        RunFramesUntil(() => mode.SurrenderedToAIs.Contains(raider.UniqueID), "the surrender");
        Assert.Equal(money - price, player.Money);
        Assert.False(raider.IsEnemiesWith(ship));
        Assert.False(raider.IsHumanPlayerShip);
        Assert.DoesNotContain(raider, ship.Sim.Ships.HumanPlayerSignificantShips);
    }

    /// <summary>
    /// A new Career game jumped to the raider's system (the player's ship hit for half of each
    /// part's health first, <paramref name="hitFirst"/>); once the raider hails, the ship is
    /// selected and the comms box's Accept opens the comm window.
    /// </summary>
    private static (Ship Ship, Ship Raider, CareerSimModeManager Mode, CommWindow Window) CommWindowAtTheRaidersHail(bool hitFirst)
    {
        GameRoot game = StartFromNewGameDialog("CareerModeConfig/Name");
        var ship = game.Sim.Ships.LocalPlayerSignificantShips.Single();
        Jump(game, game.CurrentMapNode.Connections.First());
        RunFramesUntil(() => game.Sim.Ships.Any(s => s.IsEnemiesWith(ship)), "the encounter");
        var raider = game.Sim.Ships.Single(s => s.IsEnemiesWith(ship));
        var mode = (CareerSimModeManager)game.Sim.Mode;
        if (hitFirst)
            foreach (var part in ship.Parts.ToList())
                part.OnHit(part.Health / 2);
        Resume(game);
        RunFramesUntil(() => mode.IsShipHailingLocalPlayer(raider), "the hail");
        MouseClick(game.Sim.Viewport.TransformScreenPointFromWorld(ship.WorldCenter));
        Click(game.Gui.RootWidget, "CareerMode/CommsTip");
        Click(game.Gui.RootWidget, "CommsBox/AcceptHail");
        return (ship, raider, mode, game.Gui.FloatingWindows.Children.OfType<CommWindow>().Single());
    }

    [Fact]
    public void CourseThroughAnUnvisitedSystem_IsRefused()
    {
        // Galaxy seed 3 of the Career setup's advanced options: three systems in a row, the game
        // starting at one end. The map's Plot Course tool gets no course to the other end, by way
        // of the middle system, not visited yet (the tool stays in hand); it does get one to the
        // middle.
        using var boot = BootedGame.Start();
        Click(Assert.IsType<TitleScreen>(App.Director.PeekState()).RootWidget, "TitleScreen/NewGame");
        var dialog = Assert.IsType<NewGameDialog>(App.Director.PeekState());
        Click(dialog.RootWidget, "CareerModeConfig/Name");
        Click(dialog.RootWidget, "CareerModeConfig/Advanced");
        var advanced = Assert.IsAssignableFrom<Halfling.Gui.Dialogs.DialogBase>(App.Director.PeekState());
        Click(advanced.RootWidget.GetChainedWidgets(true).OfType<ULongEditField>().Single());
        BootedGame.Input.Type(new string('\b', 20) + new string(WidgetTextEditController.DeleteChar, 20) + "3");
        Frames(1);
        Click(advanced.RootWidget, "Misc/Okay");
        Click(dialog.RootWidget, "NewGame/StartNewGame");
        GameRoot game = RunFramesUntilTop<GameRoot>();
        var middle = Assert.Single(game.CurrentMapNode.Connections);
        var far = Assert.Single(middle.Connections, n => n != game.CurrentMapNode);
        Click(game.Gui.GlobalGui.ToggleMapButton);
        RunFramesUntil(() => game.MapDisplayFactor >= 1, "the map");
        Click(game.Gui.RootWidget, "GalaxyMap/PlotCourse");
        MouseClick(game.Map.Viewport.TransformScreenPointFromWorld(far.Location));
        Assert.IsType<MapFtlJumpState>(game.Gui.GetSelectionState());
        MouseClick(game.Map.Viewport.TransformScreenPointFromWorld(middle.Location));
        Assert.Null(game.Gui.GetSelectionState());
    }

    [Fact]
    public void SoldPart_BoughtBackAtItsSalePrice_OnlyUntilTheNextJump()
    {
        // A battery built beside the player's ship and sold by Undo can be bought back at its
        // sale price (the ship's discounts hold it), and is by Redo; sold again, the ship's jump
        // to the next system ends that. Sold for money and bought back is the instant build's
        // (crew-built, the default, takes a part apart for its resources), so the setup's Disable
        // Crew Construction is on, as a player's settings may keep it.
        using var boot = BootedGame.Start();
        Garvetix.Settings.DefaultCareerModeDisableCrewConstruction = true;
        GameRoot game;
        try { game = StartFromNewGameDialog("CareerModeConfig/Name"); }
        finally { Garvetix.Settings.DefaultCareerModeDisableCrewConstruction = false; }
        var ship = game.Sim.Ships.LocalPlayerSignificantShips.Single();
        var battery = ship.Rules.Parts.Single(p => p.ID.ToString() == "garvetix.battery");
        var cell = ship.Parts.Select(p => p.Location + new IntVector2(0, -1)).First(c => ship.Parts[c] == null);
        Assert.Equal(new[] { ship }, game.Sim.PlayerInput.SelectedShips);
        Frames(3);
        Click(game.Gui.RootWidget, "Hud/BuildTip");
        var toolbox = game.Gui.ShipGui.BuildToolbox;
        // Built, not planned: the toolbox's blueprint mode off.
        if (Find(toolbox, "BuildBox/EditBlueprintsTip") is SelectableButton { IsSelected: true } blueprints)
            Click(blueprints);
        Click(toolbox.GetChainedWidgets(true).OfType<ListItem>().First(b => b.TextProvider == (battery.IconNameKey ?? battery.NameKey)));
        MouseClick(game.Sim.Viewport.TransformScreenPointFromWorld(ship.TransformPointToWorld(new Vector2(cell.X + 0.5f, cell.Y + 0.5f))));
        Assert.Equal(battery, ship.Parts[cell]?.Rules);
        foreach (var (button, sold) in new[] { ("BuildBox/Undo", 1), ("BuildBox/Redo", 0), ("BuildBox/Undo", 1) })
        {
            Click(toolbox, button);
            Assert.Equal(sold, Discounts(ship).GetValueOrDefault(battery));
        }
        Click(game.Gui.RootWidget, "Hud/BuildTip");
        Jump(game, game.CurrentMapNode.Connections.First());
        Assert.Empty(Discounts(ship));

        static Dictionary<PartRules, int> Discounts(Ship ship)
        {
            var discounts = new Dictionary<PartRules, int>();
            ship.Parts.GetDiscounts(discounts);
            return discounts;
        }
    }

    /// <summary>Resumes the game the spotted raider paused, with the HUD's pause button.</summary>
    internal static void Resume(GameRoot game)
    {
        RunFramesUntil(() => game.Sim.Paused, "the pause");
        Click(game.Gui.RootWidget.GetChainedWidgets(true).OfType<Button>().Single(b => b.ToolTips.TextProvider is KeyString { Key: "Hud/PauseTip" }));
    }

    /// <summary>
    /// Map, a mouse click on the node, its fly-out's Plot Course; then the jump, once the drive is
    /// charged.
    /// </summary>
    internal static void Jump(GameRoot game, MapNode dest)
    {
        var ship = game.Sim.Ships.LocalPlayerSignificantShips.Single();
        PlotCourse(game, dest);
        var jump = game.Gui.FtlJumpGui.GetChainedWidgets(true).OfType<Button>()
            .Single(b => b.ToolTips.TextProvider is KeyString { Key: "Hud/FtlDoJumpTip" });
        RunFramesUntil(() => game.Gui.FtlJumpGui.SelfActive && ship.Ftl.IsReadyToJump, "the charged drive");
        Click(jump);
        RunFramesUntil(() => game.CurrentMapNode == dest && game.Sim.Ships.Contains(ship), "the jump");
    }

    private static void PlotCourse(GameRoot game, MapNode dest)
    {
        if (game.MapDisplayFactor < 1)
        {
            Click(game.Gui.GlobalGui.ToggleMapButton);
            RunFramesUntil(() => game.MapDisplayFactor >= 1, "the map");
        }
        MouseClick(game.Map.Viewport.TransformScreenPointFromWorld(dest.Location));
        var flyOut = game.Gui.RootWidget.GetChainedWidgets(true).OfType<MapNodeFlyOut>().Single(f => f.Node == dest);
        Click(Find(flyOut, "GalaxyMap/PlotCourse"));
    }

    /// <summary>The left button pressed and released at a point of the 1280 x 720 window.</summary>
    private static void MouseClick(Vector2 pixel)
    {
        Assert.True(new Rect(0, 0, 1280, 720).Contains(pixel), $"{pixel} lies out of the window");
        BootedGame.Input.MoveMouse((int)pixel.X, (int)pixel.Y);
        Frames(1);
        BootedGame.Input.SetMouseDown(true);
        Frames(1);
        BootedGame.Input.SetMouseDown(false);
        Frames(2);
    }

    [Fact]
    public void PrePurchasedResources_AreWorthEachQuantityAtItsPrice()
    {
        // What a jump refunds of the resources bought ahead: 5 at 10 and 2 at 3 are 7 worth 56.
        using var bought = CostedQuantities.Alloc();
        bought.Add(5, 10);
        bought.Add(2, 3);
        Assert.Equal((7, 56), (bought.GetTotalQuantity(), bought.GetTotalValue()));
    }

    [Fact]
    public void MissionLogLocation_Clicked_OpensTheMapOnTheObjectivesSystem()
    {
        // The start system's station, hailed over comms, offers a visit to a neighbouring system;
        // accepted, the mission is in the log, whose Location opens the map on that system.
        using var boot = BootedGame.Start();
        GameRoot game = StartFromNewGameDialog("CareerModeConfig/Name");
        RunFramesUntil(() => game.Sim.Ships.Any(s => s.TryGetSpecialComponent(out SpaceStation station) && station.IsOperating), "the station");
        Click(game.Gui.RootWidget, "CareerMode/CommsTip");
        Click(game.Gui.RootWidget, "CommsBox/Hail");
        RunFramesUntil(() => game.Gui.FloatingWindows.Children.OfType<CommWindow>().Any(), "the comm window");
        var window = game.Gui.FloatingWindows.Children.OfType<CommWindow>().Single();
        Click(window.GetChainedWidgets(true).OfType<MissionsPanel.MissionItem>().First().GetChainedWidgets(true).OfType<ListItem>().First());
        Click(window, "CommWindow/AcceptMission");
        var mission = Assert.Single(((CareerGameModeManager)game.Mode).Missions);
        var target = mission.GetClosestObjectiveMapNode(out _);
        Assert.NotEqual(game.CurrentMapNode, target);
        Click(window.CloseButton);

        Click(game.Gui.RootWidget, "CareerMode/MissionLogTip");
        var log = game.Gui.FloatingWindows.Children.OfType<CareerLogWindow>().Single();
        Click(log.GetChainedWidgets(true).OfType<MissionsPanel.MissionItem>().Single().GetChainedWidgets(true).OfType<ListItem>().First());
        var location = log.GetChainedWidgets(true).OfType<Label>().Single(l => l.IsActive && l.TextProvider is FormattedKeyString { Key: "MissionLog/StarSystemRemoteIconFmt" });
        Click(location, () => game.ShowMap);
        RunFramesUntil(() => game.MapDisplayFactor >= 1 && game.Map.ViewController.IsFocusedOn(target, true), "the map on the objective's system");

        // Flown there, the visit is done; its rewards are collected over comms from the
        // system's station, and the mission leaves the log.
        Click(game.Gui.GlobalGui.ToggleMapButton);
        RunFramesUntil(() => game.MapDisplayFactor <= 0, "the closed map");
        Click(log.CloseButton);
        Jump(game, target);
        Resume(game);
        RunFramesUntil(() => game.Sim.Ships.Any(s => s.TryGetSpecialComponent(out SpaceStation station) && station.IsOperating), "the station there");
        var ship = game.Sim.Ships.LocalPlayerSignificantShips.Single();
        MouseClick(game.Sim.Viewport.TransformScreenPointFromWorld(ship.WorldCenter));
        Click(game.Gui.RootWidget, "CareerMode/CommsTip");
        // The station's row of the comms box (the raider and the derelict, ships of the same
        // design and name, have rows too).
        var station = game.Sim.Ships.Single(s => s.TryGetSpecialComponent(out SpaceStation _));
        var row = game.Gui.RootWidget.GetChainedWidgets(true).First(w => w.GetType().Name == "CallShipItem" && w.GetType().GetProperty("Ship").GetValue(w) == station);
        Click(row, "CommsBox/Hail");
        RunFramesUntil(() => game.Gui.FloatingWindows.Children.OfType<CommWindow>().Any(), "the comm window there");
        window = game.Gui.FloatingWindows.Children.OfType<CommWindow>().Single();
        Assert.True(window.Callee.TryGetSpecialComponent(out SpaceStation _));
        Click(window, "CommWindow/CollectRewards");
        RunFramesUntil(() => mission.Completion == CompletionState.Completed && !((CareerGameModeManager)game.Mode).Missions.Contains(mission), "the collected rewards");
    }
}
