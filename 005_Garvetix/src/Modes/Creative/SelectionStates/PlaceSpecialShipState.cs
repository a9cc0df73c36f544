/*
 * Ship placement state that reuses saved-ship placement and fills the special component list by
 * calling the callback given to its constructor.
 */
using Garvetix.Game;
using Garvetix.Ships;
using Garvetix.Ships.Special;
using Halfling.Gui.Components.Text;
using System;
using System.Collections.Generic;

namespace Garvetix.Modes.Creative.SelectionStates
{
	class PlaceSpecialShipState : PlaceSavedShipState
	{
		private readonly Action<List<SpecialShipComponent>> _specialComponentFactory;

		public PlaceSpecialShipState(GameRoot game, ShipFile shipFile, ITextProvider shipName,
			Action<List<SpecialShipComponent>> specialComponentFactory) : base(game, shipFile, shipName)
		{
			if (specialComponentFactory == null) { throw new ArgumentNullException(nameof(specialComponentFactory)); }

			_specialComponentFactory = specialComponentFactory;
		}

		/// <summary>
		/// The base class supplies the list, and the callback adds to it in place.
		/// </summary>
		protected override void CreateSpecialComponents(List<SpecialShipComponent> specialComponents)
		{
			_specialComponentFactory(specialComponents);
		}
	}
}
