/*
 * Builds the gameplay page of the settings dialog as four labelled categories of check boxes and
 * keeps each box's state in a private bool field. Each field starts from the matching static
 * Settings value when the group object is created, and CreateSettingsGui then creates one check
 * box per field, seeded from that field. A SelectionChanged handler on each box copies IsSelected
 * back into its field, so the fields always hold what the user currently sees. Two boxes depend on
 * another box: aim assist is linked to the enable-weapons box, and ping-nearby-enemies is active
 * only while off-screen blips is checked.
 */
using Garvetix.Localization;
using Halfling.Gui;
using Halfling.Gui.Components.Toggles;

namespace Garvetix.Gui
{
	partial class SettingsDialog
	{
		private partial class GameplaySettings : SettingsGroup
		{
			/// <summary>
			/// Field initializers run once, when the GameplaySettings object is constructed, so
			/// they take a single snapshot of Settings. If CreateSettingsGui is called again on the
			/// same instance, the boxes show the edited field values, not the values in Settings.
			/// This method assigns only these fields and never writes Settings itself.
			/// </summary>
			private bool _allowShipDeselection = Settings.AllowShipDeselection;
			private bool _showAdvancedCommands = Settings.ShowAdvancedCommands;
			private bool _ctrlSelectsParts = Settings.CtrlSelectsParts;
			private bool _adHocFormations = Settings.AdHocFormations;
			private bool _enableCollisionAvoidance = Settings.EnableCollisionAvoidance;
			private bool _breakFormationToAttack = Settings.BreakFormationToAttack;
			private bool _autoFtlJump = Settings.AutoFtlJump;
			private bool _alwaysShowCommandWidgets = Settings.AlwaysShowCommandWidgets;
			private bool _preferShipRelativeAttackAngle = Settings.PreferShipRelativeAttackAngle;
			private bool _preferWorldRelativeFollowAngle = Settings.PreferWorldRelativeFollowAngle;
			private bool _directControlEnableWeapons = Settings.DirectControlEnableWeapons;
			private bool _directControlAimAssist = Settings.DirectControlAimAssist;
			private bool _directControlAutoBrake = Settings.DirectControlAutoBrake;
			private bool _directControlAutoFaceCursor = Settings.DirectControlAutoFaceCursor;
			private bool _showOnShipIndicators = Settings.ShowOnShipIndicators;
			private bool _showSelectedPartStatusBars = Settings.ShowSelectedPartStatusBars;
			private bool _showZoomedOutBlips = Settings.ShowZoomedOutBlibs;
			private bool _showOffScreenBlips = Settings.ShowOffScreenBlips;
			private bool _pingNearbyEnemies = Settings.PingNearbyEnemies;
			private bool _partToolTips = Settings.PartToolTips;

