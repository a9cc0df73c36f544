using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Gui;
using Garvetix.Gui.SettingsConfig;
using Garvetix.Localization;
using Garvetix.Ships.Commands;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.Null;
using Halfling.Gui;
using Halfling.Gui.Dialogs;
using Halfling.Input;
using Halfling.Windows;
using Xunit;
using static Tests.Game.BootedGame;

namespace Tests.Game;

/// <summary>
/// What the game's own draw draws, seen through a graphics manager that records it: the galaxy
/// map's nodes, markers and course, the supply-chain tool's lines, a Move order's path and a
/// dialog's dim.
/// </summary>
[Collection("Gui")]
public class DrawTests
{
    [Fact]
    public void GalaxyMap_DrawsEachVisibleNode_TheCurrentNodesMarker_AndThePlottedCourse()
    {
        using var boot = BootedGame.Start();
        GameRoot game = StartFromNewGameDialog("CareerModeConfig/Name");
        var gfx = RecordingGraphics.Install();
        Click(game.Gui.GlobalGui.ToggleMapButton);
        RunFramesUntil(() => game.MapDisplayFactor >= 1, "the map");
        var rules = game.Map.Rules;
        var cur = game.CurrentMapNode;

        gfx.RecordFrame();
        var visible = game.Map.Nodes.FindNodesWithin(game.Map.Viewport.GetWorldViewRect()).ToList();
        Assert.Contains(cur, visible);
        foreach (var node in visible)
            Assert.Contains(gfx.Drawn, d => d.Texture == rules.NodeSprite.Texture && d.Primitive is Quad q && Near(Centre(q), node.Location));
        // The current node's marker: a second quad on it, as much larger as its size says.
        var onCur = gfx.Quads.Where(q => Near(Centre(q), cur.Location)).Select(Width).OrderBy(w => w).ToList();
        Assert.True(onCur.Count >= 2 && onCur[0] > 0, "The current node has no marker.");
        Assert.Equal(rules.UnscaledCurNodeWorldSize.X / rules.NodeSprite.Size.X, onCur[^1] / onCur[0], 3);

        // Plot Course to a neighbour: the course runs from the current node to it.
        var dest = cur.Connections.First();
        var pixel = game.Map.Viewport.TransformScreenPointFromWorld(dest.Location);
        BootedGame.Input.MoveMouse((int)pixel.X, (int)pixel.Y);
        Frames(1);
        BootedGame.Input.SetMouseDown(true);
        Frames(1);
        BootedGame.Input.SetMouseDown(false);
        Frames(2);
        var flyOut = game.Gui.RootWidget.GetChainedWidgets(true).OfType<MapNodeFlyOut>().Single(f => f.Node == dest);
        Click(Find(flyOut, "GalaxyMap/PlotCourse"));
        Assert.Equal(dest, game.DestinationMapNode.Displayed);
        RunFramesUntil(() => game.MapDisplayFactor >= 1, "the map");
        gfx.RecordFrame();
        var mid = (cur.Location + dest.Location) / 2;
        Assert.Contains(gfx.Quads, q => Near(Centre(q), mid) && Math.Abs(Length(q) - cur.Location.DistanceTo(dest.Location)) < 0.01f);
    }

