/*
 * Builds the career-mode page of the in-game settings and sends the host's edits to all players as
 * networked inputs. The constructor copies each setting's Displayed value from the mode manager
 * into a private field. The controls built in CreateSettingsGui change only those fields.
 * HasChanges and ApplySettings compare the fields against Displayed, and ApplySettings enqueues
 * one nested MPInput per changed value. Each input applies its value locally as unconfirmed
 * through ExecuteLocalImmediate, then stores it as confirmed in Execute, but only when the sender
 * is the host. For non-hosts every control is locked and ApplySettings does nothing.
 */
using System;
using System.Runtime.CompilerServices;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Gui;
using Garvetix.Gui.SettingsConfig;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Ships.Construction;
using Halfling;
using Halfling.Gui;
using Halfling.Gui.Components.DataBinding;
using Halfling.Gui.Components.Text;
using Halfling.Network;
using Halfling.Serialization;
namespace Garvetix.Modes.Career;

internal class CareerModeSettingsTab : SettingsTab
{
	/// <summary>
	/// Network input carrying a combat difficulty ID, identified in serialization by the TypeName
	/// given here, so renaming that string changes how the input is recognised.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "SetCombatDifficulty")]
	public class MPSetCombatDifficultyInput : MPInput
	{
		[Serialize]
		public ID<CombatDifficultyRules> DifficultyID { get; private set; }

		public MPSetCombatDifficultyInput(ID<CombatDifficultyRules> difficultyID)
		{
			DifficultyID = difficultyID;
		}

		/// <summary>
		/// Applies the new ID on this machine at once with confirmed: false; Execute later applies
		/// the same ID with confirmed: true.
		/// </summary>
		public override void ExecuteLocalImmediate(GameRoot game)
		{
			((CareerGameModeManager)game.Mode).SetCombatDifficulty(DifficultyID, confirmed: false);
		}

		public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
		{
			// Only an input sent by the host takes effect; from any other player it returns
			// without changing anything.
			if (!game.NetManager.IsPlayerHost(playerID))
			{
				return;
			}
			CareerGameModeManager careerGameModeManager = (CareerGameModeManager)game.Mode;
			careerGameModeManager.SetCombatDifficulty(DifficultyID, confirmed: true);
		}
	}

	/// <summary>
	/// Network input carrying an economic difficulty ID; it follows the same
	/// local-then-host-confirmed pattern as the combat input.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "SetEconDifficulty")]
	public class MPSetEconDifficultyInput : MPInput
	{
		[Serialize]
		public ID<EconDifficultyRules> DifficultyID { get; private set; }

		public MPSetEconDifficultyInput(ID<EconDifficultyRules> difficultyID)
		{
			DifficultyID = difficultyID;
		}

		public override void ExecuteLocalImmediate(GameRoot game)
		{
			((CareerGameModeManager)game.Mode).SetEconDifficulty(DifficultyID, confirmed: false);
		}

		public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
		{
			if (!game.NetManager.IsPlayerHost(playerID))
			{
				return;
			}
			CareerGameModeManager careerGameModeManager = (CareerGameModeManager)game.Mode;
			// The construction mode is read before the switch so the check below can tell whether
			// this change leaves CrewResources.
			ConstructionMode constructionMode = careerGameModeManager.EconDifficulty.ConstructionMode;
			careerGameModeManager.SetEconDifficulty(DifficultyID, confirmed: true);
			// Example: moving from a level whose ConstructionMode is CrewResources to one with any
			// other mode calls CancelAll on every human player ship that has a construction
			// manager. Moving into CrewResources, or between two other modes, cancels nothing.
			if (constructionMode == ConstructionMode.CrewResources && careerGameModeManager.EconDifficulty.ConstructionMode != ConstructionMode.CrewResources)
			{
				foreach (Ship humanPlayerShip in game.Sim.Ships.HumanPlayerShips)
				{
					ConstructionManager optionalConstructionManager = humanPlayerShip.OptionalConstructionManager;
					if (optionalConstructionManager != null)
					{
						optionalConstructionManager.CancelAll(false, false);
					}
				}
			}
		}
	}

