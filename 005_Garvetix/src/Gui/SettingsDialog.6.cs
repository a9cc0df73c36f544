/*
 * Three settings pages nested in SettingsDialog are built here: multiplayer options,
 * friendly/enemy/neutral colors, and applying edited control bindings. The multiplayer and color
 * groups copy current Settings values into private fields when they are constructed.
 * CreateSettingsGui builds widgets that start from those fields, and its event handlers write user
 * edits back into them, so Settings is untouched while the dialog is open.
 * ColorSettings.ApplySettings then copies its fields into Settings. In the color page, the color
 * list, the color picker and the preset drop list stay in step through the local UpdateColorsBox
 * and a flag that mutes the picker's change handler during programmatic updates. ControlBindings
 * applies every stored input state and raises one notification if any of them changed.
 */
using System;
using System.Collections.Generic;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Input;
using Garvetix.Localization;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Components;
using Halfling.Gui.Components.DataBinding;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Dialogs;
using Halfling.Gui.Components.Graphics;

namespace Garvetix.Gui
{
  internal partial class SettingsDialog : DialogBase
  {
    private partial class MultiplayerSettings : SettingsGroup
    {
      /// <summary>
      /// These fields are snapshots taken when the group is created. The widgets below read their
      /// initial state from them and write edits only to them, never to Settings directly.
      /// </summary>
      private MPShipColorMode _shipColorMode = Settings.MPShipColorMode;
      private MPBlipColorMode _blipColorMode = Settings.MPBlipColorMode;
      private bool _showDamagePoints = Settings.MPShowDamagePoints;
      private bool _allowP2P = Settings.AllowP2PConnections;

      /// <summary>
      /// The order of this list is the order of the drop list entries. Original is offered for
      /// ships only.
      /// </summary>
      private static readonly List<MPShipColorMode> SELECTABLE_SHIP_COLOR_MODES = new List<MPShipColorMode>
      {
        MPShipColorMode.RandomPerPlayer,
        MPShipColorMode.RandomPerTeam,
        MPShipColorMode.FriendAndFoe,
        MPShipColorMode.Original
      };

      /// <summary>
      /// This list has no Original entry, so a stored blip mode outside these three falls back to
      /// RandomPerPlayer when the drop list is first selected below.
      /// </summary>
      private static readonly List<MPBlipColorMode> SELECTABLE_BLIP_COLOR_MODES = new List<MPBlipColorMode>
      {
          MPBlipColorMode.RandomPerPlayer,
          MPBlipColorMode.RandomPerTeam,
          MPBlipColorMode.FriendAndFoe,
      };

