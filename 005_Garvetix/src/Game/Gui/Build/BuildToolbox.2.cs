/*
 * Part of the build toolbox widget: it selects part and door type buttons, decides when a ship
 * must be edited in blueprints mode, loads ships into paste mode and builds the undo/redo buttons,
 * the command menu, the blueprints toggle and the mirror toggle. Paste loading runs from a file or
 * a prototype ship, through an options dialog, into the select-parts state, which is then switched
 * into paste mode. AddMenus reads _blueprintsToggle's selection controller, so AddBlueprintsToggle
 * must run before it. Command point checks compare against the current _ship's parts and return
 * false when no ship is set.
 */
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Game.Simulation;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Resources;
using Garvetix.Ships;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Resources;
using Garvetix.Simulation;
using Halfling;
using Halfling.Application;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Components.Selection;
using Halfling.Gui.Components.Toggles;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Dialogs;
using Halfling.Gui.Layout;
using Halfling.Gui.Text;
using Halfling.Input;
using Halfling.Pooling;
using System.Diagnostics.CodeAnalysis;
using static Garvetix.Input.Inputs;
using Garvetix.Multiplayer;

namespace Garvetix.Game.Gui.Build;

internal partial class BuildToolbox : LayoutBox, IBuildModeProvider, IShipToolbox
{
	readonly Dictionary<ShipRules, ListBox> _groupButtonsBoxes;
	/// <summary>
	/// Lookup used by SelectPartType, so a part type with no entry here cannot be selected from
	/// outside.
	/// </summary>
	readonly Dictionary<PartRules, SelectableButton> _partButtons;
	readonly Dictionary<Widget, int> _buttonSortIndexes;
	readonly Dictionary<DoorRules, SelectableButton> _doorButtons;
	readonly List<ShipStatBar> _statBars;
	/// <summary>
	/// Resource amounts keyed by resource ID; the two dictionaries below pair each ID with costed
	/// quantities for buying and refunding.
	/// </summary>
	readonly Dictionary<ID<ResourceRules>, int> _availableResources;
	readonly Dictionary<ID<ResourceRules>, CostedQuantities> _buyableResources;
	readonly Dictionary<ID<ResourceRules>, CostedQuantities> _refundableResources;

	/// <summary>
	/// Raises the view's bottom edge to the toolbox's top edge, so the visible area ends where the
	/// toolbox begins.
	/// </summary>
	public void AdjustViewingRect(ref Rect viewRect)
	{
		viewRect.Bottom = PrimaryWidget.ScreenRect.Top;
	}

	/// <summary>
	/// The order of checks decides the result: illegal construction forces blueprints mode even
	/// with repair selected, while the repair exemption comes before the blueprint-validity and
	/// rebuild checks. Example: with legal construction, exemption requested and a visible,
	/// selected repair tool, the result is false even if the blueprints are invalid.
	/// </summary>
	public bool RequiresBlueprintsMode(Ship ship, bool exemptIfRepairSelected)
	{
		if (ship is null)
		{
			throw new ArgumentNullException(nameof(ship));
		}

		if (!ship.IsConstructionLegal)
		{
			return true;
		}

		if (exemptIfRepairSelected && _repairToolBtn.SelfActive && _repairToolBtn.IsSelected)
		{
			return false;
		}

		if (!ship.AreBlueprintsValid)
		{
			return true;
		}

		// A construction that differs from its rebuild still forces blueprints mode, unless the
		// ship has pending local optimistic multiplayer updates.
		if (!ship.ConstructionEqualsRebuild() && !MPUpdateShipInput.HasPendingLocalOptimisticUpdates(ship))
		{
			return true;
		}

		return false;
	}

	/// <summary>
	/// Returns false when no button was registered for the part type, and the selection is left
	/// unchanged.
	/// </summary>
	public bool SelectPartType(PartRules part)
	{
		if (part is null)
		{
			throw new ArgumentNullException(nameof(part));
		}

		if (_partButtons.TryGetValue(part, out SelectableButton? button))
		{
			// The item button's parent widget stores its group button in UserData; that group
			// button is selected as well as the item.
			if (button.Parent.Widget.UserData is SelectableButton groupButton)
			{
				groupButton.IsSelected = true;
			}

			button.IsSelected = true;
			return true;
		}

		return false;
	}

