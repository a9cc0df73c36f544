/*
 * Extends ship placement with procedurally generated ships. Randomize builds a temporary blueprint
 * ship from the generator's rules, clones it into a new prototype, and renders a 64×64 icon of it.
 * Each successful placement selects the ship and then rerolls, so the next click places a
 * different design. The generator's allegiance, when set, decides which player owns placed ships.
 */
using System;
using Garvetix.Game;
using Garvetix.Input;
using Garvetix.Ships;
using Garvetix.Generators.Ships;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Input;

namespace Garvetix.Modes.SinglePlayer.Creative.SelectionStates
{
    class PlaceGeneratedShipState : PlaceShipState
    {
        readonly ShipGenerator _generator;

        public RenderTarget Icon { get; private set; }

        public PlaceGeneratedShipState(GameRoot game, ShipGenerator generator)
            : base(game, null)
        {
            if (game == null) throw new ArgumentNullException(nameof(game));
            if (generator == null) throw new ArgumentNullException(nameof(generator));

            _generator = generator;
        }

        public void Randomize()
        {
            // Make the ship prototype, be sure to dispose the old one
            Ship shipProto;
            // The generated blueprint ship is disposed when the using block ends; only the clone
            // made from it survives as the prototype, and the previous prototype is disposed.
            using (Ship shipBlueprints = new Ship(_generator.ShipRules, _generator.ShipName))
            {
                _generator.GenerateShipInstantly(shipBlueprints, App.Rand, true);
                shipProto = Ship.CloneFromBlueprints(
                    shipBlueprints, 0, true, true);
            }
            SetShipPrototype(shipProto, true);

            // Also render an icon of it
            Icon = App.Graphics.CreateRenderTarget(new IntVector2D(64, 64));
            shipProto.BlueprintRenderer.CaptureScreenShot(Icon);
        }

        /// <summary>
        /// Selects the placed ship the way the base does, but it does not clear the state selection
        /// or the selected parts.
        /// </summary>
        protected override void OnShipPlaced(Ship ship)
        {
            // Select it
            if (Inputs.Game.AppendSelection)
            {
                Sim.PlayerInput.SelectedShips.Add(ship);
            }
            else
            {
                Sim.PlayerInput.SelectSingleShip(ship, false);
            }

            // Randomize the ship
            Randomize();
        }

        protected override int GetShipPlayerIndex()
        {
            return _generator.Allegiance ?? base.GetShipPlayerIndex();
        }
    }
}