      public override void CreateSettingsGui(ScrollBox page)
      {
        // The first category box holds the two color drop lists and the damage checkbox. Network
        // options go into a second box created further down.
        var mpColsPanel = SettingsDialog.CreateCategoryBox(page, Strings.KeyString("Settings/Multiplayer/InfoLbl"));

        //ShipColorMode
        {
          var shipColorMode = new DropList();
          shipColorMode.ToolTips.TextProvider = Strings.KeyString("Settings/Multiplayer/ShipColorModeTip");
          // BindToData builds one ListItem per enum value through this factory and keeps the
          // mapping between values and widgets. The selection and read-back calls below depend on
          // that mapping. The ifs are independent, but the modes are distinct, so at most one of
          // them matches.
          var _shipColorModeBinding = shipColorMode.ListBox.Children.BindToData(SELECTABLE_SHIP_COLOR_MODES, mode =>
          {
            var result = new ListItem();

            if (mode == MPShipColorMode.RandomPerPlayer)
            {
              result.TextProvider = Strings.KeyString("Settings/Multiplayer/RandomPerPlayer");
              result.ToolTips.TextProvider = Strings.KeyString("Settings/Multiplayer/RandomPerPlayerTip");
            }
            if (mode == MPShipColorMode.RandomPerTeam)
            {
              result.TextProvider = Strings.KeyString("Settings/Multiplayer/RandomPerTeam");
              result.ToolTips.TextProvider = Strings.KeyString("Settings/Multiplayer/RandomPerTeamTip");
            }
            if (mode == MPShipColorMode.FriendAndFoe)
            {
              result.TextProvider = Strings.KeyString("Settings/Multiplayer/FriendAndFoe");
              result.ToolTips.TextProvider = Strings.KeyString("Settings/Multiplayer/FriendAndFoeTip");
            }
            if (mode == MPShipColorMode.Original)
            {
              result.TextProvider = Strings.KeyString("Settings/Multiplayer/Original");
              result.ToolTips.TextProvider = Strings.KeyString("Settings/Multiplayer/OriginalTip");
            }

            return result;
          }, null);
          // If the stored mode has no widget in the selectable list, RandomPerPlayer is shown
          // instead. The field keeps its stored value until the user actually picks an entry.
          shipColorMode.SelectedWidget = _shipColorModeBinding.HasWidgetForData(_shipColorMode)
                                            ? _shipColorModeBinding.GetWidgetForData(_shipColorMode)
                                            : _shipColorModeBinding.GetWidgetForData(MPShipColorMode.RandomPerPlayer);
          mpColsPanel.AddChild(UITools.WrapInLabeledBox(shipColorMode, Strings.KeyString("Settings/Multiplayer/ShipColorMode"), 40, 32));
          // The handler is attached after the initial selection, so that assignment cannot reach
          // it. Later picks map the selected widget back to its enum value.
          shipColorMode.ListBox.SelectionManager.WidgetSelected += (a, b) => _shipColorMode = _shipColorModeBinding.GetDataForWidget(shipColorMode.SelectedWidget);
        }

        //BlipColorMode
        {
          var blipColorMode = new DropList();
          blipColorMode.ToolTips.TextProvider = Strings.KeyString("Settings/Multiplayer/BlipColorModeTip");
          var _blipColorModeBinding = blipColorMode.ListBox.Children.BindToData(SELECTABLE_BLIP_COLOR_MODES, mode =>
          {
            var result = new ListItem();

            if (mode == MPBlipColorMode.RandomPerPlayer)
            {
              result.TextProvider = Strings.KeyString("Settings/Multiplayer/RandomPerPlayer");
              result.ToolTips.TextProvider = Strings.KeyString("Settings/Multiplayer/RandomPerPlayerTip");
            }
            if (mode == MPBlipColorMode.RandomPerTeam)
            {
              result.TextProvider = Strings.KeyString("Settings/Multiplayer/RandomPerTeam");
              result.ToolTips.TextProvider = Strings.KeyString("Settings/Multiplayer/RandomPerTeamTip");
            }
            if (mode == MPBlipColorMode.FriendAndFoe)
            {
              result.TextProvider = Strings.KeyString("Settings/Multiplayer/FriendAndFoe");
              result.ToolTips.TextProvider = Strings.KeyString("Settings/Multiplayer/FriendAndFoeTip");
            }

            return result;
          }, null);
          // This is the same fallback as for ships: a stored blip mode that is missing from
          // SELECTABLE_BLIP_COLOR_MODES shows RandomPerPlayer.
          blipColorMode.SelectedWidget = _blipColorModeBinding.HasWidgetForData(_blipColorMode)
                                            ? _blipColorModeBinding.GetWidgetForData(_blipColorMode)
                                            : _blipColorModeBinding.GetWidgetForData(MPBlipColorMode.RandomPerPlayer);
          mpColsPanel.AddChild(UITools.WrapInLabeledBox(blipColorMode, Strings.KeyString("Settings/Multiplayer/BlipColorMode"), 40, 32));
          blipColorMode.ListBox.SelectionManager.WidgetSelected += (a, b) => _blipColorMode = _blipColorModeBinding.GetDataForWidget(blipColorMode.SelectedWidget);
        }

        //ShowDamagePoints
        {
          var showDamagePoints = new ToggleButton(ToggleButton.Style.CheckBox);
          showDamagePoints.TextProvider = Strings.KeyString("Settings/Multiplayer/ShowDamagePoints");
          showDamagePoints.ToolTips.TextProvider = Strings.KeyString("Settings/Multiplayer/ShowDamagePointsTip");
          showDamagePoints.Height = 32;
          // The checkbox state is set before the handler is attached, so only user toggles update
          // the field.
          showDamagePoints.IsSelected = _showDamagePoints;
          mpColsPanel.AddChild(showDamagePoints);
          showDamagePoints.SelectionChanged += (a, b) => _showDamagePoints = showDamagePoints.IsSelected;
        }

        // Network options get their own category box, separate from the color and damage options
        // above.
        LayoutBox netPanel = SettingsDialog.CreateCategoryBox(page, Strings.KeyString("Settings/Multiplayer/NetworkLbl"));

        //AllowP2P
        {
          var allowP2P = new ToggleButton(ToggleButton.Style.CheckBox);
          allowP2P.TextProvider = Strings.KeyString("Settings/Multiplayer/AllowP2PConnections");
          allowP2P.ToolTips.TextProvider = Strings.KeyString("Settings/Multiplayer/AllowP2PConnectionsTip");
          allowP2P.Height = 32;
          // As with the damage checkbox, the initial state comes from the snapshot field before
          // the handler is subscribed.
          allowP2P.IsSelected = _allowP2P;
          netPanel.AddChild(allowP2P);
          allowP2P.SelectionChanged += (a, b) => _allowP2P = allowP2P.IsSelected;
        }

        // These run last, once every widget has been added to the page and to both category boxes.
        WidgetRules.AddChildrenLocationTweens(page.Children);
        WidgetRules.AddChildrenLocationTweens(mpColsPanel.Children);
        WidgetRules.AddChildrenLocationTweens(netPanel.Children);
      }
    }