	/// <summary>
	/// Same flow as SelectPartType, but it looks the button up in the door dictionary.
	/// </summary>
	public bool SelectDoorType(DoorRules door)
	{
		if (door is null)
		{
			throw new ArgumentNullException(nameof(door));
		}

		if (_doorButtons.TryGetValue(door, out SelectableButton? button))
		{
			if (button.Parent.Widget.UserData is SelectableButton groupButton)
			{
				groupButton.IsSelected = true;
			}

			button.IsSelected = true;
			return true;
		}

		return false;
	}

	/// <summary>
	/// The await is inside the using block, so the loaded ship is disposed only after paste loading
	/// finishes; a failed load (null) does nothing.
	/// </summary>
	public async void LoadFileIntoPasteMode(string filename)
	{
		using (Ship? prototype = Ship.TryLoad(filename, true, copyFallback: 0, loadCrew: true, inBlueprintsMode: true, loadParts: true, backgroundLoad: false, alwaysUseLegacyUpgradeBehavior: false, shipID: null))
		{
			if (prototype is not null)
			{
				await LoadShipIntoPasteModeAsync(prototype);
			}
		}
	}

	/// <summary>
	/// Load the specified prototype into paste mode, if it has at least one blueprint part. If not, this will silently do nothing.
	/// Note that prototype is not disposed of.
	/// </summary>
	public async void LoadShipIntoPasteMode(Ship prototype)
	{
		// As an async void wrapper, any exception from the task, such as the null check below, is
		// raised on the synchronization context rather than returned to the caller.
		await LoadShipIntoPasteModeAsync(prototype);
	}

	private async Task LoadShipIntoPasteModeAsync(Ship prototype)
	{
		if (prototype is null)
		{
			throw new ArgumentNullException(nameof(prototype));
		}

		// Ship rules are compared by reference, so the prototype must share the current ship's
		// rules object.
		if (!ReferenceEquals(prototype.Rules, _ship?.Rules))
		{
			OneButtonDialog.Show(Strings.GetText("Misc/ShipClassIncompatible"));
			return;
		}

		if (prototype.BlueprintParts.Count == 0)
		{
			return;
		}

		ITextProvider description = Strings.KeyStringFmt("BuildBox/LoadBlueprintsOptionsPasteFmt", prototype.Metadata.XmlShipName);
		LoadBlueprintsOptionsDialog options = new(description, false, false, true, true, false, false);

		// Control returns here only after the dialog state ends, and the toolbox may have changed
		// meanwhile; the next check stops the paste if the ship's sim no longer matches this
		// toolbox's Sim.
		await App.Director.PushState(options);

		if (options.WasCanceled || !ReferenceEquals(_ship?.Sim, Sim))
		{
			return;
		}

		// Parts are copied into a pooled set that is released when the block ends; CopyParts
		// receives this set, not the prototype's own collection.
		using (TempHashSet<BlueprintPart> parts = TempHashSet<BlueprintPart>.Alloc(prototype.BlueprintParts))
		{
			_selectPartsState.CopyParts(parts, _ship.Rules, options.LoadCrew, options.LoadResources);

			// The select-parts button is selected only when the switch to paste mode succeeds.
			if (_selectPartsState.SwitchToPasteMode())
			{
				_selectPartsBtn.IsSelected = true;
			}
		}
	}

	public void FlashCommandPoints()
	{
		_commandPointBar.Flash(WidgetRules.Instance.BadTextColor, Rules.ErrorFlashCount, Rules.ErrorFlashInterval);
	}

