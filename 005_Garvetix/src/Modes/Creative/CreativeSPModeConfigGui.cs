/*
 * Sets up a single-player creative game: a description and a drop list of the rules' map sizes,
 * with the player's last choice preselected. CreateGame reads the chosen map size and stores its
 * index back in Settings. It then builds a game with a local SPManager and a
 * CreativeGameModeManager that uses that map's generator and no multiplayer init.
 */
namespace Garvetix.Modes.Creative
{
	using Garvetix.Game;
	using Garvetix.Game.Multiplayer;
	using Garvetix.Localization;
	
	using Halfling;
	using Halfling.Serialization;
	using Halfling.Serialization.Generic;
	using Halfling.Pooling;
	using Halfling.IO;
	using Halfling.Gui;
	using Halfling.Gui.Components.Text;
	using Halfling.Gui.Dialogs;
	using Halfling.Graphics;
	using Halfling.Geometry;
	using Halfling.Input;
	using Halfling.Gui.Components.DataBinding;
	
	
	[SPGameModeConfig("CreativeMode", "CreativeModeConfig/Name", SortOrder=-1)]
	internal class CreativeSPModeConfigGui : SPModeConfigGui
	{
		private readonly DropList _mapSize;
		
		private readonly DataBinder<SelectableButton, MapSize> _mapSizeBinding;
		
		public CreativeModeRules Rules { get => GameApp.Rules.CreativeMode; }
		
		public CreativeSPModeConfigGui()
		{
			this.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
			this.Children.BorderPadding = new Borders(10f);
			this.Children.WidgetPadding = new Halfling.Geometry.Vector2(10f, 10f);
			Label descLbl = new Label();
			descLbl.TextProvider = Strings.KeyString("CreativeModeConfig/Description");
			descLbl.TextRenderer.XmlFormatting = true;
			descLbl.AutoSize.AutoHeightMode = AutoSizeMode.Fill;
			this.AddChild(descLbl);
			this.AddChild(new MenuSeparator());
			_mapSize = new DropList();
			_mapSizeBinding = _mapSize.ListBox.Children.BindToData<MapSize>(Rules.MapSizes,
				mapSize =>
				{
					ListItem result = new ListItem();
					result.TextProvider = mapSize.NameKey;
					result.ToolTips.TextProvider = mapSize.TipKey;
					return result;
				});
			
			// The clamp keeps a stored index in range when the list is shorter. For example, a
			// stored 5 with three map sizes selects index 2.
			_mapSize.ListBox.Children[Mathx.Clamp(Settings.DefaultCreativeModeMapSize, 0, (_mapSize.ListBox.Children.Count - 1))].IsSelected = true;
			WrapInLabeledBox(_mapSize, this, Strings.KeyString("CreativeModeConfig/MapSize"), 45f);
		}
		
		public override Garvetix.Game.GameRoot CreateGame()
		{
			MapSize mapSize = this._mapSizeBinding.GetDataForWidget(this._mapSize.ListBox.SelectedWidget);
			// The selected index is saved so the next setup screen starts on the same map size.
			Settings.DefaultCreativeModeMapSize = this._mapSize.ListBox.Children.IndexOf(this._mapSize.ListBox.SelectedWidget); return new Garvetix.Game.GameRoot(new GameModeFactory((GameRoot g) => new CreativeGameModeManager(g, mapSize.MapGenerator, null)), new NetManagerFactory((GameRoot g) => new SPManager(g)));
		}
	}
}
