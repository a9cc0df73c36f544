/*
 * Builds the setup panel for creative mode, which has only a map size drop list filled from the
 * rules and preselected from the saved setting. CreateGame saves the chosen index back to Settings
 * and returns a single-player GameRoot whose mode manager gets the chosen map generator.
 */
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Gui;
using Halfling;
using Halfling.Gui;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.Text;

namespace Garvetix.Modes.Creative
{
	[GameModeConfig("CreativeMode", "CreativeModeConfig/Name", SortOrder = -1)]
	class CreativeModeConfigGui : GameModeConfigGui
	{
		private readonly DropList _mapSize;
		private readonly Halfling.Gui.Components.DataBinding.DataBinder<SelectableButton, MapSize> _mapSizeBinding;

		public CreativeModeRules Rules =>
			GameApp.Rules.CreativeMode;

		public CreativeModeConfigGui()
		{
			Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
			Children.BorderPadding = new Borders(10f);
			Children.WidgetPadding = new Halfling.Geometry.Vector2D(10f, 10f);

			var infoLabel = new Label();
			infoLabel.TextProvider = Localization.Strings.KeyString("CreativeModeConfig/Description");
			infoLabel.TextRenderer.XmlFormatting = true;
			infoLabel.AutoSize.AutoHeightMode = AutoSizeMode.GrowAndShrink;
			AddChild(infoLabel);

			AddChild(new MenuSeparator());

			_mapSize = new DropList();
			_mapSizeBinding = _mapSize.ListBox.Children.BindToData(Rules.MapSizes, mapSize =>
				new ListItem
				{
					TextProvider = mapSize.NameKey,
					ToolTips =
					{
						TextProvider = mapSize.TipKey
					}
				});
			// Clamping keeps a saved index that is out of range, such as one from an older, longer
			// list, on an existing item.
			_mapSize.ListBox.Children[Halfling.Mathx.Clamp(Settings.DefaultCreativeModeMapSize, 0, _mapSize.ListBox.Children.Count-1)].IsSelected = true;
			WrapInLabeledBox(_mapSize, this, Localization.Strings.KeyString("CreativeModeConfig/MapSize"), 45f);
		}

		public override GameRoot CreateGame()
		{
			var mapSize = _mapSizeBinding.GetDataForWidget(_mapSize.ListBox.SelectedWidget);
			Settings.DefaultCreativeModeMapSize = _mapSize.ListBox.Children.IndexOf(_mapSize.ListBox.SelectedWidget);
			// The lambda captures mapSize as it is now, so later changes in the panel do not
			// affect the created game.
			return new GameRoot(new GameModeFactory(g => new CreativeGameModeManager(g, mapSize.MapGenerator)), g => new SPManager(g));
		}
	}
}
