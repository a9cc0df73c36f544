/*
 * A part toggle that follows whether the ship is under direct control. The static broadcasts reach
 * each toggle attached to a ship through a weak table keyed by ship, which is filled on attach and
 * emptied on detach. Without a weapon rule, the toggle simply follows activation and deactivation.
 * With one, activation subscribes a fixed-update callback. That callback sets the toggle from the
 * weapon's direct-control state each tick and unsubscribes itself once the ship's confirmed
 * command is no longer direct control.
 */
using System.Runtime.CompilerServices;
using Garvetix.Data;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Parts.Logic;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Weapons;

#region Implementation

/// <summary>
/// Toggle is on while the ship is under direct control, or, if a weapon is set,
/// while that weapon is under direct control (optionally only while its binding is pressed).
/// </summary>
internal class DirectControlToggle : PartComponent, IPartComponentToggle
{
	private const int FixedUpdatePriority = -27;

	public DirectControlToggleRules Rules
	{
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		get => Unsafe.As< DirectControlToggleRules >( base.Rules );
	}

    // Only used when weapon is set.
	private Weapon _weapon;
	/// <summary>
	/// Prevents registering the fixed-update callback twice, and tells detach whether it has to be
	/// unregistered.
	/// </summary>
	private bool _fuEnabled;

	public static void OnDirectControlActivated( Ship ship )
	{
		if (ship == null)
			throw new ArgumentNullException(nameof(ship));

		// A ship with no attached toggles has no table entry, so nothing happens.
		if (s_shipToggles.TryGetValue(ship, out List<DirectControlToggle> list))
		{
			for (int i = 0; i < list.Count; i++)
			{
				list[i].OnDirectControlActivated();
			}
		}
	}

	public static void OnDirectControlDeactivated( Ship ship )
	{
		if (ship == null)
			throw new ArgumentNullException(nameof(ship));

		if (s_shipToggles.TryGetValue(ship, out List<DirectControlToggle> list))
		{
			for (int i = 0; i < list.Count; i++)
			{
				list[i].OnDirectControlDeactivated();
			}
		}
	}

	protected sealed override void OnAddedToPart( Part part )
	{
		if ( Rules.Weapon is { } weaponRulesID )
		{
			// Resolved once here; OnFixedUpdate dereferences it without a check, so it relies on
			// the named component being a Weapon on this part.
			_weapon = part.GetComponent< Weapon >( weaponRulesID );
		}
	}

	protected sealed override void OnRemovedFromPart( Part part )
	{
		_weapon = null;
	}

	protected sealed override void OnPartAttached()
	{
		// If we are being constructed with the player currently in direct control, we must subscribe immediately.
		if ( this.Ship.Commands.CurConfirmedCommand is DirectControlCommand )
			this.OnDirectControlActivated();

		// Track the ship this toggle is connected to.
		List<DirectControlToggle> list = s_shipToggles.GetValue(this.Ship, _ => new List<DirectControlToggle>());
		// GetValue creates the ship's list on first use. The weak table does not keep the ship
		// alive, so the list goes away with it.
		list.Add(this);
	}

	protected sealed override void OnPartDetaching()
	{
		// Unlink from ship.
		if ( !s_shipToggles.TryGetValue(this.Ship, out List<DirectControlToggle> list) || !list.Remove(this) )
			throw new Exception("DirectControlToggle was not associated with a ship.");

		// Forced off on detach; this raises ToggleChanged if the toggle was on.
		this.IsToggleOn = false;
		if (_fuEnabled)
		{
			this.Ship.Parts.UnregisterFixedUpdateCallback(FixedUpdatePriority, this.OnFixedUpdate);
			_fuEnabled = false;
		}
	}

	private void OnDirectControlActivated()
	{
		if (Rules.Weapon != null)
		{
			// Subscribe to fixed update to check if weapon binding is pressed.
			if (!_fuEnabled)
			{
				this.Ship.Parts.RegisterFixedUpdateCallback(FixedUpdatePriority, this.OnFixedUpdate);
				_fuEnabled = true;
			}
		}
		else
		{
			this.IsToggleOn = true;
		}
	}

	private void OnDirectControlDeactivated()
	{
		// With a weapon, nothing happens here; the fixed-update callback sees the command change
		// on its next tick and unsubscribes.
		if (Rules.Weapon == null)
		{
			this.IsToggleOn = false;
		}
	}

	private void OnFixedUpdate( Halfling.Timing.FixedUpdater fixedUpdater, Halfling.Scene2D.SceneRoot root )
	{
		// Set before the command check, so the tick that unsubscribes still updates the toggle
		// from the weapon's state.
		this.IsToggleOn = _weapon.IsUnderDirectControl && (!Rules.RequireWeaponBindingPressed || _weapon.IsDirectControlBindingPressed());

		// Unsubscribe if not in direct control.
		if ( !(Ship.Commands.CurConfirmedCommand is DirectControlCommand) )
		{
			Ship.Parts.UnregisterFixedUpdateCallback(FixedUpdatePriority, this.OnFixedUpdate);
			_fuEnabled = false;
		}
	}

	private static readonly ConditionalWeakTable<Ship, List<DirectControlToggle>> s_shipToggles = new ConditionalWeakTable<Ship, List<DirectControlToggle>>();

	public event EventHandler<EventArgs> ToggleChanged;

	private bool p_isToggleOn;
	/// <summary>
	/// ToggleChanged fires only when the value actually changes.
	/// </summary>
	public bool IsToggleOn { get => p_isToggleOn; private set
	{
		if (value != p_isToggleOn)
		{
			p_isToggleOn = value;
			ToggleChanged?.Invoke(this, EventArgs.Empty);
		}
	} }

	bool IPartComponentToggle.IsToggleOnAnticipated => this.IsToggleOn;

	public DirectControlToggle( DirectControlToggleRules rules )
		: base( rules )
	{
	}
}

#endregion
#region Rules

[ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "DirectControlToggle")]
[ReflectivePortableHashing(Explicit = true)]
internal class DirectControlToggleRules : PartComponentRules
{
	/// <summary>
	/// When set, the toggle follows this weapon instead of the ship's command;
	/// RequireWeaponBindingPressed further demands the weapon's binding be held.
	/// </summary>
	[Serialize(Optional = true), PortableHash] public ID<PartComponentRules>? Weapon;
	[Serialize(Optional = true), PortableHash] public bool RequireWeaponBindingPressed = false;
	
	public override PartComponent CreateComponent()
	{
		return new DirectControlToggle(this);
	}
}

#endregion