			/// <summary>
			/// Builds every category and check box on the given page and wires each box to its
			/// field. The method does not check whether the page is already filled, so calling it
			/// twice on one page would add a second full set of categories.
			/// </summary>
			public override void CreateSettingsGui(ScrollBox page)
			{
				// CreateCategoryBox is given the page, and the LayoutBox it returns is where this
				// category's check boxes are added. Categories appear in the order they are
				// created here: interface, commands, direct control, then overlays.
				LayoutBox interfaceCategory = CreateCategoryBox(
					page,
					Strings.KeyString("Settings/Gameplay/InterfaceLbl"));

				{
					// Each box sits in its own brace block, so the local `checkbox` is a new
					// variable every time. Each handler lambda therefore captures its own box,
					// even though the name is reused in every block.
					var checkbox = new ToggleButton(ToggleButton.Style.CheckBox)
					{
						TextProvider = Strings.KeyString("Settings/Gameplay/AllowShipDeselection"),
						ToolTips =
						{
							TextProvider = Strings.KeyString("Settings/Gameplay/AllowShipDeselectionTip")
						},
						Height = 32,
						IsSelected = _allowShipDeselection
					};
					interfaceCategory.AddChild(checkbox);
					// The handler ignores the event arguments and reads checkbox.IsSelected
					// directly, so the field always ends up matching the box's current state.
					checkbox.SelectionChanged += (a, b) => _allowShipDeselection = checkbox.IsSelected;
				}
				{
					var checkbox = new ToggleButton(ToggleButton.Style.CheckBox)
					{
						TextProvider = Strings.KeyString("Settings/Gameplay/ShowAdvancedCommands"),
						ToolTips =
						{
							TextProvider = Strings.KeyString("Settings/Gameplay/ShowAdvancedCommandsTip")
						},
						Height = 32,
						IsSelected = _showAdvancedCommands
					};
					interfaceCategory.AddChild(checkbox);
					checkbox.SelectionChanged += (a, b) => _showAdvancedCommands = checkbox.IsSelected;
				}
				{
					// This is the only box that sets XmlFormatting, and it sets it on all four
					// state renderers. The label is parsed the same way in the normal,
					// highlighted, pressed and disabled states, and leaving one out would render
					// the label differently in that state.
					var checkbox = new ToggleButton(ToggleButton.Style.CheckBox)
					{
						TextProvider = Strings.KeyString("Settings/Gameplay/CtrlSelectsParts"),
						ToolTips =
						{
							TextProvider = Strings.KeyString("Settings/Gameplay/CtrlSelectsPartsTip")
						},
						StateNormalTextRenderer = { XmlFormatting = true },
						StateHighlightedTextRenderer = { XmlFormatting = true },
						StatePressedTextRenderer = { XmlFormatting = true },
						StateDisabledTextRenderer = { XmlFormatting = true },
						Height = 32,
						IsSelected = _ctrlSelectsParts
					};
					interfaceCategory.AddChild(checkbox);
					checkbox.SelectionChanged += (a, b) => _ctrlSelectsParts = checkbox.IsSelected;
				}

				// The order of boxes in this category differs from the order the fields are
				// declared in. For example, collision avoidance comes before ad hoc formations
				// here, and the FTL jump box comes last.
				LayoutBox commandsCategory = CreateCategoryBox(
					page,
					Strings.KeyString("Settings/Gameplay/CommandsLbl"));
				{
					var checkbox = new ToggleButton(ToggleButton.Style.CheckBox)
					{
						TextProvider = Strings.KeyString("Settings/Gameplay/EnableCollisionAvoidance"),
						ToolTips =
						{
							TextProvider = Strings.KeyString("Settings/Gameplay/EnableCollisionAvoidanceTip")
						},
						Height = 32,
						IsSelected = _enableCollisionAvoidance
					};
					commandsCategory.AddChild(checkbox);
					checkbox.SelectionChanged += (a, b) => _enableCollisionAvoidance = checkbox.IsSelected;
				}
				{
					var checkbox = new ToggleButton(ToggleButton.Style.CheckBox)
					{
						TextProvider = Strings.KeyString("Settings/Gameplay/AdHocFormations"),
						ToolTips =
						{
							TextProvider = Strings.KeyString("Settings/Gameplay/AdHocFormationsTip")
						},
						Height = 32,
						IsSelected = _adHocFormations
					};
					commandsCategory.AddChild(checkbox);
					checkbox.SelectionChanged += (a, b) => _adHocFormations = checkbox.IsSelected;
				}
				{
					var checkbox = new ToggleButton(ToggleButton.Style.CheckBox)
					{
						TextProvider = Strings.KeyString("Settings/Gameplay/BreakFormationToAttack"),
						ToolTips =
						{
							TextProvider = Strings.KeyString("Settings/Gameplay/BreakFormationToAttackTip")
						},
						Height = 32,
						IsSelected = _breakFormationToAttack
					};
					commandsCategory.AddChild(checkbox);
					checkbox.SelectionChanged += (a, b) => _breakFormationToAttack = checkbox.IsSelected;
				}
				{
					var checkbox = new ToggleButton(ToggleButton.Style.CheckBox)
					{
						TextProvider = Strings.KeyString("Settings/Gameplay/AlwaysShowCommandWidgets"),
						ToolTips =
						{
							TextProvider = Strings.KeyString("Settings/Gameplay/AlwaysShowCommandWidgetsTip")
						},
						Height = 32,
						IsSelected = _alwaysShowCommandWidgets
					};
					commandsCategory.AddChild(checkbox);
					checkbox.SelectionChanged += (a, b) => _alwaysShowCommandWidgets = checkbox.IsSelected;
				}
				{
					var checkbox = new ToggleButton(ToggleButton.Style.CheckBox)
					{
						TextProvider = Strings.KeyString("Settings/Gameplay/PreferShipRelativeAttackAngle"),
						ToolTips =
						{
							TextProvider = Strings.KeyString("Settings/Gameplay/PreferShipRelativeAttackAngleTip")
						},
						Height = 32,
						IsSelected = _preferShipRelativeAttackAngle
					};
					commandsCategory.AddChild(checkbox);
					checkbox.SelectionChanged += (a, b) => _preferShipRelativeAttackAngle = checkbox.IsSelected;
				}
				{
					var checkbox = new ToggleButton(ToggleButton.Style.CheckBox)
					{
						TextProvider = Strings.KeyString("Settings/Gameplay/PreferWorldRelativeFollowAngle"),
						ToolTips =
						{
							TextProvider = Strings.KeyString("Settings/Gameplay/PreferWorldRelativeFollowAngleTip")
						},
						Height = 32,
						IsSelected = _preferWorldRelativeFollowAngle
					};
					commandsCategory.AddChild(checkbox);
					checkbox.SelectionChanged += (a, b) => _preferWorldRelativeFollowAngle = checkbox.IsSelected;
				}
				{
					var checkbox = new ToggleButton(ToggleButton.Style.CheckBox)
					{
						TextProvider = Strings.KeyString("Settings/Gameplay/AutoFtlJump"),
						ToolTips =
						{
							TextProvider = Strings.KeyString("Settings/Gameplay/AutoFtlJumpTip")
						},
						Height = 32,
						IsSelected = _autoFtlJump
					};
					commandsCategory.AddChild(checkbox);
					checkbox.SelectionChanged += (a, b) => _autoFtlJump = checkbox.IsSelected;
				}

				// In this category, the enable-weapons box controls whether the aim-assist box
				// below it is active.
				LayoutBox directControlCategory = CreateCategoryBox(
					page,
					Strings.KeyString("Settings/Gameplay/DirectControlLbl"));

				{
					// This box gets its own variable name, rather than `checkbox`, because the
					// nested block below refers to it in both the component-toggle link and its
					// handler.
					var enableWeaponsCheckbox = new ToggleButton(ToggleButton.Style.CheckBox)
					{
						TextProvider = Strings.KeyString("Settings/Gameplay/DirectControlEnableWeapons"),
						ToolTips =
						{
							TextProvider = Strings.KeyString("Settings/Gameplay/DirectControlEnableWeaponsTip")
						},
						Height = 32,
						IsSelected = _directControlEnableWeapons
					};
					directControlCategory.AddChild(enableWeaponsCheckbox);
					// This handler only updates the weapons field. Linking the aim-assist box to
					// this box's state is done through ComponentToggles, not inside this handler.
					enableWeaponsCheckbox.SelectionChanged += (a, b) => _directControlEnableWeapons = enableWeaponsCheckbox.IsSelected;
					{
						// The aim-assist box is added to the category right after the weapons box,
						// so it appears directly beneath the box it depends on.
						var aimAssistCheckbox = new ToggleButton(ToggleButton.Style.CheckBox)
						{
							TextProvider = Strings.KeyString("Settings/Gameplay/DirectControlAimAssist"),
							ToolTips =
							{
								TextProvider = Strings.KeyString("Settings/Gameplay/DirectControlAimAssistTip")
							},
							Height = 32,
							IsSelected = _directControlAimAssist
						};
						directControlCategory.AddChild(aimAssistCheckbox);
						// This registers aimAssistCheckbox in the weapons box's ComponentToggles,
						// keyed by the aim-assist box, through a SelectionStateToggle built on the
						// weapons box's SelectionController with true. The aim-assist box's state
						// therefore follows whether the weapons box is selected, and the link is
						// made without a handler written here.
						enableWeaponsCheckbox.ComponentToggles[aimAssistCheckbox] =
							new SelectionStateToggle(
								enableWeaponsCheckbox.SelectionController,
								true);
						// The aim-assist field tracks only its own box's selection. Turning the
						// weapons box off does not clear _directControlAimAssist.
						aimAssistCheckbox.SelectionChanged += (a, b) => _directControlAimAssist = aimAssistCheckbox.IsSelected;
					}
				}
				{
					var checkbox = new ToggleButton(ToggleButton.Style.CheckBox)
					{
						TextProvider = Strings.KeyString("Settings/Gameplay/DirectControlAutoBrake"),
						ToolTips =
						{
							TextProvider = Strings.KeyString("Settings/Gameplay/DirectControlAutoBrakeTip")
						},
						Height = 32,
						IsSelected = _directControlAutoBrake
					};
					directControlCategory.AddChild(checkbox);
					checkbox.SelectionChanged += (a, b) => _directControlAutoBrake = checkbox.IsSelected;
				}
				{
					var checkbox = new ToggleButton(ToggleButton.Style.CheckBox)
					{
						TextProvider = Strings.KeyString("Settings/Gameplay/DirectControlAutoFaceCursor"),
						ToolTips =
						{
							TextProvider = Strings.KeyString("Settings/Gameplay/DirectControlAutoFaceCursorTip")
						},
						Height = 32,
						IsSelected = _directControlAutoFaceCursor
					};
					directControlCategory.AddChild(checkbox);
					checkbox.SelectionChanged += (a, b) => _directControlAutoFaceCursor = checkbox.IsSelected;
				}

				// In this category, the off-screen blips box and the ping box form a linked pair,
				// built together in one block.
				LayoutBox overlaysCategory = CreateCategoryBox(
					page,
					Strings.KeyString("Settings/Gameplay/OverlaysLbl"));

				{
					// This box is seeded from _showZoomedOutBlips, which takes its value from
					// Settings.ShowZoomedOutBlibs.
					var checkbox = new ToggleButton(ToggleButton.Style.CheckBox)
					{
						TextProvider = Strings.KeyString("Settings/Gameplay/ZoomedOutBlips"),
						ToolTips =
						{
							TextProvider = Strings.KeyString("Settings/Gameplay/ZoomedOutBlipsTip")
						},
						Height = 32,
						IsSelected = _showZoomedOutBlips
					};
					overlaysCategory.AddChild(checkbox);
					checkbox.SelectionChanged += (a, b) => _showZoomedOutBlips = checkbox.IsSelected;
				}
				{
					// This box and the ping box share a block, because the ping box's construction
					// and the handler further down both read this box.
					var showOffScreenBlipsCheckbox = new ToggleButton(ToggleButton.Style.CheckBox)
					{
						TextProvider = Strings.KeyString("Settings/Gameplay/OffScreenBlips"),
						ToolTips =
						{
							TextProvider = Strings.KeyString("Settings/Gameplay/OffScreenBlipsTip")
						},
						Height = 32,
						IsSelected = _showOffScreenBlips
					};
					overlaysCategory.AddChild(showOffScreenBlipsCheckbox);
					// This is the first of two SelectionChanged handlers on this box. It stores
					// the field, and the handler added later updates whether the ping box is
					// active.
					showOffScreenBlipsCheckbox.SelectionChanged += (a, b) => _showOffScreenBlips = showOffScreenBlipsCheckbox.IsSelected;

					// SelfActive is seeded from the off-screen box's IsSelected as it stands now,
					// which was itself set from _showOffScreenBlips. For example, if off-screen
					// blips starts unchecked, the ping box opens inactive even when
					// _pingNearbyEnemies is true.
					var pingNearbyEnemiesCheckbox = new ToggleButton(ToggleButton.Style.CheckBox)
					{
						TextProvider = Strings.KeyString("Settings/Gameplay/PingNearbyEnemies"),
						ToolTips =
						{
							TextProvider = Strings.KeyString("Settings/Gameplay/PingNearbyEnemiesTip")
						},
						Height = 32,
						IsSelected = _pingNearbyEnemies,
						SelfActive = showOffScreenBlipsCheckbox.IsSelected
					};
					overlaysCategory.AddChild(pingNearbyEnemiesCheckbox);

					// Without this handler, the ping box would keep the active state it had when
					// the page was built. With it, checking or unchecking off-screen blips turns
					// the ping box on or off immediately.
					showOffScreenBlipsCheckbox.SelectionChanged += (a, b) =>
						pingNearbyEnemiesCheckbox.SelfActive = showOffScreenBlipsCheckbox.IsSelected;

					// The ping field keeps its last value while the box is inactive. Unchecking
					// off-screen blips changes only SelfActive, not _pingNearbyEnemies.
					pingNearbyEnemiesCheckbox.SelectionChanged += (a, b) => _pingNearbyEnemies = pingNearbyEnemiesCheckbox.IsSelected;
				}
				{
					// The remaining overlay boxes are independent and follow the plain pattern:
					// seed from the field, add to the category, then store on change.
					var checkbox = new ToggleButton(ToggleButton.Style.CheckBox)
					{
						TextProvider = Strings.KeyString("Settings/Gameplay/OnShipIndicators"),
						ToolTips =
						{
							TextProvider = Strings.KeyString("Settings/Gameplay/OnShipIndicatorsTip")
						},
						Height = 32,
						IsSelected = _showOnShipIndicators
					};
					overlaysCategory.AddChild(checkbox);
					checkbox.SelectionChanged += (a, b) => _showOnShipIndicators = checkbox.IsSelected;
				}
				{
					var checkbox = new ToggleButton(ToggleButton.Style.CheckBox)
					{
						TextProvider = Strings.KeyString("Settings/Gameplay/SelectedPartStatusBars"),
						ToolTips =
						{
							TextProvider = Strings.KeyString("Settings/Gameplay/SelectedPartStatusBarsTip")
						},
						Height = 32,
						IsSelected = _showSelectedPartStatusBars
					};
					overlaysCategory.AddChild(checkbox);
					checkbox.SelectionChanged += (a, b) => _showSelectedPartStatusBars = checkbox.IsSelected;
				}
				{
					var checkbox = new ToggleButton(ToggleButton.Style.CheckBox)
					{
						TextProvider = Strings.KeyString("Settings/Gameplay/PartToolTips"),
						ToolTips =
						{
							TextProvider = Strings.KeyString("Settings/Gameplay/PartToolTipsTip")
						},
						Height = 32,
						IsSelected = _partToolTips
					};
					overlaysCategory.AddChild(checkbox);
					checkbox.SelectionChanged += (a, b) => _partToolTips = checkbox.IsSelected;
				}
				// These calls come last, after every category and check box has been added. The
				// page-level call covers the category boxes themselves, and each following call
				// covers the check boxes inside one category.
				WidgetRules.AddChildrenLocationTweens(page.Children);
				WidgetRules.AddChildrenLocationTweens(interfaceCategory.Children);
				WidgetRules.AddChildrenLocationTweens(commandsCategory.Children);
				WidgetRules.AddChildrenLocationTweens(directControlCategory.Children);
				WidgetRules.AddChildrenLocationTweens(overlaysCategory.Children);
			}
		}
	}
}