	/// <summary>
	/// Only a negative net change can be insufficient, and blueprint editing is exempt unless
	/// blueprintConstruct is set. Example: netCP -5 with 3 remaining and 10 provided gives required
	/// 5 &gt; 3, so true; with 0 provided it is false. A null _ship makes the lifted comparison
	/// false.
	/// </summary>
	public bool HasInsufficientCommandPoints(int netCP, bool blueprintConstruct = false)
	{
		if (netCP < 0 && (!IsEditingBlueprints || blueprintConstruct) && !Settings.BuildAllowInsufficientCommand)
		{
			int required = -netCP;

			if (required > _ship?.Parts.CommandPointsRemaining)
			{
				return _ship?.Parts.CommandPointsProvided > 0;
			}
		}

		return false;
	}
	[MemberNotNull(nameof(_undoBtn))]
   [MemberNotNull(nameof(_redoBtn))]
   [MemberNotNull(nameof(_menu))]
   [MemberNotNull(nameof(_saveSelectedBtn))]
   [MemberNotNull(nameof(_discardBtn))]
   [MemberNotNull(nameof(_clearBtn))]
   [MemberNotNull(nameof(_clearInvalidBtn))]
   [MemberNotNull(nameof(_recenterBtn))]
   [MemberNotNull(nameof(_forgetDestroyedBtn))]
   void AddMenus(LayoutBox box)
	{
		_undoBtn = new ImageButton(WidgetRules.Instance.UndoButton)
		{
			DockMode = DockMode.Top
		};
		_undoBtn.Clicked += OnUndoClicked;
		// The shader swap shows the icon in full color while input is enabled and with the
		// disabled shader otherwise.
		_undoBtn.InputActivated += (a, b) => { _undoBtn.ImageSprite.Shader = null; };
		_undoBtn.InputDeactivated += (a, b) => { _undoBtn.ImageSprite.Shader = WidgetRules.Instance.DisabledIconShader; };
		box.DockedChildren.Add(_undoBtn);

		_redoBtn = new ImageButton(WidgetRules.Instance.RedoButton)
		{
			DockMode = DockMode.Top
		};
		_redoBtn.Clicked += OnRedoClicked;
		_redoBtn.InputActivated += (a, b) => { _redoBtn.ImageSprite.Shader = null; };
		_redoBtn.InputDeactivated += (a, b) => { _redoBtn.ImageSprite.Shader = WidgetRules.Instance.DisabledIconShader; };
		box.DockedChildren.Add(_redoBtn);

		_menu = new MenuCategory(WidgetRules.Instance.HamburgerMenuUp)
		{
			DockMode = DockMode.Top
		};
		box.DockedChildren.Add(_menu);

		MenuItem saveBtn = _menu.AddItem(Strings.KeyString("Hud/SaveShip"));
		saveBtn.ToolTips.TextProvider = Strings.KeyString("Hud/SaveShipTip");
		saveBtn.Clicked += OnSaveClicked;

		_saveSelectedBtn = _menu.AddItem(Strings.KeyString("BuildBox/SaveSelected"));
		_saveSelectedBtn.ToolTips.TextProvider = Strings.KeyString("BuildBox/SaveSelectedTip");
		_saveSelectedBtn.Clicked += OnSaveSelectedClicked;

		LoadReplaceButton = _menu.AddItem(Strings.KeyString("BuildBox/LoadShipReplace"));
		LoadReplaceButton.ToolTips.TextProvider = Strings.KeyString("BuildBox/LoadShipReplaceTip");
		LoadReplaceButton.Clicked += OnLoadShipReplaceClicked;

		LoadIntoButton = _menu.AddItem(Strings.KeyString("BuildBox/LoadShipInto"));
		LoadIntoButton.ToolTips.TextProvider = Strings.KeyString("BuildBox/LoadShipIntoTip");
		LoadIntoButton.Clicked += OnLoadShipIntoClicked;

		// The PNG import item exists only when NetManager.AlwaysUpdate is false, and no reference
		// to it is kept.
		if(!Game.NetManager.AlwaysUpdate)
		{
			MenuItem importPicBtn = _menu.AddItem(Strings.KeyString("BuildBox/ImportPng"));
			importPicBtn.ToolTips.TextProvider = Strings.KeyString("BuildBox/ImportPngTip");
			importPicBtn.Clicked += OnImportPngClicked;
		}

		// The separator is kept so its visibility can be tied to the blueprints toggle below.
		MenuSeparator separator = _menu.AddSeparator();

		_discardBtn = _menu.AddItem(Strings.KeyString("BuildBox/Discard"));
		_discardBtn.ToolTips.TextProvider = Strings.KeyString("BuildBox/DiscardTip");
		_discardBtn.ToolTips.InputDisabledTextProvider = Strings.KeyString("BuildBox/CantDiscardTip");
		_discardBtn.Clicked += OnDiscardBlueprintChangesClicked;

		_clearBtn = _menu.AddItem(Strings.KeyString("BuildBox/Clear"));
		_clearBtn.ToolTips.TextProvider = Strings.KeyString("BuildBox/ClearTip");
		_clearBtn.ToolTips.InputDisabledTextProvider = Strings.KeyString("BuildBox/CantClearTip");
		_clearBtn.Clicked += OnClearBlueprintsClicked;

		_clearInvalidBtn = _menu.AddItem(Strings.KeyString("BuildBox/ClearInvalid"));
		_clearInvalidBtn.ToolTips.TextProvider = Strings.KeyString("BuildBox/ClearInvalidTip");
		_clearInvalidBtn.ToolTips.InputDisabledTextProvider = Strings.KeyString("BuildBox/CantClearInvalidTip");
		_clearInvalidBtn.Clicked += OnClearInvalidBlueprintsClicked;

		_recenterBtn = _menu.AddItem(Strings.KeyString("BuildBox/Recenter"));
		_recenterBtn.ToolTips.TextProvider = Strings.KeyString("BuildBox/RecenterTip");
		_recenterBtn.ToolTips.InputDisabledTextProvider = Strings.KeyString("BuildBox/CantRecenterTip");
		_recenterBtn.Clicked += OnRecenterBlueprintsClicked;

		_forgetDestroyedBtn = _menu.AddItem(Strings.KeyString("BuildBox/ForgetDestroyed"));
		_forgetDestroyedBtn.ToolTips.TextProvider = Strings.KeyString("BuildBox/ForgetDestroyedTip");
		_forgetDestroyedBtn.ToolTips.InputDisabledTextProvider = Strings.KeyString("BuildBox/NothingToForget");
		_forgetDestroyedBtn.Clicked += OnForgetDestroyedClicked;

		_menu.AddSeparator();

		MenuToggleItem showTransfers = _menu.AddToggleItem(ToggleButton.Style.Checkbox, Strings.KeyString("BuildBox/ShowResourceDeliveries"), Settings.ShowResourceTransfers);
		showTransfers.ToolTips.TextProvider = Strings.KeyString("BuildBox/ShowResourceDeliveriesTip");
		// Activated reloads the checkbox from the setting, and SelectionChanged writes the user's
		// choice back to it.
		showTransfers.Activated += (a, b) => { showTransfers.IsSelected = Settings.ShowConstructionResourceDeliveries; };
		showTransfers.SelectionChanged += (a, b) => { Settings.ShowConstructionResourceDeliveries = showTransfers.IsSelected; };

		MenuToggleItem missingPartWarning = _menu.AddToggleItem(ToggleButton.Style.Checkbox, Strings.KeyString("Settings/Designer/ShowMissingPartsWarning"), Settings.ShowMissingPartsWarning);
		missingPartWarning.ToolTips.TextProvider = Strings.KeyString("Settings/Designer/ShowMissingPartsWarningTip");
		missingPartWarning.Activated += (a, b) => { missingPartWarning.IsSelected = Settings.ShowMissingPartsWarning; };
		missingPartWarning.SelectionChanged += (a, b) => { Settings.ShowMissingPartsWarning = missingPartWarning.IsSelected; };

		// Show blueprint-only commands only when in Blueprint mode:
		SelectionStateToggle inBlueprintsModeToggle = new(_blueprintsToggle.SelectionController, true);
		// The separator stays visible outside blueprints mode while the forget-destroyed item,
		// which sits below it and has no mode toggle of its own, is active.
		_blueprintsToggle.ComponentToggles[separator] = new OrToggle(inBlueprintsModeToggle, new SelfActiveStateToggle(_forgetDestroyedBtn, true));
		// Each blueprint-only command is shown or hidden by the toggle's selection state.
		_blueprintsToggle.ComponentToggles[_discardBtn] = inBlueprintsModeToggle;
		_blueprintsToggle.ComponentToggles[_clearBtn] = inBlueprintsModeToggle;
		_blueprintsToggle.ComponentToggles[_clearInvalidBtn] = inBlueprintsModeToggle;
		_blueprintsToggle.ComponentToggles[_recenterBtn] = inBlueprintsModeToggle;
	}

