using System;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Input;
using Garvetix.Ships;
using Garvetix.Ships.Parts.UI;
using Garvetix.Simulation;
using Halfling.Gui;
using Halfling.Gui.Components.Input;
using Halfling.Pooling;
using JetBrains.Annotations;

namespace Garvetix.Game.Gui;

/// <summary>
/// Toolbar button that fires one part trigger on the current selection, by click or by the hotkey
/// of its rules.
/// </summary>
internal class PartTriggerButton : ImageButton
{
	public GameRoot Game
	{
		get;
	}

	[UsedImplicitly]
	public SimRoot Sim => Game.Sim;

	public PartTriggerGuiRules Rules
	{
		get;
	}

	public PartTriggerButton(BaseCommandCard commandCard, PartTriggerGuiRules rules)
		: base(rules.ButtonSprite, ShipGui.SHIP_BUTTON)
	{
		if (commandCard == null)
		{
			throw new ArgumentNullException(nameof(commandCard));
		}
		if (rules == null)
		{
			throw new ArgumentNullException(nameof(rules));
		}
		Game = commandCard.Game;
		Rules = rules;
		base.TextProvider = rules.ButtonTextKey;
		base.ToolTips.TextProvider = rules.ButtonToolTipKey;
		base.UserData = rules.SortOrder;
		// The hotkey is still handled by OnUpdatingUIState, which calls InvokeClicked itself.
		base.ClickController.HotkeyMode = ClickMode.RightReleased;
		base.StateNormalTextRenderer.XmlFormatting = true;
		base.StateHighlightedTextRenderer.XmlFormatting = true;
		base.StatePressedTextRenderer.XmlFormatting = true;
		base.StateDisabledTextRenderer.XmlFormatting = true;
		base.Clicked += OnClicked;
		// Runs each input pass while the command card is active, so visibility, enablement and
		// hotkey polling follow the selection.
		commandCard.BeforeInputWhileActive(OnUpdatingUIState);
	}

	private void OnClicked(object sender, EventArgs e)
	{
		using TempList<PartUITrigger> pooledList = TempList<PartUITrigger>.Alloc();
		// A part selection takes precedence; ships are searched only when no parts are selected.
		if (Sim.PlayerInput.SelectedParts.Count > 0)
		{
			foreach (Ships.Parts.Part selectedPart in Sim.PlayerInput.SelectedParts)
			{
				PartUITrigger onPart = PartUITrigger.GetOnPart(selectedPart, Rules.TriggerID);
				if (onPart != null)
				{
					pooledList.Add(onPart);
				}
			}
		}
		else
		{
			foreach (Ship selectedShip in Sim.PlayerInput.SelectedShips)
			{
				PartUITrigger.GetAllOnShip(selectedShip, Rules.TriggerID, pooledList);
			}
		}
		// Nothing matched, so no input is queued.
		if (pooledList.Count <= 0)
		{
			return;
		}
		// Shuffling before taking the first usable trigger means repeated presses pick among
		// matches at random instead of always the same part.
		if (Rules.OnlyOne)
		{
			Halfling.App.Rand.RandomizeOrder(pooledList);
		}
		MPUITriggersInput mPUITriggersInput = new MPUITriggersInput();
		foreach (PartUITrigger item in pooledList)
		{
			// The same usability test as in OnUpdatingUIState, so a click can only send triggers
			// that enabled the button.
			if (item.Ship.Commands.IsCommandableByLocalPlayer && (!item.Rules.RequiresCommand || item.Ship.Commands.CanExecuteCommandsFromLocalPlayer) && item.IsOperational)
			{
				mPUITriggersInput.Triggers.Add(item);
				if (Rules.OnlyOne)
				{
					break;
				}
			}
		}
		// Triggers are not fired here; they go through the network input queue so every peer
		// applies them. The input may hold no triggers if none were usable.
		Game.NetManager.EnqueueInput(mPUITriggersInput);
	}

	private void OnUpdatingUIState(object sender, EventArgs e)
	{
		bool flag = false;
		bool flag2 = false;
		using TempList<PartUITrigger> pooledList = TempList<PartUITrigger>.Alloc();
		if (Sim.PlayerInput.SelectedParts.Count > 0)
		{
			foreach (Ships.Parts.Part selectedPart in Sim.PlayerInput.SelectedParts)
			{
				PartUITrigger onPart = PartUITrigger.GetOnPart(selectedPart, Rules.TriggerID);
				if (onPart != null)
				{
					pooledList.Add(onPart);
				}
			}
		}
		else
		{
			foreach (Ship selectedShip in Sim.PlayerInput.SelectedShips)
			{
				PartUITrigger.GetAllOnShip(selectedShip, Rules.TriggerID, pooledList);
			}
		}
		foreach (PartUITrigger item in pooledList)
		{
			if (!item.Ship.Commands.IsCommandableByLocalPlayer)
			{
				continue;
			}
			// Shown when any matching trigger is on a ship the local player may command.
			flag = true;
			// Enabled only once one of those is also operational and, where it requires command,
			// executable now.
			if (item.IsOperational && (!item.Rules.RequiresCommand || item.Ship.Commands.CanExecuteCommandsFromLocalPlayer))
			{
				flag2 = true;
				break;
			}
		}
		// Hotkey fires only when the button would accept a click.
		if (flag && flag2 && Inputs.GetPartTriggerHotkey(Rules).WasPressed)
		{
			base.ClickController.InvokeClicked();
		}
		base.SelfActive = flag;
		base.SelfInputActive = flag2;
	}
}
