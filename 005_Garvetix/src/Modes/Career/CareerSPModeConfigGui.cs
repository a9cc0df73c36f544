/*
 * Builds the single-player career setup screen: drop lists for combat and economy difficulty, a
 * starter-ship browser with a custom-ship loader, and a nested dialog holding the advanced
 * options. Each selector starts from a stored Settings value. The economy choice and the ship
 * choice meet in RefreshShipInfo, which checks the design, loads its picture, works out its cost
 * against starting money and tells the base class to re-check CanStartNewGame. CreateGame reads
 * the current selections into a CareerInit, writes them back to Settings as the next defaults, and
 * builds the game. The ship texture is loaded when rendering activates and released when it
 * deactivates.
 */
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Ships;
using Halfling;
using Halfling.Application;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Gui;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.ToolTips;
using Halfling.Gui.Dialogs;
using Halfling.Gui.Layout;
using Halfling.IO;

namespace Garvetix.Modes.Career {
    /// <summary>
    /// The fourth argument names the static LargeIcon property below; Rules and LargeIcon are
    /// expression-bodied, so each access reads GameApp.Rules.CareerMode anew.
    /// </summary>
    [SPGameModeConfig("CareerMode", "CareerModeConfig/Name", "CareerModeConfig/Description", "LargeIcon", SortOrder=-2)]
    class CareerSPModeConfigGui : SPModeConfigGui {
        public static CareerModeRules Rules => GameApp.Rules.CareerMode;

        readonly DropList _combatDifficulty;
        /// <summary>
        /// Created once in the constructor and reused each time the Advanced button is pressed, so
        /// its selections last while this screen exists and CreateGame can read them even if the
        /// dialog was never opened.
        /// </summary>
        readonly CareerSPModeConfigGui.AdvancedOptionsDialog _advanced;

        readonly DropList _econDifficulty;
        /// <summary>
        /// Maps each economy list item back to its EconDifficultyRules; CanStartNewGame, the
        /// load-ship handler and RefreshShipInfo use it to get the selected level's money and
        /// construction mode.
        /// </summary>
        readonly Halfling.Gui.Components.DataBinding.DataBinder<SelectableButton, EconDifficultyRules> _econDifficultyBinding;

        /// <summary>
        /// Index into Rules.StarterShips, or -1 once a custom ship has been accepted.
        /// </summary>
        int _shipIndex;
        /// <summary>
        /// When set, this design is used in place of the starter ship at _shipIndex.
        /// </summary>
        ShipFile? _customShip;
        /// <summary>
        /// Cost last computed by RefreshShipInfo; it is 0 under unlimited construction.
        /// </summary>
        int _shipCost;
        readonly Image _shipImage;
        readonly Label _shipDescription;

        public static ISprite LargeIcon => GameApp.Rules.CareerMode.LargeIcon;

        /// <summary>
        /// True when the ship's cost fits the selected economy's starting money; for example, a
        /// cost of 12000 against 10000 starting money blocks the start.
        /// </summary>
        public override bool CanStartNewGame {
            get {
                // The constructor always selects an economy entry, so SelectedWidget is taken as
                // non-null.
                var econDifficulty = _econDifficultyBinding.GetDataForWidget(_econDifficulty.ListBox.SelectedWidget!);
                return _shipCost <= econDifficulty.StartingMoney;
            }
        }

