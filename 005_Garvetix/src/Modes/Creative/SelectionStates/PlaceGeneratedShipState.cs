/*
 * A ship placement state whose prototype is a freshly generated ship. Randomize generates a ship
 * into a temporary Ship, clones its blueprints as the prototype and captures a 64×64 icon of it.
 * Each placement calls Randomize again, so every placed ship is new. Until Randomize is first
 * called the prototype is null, and the base Input does nothing. The generator's allegiance, when
 * it is set, overrides the placing player.
 */
namespace Garvetix.Modes.Creative.SelectionStates
{
    using Halfling;
    using Garvetix.Game;
    using Garvetix.Simulation;
    using Garvetix.Ships;
    using Garvetix.Generators.Ships;
    using Halfling.Geometry;
    using Halfling.Graphics;
    using Garvetix.Ships.Parts;
    using System;

    class PlaceGeneratedShipState : PlaceShipState
    {
        private readonly ShipGenerator _generator;

        public RenderTarget Icon { get; private set; }

        public PlaceGeneratedShipState(GameRoot game, ShipGenerator generator) :
            base(game, null)
        {
            if (game == null)
                throw new ArgumentNullException(nameof(game));

            if (generator == null)
                throw new ArgumentNullException(nameof(generator));

            _generator = generator;
        }

        /// <summary>
        /// Places generated ships named <paramref name="shipName"/> (the generator's name when
        /// null).
        /// </summary>
        public PlaceGeneratedShipState(GameRoot game, ShipGenerator generator, Halfling.Gui.Components.Text.ITextProvider shipName) :
            this(game, generator)
        {
            _shipName = shipName;
        }

        private readonly Halfling.Gui.Components.Text.ITextProvider _shipName;

        public void Randomize()
        {
            // The generated ship is disposed at the end of this block, and the prototype lives on
            // as a separate blueprint clone.
            using (Ship genShip = new Ship(_generator.ShipRules, _shipName?.Text ?? _generator.ShipName, 0))
            {
                _generator.GenerateShipInstantly(genShip, App.Rand, true);

                var shipProto = Ship.CloneFromBlueprints(genShip, 0, true, true, false);
                SetShipPrototype(shipProto, true);

                // The previous icon is disposed before it is replaced.
                Icon?.Dispose();
                Icon = App.Graphics.CreateRenderTarget(new IntVector2(64, 64));
                shipProto.BlueprintRenderer.CaptureScreenShot(Icon);
            }
        }

        protected override void OnShipPlaced()
        {
            Randomize();
        }

        protected override int GetShipPlayerIndex()
        {
            // A null allegiance falls back to the local player's index, and to 0 when there is no
            // local player.
            return _generator.Allegiance ?? base.GetShipPlayerIndex();
        }
    }
}
