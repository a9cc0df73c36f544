/*
 * Loads a saved ship's blueprints asynchronously when this placement state is selected, then uses
 * them as the prototype to place. A load that finishes after the state was deselected or
 * reselected is dropped.
 */
using System;
using System.Threading.Tasks;
using Garvetix.Game;
using Garvetix.Ships;
using Halfling.Gui.Dialogs;

namespace Garvetix.Modes.SinglePlayer.Creative.SelectionStates
{
    class PlaceSavedShipState : PlaceShipState
    {
        private Task<Ship> _loadShipTask;

        public SavedShip SavedShip { get; }

        public PlaceSavedShipState(GameRoot game, SavedShip savedShip)
            : base(game, null)
        {
            if (savedShip == null) throw new ArgumentNullException(nameof(savedShip));

            SavedShip = savedShip;
        }

        public override async void OnSelected()
        {
            Task<Ship> task;
            Ship shipPrototype;

            try
            {
                task = SavedShip.LoadShipBlueprintsAsync();
                // Records which load is current. Deselecting clears it, and reselecting replaces
                // it, so the check after the await discards results from stale loads.
                _loadShipTask = task;
                shipPrototype = await task;
            }
            catch (Exception e)
            {
                // A failed load shows its message in a dialog and leaves the prototype null, so
                // the spinner keeps showing.
                OneButtonDialog.Show(e.Message);
                return;
            }
            if (_loadShipTask != task) return;

            SetShipPrototype(shipPrototype, true);
            _loadShipTask = null;
        }

        public override void OnDeselected()
        {
            _loadShipTask = null;
            SetShipPrototype(null, true);
        }
    }
}
