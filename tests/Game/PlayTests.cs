using System;
using System.IO;
using System.Linq;
using Garvetix;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Gui;
using Garvetix.Gui.SettingsConfig;
using Garvetix.Localization;
using Garvetix.Music;
using Garvetix.Ships;
using Garvetix.Ships.Commands;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Dialogs;
using Halfling.Input;
using Halfling.ObjectText;
using Tests.Engine.Gui;
using Xunit;
using static Tests.Game.BootedGame;

namespace Tests.Game;

/// <summary>
/// A running Creative game, made as a player makes it: title screen, New game, the Creative tab,
/// Start; a ship made by the mode's New ship menu, on the data the game ships. The mouse on the
/// sim view is the booted game's scripted one, as its clicks are.
/// The zoom is tried on a Career game, whose starter ship is crewed; the command card's orders on
/// crewed ships placed from the ship library.
/// </summary>
[Collection("Gui")]
public class PlayTests
{
    [Fact]
    public void Sim_Ticks_AndAFrameDrawsAShipsIndicator()
    {
        RunInNewCreativeGame((game, ship, mouse) =>
        {
            int tick = game.Sim.Tick;
            Frames(30);
            Assert.True(game.Sim.Tick > tick, "The simulation did not advance.");

            // A ship planned but not built: a hull in blueprint mode. With the build toolbox closed
            // (and the close confirmed) it is marked by its indicator, whose custom icon is drawn
            // each frame.
            Click(game.Gui.ShipGui.BuildToolbox, "BuildBox/EditBlueprintsTip");
            mouse.PlaceHulls(1);
            Assert.Equal((1, 0), (ship.BlueprintParts.Count, ship.Parts.Count));
            Click(game.Gui.RootWidget, "Hud/BuildTip");
            Click(Assert.IsType<TwoButtonDialog>(App.Director.PeekState()).Option1Button);
            Assert.True(game.Gui.HasIndicatorFor(ship));
        });
    }

    [Fact]
    public void Building_PlaceSelectCopyPasteUndo_GivesThePartCounts()
    {
        RunInNewCreativeGame((game, ship, mouse) =>
        {
            var toolbox = game.Gui.ShipGui.BuildToolbox;
            mouse.PlaceHulls(2);
            mouse.Drag(0.5f, 1.5f, 0.5f, 1.5f);
            Assert.Equal(3, ship.BlueprintParts.Count);

            // A drag over the first two parts selects them; their copy, pasted away from the ship,
            // is refused, and pasted at (0,2)-(1,2), touching the ship only at (0,1), is taken.
            Click(toolbox, "BuildBox/SelectTip");
            mouse.Drag(0.2f, 0.2f, 1.5f, 0.8f);
            Click(game.Gui.RootWidget, "BuildBox/CopyTip");
            Click(game.Gui.RootWidget, "BuildBox/PasteTip");
            mouse.Drag(1f, 4.5f, 1f, 4.5f);
            Assert.Equal(3, ship.BlueprintParts.Count);
            mouse.Drag(1f, 2.5f, 1f, 2.5f);
            Assert.Equal(5, ship.BlueprintParts.Count);

            Click(toolbox, "BuildBox/Undo");
            Assert.Equal(3, ship.BlueprintParts.Count);
            Click(toolbox, "BuildBox/Redo");
            Assert.Equal(5, ship.BlueprintParts.Count);
        });
    }