        public CareerSPModeConfigGui() {
            Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
            Children.BorderPadding = new Borders(10);
            Children.WidgetPadding = new Vector2(10, 10);

            _combatDifficulty = new DropList();
            _combatDifficulty.ToolTips.TextProvider = Strings.KeyString("CareerModeConfig/CombatDifficultyTip");
            _combatDifficulty.ListBox.Children.BindToData(Rules.CombatDifficultyLevels, cdr => new ListItem() {
                TextProvider = cdr.NameKey,
                ToolTips = {TextProvider = cdr.TipKey}
            });
            // A stored index is clamped into range (a stored 7 with four levels gives index 3); a
            // negative setting falls through to the entry flagged IsDefault.
            if(Settings.DefaultCareerModeCombatDifficulty >= 0) {
                _combatDifficulty.ListBox.Children[Mathx.Clamp(Settings.DefaultCareerModeCombatDifficulty, 0, _combatDifficulty.ListBox.Children.Count - 1)].IsSelected = true;
            } else {
                // Special -1 default: pick the 'default' difficulty
                _combatDifficulty.ListBox.Children[Rules.CombatDifficultyLevels.FindIndex(cdr => cdr.IsDefault)].IsSelected = true;
            }
            WrapInLabeledBox(_combatDifficulty, this, Strings.KeyString("CareerModeConfig/CombatDifficulty"));

            _econDifficulty = new DropList();
            _econDifficulty.ToolTips.TextProvider = Strings.KeyString("CareerModeConfig/EconDifficultyTip");
            _econDifficultyBinding = _econDifficulty.ListBox.Children.BindToData(Rules.EconDifficultyLevels, edr => new ListItem() {
                TextProvider = edr.NameKey,
                ToolTips = {TextProvider = edr.TipKey}
            });
            if(Settings.DefaultCareerModeEconDifficulty >= 0) {
                _econDifficulty.ListBox.Children[Mathx.Clamp(Settings.DefaultCareerModeEconDifficulty, 0, _econDifficulty.ListBox.Children.Count - 1)].IsSelected = true;
            } else {
                // Special -1 default: pick the 'default' economy difficulty
                _econDifficulty.ListBox.Children[Rules.EconDifficultyLevels.FindIndex(edr => edr.IsDefault)].IsSelected = true;
            }
            WrapInLabeledBox(_econDifficulty, this, Strings.KeyString("CareerModeConfig/EconDifficulty"));

            // The cost and remaining money depend on the economy level's starting money and
            // construction mode, so the ship info is rebuilt on every economy change.
            _econDifficulty.ListBox.SelectionManager.WidgetSelected += (a, b) => RefreshShipInfo();

            _advanced = new AdvancedOptionsDialog();

            var advancedButton = new Button() {
                Height = 32,
                TextProvider = Strings.KeyString("CareerModeConfig/Advanced"),
            };
            advancedButton.Clicked += (a, b) => {
                // The dialog's Okay button pops this state again.
                GameApp.Director.PushState(_advanced);
            };
            AddChild(advancedButton);

            var shipBox = new LayoutBox() {
                Height = 285,
                Children = { ClipChildren = true },
            };
            shipBox.NineSlice.Flags = NineSliceFlags.None;
            AddChild(shipBox);

            _shipImage = new Image() {
                PercentileRect = new Rect(0, 0, 50, 100),
            };
            // Leaves a 28-pixel strip under the picture for the browse buttons, which sit at -28
            // with a height of 28.
            _shipImage.Bottom -= 28;
            _shipImage.Sprite.ScaleMode = SpriteScaleMode.ScaleToFit;
            shipBox.AddChild(_shipImage);

            _shipDescription = new Label() {
                PercentileRect = new Rect(50, 0, 50, 100),
            };
            _shipDescription.TextRenderer.HAlignment = HAlignment.Left;
            _shipDescription.TextRenderer.VAlignment = VAlignment.Top;
            _shipDescription.TextRenderer.XmlFormatting = true;
            _shipDescription.TextRenderer.Padding = new Borders(0, 10, 0, 0);
            shipBox.AddChild(_shipDescription);

            // Both browse buttons anchor at a quarter of the box width, the centre of the
            // picture's left half; this one spans -50 to -2 and the right one 2 to 50.
            var shipBrowseLeft = new ImageButton(ScrollBar.DefaultHorizontal.DecrementButton.ImageSprite) {
                AnchorRect = new Rect(0.25f, 1, 0, 0),
                Rect = new Rect(-50, -28, 48, 28),
            };
            shipBox.AddChild(shipBrowseLeft);
            // Steps back with wrap-around: with three starter ships, index 0 or the custom marker
            // -1 moves to index 2. The custom ship is cleared first so the refresh shows a starter
            // ship.
            shipBrowseLeft.Clicked += (a, b) => {
                _customShip = null;
                if(_shipIndex <= 0) {
                    _shipIndex = Rules.StarterShips.Length - 1;
                } else {
                    _shipIndex--;
                }
                RefreshShipInfo();
            };

            var shipBrowseRight = new ImageButton(ScrollBar.DefaultHorizontal.IncrementButton.ImageSprite) {
                AnchorRect = new Rect(0.25f, 1, 0, 0),
                Rect = new Rect(2, -28, 48, 28),
            };
            shipBox.AddChild(shipBrowseRight);
            shipBrowseRight.Clicked += (a, b) => {
                _customShip = null;
                // Steps forward with wrap-around; the last index and the custom marker -1 both
                // move to index 0.
                if(_shipIndex < Rules.StarterShips.Length - 1) {
                    _shipIndex++;
                } else {
                    _shipIndex = 0;
                }
                RefreshShipInfo();
            };

            var shipSettings = new MenuCategory(WidgetRules.Instance.HamburgerButtonDown) {
                AnchorRect = AnchorPresets.TopRight, Rect = new Rect(-28, 10, 28, 28),
            };
            shipSettings.MenuBoxRectController.SourceCorner = Corner.BottomRight;
            shipSettings.MenuBoxRectController.TargetCorner = Corner.TopRight;
            shipBox.AddChild(shipSettings);
            // With unlimited construction the cost cap passed to the library dialog is
            // int.MaxValue; otherwise it is the level's starting money.
            shipSettings.AddItem(Strings.KeyString("CareerModeConfig/LoadShip"), null, async (a, b) => {
                var econDifficultyBinding = _econDifficultyBinding.GetDataForWidget(_econDifficulty.ListBox.SelectedWidget!);
                var cost = econDifficultyBinding.ConstructionMode == ConstructionMode.Unlimited ? int.MaxValue : econDifficultyBinding.StartingMoney;
                var path = await ShipLibraryDialog.Show(ShipDialogMode.Buy, maxCost: cost);
                if(path is not null) {
                    var previousCustomShip = _customShip;
                    _customShip = new ShipFile(new AbsolutePath(path));
                    // RefreshShipInfo refuses an illegal design before touching the picture or
                    // cost, so restoring the previous _customShip here leaves the previous ship's
                    // display and cost as they were.
                    if(!RefreshShipInfo()) {
                        _customShip = previousCustomShip;
                        OneButtonDialog.Show(Strings.GetText("GameSetupScreen/InvalidShip"));
                    } else {
                        // -1 marks a custom ship, so the browse buttons and CreateGame's saved
                        // setting treat it as no starter choice.
                        _shipIndex = -1;
                    }
                }
            });

            // A stored -1 from a custom ship clamps to 0 here, so custom ships are not restored on
            // the next visit.
            _shipIndex = Mathx.Clamp(Settings.DefaultCareerModeStarterShip, 0, Rules.StarterShips.Length - 1);

            // Reloads the picture released on deactivation; this first call also fills the
            // description and cost.
            RenderingActivated += (a, b) => RefreshShipInfo();
            // Nulling the texture after disposing it keeps RefreshShipInfo's Texture?.Dispose()
            // from disposing it a second time.
            RenderingDeactivated += (a, b) => {
                _shipImage.Sprite.Texture?.Dispose();
                _shipImage.Sprite.Texture = null;
            };
        }

