/*
 * Builds the doodad toolbox window, with one collapsible group of asteroid buttons taken from the
 * creative-mode rules. Each button is paired with its own PlaceAsteroidState in the GUI's
 * selection-state table, so selecting the button arms that placer. Selecting a button rolls a
 * fresh asteroid, and deselecting it clears the prototype. A hotkey handler rerolls whichever
 * asteroid placer is currently selected.
 */
using System;
using Halfling;
using Halfling.Input;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Components.Text;
using Garvetix.Game.CreativeMode;
using Garvetix.Game.CreativeMode.SelectionStates;
using Garvetix.Game.Gui;
using Garvetix.Input;

namespace Garvetix.Game.BountyMode.Gui
{
	class DoodadsToolbox : WindowBox
	{
		readonly GameRoot _game;

		public DoodadsToolbox(GameRoot game)
		{
			if (game == null)
				throw new ArgumentNullException(nameof(game));

			_game = game;

			TitleTextProvider = Localization.Strings.KeyString("CreativeMode/Doodads/Title");
			Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
			Children.BorderPadding = new Borders(10);
			Children.WidgetPadding = new Vector2D(10, 10);

			LayoutBox asteroidsGroup = AddGroup(
				Localization.Strings.KeyString("CreativeMode/Doodads/AsteroidsGroup"));
			// Adds one button per generator entry, in rules order. An empty list leaves the group
			// header with no buttons under it.
			foreach (AsteroidGeneratorRules agr in GameApp.Rules.CreativeMode.AsteroidGenerators)
				AddAsteroidButton(agr, asteroidsGroup);

			// Registered last, so hotkeys are only checked while this window is active and after
			// its widgets exist.
			this.AfterInputWhileActive(OnHandleHotkeys);
		}

		/// <summary>
		/// Adds a header toggle button plus the box that holds the items, and returns the box for
		/// callers to fill. The header's select and deselect events show and hide the box.
		/// </summary>
		LayoutBox AddGroup(ITextProvider groupName)
		{
			var itemGroupButton = new SelectableButton();
			// EnableDeselect lets a second click collapse the group, not just expand it.
			itemGroupButton.SelectionController.EnableDeselect = true;
			itemGroupButton.StateNormalNineSlice.Flags = NineSliceFlags.Center;
			itemGroupButton.StateHighlightedNineSlice.Flags = NineSliceFlags.Center;
			itemGroupButton.StatePressedNineSlice.Flags = NineSliceFlags.Center;
			itemGroupButton.StateDisabledNineSlice.Flags = NineSliceFlags.Center;
			itemGroupButton.Height = 24;
			itemGroupButton.TextProvider = groupName;
			// Starts selected, so the group is expanded when the window first opens.
			itemGroupButton.IsSelected = true;

			itemGroupButton.ToolTips.TextProvider = Localization.Strings.KeyString("CreativeMode/Doodads/CategoryTip");

			AddChild(itemGroupButton);

			LayoutBox doodadsBox = new LayoutBox();
			doodadsBox.NineSlice.Flags = NineSliceFlags.None;
			doodadsBox.AutoSize.AutoHeightMode = AutoSizeMode.Grow;
			doodadsBox.Children.LayoutAlgorithm = LayoutAlgorithms.TileTopLeftHorizontalWrap;
			doodadsBox.Children.WidgetPadding = new Vector2D(10, 10);
			AddChild(doodadsBox);

			itemGroupButton.Selected += (a, b) => doodadsBox.WidgetActive = true;
			itemGroupButton.Deselected += (a, b) => doodadsBox.WidgetActive = false;

			return doodadsBox;
		}
		
		/// <summary>
		/// Adds one 50x50 icon button for an asteroid type and gives it a dedicated placer.
		/// </summary>
		void AddAsteroidButton(AsteroidGeneratorRules rules, LayoutBox groupBox)
		{
			var asteroidButton = new ImageListItem(rules.EditorIcon);
			asteroidButton.ImageRectController.InnerRectMode = InnerRectMode.InsetByBorders;
			asteroidButton.ImageSprite.ScaleMode = SpriteScaleMode.Zoom;

			asteroidButton.StateNormalNineSlice.Flags = NineSliceFlags.All;
			asteroidButton.StateHighlightedNineSlice.Flags = NineSliceFlags.All;
			asteroidButton.StatePressedNineSlice.Flags = NineSliceFlags.All;
			asteroidButton.StateDisabledNineSlice.Flags = NineSliceFlags.All;

			asteroidButton.Size = new IntVector2D(50, 50);

			asteroidButton.ToolTips.TextProvider = rules.NameKey;

			// Sharing the GUI's state selection manager keeps this button in the same selection
			// set as the other placement buttons. DeselectWhenDeactivated drops the selection when
			// the window is deactivated.
			asteroidButton.SelectionController.SelectionManager = _game.Gui.StateSelectionManager;
			asteroidButton.SelectionController.DeselectWhenDeactivated = true;
			
			// The placer is created once per button and generates an asteroid in its own
			// constructor. The Selected handler below rolls again on each selection.
			var asteroidPlacer = new PlaceAsteroidState(_game, rules.Generator, rules.NameKey);

			_game.Gui.SelectionStates.Add(asteroidButton, asteroidPlacer);

			groupBox.AddChild(asteroidButton);

			asteroidButton.Selected += (a, b) => asteroidPlacer.Randomize();
			// Clearing the prototype on deselect leaves no asteroid attached to the cursor once
			// the tool is released.
			asteroidButton.Deselected += (a, b) => asteroidPlacer.SetShipPrototype(null, true);
		}

		void OnHandleHotkeys(object sender, EventArgs e)
		{
			if ((InputButton)Inputs.CreativeMode.RandomizeAsteroid)
			{
				// The cast filters out other selection states, such as a ship placer, so the
				// hotkey only acts when an asteroid placer is active.
				var state = _game.Gui.GetSelectionState() as PlaceAsteroidState;
				state?.Randomize();
			}
		}
	}
}
