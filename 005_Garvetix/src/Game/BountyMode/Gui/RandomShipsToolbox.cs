/*
 * Builds a toolbox with one list entry per ship generator file found in the generators folder.
 * Each file is read into a ShipGenerator and paired with a PlaceGeneratedShipState in the GUI's
 * selection-state table. Selecting an entry rolls a new ship, and deselecting it clears the
 * placer's prototype. A hotkey rerolls the active generated-ship placer.
 */
using System;
using System.IO;
using Halfling;
using Halfling.Gui;
using Halfling.Input;
using Halfling.ObjectText;
using Halfling.Serialization;
using Garvetix.Game.CreativeMode;
using Garvetix.Game.CreativeMode.SelectionStates;
using Garvetix.Game.Gui;
using Garvetix.Generators.Ships;
using Garvetix.Input;

namespace Garvetix.Game.BountyMode.Gui
{
	class RandomShipsToolbox : WindowBox<SelectableButton>
	{
		readonly GameRoot _game;

		public RandomShipsToolbox(GameRoot game)
		{
			if (game == null)
				throw new ArgumentNullException(nameof(game));

			_game = game;

			TitleTextProvider = Localization.Strings.KeyString("CreativeMode/RandomShips/Title");
			Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
			
			// The files are scanned and parsed once, in the constructor. Files added later will
			// not appear until a new toolbox is built, and a file that fails to parse makes the
			// constructor throw.
			foreach (string shipGeneratorFile in Directory.GetFiles(Paths.ShipGeneratorsFolder, "*.generator.txt"))
			{
				var otFile = new OTFile(shipGeneratorFile);
				var shipGenerator = App.ObjectTextSerializer.Read<ShipGenerator>(otFile, ReadFlags.None, null);
				AddGeneratorItem(shipGenerator);
			}

			this.AfterInputWhileActive(OnHandlingHotkeys);
		}

		void AddGeneratorItem(ShipGenerator generator)
		{
			var shipPlacer = new PlaceGeneratedShipState(_game, generator);
			var item = new ListItem();
			item.Text = generator.ShipName;
			item.SelectionController.SelectionManager = _game.Gui.StateSelectionManager;
			item.SelectionController.DeselectWhenDeactivated = true;
			_game.Gui.SelectionStates.Add(item, shipPlacer);
			AddChild(item);
			item.Selected += (a, b) => shipPlacer.Randomize();
			item.Deselected += (a, b) => shipPlacer.SetShipPrototype(null);
		}

		void OnHandlingHotkeys(object sender, EventArgs e)
		{
			// This reads the same RandomizeAsteroid input as the doodad toolbox. The cast picks
			// which placer responds, because only one selection state is active at a time.
			if ((InputButton)Inputs.CreativeMode.RandomizeAsteroid)
			{
				var state = _game.Gui.GetSelectionState() as PlaceGeneratedShipState;
				state?.Randomize();
			}
		}
	}
}