    private class ColorSettings : SettingsGroup
    {
      /// <summary>
      /// Null means no custom color. GetColorTypes substitutes the game-rules default whenever a
      /// field is null.
      /// </summary>
      private Color? _playerColor = Settings.PlayerColor;
      private Color? _enemyColor = Settings.EnemyColor;
      private Color? _neutralColor = Settings.NeutralColor;

      /// <summary>
      /// Pairs a label with closures over one of the three color fields. The list widgets and the
      /// picker can then read and write any color without knowing which field is behind it.
      /// </summary>
      private class ColorType
      {
        public readonly ITextProvider Name;
        /// <summary>
        /// GetColor never yields null because it resolves to the default. SetColor accepts null,
        /// but the picker handler always passes a concrete color.
        /// </summary>
        public readonly Func<Color> GetColor;
        public readonly Action<Color?> SetColor;

        public ColorType(ITextProvider name, Func<Color> getColor, Action<Color?> setColor)
        {
          this.Name = name;
          this.GetColor = getColor;
          this.SetColor = setColor;
        }
      }

      /// <summary>
      /// A button-style toggle that shows a 64×64 color swatch on its left and its label in the
      /// space to the right.
      /// </summary>
      private class ColorTypeWidget : ToggleButton
      {
        public ColorType ColorType { get; }
        public WidgetSingleSprite Sprite { get; }

        public ColorTypeWidget(ColorType colorType)
          : base(ToggleButton.Style.Button)
        {
          // A null ColorType would break the swatch refresh and the picker handler, which both
          // dereference it, so it is rejected here.
          if (colorType == null) throw new ArgumentNullException(nameof(colorType));

          this.ColorType = colorType;

          this.Height = 64;
          // Carves a 64×64 square from the left of the button's remaining rectangle for the
          // swatch. Its remainder is handed to the text renderers below, so the label never
          // overlaps the swatch.
          var innerProvider = new InnerRectProvider(this.ToggleRectController.RemainderRectProvider)
                              {
                                InnerRectSize = new Vector2D(64, 64),
                                InnerRectMode = InnerRectMode.FromLeft
                              };
          this.Sprite = new WidgetSingleSprite(innerProvider, GameApp.Rules.Menus.ShipColorSprite)
                        {
                          ScaleMode = SpriteScaleMode.Proportional
                        };
          this.Components.Add(this.Sprite);

          // All four state renderers are redirected, so the label stays beside the swatch whether
          // the button is normal, highlighted, pressed or disabled.
          this.StateNormalTextRenderer.RectProvider = innerProvider.RemainderRectProvider;
          this.StateHighlightedTextRenderer.RectProvider = innerProvider.RemainderRectProvider;
          this.StatePressedTextRenderer.RectProvider = innerProvider.RemainderRectProvider;
          this.StateDisabledTextRenderer.RectProvider = innerProvider.RemainderRectProvider;
        }
      }

