/*
 * Builds the creative-mode setup screen: an intro label, a separator, and a drop list of the map
 * sizes defined in the rules. The list preselects the size remembered in settings. CreateGame
 * reads the chosen size and stores its index back into settings. It then builds a GameRoot that
 * pairs a creative game mode manager, using that size's map generator, with a single-player
 * manager.
 */
using System;
using System.ComponentModel;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Modes.SinglePlayer;
using Garvetix.Graphics;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Components.DataBinding;
using Garvetix.Localization;

namespace Garvetix.Modes.SinglePlayer.Creative
{
	[SPGameModeConfigAttribute("CreativeMode", "CreativeModeConfig/Name", SortOrder = -1)]
	class CreativeModeConfigGui : SPGameModeConfigGui
	{
		private readonly DropList _mapSize;
		private readonly DataBinder<SelectableButton, MapSize> _mapSizeBinding;

		public CreativeModeRules Rules => GameApp.Rules.CreativeMode;

		public CreativeModeConfigGui()
		{
			Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
			Children.BorderPadding = new Borders(10);
			Children.WidgetPadding = new Vector2D(10, 10);

			var intro = new Label();
			intro.TextProvider = Strings.KeyString("CreativeModeConfig/Description");
			intro.TextRenderer.XmlFormatting = true;
			intro.AutoSize.AutoHeightMode = AutoSizeMode.FitToChildren;
			AddChild(intro);

			AddChild(new MenuSeparator());

			_mapSize = new DropList();
			// The binding remembers which MapSize each list item stands for, and CreateGame uses
			// it to turn the selected widget back into its data.
			_mapSizeBinding = _mapSize.ListBox.Children.BindToData(Rules.MapSizes, mapSize => new ListItem
			{
				TextProvider = mapSize.NameKey,
				ToolTips = { TextProvider = mapSize.TipKey }
			});
			// Clamping keeps a stored index usable after the list shrinks: a saved index of 5 with
			// three map sizes selects index 2.
			_mapSize.ListBox.Children[Mathx.Clamp(Settings.DefaultCreativeModeMapSize, 0, _mapSize.ListBox.Children.Count - 1)].IsSelected = true;
			WrapInLabeledBox(_mapSize, this, Strings.KeyString("CreativeModeConfig/MapSize"));
		}

		public override GameRoot CreateGame()
		{
			MapSize selectedMapSize = _mapSizeBinding.GetDataForWidget(_mapSize.ListBox.SelectedWidget);
			// Saving the index here lets the next config screen preselect the same size.
			Settings.DefaultCreativeModeMapSize = _mapSize.ListBox.Children.IndexOf(_mapSize.ListBox.SelectedWidget);
			return new GameRoot(g => new CreativeGameModeManager(g, selectedMapSize.MapGenerator), g => new SPManager(g));
		}
	}
}
