/*
 * Implements the selection state for placing a ship in creative mode. It draws the prototype's
 * blueprints at the cursor, tinted by whether the spot is free, or a spinner while no prototype is
 * loaded. Input lets the prototype follow the mouse, and holding the tool freezes the location and
 * aims the rotation at the cursor. On release, it clones the prototype for the owning player and
 * asks for confirmation when the blueprint is illegal. It then adds the ship, runs OnShipPlaced
 * and raises Executed. Subclasses supply prototypes through SetShipPrototype and can override
 * ownership, location validity and what happens after placement.
 */
using System;
using System.Runtime.CompilerServices;
using Garvetix.Game;
using Garvetix.Input;
using Garvetix.Ships;
using Garvetix.Simulation;
using Garvetix.Game.SelectionStates;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Dialogs;
using Halfling.Input;
using Halfling.Graphics;
using Halfling.Pooling;
using Garvetix.Localization;

namespace Garvetix.Modes.SinglePlayer.Creative.SelectionStates
{
    class PlaceShipState : BaseSelectionState
    {
        /// <summary>
        /// Raised after a ship has been added and OnShipPlaced has run. It is not raised when
        /// placement is refused or when the illegal-ship dialog is declined.
        /// </summary>
        public event EventHandler<EventArgs> Executed;

        public Direction Rotation { get; set; }

        /// <summary>
        /// Blueprints loaded and ready to be spawned.
        /// </summary>
        public Ship ShipPrototype { get; private set; }

        /// <summary>
        /// The world point where the ship will be placed. It follows the mouse until the tool is
        /// pressed and stays fixed while the tool is held.
        /// </summary>
        public Vector2D PotentialShipLoc { get; private set; }

        Vector2D _worldMouseLoc;


        public PlaceShipState(GameRoot game, Ship shipPrototype)
            : base(game)
        {
            if (game == null) throw new ArgumentNullException(nameof(game));

            SetShipPrototype(shipPrototype, false);
        }


        public void SetShipPrototype(Ship ship, bool disposeOld)
        {
            // Passing the current prototype again returns early, so disposeOld can never dispose
            // the ship being installed.
            if (ShipPrototype == ship) return;

            if (disposeOld) ShipPrototype?.Dispose();

            ShipPrototype = ship;
            ShipPrototype?.UpdateBlueprintValidity();
            // Every new prototype starts with zero rotation.
            Rotation = Direction.Zero;
        }

        public override void DrawOverlay()
        {
            if (ShipPrototype == null)
            {
                // Spin a loading indicator at the mouse
                using (var pop = App.Graphics.PushTransform(Matrix.ProjectionOrthographic(App.Graphics, 1)))
                {
                    ISprite spinner = GameApp.Rules.Menus.Spinner;
                    // The spinner's angle is its speed multiplied by the clock time, so it turns
                    // at a constant rate.
                    var rotation = (Direction)((float)GameApp.Rules.Menus.SpinnerSpeed * (float)App.Clock.Time);
                    RotRect rect = RotRect.CenteredOn((Vector2D)App.Mouse.Location, spinner.Size * GuiRoot.GlobalUIScale, rotation);
                    App.Graphics.SetToMaterial(spinner);
                    var quad = new Quad(rect, spinner);
                    App.Graphics.Draw(ref quad);
                }
            }
            else
            {
                var shipBoundsCircle = GetShipCircle(PotentialShipLoc);
                ShipPrototype.BlueprintRenderer.DrawBlueprintsAt(
                    PotentialShipLoc, Rotation, IsShipLocValid(shipBoundsCircle), true, true);

                // The part-count check guards the .Value access on the bounding rect. The camera
                // zooms out to fit 1.5 times the blueprint's size, unless an open toolbox is
                // blocking input.
                if (ShipPrototype.BlueprintParts.Count > 0 &&
                    !Game.Gui.ShipGui.HasOpenToolboxBlockingInput) Sim.Camera.ViewController.ZoomOutToFit(
                    (Vector2D)ShipPrototype.BlueprintParts.BoundingRect.Value.Size * 1.5f, false);
            }
        }

