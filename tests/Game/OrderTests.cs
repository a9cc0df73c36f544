using System.Linq;
using Garvetix;
using Garvetix.Ships;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Weapons;
using Halfling.Geometry;
using Halfling.Input;
using Xunit;
using static Tests.Game.BootedGame;
using static Tests.Game.PlayTests;

namespace Tests.Game;

/// <summary>
/// The player's input in space in a Creative game, by the mouse and keys of the booted game: the
/// right button's orders to the selected ships (and targets to their selected weapons), the control groups, and the select-all, focus and
/// part keys. The ships are the shipped starter ship (bridge and crew quarters), placed from the
/// ship library; the one placed last is selected.
/// </summary>
[Collection("Gui")]
public class OrderTests
{
    [Fact]
    public void RightClick_MovesToThePointAttacksTheEnemy_ADragSetsTheFacing_AndTargetsTheSelectedWeapons()
    {
        using var boot = BootedGame.Start();
        var game = StartFromNewGameDialog("CreativeModeConfig/Name");
        var mouse = new SimMouse(game, null);
        PlaceStarterShips(game, mouse, (1, 30f), (0, 0f));
        var ship = game.Sim.Ships.Single(s => s.IsSelected);
        var enemy = game.Sim.Ships.Single(s => s != ship);

        var point = ship.WorldCenter + new Vector2(0, 20);
        mouse.DragWorld(point, point, InputButtonID.MouseRight);
        var move = Assert.IsType<MoveCommand>(ship.Commands.CurDisplayedCommand);
        Assert.True(move.Location.Value.DistanceTo(point) < 0.5f, $"Moves to {move.Location}, not {point}.");
        Assert.Null(move.Rotation);

        // Dragged from a point to the right of it: the ship is to face right there.
        var other = ship.WorldCenter + new Vector2(-20, 0);
        mouse.DragWorld(other, other + new Vector2(20, 0), InputButtonID.MouseRight);
        move = Assert.IsType<MoveCommand>(ship.Commands.CurDisplayedCommand);
        Assert.True(move.Location.Value.DistanceTo(other) < 0.5f);
        Assert.True(((Direction)(move.Rotation.Value + ship.FlightDirection)).AngularDistanceTo(other.DirectionTo(other + new Vector2(20, 0))) < 0.1f);

        mouse.DragWorld(enemy.WorldCenter, enemy.WorldCenter, InputButtonID.MouseRight);
        Assert.Equal(enemy, Assert.IsType<AttackCommand>(ship.Commands.CurDisplayedCommand).Target);

        // With its parts selected (Ctrl+Shift+A), a right click on the enemy gives their weapons the
        // enemy's part there as their target.
        Press(InputButtonID.Control, InputButtonID.Shift, InputButtonID.A);
        mouse.DragWorld(enemy.WorldCenter, enemy.WorldCenter, InputButtonID.MouseRight);
        var weapons = ship.Parts.SelectMany(p => p.Components.OfType<Weapon>()).ToList();
        Assert.NotEmpty(weapons);
        Assert.All(weapons, w => Assert.Equal(enemy, Assert.IsAssignableFrom<Part>(w.ExplicitTargets.CurDisplayedTarget?.Target).Ship));
    }

