/*
 * Builds the setup panel for bounty mode: difficulty and map size drop lists filled from the
 * rules, plus a ship picker with a preview image and description. The ship comes either from
 * cycling through the starter ships or from a file picked in the ship library dialog.
 * RefreshShipInfo ties these together: it runs when rendering starts, when the difficulty changes
 * and when the ship changes. It recomputes _shipCost, which CanStartNewGame checks against the
 * chosen difficulty's starting money. CreateGame reads the current choices, saves them to Settings
 * as the next defaults and builds a single-player GameRoot.
 */
using System;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Gui;
using Garvetix.Ships;
using Halfling;
using static Halfling.App;
using Halfling.Gui;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.Text;

namespace Garvetix.Modes.Bounty
{
	[GameModeConfig("BountyMode", "BountyModeConfig/Name", SortOrder = -2)]
	class BountyModeConfigGui : GameModeConfigGui
	{
		private readonly DropList _difficulty;
		private readonly Halfling.Gui.Components.DataBinding.DataBinder<SelectableButton, DifficultyLevelRules> _difficultyBinding;
		private readonly DropList _mapSize;
		private readonly Halfling.Gui.Components.DataBinding.DataBinder<SelectableButton, MapSize> _mapSizeBinding;

		/// <summary>
		/// Index into Rules.StarterShips, or -1 while a custom ship is loaded; whenever _customShip
		/// is non-null it wins over this index.
		/// </summary>
		private int _shipIndex;
		private LazyShipFile _customShip;
		/// <summary>
		/// Total blueprint cost of the shown ship, set only by RefreshShipInfo.
		/// </summary>
		private int _shipCost;
		private readonly Image _shipImage;
		private readonly Label _shipDescription;

		public BountyModeRules Rules =>
			GameApp.Rules.BountyMode;

		public override bool CanStartNewGame
		{
			get
			{
				var difficulty = _difficultyBinding.GetDataForWidget(_difficulty.ListBox.SelectedWidget);
				// Example: a ship costing 1200 with 1000 starting money gives false, so the game
				// cannot start.
				return _shipCost <= difficulty.StartingMoney;
			}
		}

		public BountyModeConfigGui()
		{
			Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
			Children.BorderPadding = new Borders(10f);
			Children.WidgetPadding = new Halfling.Geometry.Vector2D(10f, 10f);

			var infoLabel = new Label();
			infoLabel.TextProvider = Localization.Strings.KeyString("BountyModeConfig/Description");
			infoLabel.TextRenderer.XmlFormatting = true;
			infoLabel.AutoSize.AutoHeightMode = AutoSizeMode.GrowAndShrink;
			AddChild(infoLabel);

			AddChild(new MenuSeparator());

			_difficulty = new DropList();
			_difficultyBinding = _difficulty.ListBox.Children.BindToData(Rules.DifficultyLevels, dlr =>
				new ListItem
				{
					TextProvider = dlr.NameKey,
					ToolTips =
					{
						TextProvider = dlr.TipKey
					}
				});
			// Clamping keeps a saved index that is out of range, such as one stored when the rules
			// had more levels, pointing at an existing item.
			_difficulty.ListBox.Children[Halfling.Mathx.Clamp(Settings.DefaultBountyModeDifficulty, 0, _difficulty.ListBox.Children.Count-1)].IsSelected = true;
			WrapInLabeledBox(_difficulty, this, Localization.Strings.KeyString("BountyModeConfig/Difficulty"), 45f);
			// The difficulty sets the starting money, so the money left and the start permission
			// must be recomputed. Map size has no such handler because it does not affect cost.
			_difficulty.ListBox.SelectionManager.WidgetSelected += (a, b) => RefreshShipInfo();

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
			_mapSize.ListBox.Children[Halfling.Mathx.Clamp(Settings.DefaultBountyModeMapSize, 0, _mapSize.ListBox.Children.Count-1)].IsSelected = true;
			WrapInLabeledBox(_mapSize, this, Localization.Strings.KeyString("BountyModeConfig/MapSize"), 45f);

			var shipSpinner = new LayoutBox();
			shipSpinner.NineSlice.Flags = NineSliceFlags.Zero;
			shipSpinner.Height = 235f;
			AddChild(shipSpinner);

			_shipImage = new Image();
			_shipImage.PercentileRect = new Halfling.Geometry.Rect(0f, 0f, 50f, 100f);
			_shipImage.Bottom -= 28f;
			_shipImage.Sprite.ScaleMode = SpriteScaleMode.Stretch;
			shipSpinner.AddChild(_shipImage);

			_shipDescription = new Label();
			_shipDescription.PercentileRect = new Halfling.Geometry.Rect(50f, 0f, 50f, 100f);
			_shipDescription.TextRenderer.HAlignment = Halfling.Graphics.Text.HAlignment.Left;
			_shipDescription.TextRenderer.VAlignment = Halfling.Graphics.Text.VAlignment.Top;
			_shipDescription.TextRenderer.XmlFormatting = true;
			_shipDescription.TextRenderer.Padding = new Borders(0f, 10f, 0f, 0f);
			shipSpinner.AddChild(_shipDescription);

			var leftButton = new ImageButton(ScrollBar.DefaultHorizontal.DecrementButton.ImageSprite);
			leftButton.AnchorRect = new Halfling.Geometry.Rect(0.25f, 1, 0, 0);
			leftButton.Rect = new Halfling.Geometry.Rect(-50f, -28f, 48f, 28f);
			shipSpinner.AddChild(leftButton);
			leftButton.Clicked += (a, b) =>
			{
				// Clearing the custom ship makes RefreshShipInfo use the index again.
				_customShip = null;

				// Wraps to the last starter ship from 0, and also from -1 after a custom ship.
				if (_shipIndex <= 0)
					_shipIndex = Rules.StarterShips.Length - 1;
				else
					_shipIndex -= 1;

				RefreshShipInfo();
			};

			var rightButton = new ImageButton(ScrollBar.DefaultHorizontal.IncrementButton.ImageSprite);
			rightButton.AnchorRect = new Halfling.Geometry.Rect(0.25f, 1, 0, 0);
			rightButton.Rect = new Halfling.Geometry.Rect(2f, -28f, 48f, 28f);
			shipSpinner.AddChild(rightButton);
			rightButton.Clicked += (a, b) =>
			{
				_customShip = null;

				// Wraps from the last ship to 0, and moves from -1 to 0 after a custom ship.
				if (_shipIndex < Rules.StarterShips.Length - 1)
					_shipIndex += 1;
				else
					_shipIndex = 0;

				RefreshShipInfo();
			};

			var hamburgerButton = new MenuCategory(WidgetRules.Instance.HamburgerButton);
			hamburgerButton.AnchorRect = AnchorPresets.TopRight;
			hamburgerButton.Rect = new Halfling.Geometry.Rect(-28f, 10f, 28f, 28f);
			hamburgerButton.MenuBoxRectController.SourceCorner = Corner.TR;
			hamburgerButton.MenuBoxRectController.TargetCorner = Corner.BR;
			shipSpinner.AddChild(hamburgerButton);

			// "Load Ship..."
			hamburgerButton.AddItem(Localization.Strings.KeyString("BountyModeConfig/LoadShip"), null, async (a, b) =>
			{
				var difficulty = _difficultyBinding.GetDataForWidget(_difficulty.ListBox.SelectedWidget);
				// The dialog opens in buy mode with the current difficulty's money as the budget.
				// A null result leaves the selection unchanged.
				var load = await ShipLibraryDialog.Show(ShipDialogMode.Buy, null, difficulty.StartingMoney);
				if (load != null)
				{
					_customShip = new Garvetix.Ships.LazyShipFile(new Halfling.IO.AbsolutePath(load));
					// -1 marks that no starter ship is selected. CreateGame stores it in Settings,
					// and the clamp in the constructor turns it back into 0 next time.
					_shipIndex = -1;
					RefreshShipInfo();
				}
			});

			// No refresh runs here; the preview loads when rendering is activated.
			_shipIndex = Halfling.Mathx.Clamp(Settings.DefaultBountyModeStarterShip, 0, Rules.StarterShips.Length - 1);

			RenderingActivated += (a, b) => RefreshShipInfo();

			// Frees the preview texture while the panel is not rendered. RefreshShipInfo loads it
			// again on activation.
			RenderingDeactivated += (a, b) =>
			{
				_shipImage.Sprite.Texture?.Dispose();
				_shipImage.Sprite.Texture = null;
			};
		}