    [Fact]
    public void DoorAndDecal_PlacedByTheirTools_AndTheDoorUndone()
    {
        RunInNewCreativeGame((game, ship, mouse) =>
        {
            // A hull (the outside) beside a bridge (inside): the door brush puts the shipped door
            // between the two, and Undo takes it away.
            var toolbox = game.Gui.ShipGui.BuildToolbox;
            mouse.PlaceHulls(1);
            var bridge = ship.Rules.Parts[1];
            ClickFirst<ListItem>(toolbox, b => b.TextProvider == (bridge.IconNameKey ?? bridge.NameKey));
            mouse.Drag(1.5f, 0.5f, 1.5f, 0.5f);
            var door = ship.Rules.DefaultDoor;
            ClickFirst<ListItem>(toolbox, b => b.TextProvider == (door.IconNameKey ?? door.NameKey));
            mouse.Drag(1f, 0.5f, 1f, 0.5f);
            Assert.Equal((2, 1), (ship.Parts.Count, ship.Doors.Count));
            Click(toolbox, "BuildBox/Undo");
            Assert.Equal((2, 0), (ship.Parts.Count, ship.Doors.Count));

            // Paint: a decal layer, the shipped decal, a click on the hull.
            Click(game.Gui.RootWidget, "Hud/PaintTip");
            ClickFirst<ListItem>(game.Gui.RootWidget, b => b.TextProvider is FormattedKeyString { Key: "PaintBox/DecalsLayerFmt" });
            ClickFirst<TexturePicker.TextureItem>(game.Gui.RootWidget, _ => true);
            mouse.Drag(0.5f, 0.5f, 0.5f, 0.5f);
            Assert.Equal(1, ship.DecalLayers.Values.Sum(layer => layer.Count));
        });
    }

    [Fact]
    public void ZoomedOut_AShipIsMarked()
    {
        // The Career starter ship, crewed and so significant, is drawn as itself; zoomed out all
        // the way (Ctrl+Minus) it is too small to see and gets its marker instead.
        using var boot = BootedGame.Start();
        var game = StartFromNewGameDialog("CareerModeConfig/Name");
        var ship = game.Sim.Ships.LocalPlayerSignificantShips.Single();
        Frames(2);
        Assert.False(game.Gui.HasIndicatorFor(ship));
        var keys = BootedGame.Input;
        keys.SetDown(InputButtonID.Control, true);
        keys.SetDown(InputButtonID.Minus, true);
        Frames(3);
        Assert.True(game.Gui.HasIndicatorFor(ship));
    }

    [Fact]
    public void ShipScreenshot_QuickSavedFromTheSaveDialog()
    {
        RunInNewCreativeGame((game, ship, mouse) =>
        {
            // The ship card's menu, Screenshot, Exterior: the save dialog's Quick Save writes the
            // picture to the player's screenshots.
            mouse.PlaceHulls(1);
            Click(game.Gui.RootWidget, "Hud/BuildTip");
            var card = game.Gui.ShipGui.ShipsCard;
            Click(card.Menu);
            Click(card.ScreenshotMenu);
            Click(card, "Hud/ScreenshotExterior");
            var save = Assert.IsType<SaveMediaDialog>(App.Director.PeekState());
            Click(save, "SaveMedia/QuickSave");
            Assert.Single(Directory.GetFiles((string)Paths.ScreenshotsFolder));
            // Closed, as a player closes it: an open save dialog holds the GIF recorder off.
            App.Director.PopState(App.Director.PeekState());
            Click(save, "Misc/Cancel");
        });
    }


    [Fact]
    public void Commands_FollowAFriendAttackAnEnemyAndMoveBehind_FromTheCommandCard()
    {
        // The player's Gameplay settings show the advanced commands (Move and Attack on the
        // command card). The shipped starter ship, placed from the ship library as player 2, then
        // twice as player 1: the ship placed last is selected.
        using var boot = BootedGame.Start();
        ShowAdvancedCommandsInTheSettings();
        var game = StartFromNewGameDialog("CreativeModeConfig/Name");
        var mouse = new SimMouse(game, null);
        PlaceStarterShips(game, mouse, (1, 12f), (0, 0f), (0, 6f));
        var ship = game.Sim.Ships.Single(s => s.IsSelected);
        var friend = game.Sim.Ships.Single(s => s != ship && s.Metadata.PlayerIndex == 0);
        var enemy = game.Sim.Ships.Single(s => s.Metadata.PlayerIndex == 1);

        // Move on the friend follows it; Attack on the enemy attacks it.
        Click(game.Gui.RootWidget, "Hud/MoveTip");
        mouse.DragWorld(friend.WorldCenter, friend.WorldCenter);
        Assert.Equal(friend, Assert.IsType<FollowCommand>(ship.Commands.CurDisplayedCommand).Target);
        Click(game.Gui.RootWidget, "Hud/AttackTip");
        mouse.DragWorld(enemy.WorldCenter, enemy.WorldCenter);
        Assert.Equal(enemy, Assert.IsType<AttackCommand>(ship.Commands.CurDisplayedCommand).Target);

        // Move to a point behind the ship and to its side: it turns, flies there and brakes.
        var point = ship.WorldCenter + new Vector2(-30, 40);
        Click(game.Gui.RootWidget, "Hud/MoveTip");
        mouse.DragWorld(point, point);
        RunFramesUntil(() => ship.WorldCenter.DistanceTo(point) < 0.5f && ((Vector2)ship.Physics.Body.LinearVelocity).Length < 0.1f, "the ship's arrival");
        Settings.ShowAdvancedCommands = false;
    }