        public override GameRoot CreateGame() {
            // A loaded custom ship takes priority over the starter ship index.
            var shipFile = _customShip ?? Rules.StarterShips[_shipIndex].Ship;
            var shipName = shipFile.ShipName;
            var shipBytes = Ship.LoadBytes(shipFile.FilePath);
            // Disabled salvaging counts only together with disabled crew construction, matching
            // the dialog, where the salvaging toggle accepts input only while crew construction is
            // disabled; a salvaging toggle left selected from Settings is ignored otherwise.
            var init = new CareerInit(null!,
                _advanced.MapSize.ListBox.Children.IndexOf(_advanced.MapSize.SelectedWidget!),
                _combatDifficulty.ListBox.Children.IndexOf(_combatDifficulty.SelectedWidget!),
                _econDifficulty.ListBox.Children.IndexOf(_econDifficulty.SelectedWidget!),
                _advanced.CrewScarcity.ListBox.Children.IndexOf(_advanced.CrewScarcity.SelectedWidget!),
                _advanced.DisableCrewConstruction.IsSelected,
                _advanced.DisableExploration.IsSelected,
                _advanced.DisableSalvaging.IsSelected && _advanced.DisableCrewConstruction.IsSelected,
                _advanced.DisableNebulas.IsSelected,
                _advanced.GalaxySeed.Value,
                (ShipName: shipName, ShipBytes: shipBytes));
            // Every chosen option is saved so the next screen starts from it; the list positions
            // come from IndexOf and pass through the constructors' clamps when read back.
            Settings.DefaultCareerModeMapSize = init.MapSizeIndex;
            Settings.DefaultCareerModeCombatDifficulty = init.CombatDifficultyIndex;
            Settings.DefaultCareerModeEconDifficulty = init.EconDifficultyIndex;
            Settings.DefaultCareerModeCrewScarcity = init.CrewScarcityIndex;
            Settings.DefaultCareerModeDisableCrewConstruction = init.DisableCrewConstruction;
            Settings.DefaultCareerModeDisableExploration = init.DisableExploration;
            Settings.DefaultCareerModeDisableSalvaging = init.DisableSalvaging;
            Settings.DefaultCareerModeDisableNebulas = init.DisableNebulas;
            // Saves -1 after a custom ship, which the constructor clamps to the first starter
            // ship.
            Settings.DefaultCareerModeStarterShip = _shipIndex;
            return init.CreateGame(SPManager.Create);
        }

