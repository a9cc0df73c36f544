/*
 * Places a ship from a saved blueprint, loading it asynchronously each time the state is selected.
 * The field _loadShipTask marks the latest load: a load that finishes after deselection, or after
 * a newer selection, is not applied as the prototype.
 */
using Garvetix.Ships;
using Halfling;
using System;
using System.Threading.Tasks;

namespace Garvetix.Game.CreativeMode.SelectionStates
{
    internal class PlaceSavedShipState : PlaceShipState
    {
        public SavedShip SavedShip { get; }

        private Task<Ship> _loadShipTask;

        public PlaceSavedShipState(GameRoot game, SavedShip savedShip) : base(game)
        {
            if (savedShip == null) throw new ArgumentNullException(nameof(savedShip));
            SavedShip = savedShip;
        }

        public override async void OnSelected()
        {
            var task = SavedShip.LoadShipBlueprintsAsync();
            _loadShipTask = task;
            var ship = await task;
            // Applies the result only if no deselection or newer selection replaced the task in
            // the meantime.
            if (_loadShipTask == task)
            {
                SetShipPrototype(ship, true);
                _loadShipTask = null;
            }
        }

        public override void OnDeselected()
        {
            _loadShipTask = null;
            // Clearing _loadShipTask first makes any pending load skip its prototype update, and
            // the current prototype is disposed.
            SetShipPrototype(null, true);
        }
    }
}
