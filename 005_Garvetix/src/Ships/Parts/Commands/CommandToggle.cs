/*
 * Exposes whether the ship can execute commands as a part toggle. On attach it copies
 * Ship.Commands.CanExecuteCommands, then follows the gained and lost events until detach.
 */
using System;
using Garvetix.Ships.Parts.Crew;
using Garvetix.Ships.Parts.Graphics;
using Garvetix.Ships.Parts.Logic;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Commands;

internal class CommandToggle : PartComponent, IPartComponentToggle {
	public CommandToggleRules Rules { get; }

	private bool p_isToggleOn;

	public bool IsToggleOn {
		get => this.p_isToggleOn;
		// ToggleChanged fires only on a real change, so the copy made on attach stays silent when
		// it matches the current value, which is false for a new instance.
		private set {
			if (value != this.p_isToggleOn) {
				this.p_isToggleOn = value;
				this.ToggleChanged?.Invoke(this, EventArgs.Empty);
			}
		}
	}
	public event EventHandler<EventArgs>? ToggleChanged;

	/// <summary>
	/// There is no pending state here, so the anticipated value is the current one.
	/// </summary>
	bool IPartComponentToggle.IsToggleOnAnticipated => IsToggleOn;

	public CommandToggle(CommandToggleRules rules) : base(rules) {
		Rules = rules;
	}

	protected sealed override void OnPartAttached() {
		this.IsToggleOn =  Ship.Commands.CanExecuteCommands;
		this.Ship.Commands.CommandExecutionGained += OnCommandExecutionGained;
		this.Ship.Commands.CommandExecutionLost += OnCommandExecutionLost;
	}

	protected override void OnPartDetaching() {
		this.Ship.Commands.CommandExecutionGained -= OnCommandExecutionGained;
		this.Ship.Commands.CommandExecutionLost -= OnCommandExecutionLost;
	}

	private void OnCommandExecutionGained(object? sender, EventArgs descriptors) {
		this.IsToggleOn = true;
	}

	private void OnCommandExecutionLost(object? sender, EventArgs descriptors) {
		this.IsToggleOn = false;
	}
}