	/// <summary>
	/// Network input carrying a crew scarcity ID, applied locally as unconfirmed and then confirmed
	/// only when the host sent it.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "SetCrewScarcity")]
	public class MPSetCrewScarcityInput : MPInput
	{
		[Serialize]
		public ID<CrewScarcityRules> CrewScarcityID { get; private set; }

		public MPSetCrewScarcityInput(ID<CrewScarcityRules> crewScarcityID)
		{
			CrewScarcityID = crewScarcityID;
		}

		public override void ExecuteLocalImmediate(GameRoot game)
		{
			((CareerGameModeManager)game.Mode).SetCrewScarcity(CrewScarcityID, confirmed: false);
		}

		public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
		{
			if (!game.NetManager.IsPlayerHost(playerID))
			{
				return;
			}
			((CareerGameModeManager)game.Mode).SetCrewScarcity(CrewScarcityID, confirmed: true);
			// Strings are reloaded only after the confirmed change from the host, not in the local
			// immediate path.
			Strings.Reload();
		}
	}

	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "SetExplorationDisabled")]
	public class MPSetExplorationDisabledInput : MPInput
	{
		[Serialize]
		public bool DisableExploration { get; private set; }

		public MPSetExplorationDisabledInput(bool disableExploration)
		{
			DisableExploration = disableExploration;
		}

		/// <summary>
		/// Sets the new flag but passes the current Confirmed part of DisableExploration through
		/// unchanged, so the local edit does not alter what is marked confirmed.
		/// </summary>
		public override void ExecuteLocalImmediate(GameRoot game)
		{
			CareerGameModeManager careerGameModeManager = (CareerGameModeManager)game.Mode;
			careerGameModeManager.DisableExploration = new MPValue<bool>(DisableExploration, careerGameModeManager.DisableExploration.Confirmed);
		}

		public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
		{
			// Same host-only rule as the other inputs, written as a positive check; here the value
			// is built without a separate confirmed argument.
			if (game.NetManager.IsPlayerHost(playerID))
			{
				((CareerGameModeManager)game.Mode).DisableExploration = new MPValue<bool>(DisableExploration);
			}
		}
	}

	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "SetSalvagingDisabled")]
	public class MPSetSalvagingDisabledInput : MPInput
	{
		[Serialize]
		public bool DisableSalvaging { get; private set; }

		public MPSetSalvagingDisabledInput(bool disableSalvaging)
		{
			DisableSalvaging = disableSalvaging;
		}

		/// <summary>
		/// Same pattern as exploration: the new value is shown locally while the existing Confirmed
		/// part is carried over.
		/// </summary>
		public override void ExecuteLocalImmediate(GameRoot game)
		{
			CareerGameModeManager careerGameModeManager = (CareerGameModeManager)game.Mode;
			careerGameModeManager.DisableSalvaging = new MPValue<bool>(DisableSalvaging, careerGameModeManager.DisableSalvaging.Confirmed);
		}

		public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
		{
			if (!game.NetManager.IsPlayerHost(playerID))
			{
				return;
			}
			((CareerGameModeManager)game.Mode).DisableSalvaging = new MPValue<bool>(DisableSalvaging);
		}
	}

	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "SetCrewConstructionDisabled")]
	public class MPSetCrewConstructionDisabledInput : MPInput
	{
		[Serialize]
		public bool DisableCrewConstruction { get; private set; }

		public MPSetCrewConstructionDisabledInput(bool disableCrewConstruction)
		{
			DisableCrewConstruction = disableCrewConstruction;
		}

		/// <summary>
		/// The local edit keeps the existing Confirmed part, matching the other boolean inputs.
		/// </summary>
		public override void ExecuteLocalImmediate(GameRoot game)
		{
			CareerGameModeManager careerGameModeManager = (CareerGameModeManager)game.Mode;
			careerGameModeManager.DisableCrewConstruction = new MPValue<bool>(DisableCrewConstruction, careerGameModeManager.DisableCrewConstruction.Confirmed);
		}

		public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
		{
			if (!game.NetManager.IsPlayerHost(playerID))
			{
				return;
			}
			((CareerGameModeManager)game.Mode).DisableCrewConstruction = new MPValue<bool>(DisableCrewConstruction);
			// Only turning crew construction off cancels work, through CancelAll on each human
			// ship that has a construction manager; turning it back on cancels nothing.
			if (DisableCrewConstruction)
			{
				foreach (Ship humanPlayerShip in game.Sim.Ships.HumanPlayerShips)
				{
					ConstructionManager optionalConstructionManager = humanPlayerShip.OptionalConstructionManager;
					if (optionalConstructionManager != null)
					{
						optionalConstructionManager.CancelAll(false, false);
					}
				}
			}
		}
	}

	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "SetNebulasDisabled")]
	public class MPSetNebulasDisabledInput : MPInput
	{
		[Serialize]
		public bool DisableNebulas { get; private set; }

		public MPSetNebulasDisabledInput(bool disableNebulas)
		{
			DisableNebulas = disableNebulas;
		}

		/// <summary>
		/// The nebulas flag follows the same local edit and host-confirmed pattern as exploration.
		/// </summary>
		public override void ExecuteLocalImmediate(GameRoot game)
		{
			CareerGameModeManager careerGameModeManager = (CareerGameModeManager)game.Mode;
			careerGameModeManager.DisableNebulas = new MPValue<bool>(DisableNebulas, careerGameModeManager.DisableNebulas.Confirmed);
		}

		public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
		{
			if (game.NetManager.IsPlayerHost(playerID))
			{
				((CareerGameModeManager)game.Mode).DisableNebulas = new MPValue<bool>(DisableNebulas);
			}
		}
	}

	/// <summary>
	/// Mode manager whose Displayed values the pending fields are compared with; it also supplies
	/// the game and its network manager.
	/// </summary>
	private readonly CareerGameModeManager _mode;

	/// <summary>
	/// Pending values edited by the controls and seeded from Displayed in the constructor. They are
	/// not reset after ApplySettings.
	/// </summary>
	private ID<CombatDifficultyRules> _combatDifficulty;

	private ID<EconDifficultyRules> _econDifficulty;

	private ID<CrewScarcityRules> _crewScarcity;

	private bool _disableCrewConstruction;

	private bool _disableSalvaging;

	private bool _disableExploration;

	private bool _disableNebulas;

	/// <summary>
	/// Rules supply the level lists that fill the three drop lists.
	/// </summary>
	public CareerModeRules Rules => _mode.Rules;

	/// <summary>
	/// Throws on a null mode, then copies each setting's current Displayed value so that a freshly
	/// built tab reports no changes.
	/// </summary>
	public CareerModeSettingsTab(CareerGameModeManager mode)
	{
		if (mode == null)
		{
			throw new ArgumentNullException("mode");
		}
		_mode = mode;
		_combatDifficulty = mode.CombatDifficultyID.Displayed;
		_econDifficulty = mode.EconDifficultyID.Displayed;
		_crewScarcity = mode.CrewScarcityID.Displayed;
		_disableCrewConstruction = _mode.DisableCrewConstruction.Displayed;
		_disableSalvaging = _mode.DisableSalvaging.Displayed;
		_disableExploration = mode.DisableExploration.Displayed;
		_disableNebulas = mode.DisableNebulas.Displayed;
	}

	public override bool HasChanges()
	{
		// Non-hosts always get false because they cannot apply anything. For the host the result
		// is true if any of the seven pending values differs from its Displayed value.
		return _mode.Game.NetManager.IsHost && (_mode.CombatDifficultyID.Displayed != _combatDifficulty || _mode.EconDifficultyID.Displayed != _econDifficulty || _mode.CrewScarcityID.Displayed != _crewScarcity || _mode.DisableCrewConstruction.Displayed != _disableCrewConstruction || _mode.DisableExploration.Displayed != _disableExploration || _mode.DisableSalvaging.Displayed != _disableSalvaging || _mode.DisableNebulas.Displayed != _disableNebulas);
	}

	public override void ApplySettings()
	{
		// Non-host edits are dropped here, although their controls are already locked in the GUI.
		if (!_mode.Game.NetManager.IsHost)
		{
			return;
		}
		// Each setting is compared on its own, so only changed values are sent, one input each.
		// They are enqueued in a fixed order: combat, economy, crew scarcity, crew construction,
		// salvaging, exploration, nebulas.
		if (_mode.CombatDifficultyID.Displayed != _combatDifficulty)
		{
			_mode.Game.NetManager.EnqueueInput(new MPSetCombatDifficultyInput(_combatDifficulty));
		}
		if (_mode.EconDifficultyID.Displayed != _econDifficulty)
		{
			_mode.Game.NetManager.EnqueueInput(new MPSetEconDifficultyInput(_econDifficulty));
		}
		if (_mode.CrewScarcityID.Displayed != _crewScarcity)
		{
			_mode.Game.NetManager.EnqueueInput(new MPSetCrewScarcityInput(_crewScarcity));
		}
		if (_mode.DisableCrewConstruction.Displayed != _disableCrewConstruction)
		{
			_mode.Game.NetManager.EnqueueInput(new MPSetCrewConstructionDisabledInput(_disableCrewConstruction));
		}
		if (_mode.DisableSalvaging.Displayed != _disableSalvaging)
		{
			_mode.Game.NetManager.EnqueueInput(new MPSetSalvagingDisabledInput(_disableSalvaging));
		}
		if (_mode.DisableExploration.Displayed != _disableExploration)
		{
			_mode.Game.NetManager.EnqueueInput(new MPSetExplorationDisabledInput(_disableExploration));
		}
		if (_mode.DisableNebulas.Displayed != _disableNebulas)
		{
			_mode.Game.NetManager.EnqueueInput(new MPSetNebulasDisabledInput(_disableNebulas));
		}
	}

	public override void CreateSettingsGui(ScrollBox page)
	{
		LayoutBox difficultyBox = CreateCategoryBox(page, Strings.KeyString("Settings/CurrentGame/DifficultyLbl"));
		DropList combatDiff = new DropList();
		// Only the host can operate the list; others see the OnlyHostChangeable tooltip when
		// hovering the locked control.
		combatDiff.SelfInputActive = _mode.Game.NetManager.IsHost;
		combatDiff.ToolTips.TextProvider = Strings.KeyString("CareerModeConfig/CombatDifficultyTip");
		combatDiff.ToolTips.InputDisabledTextProvider = Strings.KeyString("Settings/CurrentGame/OnlyHostChangeable");
		// Creates one ListItem for each entry in CombatDifficultyLevels, showing its name key with
		// its tip key as tooltip; the binding later maps between widget and rules object in both
		// directions.
		var combatDiffBinding = combatDiff.ListBox.Children.BindToData(Rules.CombatDifficultyLevels, (CombatDifficultyRules cdr) => new ListItem
		{
			TextProvider = cdr.NameKey,
			ToolTips = 
			{
				TextProvider = cdr.TipKey
			}
		});
		// The first selection comes from the mode's current combat difficulty object rather than
		// from the pending _combatDifficulty field; the toggles further down start from their
		// pending fields.
		combatDiff.SelectedWidget = combatDiffBinding.GetWidgetForData(_mode.CombatDifficulty);
		difficultyBox.AddChild(combatDiff.WrapInLabeledBox(Strings.KeyString("CareerModeConfig/CombatDifficulty"), 45f, 32f));
		// Picking an item only updates the pending ID; nothing reaches the network until
		// ApplySettings.
		combatDiff.ListBox.SelectionManager.WidgetSelected += delegate
		{
			_combatDifficulty = combatDiffBinding.GetDataForWidget(combatDiff.SelectedWidget).ID;
		};
		DropList econDiff = new DropList();
		econDiff.SelfInputActive = _mode.Game.NetManager.IsHost;
		econDiff.ToolTips.TextProvider = Strings.KeyString("CareerModeConfig/EconDifficultyTip");
		econDiff.ToolTips.InputDisabledTextProvider = Strings.KeyString("Settings/CurrentGame/OnlyHostChangeable");
		// Same binding as for combat difficulty, fed from EconDifficultyLevels.
		var econDiffBinding = econDiff.ListBox.Children.BindToData(Rules.EconDifficultyLevels, (EconDifficultyRules edr) => new ListItem
		{
			TextProvider = edr.NameKey,
			ToolTips = 
			{
				TextProvider = edr.TipKey
			}
		});
		econDiff.SelectedWidget = econDiffBinding.GetWidgetForData(_mode.EconDifficulty);
		difficultyBox.AddChild(econDiff.WrapInLabeledBox(Strings.KeyString("CareerModeConfig/EconDifficulty"), 45f, 32f));
		econDiff.ListBox.SelectionManager.WidgetSelected += delegate
		{
			_econDifficulty = econDiffBinding.GetDataForWidget(econDiff.SelectedWidget).ID;
		};
		// The advanced category opens with an explanatory label whose height grows to fit its
		// text.
		LayoutBox advancedBox = CreateCategoryBox(page, Strings.KeyString("CareerModeConfig/Advanced"));
		Label content = new Label
		{
			TextProvider = Strings.KeyString("CareerModeConfig/AdvancedInfo"),
			AutoSize = 
			{
				AutoHeightMode = AutoSizeMode.ExpandToFit
			},
			TextRenderer = 
			{
				Padding = new Borders(0f, 0f, 0f, 10f)
			}
		};
		advancedBox.AddChild(content);
		DropList crewScarcity = new DropList();
		crewScarcity.SelfInputActive = _mode.Game.NetManager.IsHost;
		crewScarcity.ToolTips.TextProvider = Strings.KeyString("CareerModeConfig/CrewScarcityTip");
		crewScarcity.ToolTips.InputDisabledTextProvider = Strings.KeyString("Settings/CurrentGame/OnlyHostChangeable");
		// Crew scarcity list, bound to CrewScarcityLevels in the same way as the difficulty lists.
		var crewScarcityBinding = crewScarcity.ListBox.Children.BindToData(Rules.CrewScarcityLevels, (CrewScarcityRules csr) => new ListItem
		{
			TextProvider = csr.NameKey,
			ToolTips = 
			{
				TextProvider = csr.TipKey
			}
		});
		crewScarcity.SelectedWidget = crewScarcityBinding.GetWidgetForData(_mode.CrewScarcity);
		advancedBox.AddChild(crewScarcity.WrapInLabeledBox(Strings.KeyString("CareerModeConfig/CrewScarcity"), 45f, 32f));
		crewScarcity.ListBox.SelectionManager.WidgetSelected += delegate
		{
			_crewScarcity = crewScarcityBinding.GetDataForWidget(crewScarcity.SelectedWidget).ID;
		};
		ToggleButton disableCrewConstruction = new ToggleButton();
		disableCrewConstruction.TextProvider = Strings.KeyString("CareerModeConfig/DisableCrewConstruction");
		disableCrewConstruction.ToolTips.TextProvider = Strings.KeyString("CareerModeConfig/DisableCrewConstructionTip");
		disableCrewConstruction.ToolTips.InputDisabledTextProvider = Strings.KeyString("Settings/CurrentGame/OnlyHostChangeable");
		disableCrewConstruction.Height = 32f;
		disableCrewConstruction.SelfInputActive = _mode.Game.NetManager.IsHost;
		// The toggle starts from the pending field, so it is selected when crew construction is
		// disabled.
		disableCrewConstruction.IsSelected = _disableCrewConstruction;
		advancedBox.AddChild(disableCrewConstruction);
		disableCrewConstruction.SelectionChanged += delegate
		{
			_disableCrewConstruction = disableCrewConstruction.IsSelected;
		};
		ToggleButton disableSalvaging = new ToggleButton();
		disableSalvaging.TextProvider = Strings.KeyString("CareerModeConfig/DisableSalvaging");
		disableSalvaging.ToolTips.TextProvider = Strings.KeyString("CareerModeConfig/DisableSalvagingTip");
		disableSalvaging.Height = 32f;
		// On the host, salvaging can only be toggled while the crew construction toggle is
		// selected. Example: with crew construction off, salvaging is locked and shows
		// CantDisableSalvagingTip; selecting crew construction unlocks it. Deselecting crew
		// construction locks it again but leaves its IsSelected and _disableSalvaging as they
		// were.
		if (_mode.Game.NetManager.IsHost)
		{
			disableSalvaging.ToolTips.InputDisabledTextProvider = Strings.KeyString("CareerModeConfig/CantDisableSalvagingTip");
			// A locked toggle that is still selected is drawn with the deselected look, so it does
			// not appear to be on.
			disableSalvaging.SelectedDisabledNineSlice.CopySettingsFrom(disableSalvaging.DeselectedDisabledNineSlice);
			// The starting lock state follows whatever the crew construction toggle shows at this
			// point.
			disableSalvaging.SelfInputActive = disableCrewConstruction.IsSelected;
			disableSalvaging.IsSelected = _disableSalvaging;
			disableSalvaging.SelectionChanged += delegate
			{
				_disableSalvaging = disableSalvaging.IsSelected;
			};
			disableCrewConstruction.Selected += delegate
			{
				disableSalvaging.SelfInputActive = true;
			};
			disableCrewConstruction.Deselected += delegate
			{
				disableSalvaging.SelfInputActive = false;
			};
		}
		else
		{
			disableSalvaging.ToolTips.InputDisabledTextProvider = Strings.KeyString("Settings/CurrentGame/OnlyHostChangeable");
			disableSalvaging.SelfInputActive = false;
			// Non-hosts see salvaging as selected only when both flags are set, mirroring the
			// host-side dependency on crew construction.
			disableSalvaging.IsSelected = _disableSalvaging && _disableCrewConstruction;
		}
		advancedBox.AddChild(disableSalvaging);
		ToggleButton disableExploration = new ToggleButton();
		disableExploration.TextProvider = Strings.KeyString("CareerModeConfig/DisableExploration");
		disableExploration.ToolTips.TextProvider = Strings.KeyString("CareerModeConfig/DisableExplorationTip");
		disableExploration.ToolTips.InputDisabledTextProvider = Strings.KeyString("Settings/CurrentGame/OnlyHostChangeable");
		disableExploration.Height = 32f;
		disableExploration.SelfInputActive = _mode.Game.NetManager.IsHost;
		// Exploration and nebulas toggles follow the plain pattern: host-only input, initial state
		// from the pending field, and each change written straight back to it.
		disableExploration.IsSelected = _disableExploration;
		advancedBox.AddChild(disableExploration);
		disableExploration.SelectionChanged += delegate
		{
			_disableExploration = disableExploration.IsSelected;
		};
		ToggleButton disableNebulas = new ToggleButton();
		disableNebulas.TextProvider = Strings.KeyString("CareerModeConfig/DisableNebulas");
		disableNebulas.ToolTips.TextProvider = Strings.KeyString("CareerModeConfig/DisableNebulasTip");
		disableNebulas.ToolTips.InputDisabledTextProvider = Strings.KeyString("Settings/CurrentGame/OnlyHostChangeable");
		disableNebulas.Height = 32f;
		disableNebulas.SelfInputActive = _mode.Game.NetManager.IsHost;
		disableNebulas.IsSelected = _disableNebulas;
		advancedBox.AddChild(disableNebulas);
		disableNebulas.SelectionChanged += delegate
		{
			_disableNebulas = disableNebulas.IsSelected;
		};
		// Any exception while building the seed label is swallowed, so the rest of the tab is
		// still built even if the label is missing.
		try
		{
			Label galaxySeed = new Label();
			// The seed is formatted into the text, and XmlFormatting lets any markup in the format
			// string render.
			galaxySeed.TextProvider = Strings.KeyStringFmt("Settings/CurrentGame/GalaxySeedFmt", _mode.Init.RandSeed);
			galaxySeed.ToolTips.TextProvider = Strings.KeyString("CareerModeConfig/GalaxySeedTip");
			galaxySeed.Height = 32f;
			galaxySeed.TextRenderer.XmlFormatting = true;
			advancedBox.AddChild(galaxySeed);
			// The UIAltClick input opens a context menu near the cursor whose single item copies
			// the seed's string form to the clipboard through App.Platform.
			galaxySeed.ConfigureAltClick(Inputs.General.UIAltClick, delegate
			{
				var menu = new ContextMenu();
				menu.AddItem(Strings.KeyString("Settings/CurrentGame/CopyGalaxySeed"), null, delegate
				{
					App.Platform.SetClipboardText(_mode.Init.RandSeed.ToString());
				});
				menu.ShowNearCursor(galaxySeed.Root);
			}, WidgetRules.Instance.RightClickCursor);
		}
		catch
		{
		}
		// Location tweens are added to the page's children and the difficulty box's children;
		// advancedBox is not passed here.
		WidgetRules.AddChildrenLocationTweens(page.Children);
		WidgetRules.AddChildrenLocationTweens(difficultyBox.Children);
	}
}