	/// <summary>
	/// Selecting and deselecting by the controller are disabled, so a click does not flip the state
	/// by itself; OnBlueprintsToggled handles clicks.
	/// </summary>
	[MemberNotNull(nameof(_blueprintsToggle))]
	void AddBlueprintsToggle(LayoutBox box)
	{
		_blueprintsToggle = new ToggledImageButton(Rules.BlueprintsOffSprite, WidgetRules.Instance.SwitchButton);
		_blueprintsToggle.Size = new Vector2(50, 50);
		_blueprintsToggle.ToolTips.TextProvider = Strings.KeyString("BuildBox/EditBlueprintsTip");
		_blueprintsToggle.Selected += OnBlueprintEditingActivated;
		_blueprintsToggle.Deselected += OnBlueprintEditingDeactivated;
		_blueprintsToggle.SelectionController.EnableSelect = false;
		_blueprintsToggle.SelectionController.EnableDeselect = false;
		_blueprintsToggle.Hotkey = Design.ToggleBlueprints;
		_blueprintsToggle.Clicked += OnBlueprintsToggled;
		box.AddChild(_blueprintsToggle);

		// Entering blueprints mode deselects the repair tool, so _repairToolBtn must exist before
		// the toggle is first selected.
		_blueprintsToggle.Selected += (a, b) =>
		{
			_blueprintsToggle.ImageSprite.CopySpriteFrom(Rules.BlueprintsOnSprite);
			_repairToolBtn.IsSelected = false;
		};

		_blueprintsToggle.Deselected += (a, b) => { _blueprintsToggle.ImageSprite.CopySpriteFrom(Rules.BlueprintsOffSprite); };
	}

