/*
 * Builds the single-player bounty-mode setup panel. It binds difficulty and map-size drop lists to
 * the rule data and adds a starter-ship picker that cycles through the rules' starter ships or
 * takes a custom ship file from the ship library dialog. RefreshShipInfo loads the selected ship's
 * image, cost and description, and shows the money left. CanStartNewGame compares that cost with
 * the difficulty's starting money. CreateGame saves the selections as the next defaults and builds
 * the game root.
 */
namespace Garvetix.Modes.SinglePlayer.Bounty {
	using System;
	using Game;
	using Game.Multiplayer;
	using Halfling.Geometry;
	using Gui;
	using Halfling.Gui;
	using Halfling.Gui.Components.DataBinding;
	using Halfling.Gui.Components.Text;
	using Halfling;
	using Halfling.Graphics;
	using Halfling.Graphics.Text;
	using Halfling.IO;
	using Localization;
	using Ships;
	using Path = Halfling.IO.Path;

	/// <summary>
	/// SortOrder -2 places this mode ahead of modes with a higher SortOrder in the mode list.
	/// </summary>
	[SPGameModeConfig("BountyMode", "BountyModeConfig/Name", SortOrder = -2)]
	internal class BountyModeConfigGui : SPGameModeConfigGui {
		private readonly DropList              _difficulty;
		private readonly DataBinder<SelectableButton, DifficultyLevelRules> _difficultyBinding;
		private readonly DropList              _mapSize;
		private readonly DataBinder<SelectableButton, MapSize> _mapSizeBinding;
		/// <summary>
		/// Index into Rules.StarterShips. It is -1 while a custom ship is loaded.
		/// </summary>
		private int _shipIndex;
		private LazyShipFile _customShip;
		/// <summary>
		/// Set only by RefreshShipInfo, so it stays 0 until the first refresh.
		/// </summary>
		private int _shipCost;
		private readonly Image                 _shipImage;
		private readonly Label _shipDescription;

		public BountyModeRules Rules => GameApp.Rules.BountyMode;

		public override bool CanStartNewGame {
			get {
				DifficultyLevelRules d = _difficultyBinding.GetDataForWidget(_difficulty.ListBox.SelectedWidget);
				// For example, starting money 1000 with a ship costing 1200 gives false.
				return _shipCost <= d.StartingMoney;
			}
		}

