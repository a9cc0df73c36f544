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

        /// <summary>
        /// The ship placed when it comes from the rules (a doodad's ship file) rather than the
        /// player's library; null otherwise.
        /// </summary>
        public ShipFile ShipFile { get; }

        /// <summary>
        /// The name the placed ships get when placing <see cref="ShipFile"/>.
        /// </summary>
        public Halfling.Gui.Components.Text.ITextProvider ShipName { get; }

        public PlaceSavedShipState(GameRoot game, SavedShip savedShip) : base(game, null)
        {
            if (savedShip == null)
                throw new ArgumentNullException(nameof(savedShip));

            SavedShip = savedShip;
        }

        /// <summary>
        /// Places copies of the ship of a ship file already loaded with the rules, named
        /// <paramref name="shipName"/> when given.
        /// </summary>
        public PlaceSavedShipState(GameRoot game, ShipFile shipFile, Halfling.Gui.Components.Text.ITextProvider shipName) : base(game, null)
        {
            if (shipFile == null)
                throw new ArgumentNullException(nameof(shipFile));

            ShipFile = shipFile;
            ShipName = shipName;
        }

        public override async void OnSelected()
        {
            Task<Ship> task;
            Ship ship;

            try
            {
                // The rules' ship stays with the rules; the prototype is a copy of its blueprints.
                _loadShipTask = task = ShipFile != null
                    ? Task.FromResult(CopyRulesShip())
                    : SavedShip.LoadShipBlueprintsAsync();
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

        private Ship CopyRulesShip()
        {
            Ship ship = Ship.CloneFromBlueprints(ShipFile.ShipBlueprints, 0, true, true, false);
            if (ShipName != null)
                ship.Metadata.ShipName = ShipName.Text;
            return ship;
        }

        public override void OnDeselected()
        {
            base.OnDeselected();

            _loadShipTask = null;
            SetShipPrototype(null, true);
        }
    }

}
