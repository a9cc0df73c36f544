/*
 * Lets the player stamp out generated ships one after another. Randomize builds a fresh ship with
 * the generator, keeps a blueprint-only clone as the placement prototype and captures a 64×64 icon
 * of it. After each placement a new ship is generated, and the state stays selected so the next
 * one can be placed straight away. Placed ships take the generator's allegiance when one is set.
 */
using Garvetix.Generators.Ships;
using Garvetix.Input;
using Garvetix.Ships;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using System;

namespace Garvetix.Game.CreativeMode.SelectionStates
{
    internal class PlaceGeneratedShipState : PlaceShipState
    {
        readonly ShipGenerator _generator;

        public RenderTarget Icon { get; private set; }

        public PlaceGeneratedShipState(GameRoot game, ShipGenerator generator) : base(game)
        {
            if (game == null) throw new ArgumentNullException(nameof(game));
            if (generator == null) throw new ArgumentNullException(nameof(generator));
            _generator = generator;
        }

        public void Randomize()
        {
            Ship blueprintShip;
            // The generated ship is temporary and disposed at the end of the using block; only the
            // blueprint clone survives as the prototype.
            using (var ship = new Ship(_generator.ShipRules, _generator.ShipName, 0))
            {
                _generator.GenerateShipInstantly(ship, App.Rand);
                blueprintShip = Ship.CloneFromBlueprints(ship, 0, true, true, false);
            }
            SetShipPrototype(blueprintShip, true);
            // The old icon is disposed before a new render target replaces it, so each call keeps
            // a single icon target alive.
            Icon?.Dispose();
            Icon = App.Graphics.CreateRenderTarget(new IntVector2D(64, 64));
            blueprintShip.BlueprintRenderer.CaptureScreenShot(Icon);
        }

        /// <summary>
        /// Unlike the base version, this does not clear the state selection, so placing continues
        /// with the freshly randomized prototype.
        /// </summary>
        protected override void OnShipPlaced(Ship ship)
        {
            if ((bool)Inputs.Game.AppendSelection)
            {
                Sim.PlayerInput.SelectedShips.Add(ship);
            }
            else
            {
                Sim.PlayerInput.SelectSingleShip(ship);
            }
            Randomize();
        }

        protected override int GetShipPlayerIndex()
        {
            // The generator's allegiance wins when set; otherwise the base rule applies, which
            // maps the local player index -1 to 0.
            return _generator.Allegiance ?? base.GetShipPlayerIndex();
        }
    }
}