      /// <summary>
      /// Null fields are written through unchanged, which keeps "use default" distinct from an
      /// explicit color.
      /// </summary>
      public override void ApplySettings()
      {
        Settings.PlayerColor = _playerColor;
        Settings.EnemyColor = _enemyColor;
        Settings.NeutralColor = _neutralColor;
      }

      public override void CreateSettingsGui(ScrollBox page)
      {
        //Description label
        {
          var descriptionLabel = new Label();
          descriptionLabel.AutoSize.AutoHeightMode = AutoSizeMode.FitToContents;
          descriptionLabel.TextProvider = Strings.KeyString("Settings/Colors/Description");
          descriptionLabel.TextRenderer.Padding = new Borders(0, 10, 0, 20);
          page.AddChild(descriptionLabel);
        }

        //Presets box
        DropList presets;
        // Declared outside the block because the preset handler and UpdateColorsBox both need it
        // later.
        var presetsBinding = default(DataBinder<SelectableButton, ColorblindPreset>);
        {
          presets = new DropList();
          presets.ToolTips.TextProvider = Strings.KeyString("Settings/Colors/PresetTip");
          // List items are labeled from each preset's NameKey. The binding maps a selected widget
          // back to its ColorblindPreset.
          presetsBinding = presets.ListBox.Children.BindToData(GameApp.Rules.Game.GameGui.Colors.ColorblindPresets, preset =>
          {
            var item = new ListItem();
            item.TextProvider = preset.NameKey;
            return item;
          }, null);
          page.AddChild(UITools.WrapInLabeledBox(presets, Strings.KeyString("Settings/Colors/Preset"), 40, 32));
        }

        var contentsBox = new LayoutBox
                          {
                            NineSlice = { Flags = NineSliceFlags.None },
                            AutoSize = { AutoHeightMode = AutoSizeMode.FitToContents },
                            DockedChildren = { BorderPadding = new Borders(10, 10, 10, 0) }
                          };
        page.AddChild(contentsBox);

        //Colors list
        ListBox<ColorTypeWidget> colorsBox;
        {
          colorsBox = new ListBox<ColorTypeWidget>
                      {
                        Width = 200,
                        AutoSize =
                        {
                          AutoHeightMode = AutoSizeMode.FitToContents
                        },
                        NineSlice =
                        {
                          Flags = NineSliceFlags.None
                        },
                        Children =
                        {
                          LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom,
                          WidgetPadding = new Vector2D(10, 10)
                        },
                        ScrollBarController =
                        {
                          ShowHorizontal = ScrollBarShowMode.Never,
                          ShowVertical = ScrollBarShowMode.Never
                        }
                      };
          contentsBox.AddChild(colorsBox);
        }

        //Color picker
        bool suppressColorChanged = false;
        ColorPicker colorPicker;
        {
          colorPicker = new ColorPicker(null, Color.White)
                        {
                          NineSlice =
                          {
                            Flags = NineSliceFlags.None
                          },
                          PercentileRect = new Rect(0, 0, 100, 0),
                          Left = 210,
                          Height = 200
                        };
          contentsBox.AddChild(colorPicker);
          // User edits recolor the selected swatch, store the color through SetColor, and then
          // re-check which preset matches. A color type is always selected before this can fire,
          // because the first entry is selected during setup.
          colorPicker.ColorChanged += (a, b) =>
          {
            if (suppressColorChanged) return;
            var colorTypeWidget = colorsBox.SelectedWidget;
            colorTypeWidget.Sprite.VertexColor = colorPicker.Color;
            colorTypeWidget.ColorType.SetColor(colorPicker.Color);
            UpdateColorsBox();
          };
        }

        //Color options
        {
          // One ColorTypeWidget is added per color type. Each button and its Selected handler
          // capture the same ColorType instance.
          foreach (var ct in this.GetColorTypes())
          {
            var button = new ColorTypeWidget(ct)
                         {
                           TextProvider = ct.Name,
                           Sprite =
                           {
                             VertexColor = ct.GetColor()
                           }
                         };
            colorsBox.AddChild(button);
            // Selecting a type only shows its current color, resolved to the default if needed.
            // The flag keeps that from being written back.
            button.Selected += (a, b) =>
            {
              suppressColorChanged = true;
              colorPicker.Color = ct.GetColor();
              suppressColorChanged = false;
            };
          }

          //Presets
          colorsBox.Children[0].IsSelected = true;
          presets.ListBox.SelectionManager.WidgetSelected += (a, b) =>
          {
            // A preset overwrites all three fields, including nulls, and UpdateColorsBox then
            // repaints the swatches and the picker from them.
            var preset = presetsBinding.GetDataForWidget(presets.SelectedWidget);
            _playerColor = preset.PlayerColor;
            _enemyColor = preset.EnemyColor;
            _neutralColor = preset.NeutralColor;
            UpdateColorsBox();
          };
          // The initial sync depends on the first color type having been selected just above,
          // because UpdateColorsBox reads colorsBox.SelectedWidget.
          UpdateColorsBox();
        }

        // This local function is shared by setup, the picker handler and the preset handler. It
        // brings the preset box, every swatch and the picker in line with the three fields.
        void UpdateColorsBox()
        {
          var matchingPreset = this.GetMatchingColorblindPreset();
          // When no preset matches all three fields, the selection is cleared and the drop list
          // shows the custom-preset text instead.
          if (presetsBinding.HasWidgetForData(matchingPreset))
          {
            presets.SelectedWidget = presetsBinding.GetWidgetForData(matchingPreset);
          }
          else
          {
            presets.SelectedWidget = null;
            presets.TextProvider = Strings.KeyString("Settings/Colors/CustomPreset");
          }

          // Every swatch is repainted because a preset can change all three colors at once.
          foreach (var colorTypeWidget in colorsBox.Children)
          {
            colorTypeWidget.Sprite.VertexColor = colorTypeWidget.ColorType.GetColor();
          }

          // Muting the handler stops this refresh from writing the color back and re-entering
          // UpdateColorsBox through ColorChanged.
          suppressColorChanged = true;
          colorPicker.Color = colorsBox.SelectedWidget.ColorType.GetColor();
          suppressColorChanged = false;
        }
      }

