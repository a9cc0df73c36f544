/*
 * A command-card button that clears explicit targets from the weapons of the selected targetor
 * parts. Before input on each frame, OnUpdatingUIState gathers targetors from selected parts, or
 * from selected ships when no part is selected. The button is shown if any targetor is on a
 * locally commandable ship. It is enabled only if one is also operational, has command rights, and
 * has a weapon showing explicit targets. A click, or the hotkey, sends a single
 * MPClearTargetsInput.
 */
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Input;
using Garvetix.Ships;
using Garvetix.Ships.Parts.UI;
using Garvetix.Ships.Parts.Weapons;
using Halfling;
using Halfling.Gui;
using Halfling.Gui.Components.Input;
using Halfling.Pooling;
using System.Linq;
using System;

namespace Garvetix.Game.Gui;

class PartTargetorCancelButton : ImageButton
{
	public GameRoot Game { get; }
	public Simulation.SimRoot Sim => Game.Sim;
	public PartTargetorGuiRules Rules { get; }

	public PartTargetorCancelButton(
		BaseCommandCard commandCard,
		PartTargetorGuiRules rules
	) : base(
		rules.CancelButtonSprite,
		ShipGui.SHIP_BUTTON
	) {
		if (commandCard  == null) throw new ArgumentNullException(nameof(commandCard ));
		if (rules        == null) throw new ArgumentNullException(nameof(rules       ));
		Game = commandCard.Game;
		Rules = rules;
		this.TextProvider = rules.CancelButtonTextKey;
		this.StateNormalTextRenderer     .XmlFormatting = true;
		this.StateHighlightedTextRenderer.XmlFormatting = true;
		this.StatePressedTextRenderer    .XmlFormatting = true;
		this.StateDisabledTextRenderer   .XmlFormatting = true;
		this.ToolTips.TextProvider = rules.CancelButtonToolTipKey;
		this.UserData = rules.SortOrder;
		this.ClickController.HotkeyMode = ClickMode.Single;
		Clicked += OnClicked;
		commandCard.BeforeInputWhileActive(OnUpdatingUIState);
	}
	/// <summary>
	/// Applies the same checks as the button state, then adds only the weapons that currently show
	/// explicit targets. The input is enqueued even if no weapon was added.
	/// </summary>
	private void OnClicked(object sender, EventArgs e)
	{
		using (var uiTargetors = TempList<PartUITargetor>.Alloc())
		{
			if (Sim.PlayerInput.SelectedParts.Count > 0)
			{
				foreach (var part in Sim.PlayerInput.SelectedParts)
				{
					var targetor = PartUITargetor.GetOnPart(part, Rules.TargetorID);
					if (targetor != null) uiTargetors.Add(targetor);
				}
			}
			else
			{
				foreach (var ship in Sim.PlayerInput.SelectedShips)
					PartUITargetor.GetAllOnShip(ship, Rules.TargetorID, uiTargetors);
			}
			var input = new MPClearTargetsInput();
			foreach (var targetor in uiTargetors)
			{
				if (!targetor.Ship.Commands.IsCommandableByLocalPlayer) continue;
				if (!targetor.IsOperational) continue;
				if (targetor.Rules.RequiresCommand)
				{
					if (!targetor.Ship.Commands.CanExecuteCommandsFromLocalPlayer) continue;
				}
				foreach (var weaponID in targetor.Rules.Weapons)
				{
					var weapon = targetor.Part.GetComponent<Weapon>(weaponID);
					if (weapon.ExplicitTargets.DisplayedCount > 0)
						input.Weapons.Add(weapon);
				}
			}
			Game.NetManager.EnqueueInput(input);
		}
	}

	private void OnUpdatingUIState(object sender, EventArgs e)
	{
		bool anyTargetorsSelected       = false;
		bool anyTargetorsCanAcceptTarget = false;
		using (var targetors = TempList<PartUITargetor>.Alloc())
		{
			if (Sim.PlayerInput.SelectedParts.Count > 0)
			{
				foreach (var part in Sim.PlayerInput.SelectedParts)
				{
					var targetor = PartUITargetor.GetOnPart(part, Rules.TargetorID);
					if (targetor != null) targetors.Add(targetor);
				}
			}
			else
			{
				foreach (var ship in Sim.PlayerInput.SelectedShips)
					PartUITargetor.GetAllOnShip(ship, Rules.TargetorID, targetors);
			}
			foreach (var uiTargetor in targetors)
			{
				if (!uiTargetor.Ship.Commands.IsCommandableByLocalPlayer) continue;
				anyTargetorsSelected = true;
				if (!uiTargetor.IsOperational) continue;
				if (uiTargetor.Rules.RequiresCommand && !uiTargetor.Ship.Commands.CanExecuteCommandsFromLocalPlayer) continue;
				// A targetor counts only if at least one of its weapons shows an explicit target,
				// so the button is disabled when there is nothing to clear.
				if (!uiTargetor.Rules.Weapons.Any(id => uiTargetor.Part.GetComponent<Weapon>(id).ExplicitTargets.DisplayedCount > 0)) continue;
				anyTargetorsCanAcceptTarget = true;
				break;
			}
			// The hotkey clicks the button only while the button would also be enabled.
			if (anyTargetorsSelected && anyTargetorsCanAcceptTarget && Inputs.GetPartTargetorCancelHotkey(Rules).WasPressed)
			{
				this.ClickController.InvokeClicked();
			}
			this.SelfActive = anyTargetorsSelected;
			this.SelfInputActive = anyTargetorsCanAcceptTarget;
		}
	}
}