        /// <summary>
        /// Returns false for a design that breaks Rules.IsShipDesignLegal, before the picture, cost
        /// or text change; the load-ship handler depends on this to roll back to the previous ship.
        /// Otherwise it updates everything and returns true.
        /// </summary>
        bool RefreshShipInfo() {
            var shipFile = _customShip ?? Rules.StarterShips[_shipIndex].Ship;
            // The blueprints are only needed for the legality check and cost, and are disposed
            // when the method returns.
            using var ship = shipFile.LoadShipBlueprints(default);
            if(!Rules.IsShipDesignLegal(ship)) {
                return false;
            }
            // The previous texture is disposed before a new one is loaded with useExisting set to
            // false, so each refresh replaces the texture this image holds.
            _shipImage.Sprite.Texture?.Dispose();
            var shipTexture = GameApp.Graphics.Textures.Load(shipFile.FilePath, TextureSampleMode.Smooth, mipLevels: 1, useExisting: false);
            _shipImage.Sprite.CopySpriteFrom(shipTexture);
            // Keeps the time spent loading the texture out of this frame's elapsed time.
            GameApp.Clock.ResetThisFrameElapsedTime();
            var econDifficulty = _econDifficultyBinding.GetDataForWidget(_econDifficulty.ListBox.SelectedWidget!);
            // Unlimited construction makes the ship free, so any starting money can cover it.
            if(econDifficulty.ConstructionMode == ConstructionMode.Unlimited) {
                _shipCost = 0;
            } else {
                // Cost is the blueprint cost plus the cost of the techs the ship uses.
                _shipCost = ship.GetTotalBlueprintCost() + Rules.GetTotalTechsCost(ship);
            }
            // Starting money 10000 with a cost of 12500 gives -2500, shown in the bad text colour;
            // CanStartNewGame then returns false.
            var moneyAmount = econDifficulty.StartingMoney - _shipCost;
            // The description label renders XML formatting, so the ship name is escaped before it
            // goes into the format.
            var shipNameText = StringTools.EscapeForXml(Ship.GetNameFromFilename(shipFile.FilePath));
            var moneyText = moneyAmount >= 0
                ? moneyAmount.ToXmlCostString()
                : WidgetRules.Instance.BadTextColor.FormatWithXml(moneyAmount.ToXmlMoneyString());
            // Starter ships carry a description key for the info text; custom ships use a shorter
            // format without one.
            if(_customShip is null) {
                _shipDescription.Text = Strings.FormatText(
                    "CareerModeConfig/ShipInfoFmt",
                    shipNameText,
                    Rules.StarterShips[_shipIndex].DescriptionKey,
                    moneyText
                );
            } else {
                _shipDescription.Text = Strings.FormatText(
                    "CareerModeConfig/CustomShipInfoFmt",
                    shipNameText,
                    moneyText
                );
            }
            // Lets the base class re-query CanStartNewGame, since the cost or economy level may
            // have changed.
            InvokeCanStartNewGameRefreshed();
            return true;
        }