      private IEnumerable<ColorType> GetColorTypes()
      {
        // The array order sets the list order: Friendly, Enemy, Neutral. Each getter falls back to
        // the matching default from the game rules when its field is null.
        return new[]
        {
          new ColorType(Strings.KeyString("Settings/Colors/Friendly"), () => this._playerColor ?? GameApp.Rules.Game.GameGui.Colors.DefaultPlayerColor, c => _playerColor = c),
          new ColorType(Strings.KeyString("Settings/Colors/Enemy"), () => this._enemyColor ?? GameApp.Rules.Game.GameGui.Colors.DefaultEnemyColor, c => _enemyColor = c),
          new ColorType(Strings.KeyString("Settings/Colors/Neutral"), () => this._neutralColor ?? GameApp.Rules.Game.GameGui.Colors.DefaultNeutralColor, c => _neutralColor = c),
        };
      }

      /// <summary>
      /// Returns the first preset whose three colors all equal the current fields, or null if none
      /// does. The comparison uses the raw fields, so a color left null matches only a preset color
      /// that is also null.
      /// </summary>
      private ColorblindPreset GetMatchingColorblindPreset()
      {
        foreach (ColorblindPreset preset in GameApp.Rules.Game.GameGui.Colors.ColorblindPresets)
        {
          if (preset.PlayerColor == this._playerColor && preset.EnemyColor == this._enemyColor && preset.NeutralColor == this._neutralColor)
          {
            return preset;
          }
        }

        return null;
      }
    }

    private partial class ControlBindings : SettingsGroup
    {
      /// <summary>
      /// Applies every edited input state. Listeners are notified at most once, with a null sender,
      /// and only if something actually changed.
      /// </summary>
      public override void ApplySettings()
      {
        bool changed = false;
        foreach (CustomInputState state in this._inputStates.Values)
        {
          // Using |= instead of || means Apply runs on every state, even after an earlier one has
          // already reported a change.
          changed |= state.Apply();
        }

        if (changed)
        {
          ControlBindingsChanged?.Invoke(null, EventArgs.Empty);
        }
      }
    }
  }
}