    [Fact]
    public void SupplyChainTool_DrawsTheSupplyLine_FromAProducerToAConsumer()
    {
        // A new Creative ship built of a magazine (which supplies the shipped resource) and a
        // battery beside it (which takes it). The Resources toolbox's supply tool: a click selects
        // the magazine, a right click on the battery makes it the magazine's target.
        using var boot = BootedGame.Start();
        var game = StartFromNewGameDialog("CreativeModeConfig/Name");
        Click(game.Gui.RootWidget, "CreativeMode/NewShip");
        Click(game.Gui.RootWidget, ((KeyString)GameApp.Rules.Ships.First().NameKey).Key);
        Frames(60);
        var ship = Assert.Single(game.Sim.Ships);
        var mouse = new PlayTests.SimMouse(game, ship);
        // Built, not planned: the toolbox's blueprint mode off.
        if (Find(game.Gui.ShipGui.BuildToolbox, "BuildBox/EditBlueprintsTip") is SelectableButton { IsSelected: true } blueprints)
            Click(blueprints);
        foreach (var (id, x) in new[] { ("garvetix.magazine", 0.5f), ("garvetix.battery", 1.5f) })
        {
            var part = ship.Rules.Parts.Single(p => p.ID.ToString() == id);
            Click(game.Gui.ShipGui.BuildToolbox.GetChainedWidgets(true).OfType<ListItem>().First(b => b.TextProvider == (part.IconNameKey ?? part.NameKey)));
            mouse.Drag(x, 0.5f, x, 0.5f);
        }
        var producer = ship.Parts[new IntVector2(0, 0)];
        var consumer = ship.Parts[new IntVector2(1, 0)];
        Click(game.Gui.RootWidget, "Hud/BuildTip");
        Click(game.Gui.RootWidget, "Hud/ResourcesTip");
        Click(game.Gui.RootWidget, "ResourcesBox/SupplyToolTip");
        mouse.Drag(0.5f, 0.5f, 0.5f, 0.5f);
        var onConsumer = ship.TransformPointToWorld(new Vector2(1.5f, 0.5f));
        mouse.DragWorld(onConsumer, onConsumer, InputButtonID.MouseRight);
        Assert.True(producer.IsSupplierTargetingPart(consumer));

        var gfx = RecordingGraphics.Install();
        gfx.RecordFrame();
        var line = GameApp.Rules.Game.GameGui.Resources.SupplyLineSelected;
        var mid = (producer.LocalPhysicalCenter + consumer.LocalPhysicalCenter) / 2;
        Assert.Contains(gfx.Drawn, d => d.Texture == line.LineSprite.Texture && d.Primitive is Quad q && Near(Centre(q), mid)
            && Math.Abs(Length(q) - producer.LocalPhysicalCenter.DistanceTo(consumer.LocalPhysicalCenter)) < 0.01f);
    }

    [Fact]
    public void MoveOrder_OnAFriend_AndToEmptySpace_DrawsItsPathLine_AndTheGhostAtItsEnd()
    {
        // The player's Gameplay settings show Move on the command card; two of the player's
        // starter ships, the one placed last selected, ordered to move onto the other.
        using var boot = BootedGame.Start();
        PlayTests.ShowAdvancedCommandsInTheSettings();
        var game = StartFromNewGameDialog("CreativeModeConfig/Name");
        var mouse = new PlayTests.SimMouse(game, null);
        PlayTests.PlaceStarterShips(game, mouse, (0, 0f), (0, 12f));
        var ship = game.Sim.Ships.Single(s => s.IsSelected);
        var friend = game.Sim.Ships.Single(s => s != ship);
        Click(game.Gui.RootWidget, "Hud/MoveTip");
        mouse.DragWorld(friend.WorldCenter, friend.WorldCenter);
        var order = Assert.IsType<FollowCommand>(ship.Commands.CurDisplayedCommand);
        var gfx = RecordingGraphics.Install();
        AssertPathAndGhost(GameApp.Rules.Commands.Follow.MovePathLine, end => Math.Abs(end.DistanceTo(friend.WorldCenter) - order.FollowRadius) < 0.5f);

        // A right click on empty space: a plain Move there.
        var point = ship.WorldCenter + new Vector2(0, 20);
        mouse.DragWorld(point, point, InputButtonID.MouseRight);
        Assert.IsType<MoveCommand>(ship.Commands.CurDisplayedCommand);
        AssertPathAndGhost(GameApp.Rules.Commands.Move.PathLine, end => Near(end, point, 0.5f));
        Settings.ShowAdvancedCommands = false;

        // The path line from the ship to where endsAt says, and the ship's ghost at its end: its
        // ghost layer drawn with the ship's centre there.
        void AssertPathAndGhost(Garvetix.Simulation.Overlays.CappedLine line, Func<Vector2, bool> endsAt)
        {
            gfx.RecordFrame();
            var path = gfx.Drawn.Where(d => d.Texture == line.LineSprite.Texture && d.Primitive is Quad q
                && Near(Mid(q.V1, q.V3), ship.WorldCenter, 0.5f) && endsAt(Mid(q.V2, q.V4))).ToList();
            Assert.NotEmpty(path);
            var dest = Mid(((Quad)path[0].Primitive).V2, ((Quad)path[0].Primitive).V4);
            var toWorld = path[0].Transform.Inverted();
            var ghost = ship.Rules.RenderLayers.Values.Single(l => l.DrawWithShipGhost);
            Assert.Contains(gfx.Drawn, d => ghost.AtlasTextures.Contains(d.Texture)
                && Near((toWorld * d.Transform).TransformPoint(ship.Parts.LocalCenter), dest, 0.5f));
        }

        static Vector2 Mid(Vert a, Vert b) => new((a.Location.X + b.Location.X) / 2, (a.Location.Y + b.Location.Y) / 2);
    }

