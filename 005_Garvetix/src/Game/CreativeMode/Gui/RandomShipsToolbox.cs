/*
 * Toolbox that loads every ship generator file in the generators folder and gives each one a list
 * button. Each button is tied to its own generated-ship placement state. Selecting a button rolls
 * a new random ship, deselecting it clears the prototype, and a hotkey rerolls while a
 * generated-ship placer is the active selection state.
 */
using Garvetix.Game.CreativeMode.SelectionStates;
using Garvetix.Game.Gui;
using Garvetix.Generators.Ships;
using Garvetix.Input;
using Garvetix.Localization;
using static Halfling.App;
using Halfling.Gui;
using Halfling.Gui.Components.Selection;
using Halfling.ObjectText;
using System;
using System.IO;

namespace Garvetix.Game.CreativeMode.Gui {
	class RandomShipsToolbox : WindowBox<SelectableButton> {
		readonly GameRoot _game;

		public RandomShipsToolbox(GameRoot game) {
			if (game == null) throw new ArgumentNullException("game");
			_game = game;
			TitleTextProvider = Strings.KeyString("CreativeMode/RandomShips/Title");
			Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
			foreach(var path in Directory.GetFiles(Paths.ShipGeneratorsFolder, "*.generator.txt")) {
				OTFile file = new OTFile(path);
				ShipGenerator gen = ObjectTextSerializer.Read<ShipGenerator>(file);
				AddGeneratorItem(gen);
			}

			this.AfterInputWhileActive(OnHandlingHotkeys);
		}

		void AddGeneratorItem(ShipGenerator generator) {
			var shipPlacer = new PlaceGeneratedShipState(_game, generator);
			var btn = new ListItem();
			btn.Text = generator.ShipName;
			btn.SelectionController.SelectionManager = _game.Gui.StateSelectionManager;
			btn.SelectionController.DeselectWhenDeactivated = true;

			// Pairs the button with its placer in the GUI's selection-state table, so selecting it
			// through the shared selection manager brings in this placer.
			_game.Gui.SelectionStates.Add(btn, shipPlacer);
			AddChild(btn);

			btn.Selected += (a, b) => { shipPlacer.Randomize(); };
			// Clearing the prototype on deselect stops the placer from keeping a stale ship; the
			// next selection rolls a fresh one.
			btn.Deselected += (a, b) => { shipPlacer.SetShipPrototype(null); };
		}

		void OnHandlingHotkeys(object sender, EventArgs e) {
			if(Inputs.CreativeMode.RandomizeAsteroid.WasPressed) {
				// The reroll only applies when the current selection state is a generated-ship
				// placer; other states ignore the hotkey.
				if(_game.Gui.GetSelectionState() is PlaceGeneratedShipState psgs) {
					psgs.Randomize();
				}
			}
		}
	}
}
