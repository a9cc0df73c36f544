/*
 * Root of the galaxy map scene. The constructor builds a camera node carrying the camera and view
 * controller, a viewport, and background, hex-grid, node and object components. It also adds two
 * render hooks that pass drawing to the current selection state. Each frame the game calls Input,
 * Update and Draw; Input and Draw can switch world mouse input off around viewport work and back
 * on afterwards. Saving writes the background seed and the three managers under named paths. The
 * reading constructor rebuilds them in the same order, taking the GameRoot from the current serial
 * operation. It also totals FTL fuel costs for groups of ships.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Garvetix.Backgrounds;
using Garvetix.Game;
using Garvetix.Game.SelectionStates;
using Garvetix.Input;
using Garvetix.Ships;
using Garvetix.Simulation;
using Garvetix.Simulation.Cameras;
using Halfling;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.GalaxyMap;

internal class MapRoot : SceneRoot, IBackgroundScene, IGridScene, IViewControllerScene, IGenericSerializable
{
    #region Prop & ctor

    [Editable] public MapRules Rules => GameApp.Rules.GalaxyMap;

    [Editable] public GameRoot Game { get; }

    public SceneViewport Viewport { get; }

    public BackgroundRenderer Background { get; }

    public SceneCamera Camera { get; }

    public ViewController ViewController { get; }

    public MapHexGrid HexGrid { get; }

    public MapNodeManager Nodes { get; }

    public MapObjectManager Objects { get; }

    public Vector2 WorldMouseLoc { get; private set; }

    public RotRect WorldViewRect { get; private set; }

    /// <summary>
    /// The world length of one screen pixel along x; e.g. 0.5 if one pixel maps to half a world
    /// unit.
    /// </summary>
    public float PixelToWorldScale =>
        Viewport.TransformScreenOffsetToWorld(new Vector2(1, 0)).Length;

    #region Interface implementations

    float IBackgroundScene.BackgroundDimOpacity => 0;

    SceneNode IBackgroundScene.CameraNode => Camera.Node;

    bool IBackgroundScene.IsRenderingMiniview => false;

    float IGridScene.GridOpacity => 1;

    float IViewControllerScene.ZoomSoundVolume => Game.MapDisplayFactor;

    #endregion

    public MapRoot(GameRoot game, ulong? bgSeed = null) : base("MapRoot")
    {
        if (game == null) throw new ArgumentNullException(nameof(game));

        Game = game;

        var cameraNode = new SceneNode("Camera");
        // The camera node is parented to this root before its camera and view controller are
        // attached.
        cameraNode.Parent = this;
        Camera = new SceneCamera();
        cameraNode.Components.Add(Camera);

        ViewController = new ViewController(this, Rules.Camera);
        cameraNode.Components.Add(ViewController);

        Viewport = new SceneViewport
        {
            ClearColor = null,
            ClearDepth = null,
            ClearStencil = null,
            AspectMode = AspectMode.FixedWidth,
            ForcePixelOrthographicLens = true,
            PixelOrthographicFactor = Rules.Camera.PixelOrthographicFactor / GuiRoot.GlobalUIScale,
            Camera = Camera
        };

        Background = new BackgroundRenderer(this,
            GameApp.Rules.Game.Backgrounds.GetStyleByID(Rules.BackgroundStyleID), bgSeed ?? GameApp.Rand.UInt64());
        Components.Add(Background);

        HexGrid = new(this);
        Components.Add(HexGrid);

        Nodes = new(this);
        Components.Add(Nodes);

        Objects = new(this);
        Components.Add(Objects);

        // The map tool in hand draws below the nodes and above the planet names, as the sim's
        // hooks do for its tools.
        var underlayHook = new RenderHook(9);
        // States that are not a BaseSelectionState draw nothing in either hook.
        underlayHook.AfterDraw += (_, e) => (Game.Gui.GetSelectionState() as BaseSelectionState)?.DrawMapUnderlay(e.Camera.Node.UniformScale);
        Components.Add(underlayHook);
        var overlayHook = new RenderHook(30);
        overlayHook.AfterDraw += (_, e) => (Game.Gui.GetSelectionState() as BaseSelectionState)?.DrawMapOverlay(e.Camera.Node.UniformScale);
        Components.Add(overlayHook);
    }

    #endregion

    #region Serialization

    [GenericConstructor]
    private MapRoot(GenericSerialReader reader)
        : this(SerialState.CurrentOperation.GetCustomObject<GameRoot>(),
               reader.ReadOptionalFromPath<ulong?>("BackgroundSeed", null))
    {
        // A nested operation carries this map as its custom object while the managers read, and
        // ends before the constructor returns.
        using (var _ = SerialState.BeginOperation())
        {
            _.SetCustomObject(this);

            // The same order as WriteTo: hex grid, then nodes, then objects.
            HexGrid.ReadFrom(reader.GetReaderAtPath("HexGrid"));
            Nodes.ReadFrom(reader.GetReaderAtPath("Nodes"));
            Objects.ReadFrom(reader.GetReaderAtPath("Objects"));
        }
    }

    #endregion

    /// <summary>
    /// The FTL fuel <paramref name="ships"/> spend jumping from the current node to
    /// <paramref name="destNode"/>; <paramref name="affordable"/> tells whether every one of them
    /// has the fuel for its part, <paramref name="distance"/> is the jump's length on the map.
    /// Each ship's cost goes to <paramref name="fuelCostPerShip"/> when given.
    /// </summary>
    public int GetTotalFtlJumpFuelCost(IEnumerable<Ship> ships, MapNode destNode, out bool affordable,
        out float distance, IDictionary<Ship, int>? fuelCostPerShip = null)
    {
        if (destNode == null) throw new ArgumentNullException(nameof(destNode));

        // Measured from Game.CurrentMapNode, so a current node must be set.
        distance = Game.CurrentMapNode.Location.DistanceTo(destNode.Location);
        return GetTotalFtlJumpFuelCost(ships, ship => ship.Ftl.GetTotalFtlJumpFuelCost(destNode), out affordable,
            fuelCostPerShip);
    }

    /// <summary>
    /// Like the node overload, for a jump of <paramref name="distance"/> that ends at no node (the
    /// estimate shown while the cursor is off a valid node).
    /// </summary>
    public int GetTotalFtlJumpFuelCost(IEnumerable<Ship> ships, float distance, out bool affordable,
        IDictionary<Ship, int>? fuelCostPerShip = null) =>
        GetTotalFtlJumpFuelCost(ships, ship => ship.Ftl.GetTotalFtlJumpFuelCost(distance), out affordable,
            fuelCostPerShip);

    private static int GetTotalFtlJumpFuelCost(IEnumerable<Ship> ships, Func<Ship, int> getCost,
        out bool affordable, IDictionary<Ship, int>? fuelCostPerShip)
    {
        if (ships == null) throw new ArgumentNullException(nameof(ships));

        // The sum of every ship's cost; affordable turns false if any ship lacks fuel for its
        // share. E.g. costs 3 and 5 against fuel 4 and 10 give 8 and false. No ships gives 0 and
        // true. Existing entries in fuelCostPerShip are overwritten.
        int total = 0;
        affordable = true;
        foreach (var ship in ships)
        {
            int cost = getCost(ship);
            if (cost > ship.Ftl.GetTotalFuel())
                affordable = false;
            if (fuelCostPerShip != null)
                fuelCostPerShip[ship] = cost;
            total += cost;
        }
        return total;
    }

    public void Input(bool allowWorldInput)
    {
        // Refreshed before Viewport.Input so input handling sees the current cursor, and again
        // after it because the camera may have moved.
        WorldMouseLoc = Viewport.TransformScreenPointToWorld(App.Mouse.Location);

        if (!allowWorldInput)
            Inputs.WorldMouseInputEnabled = false;
        Viewport.Input();
        WorldMouseLoc = Viewport.TransformScreenPointToWorld(App.Mouse.Location);
        WorldViewRect = Viewport.GetWorldViewRect();
        // Set back to true, not to whatever it held before the call.
        if (!allowWorldInput)
            Inputs.WorldMouseInputEnabled = true;

        // Focusing on the current node is ignored while a node jump is under way.
        if (!Game.IsDoingNodeJump
            && Inputs.View.FocusSelected.WasPressed)
        {
            ViewController.FocusOn(Game.CurrentMapNode);
        }
    }

    public override void Update()
    {
        base.Update();

        // Recomputed after the update, since the camera may have moved during it.
        WorldMouseLoc = Viewport.TransformScreenPointToWorld(App.Mouse.Location);
    }
    
    public void Draw(bool allowWorldInput, float zoomScale = 1f)
    {
        if (!allowWorldInput)
            Inputs.WorldMouseInputEnabled = false;
        Viewport.PixelOrthographicFactor = Rules.Camera.PixelOrthographicFactor / GuiRoot.GlobalUIScale;

        var oldSFactor = ViewController.FRZoomScale;
        // The zoom factor is scaled for this one draw and restored after; e.g. 1 × 0.5 gives 0.5
        // for this frame only.
        ViewController.FRZoomScale *= zoomScale;
        Viewport.Draw();
        ViewController.UpdateZoomSound();
        ViewController.FRZoomScale = oldSFactor;

        if (!allowWorldInput)
            Inputs.WorldMouseInputEnabled = true;
    }

    void IGenericSerializable.WriteTo(GenericSerialWriter writer, ProgressTracker? progressTracker, MemberInfo? member)
    {
        // The seed is written first, under its own path, ahead of the managers.
        writer.WriteToPath("BackgroundSeed", Background.Key.Seed);

        HexGrid.WriteTo(writer.GetWriterAtPath("HexGrid"));
        Nodes.WriteTo(writer.GetWriterAtPath("Nodes"));
        Objects.WriteTo(writer.GetWriterAtPath("Objects"));
    }
}