    /// <summary>
    /// The player's Gameplay settings, changed from the title screen's Settings, show the advanced
    /// commands (Move and Attack on the command card).
    /// </summary>
    internal static void ShowAdvancedCommandsInTheSettings()
    {
        Click(Assert.IsType<TitleScreen>(App.Director.PeekState()).RootWidget, "TitleScreen/Settings");
        var settings = Assert.IsType<SettingsDialog>(App.Director.PeekState());
        Click(settings, "Settings/Gameplay/TabName");
        Click(settings, "Settings/Gameplay/ShowAdvancedCommands");
        Click(settings, "Misc/Okay");
    }

    [Fact]
    public void Ships_SelectedByAClickAndByADraggedBox()
    {
        // Two starter ships of the player, no tool in hand: the one placed last is selected. A
        // click on the other selects it alone; a box dragged over both selects both.
        using var boot = BootedGame.Start();
        var game = StartFromNewGameDialog("CreativeModeConfig/Name");
        var mouse = new SimMouse(game, null);
        PlaceStarterShips(game, mouse, (0, 0f), (0, 12f));
        var second = game.Sim.Ships.Single(s => s.IsSelected);
        var first = game.Sim.Ships.Single(s => s != second);
        mouse.DragWorld(first.WorldCenter, first.WorldCenter);
        Assert.Equal(new[] { first }, game.Sim.PlayerInput.SelectedShips);
        mouse.DragWorld(first.WorldCenter - new Vector2(1, 1), second.WorldCenter + new Vector2(1, 1));
        Assert.Equal(2, game.Sim.PlayerInput.SelectedShips.Count);
    }

    [Fact]
    public void Music_ASilenceThatLoopsOnce_ReadsOnPastItsFirstEnd()
    {
        // A second of silence at 10 samples a second, played twice, read 15 samples at a time.
        using var boot = BootedGame.Start();
        var file = new OTFile(new StringReader("Track { Type = Silence; Length = 1; Loop = 1 }"));
        var stream = new MusicStream(App.ObjectTextSerializer.ReadFromPath<MusicTrackRules>(file, "Track"), new MusicParameters(), 1, 10);
        var buf = new byte[15 * sizeof(float)];
        Assert.Equal(buf.Length, stream.Read(buf));
        Assert.Equal(buf.Length, stream.Read(buf));
    }