		public override GameRoot CreateGame()
		{
			var mapSize = _mapSizeBinding.GetDataForWidget(_mapSize.ListBox.SelectedWidget);
			// The selected index is saved so the constructor preselects it next time.
			Settings.DefaultBountyModeMapSize = _mapSize.ListBox.Children.IndexOf(_mapSize.ListBox.SelectedWidget);

			var difficulty = _difficultyBinding.GetDataForWidget(_difficulty.ListBox.SelectedWidget);
			Settings.DefaultBountyModeDifficulty = _difficulty.ListBox.Children.IndexOf(_difficulty.ListBox.SelectedWidget);

			var starterShip = _customShip ?? Rules.StarterShips[_shipIndex].Ship;

			Settings.DefaultBountyModeStarterShip = _shipIndex;
			
			// The lambdas capture mapSize, difficulty and starterShip as they are at this moment,
			// so later changes in the panel do not affect the created game.
			return new GameRoot(new GameModeFactory(g => new BountyGameModeManager(g, mapSize.MapGenerator, difficulty, starterShip)), g => new SPManager(g));
		}

		private void RefreshShipInfo()
		{
			var shipFile = _customShip ?? Rules.StarterShips[_shipIndex].Ship;

			// The previous preview texture is disposed before a new one is loaded, so repeated
			// refreshes do not keep old textures.
			_shipImage.Sprite.Texture?.Dispose();
			_shipImage.Sprite.CopySpriteFrom(Halfling.App.Graphics.Textures.Load((string)shipFile.Filepath, compression: Halfling.Graphics.Compression.None,
				autoApplyDefaultScale: false));

			Clock.ResetThisFrameElapsedTime();

			var difficulty = _difficultyBinding.GetDataForWidget(_difficulty.ListBox.SelectedWidget);
			

			// Blueprints are loaded only to read their cost and are disposed right away.
			using (var ship = shipFile.LoadShipBlueprints())
				_shipCost = ship.TotalBlueprintCost;

			var shipName = Ship.GetNameFromFilename((string)shipFile.Filepath);
			// Can be negative. For example, 1000 money and a cost of 1200 give -200, which is
			// shown as is.
			var moneyLeft = difficulty.StartingMoney - _shipCost;
			// Only starter ships have a description key; custom ships use a format without one.
			if (_customShip == null)
				_shipDescription.Text = Localization.Strings.FormatText("BountyModeConfig/ShipInfoFmt", shipName,
					Rules.StarterShips[_shipIndex].DescriptionKey, moneyLeft.ToXmlMoneyString());
			else
				_shipDescription.Text = Localization.Strings.FormatText("BountyModeConfig/CustomShipInfoFmt", shipName,
					moneyLeft.ToXmlMoneyString());

			// Tells listeners that CanStartNewGame may have a new value.
			InvokeCanStartNewGameRefreshed();
		}
	}
}
