namespace Garvetix.Modes.Creative.SelectionStates
{
    using Halfling;
    using Garvetix.Game;
    using Garvetix.Ships;
    using Halfling.Geometry;
    using Halfling.Gui.Dialogs;
    using Halfling.Threading;

    using System;
    using System.Threading.Tasks;

    /// <summary>
    /// Places a saved ship whose blueprints load asynchronously after selection.
    /// </summary>
    class PlaceSavedShipState : PlaceShipState
    {
        private Task<Ship> _loadShipTask;

        public SavedShip SavedShip { get; }

        public PlaceSavedShipState(GameRoot game, SavedShip savedShip) : base(game, null)
        {
            if (savedShip == null)
                throw new ArgumentNullException(nameof(savedShip));

            SavedShip = savedShip;
        }

        public override async void OnSelected()
        {
            Task<Ship> task;
            Ship ship;

            try
            {
                _loadShipTask = task = SavedShip.LoadShipBlueprintsAsync();
                ship = await task;
            }
            catch (Exception ex)
            {
                // Load failures are shown to the user and leave no prototype set.
                OneButtonDialog.Show(ex.Message);
                return;
            }

            // A newer selection or a deselect replaces or clears the task, so a stale load result
            // is discarded.
            if (_loadShipTask == task)
            {
                SetShipPrototype(ship, true);
                _loadShipTask = null;
            }
        }

        public override void OnDeselected()
        {
            base.OnDeselected();

            _loadShipTask = null;
            SetShipPrototype(null, true);
        }
    }

}