    /// <summary>
    /// The shipped starter ship, placed from the Creative ship library for each player at each
    /// world x (on the x axis), the player chosen in the Play as menu.
    /// </summary>
    internal static void PlaceStarterShips(GameRoot game, SimMouse mouse, params (int Player, float X)[] places)
    {
        Click(game.Gui.RootWidget, "CreativeMode/ShipLibrary");
        game.Gui.RootWidget.GetChainedWidgets(true).OfType<DropList<ShipFolderItem>>().Single().ListBox.Children.First(f => f.LibraryParams == ShipLibrary.BuiltIn).IsSelected = true;
        ImageListItem starter = null;
        var playAs = game.Gui.RootWidget.GetChainedWidgets(true).OfType<Garvetix.Modes.Creative.Gui.PlayAsMenu>().Single();
        var menu = game.Gui.RootWidget.GetChainedWidgets(true).OfType<MenuCategory>().First(m => m.GetChainedWidgets(true).Contains(playAs));
        foreach (var (player, x) in places)
        {
            Click(menu);
            Click(playAs);
            Click(playAs.GetChainedWidgets(true).OfType<MenuToggleItem>().ElementAt(player + 1));
            Click(menu);
            RunFramesUntil(() => (starter = game.Gui.RootWidget.GetChainedWidgets(true).OfType<ImageListItem>().FirstOrDefault(i => i.IsActive && i.UserData is SavedShip { ShipName: "Starter" })) != null, "the starter ship");
            if (!starter.IsSelected)
                Click(starter);
            RunFramesUntil(() => ((Garvetix.Modes.Creative.SelectionStates.PlaceShipState)game.Gui.GetSelectionState(false)).ShipPrototype != null, "the ship's load");
            mouse.DragWorld(new Vector2(x, 0), new Vector2(x, 0));
        }
    }

    /// <summary>
    /// Boots the game in a player folder of the test's own, starts a Creative game through the
    /// title screen and the setup screen, makes a ship with New ship, and runs
    /// <paramref name="test"/> with a mouse on the sim view.
    /// </summary>
    private static void RunInNewCreativeGame(Action<GameRoot, Ship, SimMouse> test)
    {
        using var boot = BootedGame.Start();
        var game = StartFromNewGameDialog("CreativeModeConfig/Name");

        Click(game.Gui.RootWidget, "CreativeMode/NewShip");
        Click(game.Gui.RootWidget, ((KeyString)GameApp.Rules.Ships.First().NameKey).Key);
        // The camera settles on the new ship, with its build toolbox open.
        Frames(60);
        var ship = Assert.Single(game.Sim.Ships);
        test(game, ship, new SimMouse(game, ship));
    }

    private static void ClickFirst<T>(Widget root, Func<T, bool> match) where T : Button
    {
        Click(root.GetChainedWidgets(true).OfType<T>().First(match));
    }

    /// <summary>
    /// The mouse buttons over the sim view, at points of the ship's grid or of the world.
    /// </summary>
    internal sealed class SimMouse
    {
        private readonly ScriptedInput _input = BootedGame.Input;
        private readonly GameRoot _game;
        private readonly Ship _ship;

        public SimMouse(GameRoot game, Ship ship)
        {
            _game = game;
            _ship = ship;
        }

        /// <summary>Places hulls (the first part) in a row from the ship's origin, one click each.</summary>
        public void PlaceHulls(int count)
        {
            var hull = _ship.Rules.Parts.First();
            ClickFirst<ListItem>(_game.Gui.ShipGui.BuildToolbox, b => b.TextProvider == (hull.IconNameKey ?? hull.NameKey));
            for (int x = 0; x < count; x++)
                Drag(x + 0.5f, 0.5f, x + 0.5f, 0.5f);
        }

        /// <summary>Presses at one ship point, moves to another and lets go there.</summary>
        public void Drag(float x0, float y0, float x1, float y1) =>
            DragWorld(_ship.TransformPointToWorld(new Vector2(x0, y0)), _ship.TransformPointToWorld(new Vector2(x1, y1)));

        /// <summary>Presses at one world point, moves to another and lets go there (the left button, or <paramref name="button"/>).</summary>
        public void DragWorld(Vector2 from, Vector2 to, InputButtonID button = InputButtonID.MouseLeft)
        {
            MoveTo(from);
            _input.SetDown(button, true);
            Frames(1);
            MoveTo(to);
            _input.SetDown(button, false);
            Frames(2);
        }

        private void MoveTo(Vector2 world)
        {
            var pixel = _game.Sim.Viewport.TransformScreenPointFromWorld(world);
            _input.MoveMouse((int)pixel.X, (int)pixel.Y);
            Frames(1);
        }
    }
}
