/*
 * Registers a part with the ship's command manager through ICommandManagerMembers on attach and
 * unregisters it on detach. It also re-raises its base operational changes as its own events.
 */
using System;
using Garvetix.Ships.Parts.Graphics;

namespace Garvetix.Ships.Parts.Commands;

internal class CommandProvider : OperationalPartComponent {
	public CommandProviderRules Rules { get; }

	/// <summary>
	/// Declared with new, these hide the base events, so only handlers subscribed through a
	/// CommandProvider-typed reference receive the raises below.
	/// </summary>
	public new event EventHandler<EventArgs>? BecameOperational;
	public new event EventHandler<EventArgs>? BecameNonOperational;

	public interface ICommandManagerMembers {
		void OnCommandProviderAdded(CommandProvider cp);
		void OnCommandProviderRemoved(CommandProvider cp);
	}

	public CommandProvider(CommandProviderRules rules) : base(rules) {
		Rules = rules;
	}

	protected sealed override void OnPartAttached() {
		((ICommandManagerMembers)this.Ship.Commands).OnCommandProviderAdded(this);
	}

	protected sealed override void OnPartDetaching() {
		((ICommandManagerMembers)this.Ship.Commands).OnCommandProviderRemoved(this);
	}

	protected sealed override void OnOperational() {
		this.BecameOperational?.Invoke(this, EventArgs.Empty);
	}

	protected sealed override void OnNonOperational() {
		this.BecameNonOperational?.Invoke(this, EventArgs.Empty);
	}
}
