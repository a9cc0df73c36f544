/*
 * A selection state for placing a copy of a prototype ship with the mouse. While the use-tool
 * input is up, the ghost follows the cursor; while it is held, the ghost stays put and dragging
 * sets its rotation; on release, a clone is added to the simulation if its bounding circle meets
 * no existing ship. DrawOverlay draws the ghost, tinted by validity, or a spinner when there is no
 * prototype. Subclasses change who owns placed ships, the validity test and what follows a
 * placement.
 */
using Garvetix.Game.SelectionStates;
using Garvetix.Input;
using Garvetix.Ships;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Input;
using Halfling.Pooling;
using System;

namespace Garvetix.Game.CreativeMode.SelectionStates
{
    internal class PlaceShipState : BaseSelectionState
    {
        public Direction Rotation { get; set; }
        public event EventHandler<EventArgs> Executed;
        public Ship ShipPrototype { get; private set; }

        private Vector2D _worldMouseLoc;

        public Vector2D PotentialShipLoc { get; private set; }

        public PlaceShipState(GameRoot game, Ship shipPrototype = null) : base(game)
        {
            if (game == null) throw new ArgumentNullException(nameof(game));
            SetShipPrototype(shipPrototype, disposeOld: false);
        }

        public void SetShipPrototype(Ship ship, bool disposeOld)
        {
            // Passing the current prototype again does nothing; a new prototype has its blueprint
            // validity updated, and the rotation is reset to zero.
            if (ShipPrototype != ship)
            {
                if (disposeOld) ShipPrototype?.Dispose();

                ShipPrototype = ship;
                ShipPrototype?.UpdateBlueprintValidity();
                Rotation = Direction.Zero;
            }
        }

        public override void DrawOverlay()
        {
            if (ShipPrototype == null)
            {
                using (App.Graphics.PushTransform(Matrix.ProjectionOrthographic(App.Graphics, 1f)))
                {
                    var sprite = GameApp.Rules.Game.GameGui.Spinner;
                    // The angle grows with clock time, so the spinner turns at SpinnerSpeed
                    // radians per second while no prototype is loaded.
                    var rotation = (Direction)(GameApp.Rules.Game.GameGui.SpinnerSpeed * (float)App.Clock.Time);
                    var rect = RotRect.CenteredOn((Vector2D)App.Mouse.Location, sprite.Size * GuiRoot.GlobalUIScale, rotation);
                    var quad = new Quad(rect, sprite);
                    App.Graphics.SetToMaterial(sprite);
                    App.Graphics.Draw(ref quad);
                }
            }
            else
            {
                ShipPrototype.BlueprintRenderer.DrawBlueprintsAt(
                    PotentialShipLoc,
                    Rotation,
                    isLocValid: IsShipLocValid(PotentialShipLoc));
                if (ShipPrototype.BlueprintParts.Count > 0)
                {
                    // Zooms the camera out until one and a half times the blueprint's size fits in
                    // view; for example, a 40×20 blueprint needs a 60×30 area to be visible.
                    Sim.Camera.ViewController.ZoomOutToFit((Vector2D)ShipPrototype.BlueprintParts.BoundingRect.Value.Size * 1.5f);
                }
            }
        }

        public override void Input()
        {
            _worldMouseLoc = Sim.Viewport.TransformScreenPointToWorld((Vector2D)App.Mouse.Location);
            if (ShipPrototype == null) return;
            if ((bool)Inputs.Game.UseTool)
            {
                // The squared distance must exceed 1, i.e. a drag of more than one world unit;
                // smaller drags leave the rotation as it was.
                if (_worldMouseLoc.DistanceSquaredTo(PotentialShipLoc) > 1)
                {
                    // Adds a quarter turn to the drag direction, so the ship's rotation is set
                    // perpendicular to the line from the anchor point to the cursor.
                    Rotation = PotentialShipLoc.DirectionTo(_worldMouseLoc) + (float)(Math.PI / 2);
                }
            }
            else if (Inputs.Game.UseTool.WasReleased)
            {
                if (IsShipLocValid(PotentialShipLoc))
                {
                    var ship = Ship.CloneFromBlueprints(ShipPrototype, GetShipPlayerIndex(), true, false, true);
                    // Offsets the ship so its bounding-circle centre, rotated with the ship, lands
                    // on the anchor point; for example, with rotation zero and centre (10, 0), the
                    // location becomes the anchor minus (10, 0).
                    var centroid = ShipPrototype.BlueprintParts.BoundingCircle?.Center ?? Vector2D.Zero;
                    centroid = centroid.RotateAroundOrigin(Rotation);
                    ship.Location = PotentialShipLoc - centroid;
                    ship.Rotation = Rotation;
                    Sim.Ships.Add(ship);
                    OnShipPlaced(ship);
                    Executed?.Invoke(this, EventArgs.Empty);
                }
            }
            else
            {
                // The anchor follows the cursor only while the button is up, which freezes it
                // during the rotation drag.
                PotentialShipLoc = _worldMouseLoc;
            }
        }

        protected virtual int GetShipPlayerIndex()
        {
            var toolingForPlayer = Game.PlayerState.LocalPlayerIndex;
            // Negative indices (-1 in creative mode) map to player 0; for example, -1 gives 0 and
            // 2 gives 2.
            return (toolingForPlayer < 0) ? 0 : toolingForPlayer;
        }

        protected virtual bool IsShipLocValid(Vector2D loc)
        {
            // A prototype with no bounding circle is tested as a zero circle at loc.
            var circle = ShipPrototype.BlueprintParts.BoundingCircle ?? Circle.Zero;
            circle.Center = loc;
            using (var intersecting = TempList<Ship>.Alloc())
            {
                Sim.Ships.FindIntersectingWith(circle, intersecting);
                return intersecting.Count == 0;
            }
        }

        protected virtual void OnShipPlaced(Ship ship)
        {
            if ((bool)Inputs.Game.AppendSelection)
            {
                Sim.PlayerInput.SelectedShips.Add(ship);
            }
            else
            {
                Sim.PlayerInput.SelectSingleShip(ship);
                // Without append, placing one ship ends this tool by clearing the selected state;
                // with append, the state stays active for more placements.
                Game.Gui.StateSelectionManager.ClearSelected();
            }
        }
    }
}