    [Fact]
    public void Dialog_DimsTheStateBehind()
    {
        using var boot = BootedGame.Start();
        var gfx = RecordingGraphics.Install();
        Click(Assert.IsType<TitleScreen>(App.Director.PeekState()).RootWidget, "TitleScreen/Settings");
        var settings = Assert.IsType<SettingsDialog>(App.Director.PeekState());
        gfx.RecordFrame();
        Assert.Contains(gfx.Quads, q => IsDim(q) && q.V1.Color == settings.BackgroundColor);

        // The Graphics setting not to dim: none is drawn.
        bool dontDim = Settings.DontDimDialogBackgrounds;
        Settings.DontDimDialogBackgrounds = true;
        try
        {
            gfx.RecordFrame();
            Assert.DoesNotContain(gfx.Quads, IsDim);
        }
        finally
        {
            Settings.DontDimDialogBackgrounds = dontDim;
        }

        static bool IsDim(Quad q) => q.V1.Location.X == -1 && q.V4.Location.X == 1;
    }

    internal static Vector2 Centre(Quad q) =>
        new((q.V1.Location.X + q.V2.Location.X + q.V3.Location.X + q.V4.Location.X) / 4, (q.V1.Location.Y + q.V2.Location.Y + q.V3.Location.Y + q.V4.Location.Y) / 4);

    /// <summary>The length of the quad's top edge.</summary>
    internal static float Length(Quad q) => new Vector2(q.V2.Location.X - q.V1.Location.X, q.V2.Location.Y - q.V1.Location.Y).Length;

    private static float Width(Quad q) => Length(q);

    internal static bool Near(Vector2 a, Vector2 b, float within = 0.01f) => a.DistanceTo(b) < within;
}

/// <summary>
/// The Null graphics manager, installed as the game's, that records each primitive drawn with the
/// texture, colour and transform it was drawn with.
/// </summary>
internal sealed class RecordingGraphics : NullGraphicsManager
{
    public RecordingGraphics(Window window) : base(window)
    {
    }

    private bool _recording;

    public List<(object Primitive, Texture Texture, Color Color, Matrix Transform)> Drawn { get; } = new();

    /// <summary>Runs a frame and keeps what it draws, alone.</summary>
    public void RecordFrame()
    {
        Drawn.Clear();
        _recording = true;
        Frames(1);
        _recording = false;
    }

    public IEnumerable<Quad> Quads => Drawn.Select(d => d.Primitive).OfType<Quad>();

    public static RecordingGraphics Install()
    {
        var graphics = new RecordingGraphics(App.Window);
        App.Graphics = graphics;
        return graphics;
    }

    public override void Draw<T>(in T primitive)
    {
        if (_recording)
            Drawn.Add((primitive, Texture, Color, Transform));
    }

    public override void Draw<T>(GraphicsArray<T> array, int start, int count)
    {
        for (int i = start; _recording && i < start + count; i++)
            Drawn.Add((array[i], Texture, Color, Transform));
    }
}
