/*
 * Builds the single-player setup panel for bounty mode: drop lists for difficulty and map size
 * bound to the rules' lists, and a ship box that cycles through the rules' starter ships or loads
 * a custom ship from the ship library. RefreshShipInfo recomputes the chosen ship's cost and
 * legality, reloads its image and description, and signals that CanStartNewGame may have changed;
 * it runs on activation, on each difficulty change and on each ship change. CreateGame reads the
 * current choices, saves their indexes into Settings as the next defaults, and builds a GameRoot
 * with a bounty mode manager and a single-player net manager.
 */
#nullable enable
using System;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Gui;
using Garvetix.Localization;
using Garvetix.Ships;
using Halfling;
using Halfling.Application;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Components.DataBinding;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Dialogs;
using Halfling.IO;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Modes.Bounty
{
  [SPGameModeConfig("BountyMode", name: "BountyModeConfig/Name", SortOrder = -2)]
  class BountySPModeConfigGui : SPModeConfigGui
  {
    readonly DropList _difficulty;
    readonly DataBinder<SelectableButton, DifficultyLevelRules> _difficultyBinding;
    readonly DropList _mapSize;
    readonly DataBinder<SelectableButton, MapSize> _mapSizeBinding;
    /// <summary>
    /// Index into Rules.StarterShips; set to -1 while a custom ship is selected.
    /// </summary>
    int _shipIndex;
    /// <summary>
    /// When non-null, this ship takes precedence over _shipIndex everywhere it is read.
    /// </summary>
    LazyShipFile? _customShip;
    /// <summary>
    /// Cost and legality are cached by RefreshShipInfo and read by CanStartNewGame.
    /// </summary>
    int _shipCost;
    bool _shipLegal;
    readonly Image _shipImage;
    readonly Label _shipDescription;

    public BountyModeRules Rules => GameApp.Rules.BountyMode;

    public override bool CanStartNewGame
    {
      get
      {
        if (!_shipLegal) return false;
        var difficulty = _difficultyBinding.GetDataForWidget(_difficulty.ListBox.SelectedWidget);
        // For example a ship costing 800 with 1000 starting money may start, while one costing
        // 1200 may not.
        return _shipCost <= difficulty.StartingMoney;
      }
    }

    public BountySPModeConfigGui()
    {
      Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
      Children.BorderPadding = new( 10 );
      Children.WidgetPadding = new( 10, 10 );

      AddChild( new Label
      {
        TextProvider = Strings.KeyString( "BountyModeConfig/Description" ),
        TextRenderer =
        {
          XmlFormatting = true,
        },
        AutoSize =
        {
          AutoHeightMode = AutoSizeMode.ShrinkOrGrow,
        },
      } );

      AddChild( new MenuSeparator() );

      _difficulty = new DropList();
      _difficultyBinding = _difficulty.ListBox.Children
        .BindToData( Rules.DifficultyLevels,
          dlr => new ListItem
          {
            TextProvider = dlr.NameKey,
            ToolTips =
            {
              TextProvider = dlr.TipKey,
            }
          } );
      // Clamping keeps a saved default index inside the list, e.g. a saved 5 with three
      // difficulties selects index 2.
      _difficulty.ListBox.Children[ Mathx.Clamp( Settings.DefaultBountyModeDifficulty, 0, _difficulty.ListBox.Children.Count - 1 ) ].IsSelected = true;
      WrapInLabeledBox( _difficulty, this, Strings.KeyString( "BountyModeConfig/Difficulty" ), 45 );
      // The difficulty sets the starting money, so remaining money and affordability must be
      // recomputed.
      _difficulty.ListBox.SelectionManager.WidgetSelected += ( _, _ ) => RefreshShipInfo();

      _mapSize = new DropList();
      _mapSizeBinding = _mapSize.ListBox.Children
        .BindToData( Rules.MapSizes,
          mapSize => new ListItem
          {
            TextProvider = mapSize.NameKey,
            ToolTips =
            {
              TextProvider = mapSize.TipKey,
            }
          } );
      _mapSize.ListBox.Children[ Mathx.Clamp( Settings.DefaultBountyModeMapSize, 0, _mapSize.ListBox.Children.Count - 1 ) ].IsSelected = true;
      WrapInLabeledBox( _mapSize, this, Strings.KeyString( "BountyModeConfig/MapSize" ), 45 );

      var shipBox = new LayoutBox
      {
        NineSlice =
        {
          Flags = NineSliceFlags.None,
        },
        Height = 235,
      };
      AddChild( shipBox );

      _shipImage = new Image
      {
        PercentileRect = new( 0, 0, 50, 100 ),
        Sprite =
        {
          ScaleMode = SpriteScaleMode.None,
        },
      };
      // Leaves room at the bottom of the box for the 28-pixel-high arrow buttons.
      _shipImage.Bottom -= 28;
      shipBox.AddChild( _shipImage );

      _shipDescription = new Label
      {
        PercentileRect = new( 50, 0, 50, 100 ),
        TextRenderer =
        {
          HAlignment = Halfling.Graphics.Text.HAlignment.Left,
          VAlignment = Halfling.Graphics.Text.VAlignment.Top,
          XmlFormatting = true,
          Padding = new( 0, 10, 0, 0 ),
        },
      };
      shipBox.AddChild( _shipDescription );

      // Both arrows anchor at the bottom edge at a quarter of the width, which is the centre of
      // the image's left half; offsets -50 and 2 place them either side of that line.
      var prevRect = new ImageButton( ScrollBar.DefaultHorizontal.DecrementButton.ImageSprite )
      {
        AnchorRect = new(0.25f, 1, 0, 0),
        Rect = new(-50, -28, 48, 28),
      };
      shipBox.AddChild( prevRect );
      prevRect.Clicked += ( _, _ ) =>
      {
        _customShip = null;
        // Wraps to the last ship from 0, and also from -1 when a custom ship was selected.
        if (_shipIndex <= 0) _shipIndex = Rules.StarterShips.Length - 1;
        else _shipIndex--;
        RefreshShipInfo();
      };

      var nextRect = new ImageButton( ScrollBar.DefaultHorizontal.IncrementButton.ImageSprite )
      {
        AnchorRect = new(0.25f, 1, 0, 0),
        Rect = new(2, -28, 48, 28),
      };
      shipBox.AddChild( nextRect );
      nextRect.Clicked += ( _, _ ) =>
      {
        _customShip = null;
        // From -1 (custom ship) this steps to 0; from the last ship it wraps to 0.
        if (_shipIndex < Rules.StarterShips.Length-1) _shipIndex++;
        else _shipIndex = 0;
        RefreshShipInfo();
      };

      var shipMenu = new MenuCategory( WidgetRules.Instance.HamburgerButton )
      {
        AnchorRect = Halfling.Gui.AnchorPresets.TopRight,
        Rect = new( -28, 10, 28, 28 ),
        MenuBoxRectController =
        {
          SourceCorner = Corner.TopRight,
          TargetCorner = Corner.TopLeft,
        },
      };
      shipBox.AddChild( shipMenu );

      shipMenu.AddItem( Strings.KeyString( "BountyModeConfig/LoadShip" ), null, onClick: async ( _, _ ) =>
      {
        var difficulty = _difficultyBinding.GetDataForWidget(_difficulty.ListBox.SelectedWidget);
        // The difficulty's starting money is passed as maxCost; a null result leaves the current
        // ship unchanged.
        if (await ShipLibraryDialog.Show( ShipDialogMode.Buy, maxCost: difficulty.StartingMoney ) is {} filepath)
        {
          _customShip = new( new AbsolutePath( filepath ) );
          // Setting -1 means CreateGame saves -1 as the default, which the clamp at construction
          // turns into 0 next time.
          _shipIndex = -1;
          RefreshShipInfo();
        }
      } );

      _shipIndex = Mathx.Clamp( Settings.DefaultBountyModeStarterShip, 0, Rules.StarterShips.Length - 1 );
      // The ship texture is loaded whenever rendering starts and disposed when it stops, so it is
      // held only while the panel is active.
      RenderingActivated += ( _, _ ) => RefreshShipInfo();
      RenderingDeactivated += ( _, _ ) =>
      {
        _shipImage.Sprite.Texture?.Dispose();
        _shipImage.Sprite.Texture = null;
      };
    }

    public override GameRoot CreateGame()
    {
      var mapSizeStruct = _mapSizeBinding.GetDataForWidget( _mapSize.ListBox.SelectedWidget );
      Settings.DefaultBountyModeMapSize = _mapSize.ListBox.Children.IndexOf( _mapSize.ListBox.SelectedWidget );

      var difficultyStruct = _difficultyBinding.GetDataForWidget( _difficulty.ListBox.SelectedWidget );
      Settings.DefaultBountyModeDifficulty = _difficulty.ListBox.Children.IndexOf( _difficulty.ListBox.SelectedWidget );

      // With a custom ship, _shipIndex is -1 but is never used as an index.
      var starterShip = _customShip ?? Rules.StarterShips[ _shipIndex ].Ship;
      Settings.DefaultBountyModeStarterShip = _shipIndex;

      return new(
        new GameModeFactory( g => new BountyGameModeManager( g, mapSizeStruct.MapGenerator, difficultyStruct, starterShip ) ),
        new NetManagerFactory( g => new SPManager( g ) ) );
    }

    private void RefreshShipInfo()
    {
      var starterShip = _customShip ?? Rules.StarterShips[ _shipIndex ].Ship;

      // The previous texture is disposed before the new one replaces it.
      _shipImage.Sprite.Texture?.Dispose();
      _shipImage.Sprite.CopySpriteFrom( Halfling.App.Graphics.Textures.Load( starterShip.Filepath ) );
      Halfling.App.Clock.ResetThisFrameElapsedTime();

      var difficultyBounty = _difficultyBinding.GetDataForWidget( _difficulty.ListBox.SelectedWidget );

      // The blueprints are loaded only to read total cost and validity, then disposed at the end
      // of the block.
      using (var loadedShip = starterShip.LoadShipBlueprints())
      {
        _shipCost = loadedShip.TotalBlueprintCost;
        _shipLegal = loadedShip.UpdateBlueprintValidity();
      }

      var shipName = StringTools.EscapeForXml( Ship.GetNameFromFilename( starterShip.Filepath ) );
      // Can be negative, e.g. 1000 starting money and a 1200 ship shows -200; CanStartNewGame then
      // returns false.
      var startMoney = difficultyBounty.StartingMoney - _shipCost;
      // Starter ships have a localized description from the rules; custom ships use a format
      // without one.
      if (_customShip == null) {
        var description = Rules.StarterShips[_shipIndex].DescriptionKey.Text;
        _shipDescription.Text = Strings.FormatText( "BountyModeConfig/ShipInfoFmt", shipName, description, startMoney.ToXmlMoneyString() );
      }
      else {
        _shipDescription.Text = Strings.FormatText( "BountyModeConfig/CustomShipInfoFmt", shipName, startMoney.ToXmlMoneyString() );
      }

      // Raised before the illegal-ship dialog so the start button state already reflects
      // _shipLegal.
      InvokeCanStartNewGameRefreshed();

      // Shown on every refresh while the ship is illegal, including on activation and difficulty
      // changes.
      if (!_shipLegal) OneButtonDialog.Show( Strings.GetText( "BountyModeConfig/IllegalShip" ) );
    }
  }
}
