/*
 * Builds a window with one selectable entry for each ship generator definition read from the
 * *.generator.txt files in the ship generators folder. Each entry is paired with its own
 * PlaceGeneratedShipState in the game GUI's selection states. Selecting the entry randomizes the
 * ship, and deselecting it clears the prototype. A hotkey re-randomizes whichever generated-ship
 * placement state is current. In developer mode, an alt click opens an editor for that generator.
 */
using System;
using System.IO;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Generators.Ships;
using Garvetix.Generators.Ships.Editor;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Modes.SinglePlayer.Creative.SelectionStates;
using Halfling;
using Halfling.Gui;
using Halfling.ObjectText;

namespace Garvetix.Modes.SinglePlayer.Creative.Gui
{
    internal class RandomShipsToolbox : WindowBox<SelectableButton>
    {
        private readonly GameRoot _game;

        public RandomShipsToolbox(GameRoot game)
        {
            if (game == null)
                throw new ArgumentNullException(nameof(game));
            _game = game;
            
            TitleTextProvider = Strings.KeyString("CreativeMode/RandomShips/Title");
            Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
            
            // Items are added in the order Directory.GetFiles returns the files, and that order is
            // not guaranteed to be sorted.
            foreach (var file in Directory.GetFiles(Paths.ShipGeneratorsFolder, "*.generator.txt"))
            {
                var otf = new OTFile(file);
                var generator = App.ObjectTextSerializer.Read<ShipGenerator>(otf);
                AddGeneratorItem(generator);
            }
            
            this.AfterInputWhileActive(OnHandlingHotkeys);
            WidgetRules.AddDialogTweens(this);
        }

        private void AddGeneratorItem(ShipGenerator generator)
        {
            // Each item owns one placer state, which is reused across selections rather than
            // recreated.
            var shipPlacer = new PlaceGeneratedShipState(_game, generator);
            var li = new ListItem();

            li.Text = generator.ShipName;
            // Registers the item with the game's state selection manager, and the next line makes
            // the item deselect itself when it is deactivated.
            li.SelectionController.SelectionManager = _game.Gui.StateSelectionManager;
            li.SelectionController.DeselectWhenDeactivated = true;
            // Pairs li with shipPlacer in the GUI's selection-state table.
            _game.Gui.SelectionStates.Add(li, shipPlacer);
            AddChild(li);
            
            li.Selected += (_, _) => shipPlacer.Randomize();
            // Clearing the prototype on deselect leaves no ship in the placer, and the next
            // selection randomizes a fresh one.
            li.Deselected += (_, _) => shipPlacer.SetShipPrototype(null);

            if (GameApp.IsDeveloperMode)
            {
                // Opens the editor at the mouse location and also selects the item.
                li.ConfigureAltClick(Inputs.General.UIAltClick, (_, _) =>
                {
                    var generatorEditor = new ShipGeneratorEditor(_game, generator);
                    generatorEditor.Location = Root.UIMouseLocation;
                    _game.Gui.RootWidget.AddChild(generatorEditor);
                    li.IsSelected = true;
                }, WidgetRules.Instance.RightClickCursor, false);
            }
        }

        private void OnHandlingHotkeys(object sender, EventArgs e)
        {
            // Acts only when the current selection state is a PlaceGeneratedShipState; the pattern
            // match both tests and casts it.
            if (Inputs.CreativeMode.RandomizeAsteroid.WasPressed &&
                _game.Gui.GetSelectionState(false) is PlaceGeneratedShipState shipGenerator)
            {
                shipGenerator.Randomize();
            }
        }
    }
}