        public override void Input()
        {
            _worldMouseLoc = Sim.Viewport.TransformScreenPointToWorld((Vector2D)App.Mouse.Location);

            if (ShipPrototype == null) return;

            if (Inputs.Game.UseTool)
            {
                // Within one world unit of the anchor, the rotation is left unchanged, since the
                // direction to the mouse is unstable that close.
                if (_worldMouseLoc.DistanceSquaredTo(PotentialShipLoc) <= 1f) return;

                // The direction from the anchor to the mouse is offset by a quarter turn (π/2)
                // before it becomes the ship's rotation.
                Rotation = PotentialShipLoc.DirectionTo(_worldMouseLoc) + (float)Math.PI / 2;
            }
            else if (Inputs.Game.UseTool.WasReleased)
            {
                // On release, the spot is checked again, and if another ship overlaps it, no ship
                // is spawned.
                if (!IsShipLocValid(GetShipCircle(PotentialShipLoc))) return;

                var newShip = Ship.CloneFromBlueprints(
                    ShipPrototype,
                    GetShipPlayerIndex(),
                    true,
                    false,
                    !Inputs.CreativeMode.SpawnNotReady);
                createShip();

                // Declining the dialog leaves the clone unadded.
                async void createShip()
                {
                    // Ask for confirmation before placing an illegal ship
                    if (!newShip.UpdateBlueprintValidity() && !Inputs.General.SuppressConfirmation)
                    {
                        var response = await TwoButtonDialog.Show(Strings.GetText("CreativeMode/IllegalShipWarning"));
                        if (response != TwoButtonDialog.DialogResponse.Yes) return;
                    }

                    // Offset to maintain cursor position on ship
                    var cs = ShipPrototype.BlueprintParts.BoundingCircle;
                    // For example, with Rotation zero and a bounding-circle center at (10, 0), the
                    // ship is placed at PotentialShipLoc - (10, 0), putting that center under the
                    // anchor.
                    Vector2D offsetToShip = cs?.Center ?? Vector2D.Zero;
                    offsetToShip = offsetToShip.RotateAroundOrigin(Rotation);

                    newShip.Location = PotentialShipLoc - offsetToShip;
                    newShip.Rotation = Rotation;
                    Sim.Ships.Add(newShip, true, true);
                    OnShipPlaced(newShip);

                    Executed?.Invoke(this, EventArgs.Empty);
                }
            }
            else
            {
                PotentialShipLoc = _worldMouseLoc;
            }
        }

        protected virtual int GetShipPlayerIndex()
        {
            // A negative local player index is mapped to player 0.
            int i = Game.LocalPlayerIndex;
            return i < 0 ? 0 : i;
        }

        protected Circle GetShipCircle(Vector2D loc)
        {
            return new Circle(loc, ShipPrototype.BlueprintParts.BoundingRadius);
        }

        /// <summary>
        /// A location counts as valid only when no existing ship intersects the circle. The pooled
        /// temporary list is returned when the using block ends.
        /// </summary>
        protected virtual bool IsShipLocValid(Circle c)
        {
            using (var intersect = TempList<Ship>.Alloc())
            {
                Sim.Ships.FindIntersectingWith(c, true, intersect);

                return intersect.Count == 0;
            }
        }

        /// <summary>
        /// With append selection, the ship is added to the selection. Otherwise it becomes the only
        /// selected ship, and the state selection is cleared. Selected parts are cleared in both
        /// cases.
        /// </summary>
        protected virtual void OnShipPlaced(Ship ship)
        {
            // Select it
            if (Inputs.Game.AppendSelection)
            {
                Sim.PlayerInput.SelectedShips.Add(ship);
            }
            else
            {
                Sim.PlayerInput.SelectSingleShip(ship, false);
                Game.Gui.StateSelectionManager.ClearSelected();
            }

            Sim.PlayerInput.SelectedParts.Clear();
        }
    }
}
