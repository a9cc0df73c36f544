/*
 * A command-card button that fires the part UI triggers whose ID matches its rules. It looks at
 * the selected parts, or at every part of the selected ships when no part is selected. The
 * constructor registers OnUpdatingUIState with the command card so it runs before input while the
 * card is active. Each time it runs, it decides whether the button is shown and clickable, and it
 * can raise a click from the hotkey. A click collects the same triggers, filters them and sends
 * the survivors as one MPUITriggersInput through the game's net manager.
 */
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
		// The rules' sort order is stored as widget user data.
		base.UserData = rules.SortOrder;
		base.ClickController.HotkeyMode = ClickMode.RightReleased;
		base.StateNormalTextRenderer.XmlFormatting = true;
		base.StateHighlightedTextRenderer.XmlFormatting = true;
		base.StatePressedTextRenderer.XmlFormatting = true;
		base.StateDisabledTextRenderer.XmlFormatting = true;
		base.Clicked += OnClicked;
		// Runs the state update only while the command card is active, so visibility and the
		// hotkey check follow the current selection.
		commandCard.BeforeInputWhileActive(OnUpdatingUIState);
	}

	/// <summary>
	/// Gathers matching triggers, filters them, and enqueues them as a single multiplayer input.
	/// </summary>
	private void OnClicked(object sender, EventArgs e)
	{
		using TempList<PartUITrigger> triggers = TempList<PartUITrigger>.Alloc();
		// A part selection takes precedence: ships are scanned only when no part is selected.
		if (Sim.PlayerInput.SelectedParts.Count > 0)
		{
			foreach (Ships.Parts.Part selectedPart in Sim.PlayerInput.SelectedParts)
			{
				PartUITrigger trigger = PartUITrigger.GetOnPart(selectedPart, Rules.TriggerID);
				if (trigger != null)
				{
					triggers.Add(trigger);
				}
			}
		}
		else
		{
			foreach (Ship selectedShip in Sim.PlayerInput.SelectedShips)
			{
				PartUITrigger.GetAllOnShip(selectedShip, Rules.TriggerID, triggers);
			}
		}
		if (triggers.Count <= 0)
		{
			return;
		}
		// Shuffling before the first-match break means OnlyOne fires a random eligible trigger,
		// not always the first one in selection order.
		if (Rules.OnlyOne)
		{
			Halfling.App.Rand.RandomizeOrder(triggers);
		}
		MPUITriggersInput triggersInput = new MPUITriggersInput();
		foreach (PartUITrigger trigger in triggers)
		{
			// A trigger passes only if the local player can command its ship and it is
			// operational. If its rules require a command, the ship must also accept commands from
			// the local player.
			if (trigger.Ship.Commands.IsCommandableByLocalPlayer && (!trigger.Rules.RequiresCommand || trigger.Ship.Commands.CanExecuteCommandsFromLocalPlayer) && trigger.IsOperational)
			{
				triggersInput.Triggers.Add(trigger);
				if (Rules.OnlyOne)
				{
					break;
				}
			}
		}
		// The input is enqueued even when no trigger passed the filter, in which case its Triggers
		// list is empty.
		Game.NetManager.EnqueueInput(triggersInput);
	}

	/// <summary>
	/// Recomputes from the current selection whether the button is shown (any commandable trigger)
	/// and clickable (any usable trigger).
	/// </summary>
	private void OnUpdatingUIState(object sender, EventArgs e)
	{
		bool anyCommandable = false;
		bool anyUsable = false;
		using TempList<PartUITrigger> triggers = TempList<PartUITrigger>.Alloc();
		if (Sim.PlayerInput.SelectedParts.Count > 0)
		{
			foreach (Ships.Parts.Part selectedPart in Sim.PlayerInput.SelectedParts)
			{
				PartUITrigger trigger = PartUITrigger.GetOnPart(selectedPart, Rules.TriggerID);
				if (trigger != null)
				{
					triggers.Add(trigger);
				}
			}
		}
		else
		{
			foreach (Ship selectedShip in Sim.PlayerInput.SelectedShips)
			{
				PartUITrigger.GetAllOnShip(selectedShip, Rules.TriggerID, triggers);
			}
		}
		// The loop stops at the first usable trigger, and any trigger reaching that point has
		// already set anyCommandable.
		foreach (PartUITrigger trigger in triggers)
		{
			if (!trigger.Ship.Commands.IsCommandableByLocalPlayer)
			{
				continue;
			}
			anyCommandable = true;
			if (trigger.IsOperational && (!trigger.Rules.RequiresCommand || trigger.Ship.Commands.CanExecuteCommandsFromLocalPlayer))
			{
				anyUsable = true;
				break;
			}
		}
		// The hotkey raises a click only when the button would be clickable, so a disabled button
		// ignores it.
		if (anyCommandable && anyUsable && Inputs.GetPartTriggerHotkey(Rules).WasPressed)
		{
			base.ClickController.InvokeClicked();
		}
		base.SelfActive = anyCommandable;
		base.SelfInputActive = anyUsable;
	}
}