		public BountyModeConfigGui() {
			Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
			Children.BorderPadding   = new Borders(10);
			Children.WidgetPadding   = new Vector2D(10, 10);
			
			AddChild(new Label {TextProvider = Strings.KeyString("BountyModeConfig/Description"), TextRenderer = {XmlFormatting = true}, AutoSize = {AutoHeightMode = AutoSizeMode.FillParent}});
			AddChild(new MenuSeparator());

			_difficulty = new DropList();
			_difficultyBinding = _difficulty.ListBox.Children.BindToData(Rules.DifficultyLevels,
				 dlr => new ListItem { TextProvider = dlr.NameKey, ToolTips = {TextProvider = dlr.TipKey} });
			// A stale saved index is clamped to the valid range, so 7 with three levels selects
			// the last item.
			_difficulty.ListBox.Children[Mathx.Clamp(Settings.DefaultBountyModeDifficulty, 0, _difficulty.ListBox.Children.Count - 1)].IsSelected = true;
			WrapInLabeledBox(_difficulty, this, Strings.KeyString("BountyModeConfig/Difficulty"), 45);
			// Only difficulty triggers a refresh, because the money left depends on the
			// difficulty's starting money and not on map size.
			_difficulty.ListBox.SelectionManager.WidgetSelected += (a, b) => RefreshShipInfo();
			
			_mapSize = new DropList();
			_mapSizeBinding = _mapSize.ListBox.Children.BindToData(Rules.MapSizes, 
				mapSize => new ListItem {TextProvider = mapSize.NameKey, ToolTips = {TextProvider = mapSize.TipKey}});
			_mapSize.ListBox.Children[Mathx.Clamp(Settings.DefaultBountyModeMapSize, 0, _mapSize.ListBox.Children.Count - 1)].IsSelected = true;
			WrapInLabeledBox(_mapSize, this, Strings.KeyString("BountyModeConfig/MapSize"), 45);

			var shipBox = new LayoutBox { Height = 235, NineSlice = { Flags = NineSliceFlags.None } };
			AddChild(shipBox);
			
			_shipImage = new Image {PercentileRect = new Rect(0f, 0f, 50f, 100f)};
			// Frees a 28-pixel strip at the bottom for the arrow buttons. They are anchored at 25%
			// width, which centres them under the image half.
			_shipImage.Bottom -= 28;
			_shipImage.Sprite.ScaleMode = SpriteScaleMode.FitProportionally;
			shipBox.AddChild(_shipImage);
			_shipDescription = new Label {PercentileRect = new Rect(50, 0, 50, 100), TextRenderer = {HAlignment = HAlignment.Left, VAlignment = VAlignment.Top, XmlFormatting = true, Padding = new Borders(0, 10, 0, 0)}};
			shipBox.AddChild(_shipDescription);

			var shipL = new ImageButton(ScrollBar.DefaultHorizontal.DecrementButton.ImageSprite) {AnchorRect = new Rect(0.25f, 1f, 0, 0), Rect = new Rect(-50, -28f, 48, 28)};
			shipBox.AddChild(shipL);
			shipL.Clicked += (a, b) => {
				_customShip = null;
				// Wraps from 0 to the last ship. A custom ship's -1 also lands on the last ship.
				if (_shipIndex <= 0) {
					_shipIndex = Rules.StarterShips.Length - 1;
				} else {
					--_shipIndex;
				}
				RefreshShipInfo();
			};
			var shipR = new ImageButton(ScrollBar.DefaultHorizontal.IncrementButton.ImageSprite) {AnchorRect = new Rect(0.25f, 1f, 0, 0), Rect = new Rect(2, -28f, 48, 28)};
			shipBox.AddChild(shipR);
			shipR.Clicked += (a, b) => {
				_customShip = null;
				// From -1 (custom ship) this steps to 0. From the last ship it wraps to 0.
				if (_shipIndex < Rules.StarterShips.Length - 1) {
					++_shipIndex;
				} else {
					_shipIndex = 0;
				}
				RefreshShipInfo();
			};
			var hamburger = new MenuCategory(Gui.WidgetRules.Instance.HamburgerButton) { AnchorRect = AnchorPresets.TopRight, Rect = new Rect(-28, 10, 28, 28), MenuBoxRectController = { SourceCorner = Corner.TopRight, TargetCorner = Corner.TopLeft } };
			shipBox.AddChild(hamburger);
			hamburger.AddItem(Strings.KeyString("BountyModeConfig/LoadShip"), null, async (a, b) => {
				DifficultyLevelRules d = _difficultyBinding.GetDataForWidget(_difficulty.ListBox.SelectedWidget);
				// The dialog is limited to the difficulty's starting money. Any result that is not
				// a string leaves the current selection as it was.
				if (await ShipLibraryDialog.Show(ShipDialogMode.Buy, null, d.StartingMoney) is string shipFile) {
					_customShip = new LazyShipFile(new AbsolutePath(shipFile));
					_shipIndex  = -1;
					RefreshShipInfo();
				}
			});

			// A saved -1 from an earlier custom ship is clamped back to 0 here.
			_shipIndex = Mathx.Clamp(Settings.DefaultBountyModeStarterShip, 0, Rules.StarterShips.Length - 1);
			// The texture is reloaded each time rendering starts and released when it stops, so
			// none is held while the panel is hidden.
			RenderingActivated += (a, b) => RefreshShipInfo();
			RenderingDeactivated += (a, b) => {
				_shipImage.Sprite.Texture?.Dispose();
				_shipImage.Sprite.Texture = null;
			};
		}
		public override GameRoot CreateGame() {
			MapSize mapSize = _mapSizeBinding.GetDataForWidget(_mapSize.ListBox.SelectedWidget);
			// Stores the selected positions, which the constructor reads and clamps next time.
			Settings.DefaultBountyModeMapSize = _mapSize.ListBox.Children.IndexOf(_mapSize.ListBox.SelectedWidget);
			DifficultyLevelRules d = _difficultyBinding.GetDataForWidget(_difficulty.ListBox.SelectedWidget);
			Settings.DefaultBountyModeDifficulty = _difficulty.ListBox.Children.IndexOf(_difficulty.ListBox.SelectedWidget);
			// A custom ship takes precedence, so the -1 index is never used to index StarterShips.
			LazyShipFile starterShip = _customShip ?? Rules.StarterShips[_shipIndex].Ship;
			// Saves -1 when a custom ship was used.
			Settings.DefaultBountyModeStarterShip = _shipIndex;
			
			return new GameRoot(new GameModeFactory(g => new BountyGameModeManager(g, mapSize.MapGenerator, d, starterShip)), new NetManagerFactory(g => new SPManager(g)));
		}

		private void RefreshShipInfo() {
			LazyShipFile shipFile = _customShip ?? Rules.StarterShips[_shipIndex].Ship;
			
			//Load the image
			_shipImage.Sprite.Texture?.Dispose();
            _shipImage.Sprite.CopySpriteFrom(Halfling.App.Graphics.Textures.Load((string)(Path)shipFile.Filepath, null, null, null, null, Compression.None, null, null, null, null, false));
            // Keeps the time spent on this synchronous texture load out of the current frame's
            // elapsed time.
            Halfling.App.Clock.ResetThisFrameElapsedTime();
            
            //Set the description text
            DifficultyLevelRules dlr = _difficultyBinding.GetDataForWidget(_difficulty.ListBox.SelectedWidget);
            // The blueprints are loaded only to read their total cost and are disposed right
            // after.
            using (var ship = shipFile.LoadShipBlueprints()) {
	            _shipCost = ship.TotalBlueprintCost;
            }
            string shipName = Ships.Ship.GetNameFromFilename((string)(Path)shipFile.Filepath).EscapeForXml();
            // This can be negative: 1000 starting money minus a 1200 cost shows -200.
            var money       = (dlr.StartingMoney - _shipCost).ToXmlMoneyString();
            // Starter ships include their description key, while a custom ship uses a format with
            // only the name and the money.
            if (_customShip == null)
	            _shipDescription.Text = Strings.FormatText("BountyModeConfig/ShipInfoFmt", shipName, Rules.StarterShips[_shipIndex].DescriptionKey, money);
            else
	            _shipDescription.Text = Strings.FormatText("BountyModeConfig/CustomShipInfoFmt", shipName, money);
            
            //Invoke the event that will disable the "Start Game" button if the player has overspent
            InvokeCanStartNewGameRefreshed();
		}
	}
}