    [Fact]
    public void ControlGroups_CtrlF1MadeOfTheSelection_F1SelectsItAgain_AltF1TakesItOut()
    {
        using var boot = BootedGame.Start();
        var game = StartFromNewGameDialog("CreativeModeConfig/Name");
        var mouse = new SimMouse(game, null);
        PlaceStarterShips(game, mouse, (0, 0f), (0, 12f));
        var second = game.Sim.Ships.Single(s => s.IsSelected);
        var first = game.Sim.Ships.Single(s => s != second);

        Press(InputButtonID.Control, InputButtonID.F1);
        mouse.DragWorld(first.WorldCenter, first.WorldCenter);
        Assert.Equal(new[] { first }, game.Sim.PlayerInput.SelectedShips);
        Press(InputButtonID.F1);
        Assert.Equal(new[] { second }, game.Sim.PlayerInput.SelectedShips);

        // The parts under a click on the selected ship, made part group 1 (Ctrl+1), are selected
        // again by 1 once all are (Ctrl+Shift+A).
        mouse.DragWorld(second.WorldCenter, second.WorldCenter);
        var parts = game.Sim.PlayerInput.SelectedParts.ToList();
        Assert.NotEmpty(parts);
        Press(InputButtonID.Control, InputButtonID.NumPad1);
        Press(InputButtonID.Control, InputButtonID.Shift, InputButtonID.A);
        Assert.True(game.Sim.PlayerInput.SelectedParts.Count > parts.Count);
        Press(InputButtonID.NumPad1);
        Assert.True(game.Sim.PlayerInput.SelectedParts.SetEquals(parts));

        // Taken out of group 1 (Alt+F1), the ship is no longer selected by F1.
        Press(InputButtonID.F1);
        Assert.Empty(game.Sim.PlayerInput.SelectedParts);
        Press(InputButtonID.Alt, InputButtonID.F1);
        mouse.DragWorld(first.WorldCenter, first.WorldCenter);
        Press(InputButtonID.F1);
        Assert.Equal(new[] { first }, game.Sim.PlayerInput.SelectedShips);
    }

    [Fact]
    public void Keys_SelectAllFocusTheAttackAnglesSettingAndCtrlSelectsParts()
    {
        using var boot = BootedGame.Start();
        var game = StartFromNewGameDialog("CreativeModeConfig/Name");
        var mouse = new SimMouse(game, null);
        PlaceStarterShips(game, mouse, (1, 40f), (0, 0f), (0, 12f));
        var enemy = game.Sim.Ships.Single(s => s.Metadata.PlayerIndex == 1);
        var input = game.Sim.PlayerInput;
        var view = game.Sim.Camera.ViewController;

        // Ctrl+A: the player's two ships, not the enemy; F: the camera on them.
        Press(InputButtonID.Control, InputButtonID.A);
        Assert.Equal(2, input.SelectedShips.Count);
        Assert.DoesNotContain(enemy, input.SelectedShips);
        Press(InputButtonID.F);
        Assert.True(input.SelectedShips.All(s => view.IsFocusedOn(s, false)) && view.FocusTargets.Count == 2);

        // A right-drag from the enemy sets the attack angle about it: in the world by default, about
        // the enemy with the PreferShipRelativeAttackAngle setting. Ctrl+F focuses on the target.
        var ship = input.SelectedShips[0];
        mouse.DragWorld(ship.WorldCenter, ship.WorldCenter);
        mouse.DragWorld(enemy.WorldCenter, enemy.WorldCenter + new Vector2(0, 25), InputButtonID.MouseRight);
        Assert.True(Assert.IsType<AttackCommand>(ship.Commands.CurDisplayedCommand).UseWorldRelativeFollowAngle);
        Settings.PreferShipRelativeAttackAngle = true;
        try
        {
            // (A right click in space first, as the attack order given stands for this one.)
            mouse.DragWorld(ship.WorldCenter, ship.WorldCenter, InputButtonID.MouseRight);
            mouse.DragWorld(enemy.WorldCenter, enemy.WorldCenter + new Vector2(25, 0), InputButtonID.MouseRight);
            Assert.False(Assert.IsType<AttackCommand>(ship.Commands.CurDisplayedCommand).UseWorldRelativeFollowAngle);
        }
        finally
        {
            Settings.PreferShipRelativeAttackAngle = false;
        }
        Press(InputButtonID.Control, InputButtonID.F);
        Assert.True(view.IsFocusedOn(enemy, true));

        // With CtrlSelectsParts, a click on the selected ship selects its parts only with Ctrl held.
        Settings.CtrlSelectsParts = true;
        try
        {
            mouse.DragWorld(ship.WorldCenter, ship.WorldCenter);
            Assert.Empty(input.SelectedParts);
            Input.SetDown(InputButtonID.Control, true);
            mouse.DragWorld(ship.WorldCenter, ship.WorldCenter);
            Input.SetDown(InputButtonID.Control, false);
            Assert.NotEmpty(input.SelectedParts);
        }
        finally
        {
            Settings.CtrlSelectsParts = false;
        }
    }
}