	void AddMirrorModeButton(LayoutBox box)
	{
		ToggledImageButton mirrorBtn = new(Rules.MirrorOffSprite, WidgetRules.Instance.SwitchButton);
		mirrorBtn.Size = new Vector2(50, 50);
		mirrorBtn.ToolTips.TextProvider = Strings.KeyString("BuildBox/MirrorToggleTip");
		mirrorBtn.Hotkey = Design.ToggleMirrorMode;
		mirrorBtn.SelectionController.EnableSelect = true;
		mirrorBtn.SelectionController.EnableDeselect = true;
		box.AddChild(mirrorBtn);

		// Each activation reloads the selection from Settings.MirrorConstruct; Selected and
		// Deselected write it back and swap the sprite.
		mirrorBtn.Activated += (a, b) =>
		{
			mirrorBtn.IsSelected = Settings.MirrorConstruct;
		};

		mirrorBtn.Selected += (a, b) =>
		{
			mirrorBtn.ImageSprite.CopySpriteFrom(Rules.MirrorOnSprite);
			Settings.MirrorConstruct = true;
		};

		mirrorBtn.Deselected += (a, b) =>
		{
			mirrorBtn.ImageSprite.CopySpriteFrom(Rules.MirrorOffSprite);
			Settings.MirrorConstruct = false;
		};

		// Alt-click flips the selection, which fires Selected or Deselected and so updates both
		// the sprite and the setting.
		mirrorBtn.ConfigureAltClick(General.UIAltClick, (a, b) =>
		{
			if (mirrorBtn.IsSelected)
			{
				mirrorBtn.IsSelected = false;
			}
			else
			{
				mirrorBtn.IsSelected = true;
			}
		}, WidgetRules.Instance.RightClickCursor);
	}
}
