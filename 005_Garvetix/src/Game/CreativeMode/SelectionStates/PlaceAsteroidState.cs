/*
 * Placement state whose prototype is a freshly generated asteroid with a random rotation. It
 * rerolls both after every placement, so consecutive clicks drop different asteroids.
 */
using System;
using Halfling;
using Halfling.Geometry;
using Halfling.Input;
using Halfling.Graphics;
using Halfling.Gui.Components.Text;
using Garvetix.Doodads;
using Garvetix.Ships;

namespace Garvetix.Game.CreativeMode.SelectionStates
{
	class PlaceAsteroidState : PlaceShipState
	{
		readonly AsteroidGenerator _asteroidGenerator;
		readonly ITextProvider _asteroidName;

		/// <summary>
		/// The base is given a null prototype, and Randomize then supplies the first one
		/// immediately.
		/// </summary>
		public PlaceAsteroidState(GameRoot game, AsteroidGenerator asteroidGenerator, ITextProvider asteroidName)
			: base(game, null)
		{
			if (asteroidGenerator == null)
				throw new ArgumentNullException(nameof(asteroidGenerator));

			_asteroidGenerator = asteroidGenerator;
			_asteroidName = asteroidName;
			Randomize();
		}

		public void Randomize()
		{
			SetShipPrototype(_asteroidGenerator.GenerateAsteroid(ShipRules.Asteroids), true);
			Rotation = App.Rand.Direction();
		}

		protected override int GetShipPlayerIndex()
		{
			// Matches the -2 player index that AsteroidGenerator passes when it creates the
			// asteroid ship.
			return -2;
		}

		protected override void OnShipPlaced(Ship ship)
		{
			// Names the placed ship after the asteroid type, because the generator leaves the name
			// empty. A new asteroid is then rolled for the next placement.
			ship.Metadata.ShipName = _asteroidName.Text;
			Randomize();
		}
	}
}