        /// <summary>
        /// A pushed dialog whose public widgets CreateGame reads directly when building the
        /// CareerInit.
        /// </summary>
        class AdvancedOptionsDialog : DialogBase {
            public readonly DropList MapSize;
            public readonly DropList CrewScarcity;
            public readonly ToggleButton DisableCrewConstruction, DisableSalvaging, DisableExploration, DisableNebulas;
            public readonly ULongEditField GalaxySeed;

            public AdvancedOptionsDialog() {
                // The tooltip label is registered as a drop target and used as this dialog's
                // tooltip display.
                var toolTipLabel = new ToolTipLabel();
                AddDropTarget(toolTipLabel);
                ToolTipDisplay = toolTipLabel;

                var box = new LayoutBox(WidgetRules.Instance.MaskedLayoutBox) {
                    AnchorRect = AnchorPresets.Center,
                    Left = -275, Right = 275,
                    AutoSize = {
                        AutoHeightMode = AutoSizeMode.GrowAndShrink,
                        Anchor = new Vector2(0.5f, 0.5f),
                    },
                    Children = {
                        BorderPadding = new Borders(10),
                        WidgetPadding = new Vector2(10, 10),
                        LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom,
                    },
                };
                AddChild(box);

                var infoBox = new SimpleBox() {
                    DockMode = DockMode.Top,
                    AutoSize = { AutoHeightMode = AutoSizeMode.GrowAndShrink },
                };
                infoBox.NineSlice.Flags = NineSliceFlags.Left | NineSliceFlags.Top | NineSliceFlags.Right;
                box.DockedChildren.Add(infoBox);
                var info = new Label() {
                    TextProvider = Strings.KeyString("CareerModeConfig/AdvancedInfo"),
                    AnchorRect = AnchorPresets.TopStretch,
                    AutoSize = { AutoHeightMode = AutoSizeMode.GrowAndShrink },
                    TextRenderer = { Padding = new Borders(10) },
                };
                infoBox.AddChild(info);

                MapSize = new DropList();
                MapSize.ToolTips.TextProvider = Strings.KeyString("CareerModeConfig/MapSizeTip");
                MapSize.ListBox.Children.BindToData(CareerSPModeConfigGui.Rules.MapSizes, ms => new ListItem() {
                    TextProvider = ms.NameKey,
                    ToolTips = {TextProvider = ms.TipKey}
                });
                // Map size has no negative special case: a stored value is simply clamped, so a
                // negative one selects the first size.
                MapSize.ListBox.Children[Mathx.Clamp(Settings.DefaultCareerModeMapSize, 0, MapSize.ListBox.Children.Count - 1)].IsSelected = true;
                WrapInLabeledBox(MapSize, box, Strings.KeyString("CareerModeConfig/MapSize"));

                CrewScarcity = new DropList();
                CrewScarcity.ToolTips.TextProvider = Strings.KeyString("CareerModeConfig/CrewScarcityTip");
                CrewScarcity.ListBox.Children.BindToData(CareerSPModeConfigGui.Rules.CrewScarcityLevels, csr => new ListItem() {
                    TextProvider = csr.NameKey,
                    ToolTips = {TextProvider = csr.TipKey}
                });
                // Same rule as the difficulty lists: a non-negative setting is clamped, a negative
                // one selects the IsDefault entry.
                if(Settings.DefaultCareerModeCrewScarcity >= 0) {
                    CrewScarcity.ListBox.Children[Mathx.Clamp(Settings.DefaultCareerModeCrewScarcity, 0, CrewScarcity.ListBox.Children.Count - 1)].IsSelected = true;
                } else {
                    // Special -1 default: pick the 'default' crew scarcity
                    CrewScarcity.ListBox.Children[CareerSPModeConfigGui.Rules.CrewScarcityLevels.FindIndex(csr => csr.IsDefault)].IsSelected = true;
                }
                WrapInLabeledBox(CrewScarcity, box, Strings.KeyString("CareerModeConfig/CrewScarcity"));

                DisableCrewConstruction = new ToggleButton(ToggleButton.Style.MakeButton) {
                    TextProvider = Strings.KeyString("CareerModeConfig/DisableCrewConstruction"),
                    ToolTips = { TextProvider = Strings.KeyString("CareerModeConfig/DisableCrewConstructionTip") },
                    IsSelected = Settings.DefaultCareerModeDisableCrewConstruction,
                };
                box.AddChild(DisableCrewConstruction);
                DisableSalvaging = new ToggleButton(ToggleButton.Style.MakeButton) {
                    TextProvider = Strings.KeyString("CareerModeConfig/DisableSalvaging"),
                    ToolTips = {
                        TextProvider = Strings.KeyString("CareerModeConfig/DisableSalvagingTip"),
                        InputDisabledTextProvider = Strings.KeyString("CareerModeConfig/CantDisableSalvagingTip"),
                    },
                    IsSelected = Settings.DefaultCareerModeDisableSalvaging,
                    SelfInputActive = DisableCrewConstruction.IsSelected,
                };
                // Gives a selected-but-disabled salvaging toggle the same look as a deselected
                // disabled one, so it does not appear active while CreateGame would ignore it.
                DisableSalvaging.SelectedDisabledNineSlice.CopySettingsFrom(DisableSalvaging.DeselectedDisabledNineSlice);
                box.AddChild(DisableSalvaging);
                // Keeps the salvaging toggle's input state in step with crew construction after
                // the dialog is built; the initial state comes from SelfInputActive above.
                DisableCrewConstruction.Selected += (a, b) => {
                    DisableSalvaging.SelfInputActive = true;
                };
                DisableCrewConstruction.Deselected += (a, b) => {
                    DisableSalvaging.SelfInputActive = false;
                };
                DisableExploration = new ToggleButton(ToggleButton.Style.MakeButton) {
                    TextProvider = Strings.KeyString("CareerModeConfig/DisableExploration"),
                    ToolTips = { TextProvider = Strings.KeyString("CareerModeConfig/DisableExplorationTip") },
                    IsSelected = Settings.DefaultCareerModeDisableExploration,
                };
                box.AddChild(DisableExploration);
                DisableNebulas = new ToggleButton(ToggleButton.Style.MakeButton) {
                    TextProvider = Strings.KeyString("CareerModeConfig/DisableNebulas"),
                    ToolTips = { TextProvider = Strings.KeyString("CareerModeConfig/DisableNebulasTip") },
                    IsSelected = Settings.DefaultCareerModeDisableNebulas,
                };
                box.AddChild(DisableNebulas);

                GalaxySeed = new ULongEditField() {
                    ToolTips = { TextProvider = Strings.KeyString("CareerModeConfig/GalaxySeedTip") },
                };
                // A fresh random seed is drawn each time this dialog is built and is never saved
                // to Settings, unlike the other options.
                GalaxySeed.Value = GameApp.Rand.UInt64();
                WrapInLabeledBox(GalaxySeed, box, Strings.KeyString("CareerModeConfig/GalaxySeed"));

                var okayBox = new SimpleBox() {
                    DockMode = DockMode.Bottom,
                    Height = 60,
                    NineSlice = {
                        Flags = NineSliceFlags.Left | NineSliceFlags.Bottom | NineSliceFlags.Right,
                    },
                    Children = {
                        BorderPadding = new Borders(10),
                    },
                };
                box.DockedChildren.Add(okayBox);
                var okayButton = new Button(WidgetRules.Instance.OkayButton) {
                    PercentileRect = new Rect(35, 0, 30, 100),
                    TextProvider = Strings.KeyString("Misc/Okay"),
                    Hotkey = Inputs.General.Confirm,
                };
                // Closing only pops the state; the widgets keep their values for CreateGame.
                okayButton.Clicked += (a, b) => {
                    GameApp.Director.PopState(this);
                };
                okayBox.AddChild(okayButton);

                WidgetRules.AddDialogTweens(this);
                WidgetRules.AddBlur(box);
            }
        }
    }
}
