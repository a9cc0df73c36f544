/*
 * Models one thruster: a signed activation level clamped to its buffed range, a push on the ship
 * body at the thruster's location scaled by that level, and fuel burned from storages on the same
 * part. The ship's thruster manager drives it: its solver writes UncomittedActivationLevel, its
 * commit ramps ActivationRecoveryLevel and sets ActivationLevel, and its fixed update calls
 * ApplyForce. Becoming operational registers the thruster with that manager.
 */
using Halfling.Geometry;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts.Ammo;
using Garvetix.Ships.Parts.Logic;
using Halfling;
using Halfling.Gui.Quick;
using Halfling.Timing;
using JetBrains.Annotations;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Thrusters;

[UsedImplicitly]
partial class Thruster : OperationalChainablePartComponent, IPartComponentValue
{
	/// <summary>
	/// The thruster manager implements these explicitly, so they are reachable only through a cast,
	/// as OnOperational and OnNonOperational do.
	/// </summary>
	public interface IThrusterManagerMembers
	{
		void OnThrusterOperational(Thruster thruster);
		void OnThrusterNonOperational(Thruster thruster);
	}

	/// <summary>
	/// Maps each part to the thrusters added to it; the weak table does not keep a removed part
	/// alive.
	/// </summary>
	private static readonly ConditionalWeakTable<Part, List<Thruster>> s_partThrusters
		= new();

	private IAmmoStorage[]? _fuelStorages;

	/// <summary>
	/// Fractional fuel owed to each storage, index-aligned with FuelUsage and _fuelStorages; only
	/// whole units are burned, and the rest waits here across updates and saves.
	/// </summary>
	[Serialize(Optional = true)]
	private readonly float[] _accumulatedFuelUsages;

	public event EventHandler<EventArgs>? ActivationLevelChanged;

	event EventHandler<EventArgs> IPartComponentValue.ValueChanged
	{
		add => ActivationLevelChanged += value;
		remove => ActivationLevelChanged -= value;
	}

	public ThrusterRules Rules { get; }

	private float p_activationLevel;
	/// <summary>
	/// Clamped into the buffed range, so with a range of -1 to 1 a write of 1.5 stores 1; the event
	/// fires only when the stored value changes.
	/// </summary>
	[Serialize]
	public float ActivationLevel
	{
		get => p_activationLevel;
		set
		{
			var old = p_activationLevel;
			var min = Rules.MinActivation.GetValue(Part);
			var max = Rules.MaxActivation.GetValue(Part);
			p_activationLevel = Mathx.Min(Mathx.Max(value, min), max);
			if (!p_activationLevel.Equals(old))
				ActivationLevelChanged?.Invoke(this, EventArgs.Empty);
		}
	}

	/// <summary>
	/// The ramped level: the manager's commit moves it toward the uncommitted level by one fixed
	/// interval over the ramp time, and caps ActivationLevel at it.
	/// </summary>
	private float p_activationRecoveryLevel;
	[Serialize(Optional = true)]
	public float ActivationRecoveryLevel
	{
		get => p_activationRecoveryLevel;
		set
		{
			if (float.IsNaN(value)) throw new ArgumentException("Attempting to set ActivationRecoveryLevel to NaN.");
			var min = Rules.MinActivation.GetValue(Part);
			var max = Rules.MaxActivation.GetValue(Part);
			p_activationRecoveryLevel = Mathx.Min(Mathx.Max(value, min), max);
		}
	}

	/// <summary>
	/// Scratch level that the manager's solver writes; it takes effect only when the manager
	/// commits.
	/// </summary>
	private float p_uncomittedActivationLevel;
	public float UncomittedActivationLevel
	{
		get => p_uncomittedActivationLevel;
		set
		{
			if (float.IsNaN(value)) throw new ArgumentException("Attempting to set UncomittedActivationLevel to NaN.");
			var min = Rules.MinActivation.GetValue(Part);
			var max = Rules.MaxActivation.GetValue(Part);
			p_uncomittedActivationLevel = Mathx.Min(Mathx.Max(value, min), max);
		}
	}

	public override bool HasSaveState => true;

	float IPartComponentValue.Value
		=> IsOperational ? ActivationLevel : 0;

	public Thruster(ThrusterRules rules) : base(rules)
	{
		Rules = rules;
		_accumulatedFuelUsages = new float[rules.FuelUsage.Count];
	}

	public override void GetIntegrityHash(IntegrityHash iHash)
	{
		Part.Location.GetIntegrityHash(iHash);
		WorldPhysicsLocation.GetIntegrityHash(iHash);
		WorldPhysicsRotation.GetIntegrityHash(iHash);
		ActivationLevel.GetIntegrityHash(iHash);
		ActivationRecoveryLevel.GetIntegrityHash(iHash);
		IsOperational.GetIntegrityHash(iHash);
	}

	/// <summary>
	/// Full-activation force in world space as (X, Y, torque); the torque is the 2D cross product
	/// of the lever arm from the centre of mass with the force, so a push of (0, 10) at an arm of
	/// (2, 0) gives 20.
	/// </summary>
	public Vector3 GetWRF()
	{
		Vector2 com = Ship.Physics.Body.WorldCenter;
		Vector2 magnitude = GetWRFAtThruster();
		Vector2 vector = Location;
		vector = Ship.Physics.TransformPointToWorld(vector);
		float t = (magnitude.Y * (vector.X - com.X)) - (magnitude.X * (vector.Y - com.Y));
		return new Vector3(magnitude.X, magnitude.Y, t);
	}

	/// <summary>
	/// The same triple in ship space, with the lever arm measured from the body's local centre.
	/// </summary>
	public Vector3 GetSRF()
	{
		Vector2 com = Ship.Physics.Body.LocalCenter;
		Vector2 magnitude = GetSRFAtThruster();
		Vector2 vector = Location;

		float t = (magnitude.Y * (vector.X - com.X)) - (magnitude.X * (vector.Y - com.Y));
		return new Vector3(magnitude.X, magnitude.Y, t);
	}

	/// <summary>
	/// The push of the thruster at full activation, in world space: against the way it faces, as
	/// strong as its buffed force.
	/// </summary>
	public Vector2 GetWRFAtThruster()
		=> Vector2.FromAngle((float)Ship.Physics.TransformRotationToWorld(Rotation)) * -Rules.Force.GetValue(Part);

	/// <summary>
	/// The same push in the ship's space.
	/// </summary>
	public Vector2 GetSRFAtThruster()
		=> Vector2.FromAngle((float)Rotation) * -Rules.Force.GetValue(Part);

	/// <summary>
	/// Pushes the ship at the thruster for this fixed update, and burns the fuel that takes (whole
	/// units from each fuel storage; the fractions are carried to the next update). A thruster at
	/// zero pushes and burns nothing.
	/// </summary>
	public void ApplyForce()
	{
		if (ActivationLevel == 0f)
			return;

		// The force is scaled by the signed level, so a negative level pushes backward, while fuel
		// is burned on its absolute value.
		var force = GetWRFAtThruster() * ActivationLevel;
		var worldPoint = Ship.Physics.TransformPointToWorld(Location);
		Ship.Physics.Body.ApplyForce(force, worldPoint);

		if (_fuelStorages != null)
		{
			float seconds = (float)Sim.FixedUpdater.Interval;
			for (int i = 0; i < _fuelStorages.Length; i++)
			{
				// At level 1, a 0.02 s interval and 30 units per second, 0.6 is added each update;
				// after two updates 1.2 has built up, so 1 is burned and 0.2 is carried.
				_accumulatedFuelUsages[i] += Math.Abs(ActivationLevel) * seconds * Rules.FuelUsage[i].FuelUsagePerSecond.GetValue(Part);
				int used = (int)_accumulatedFuelUsages[i];
				if (used > 0 && _fuelStorages[i] != null)
				{
					_accumulatedFuelUsages[i] -= used;
					_fuelStorages[i].Ammo = Mathx.Max(0, _fuelStorages[i].Ammo - used);
				}
			}
		}
	}

	public override void DoExpandedDebugGui(QuickGui gui)
	{
		base.DoExpandedDebugGui(gui);
		if (_fuelStorages != null)
			for (int i = 0; i < _fuelStorages.Length; i++)
				PartDebugger.DoExpandableComponentGui(gui, (PartComponent)_fuelStorages[i], $"#{i}");
	}

	/// <summary>
	/// Returns the live registration list itself, or an empty sequence for a part with no
	/// thrusters.
	/// </summary>
	public static IEnumerable<Thruster> GetAllOnPart(Part part)
	{
		if (part is null) throw new ArgumentNullException(nameof(part));
		if (s_partThrusters.TryGetValue(part, out var list))
			return list;
		else
			return Enumerable.Empty<Thruster>();
	}

	/// <summary>
	/// Each fuel storage is looked up by its rules ID on this part, at the index of its FuelUsage
	/// entry.
	/// </summary>
	protected override void OnAddedToPart3(Part part)
	{
		if (Rules.FuelUsage.Count > 0)
		{
			_fuelStorages = new IAmmoStorage[Rules.FuelUsage.Count];
			for (int i = 0; i < _fuelStorages.Length; i++)
				_fuelStorages[i] = Part.GetComponent<IAmmoStorage>(Rules.FuelUsage[i].FuelStorage);
		}
		var list = s_partThrusters.GetValue(part, _ => new List<Thruster>());
		list.Add(this);
	}

	protected override void OnRemovedFromPart3(Part part)
	{
		_fuelStorages = null;
		// Throws when the thruster was never registered, so this must pair with OnAddedToPart3 on
		// the same part.
		if (!s_partThrusters.TryGetValue(part, out var list) || !list.Remove(this))
			throw new InvalidOperationException("Wasn't associated with a part.");
	}

	protected override void OnOperational()
	{
		((IThrusterManagerMembers)Ship.Thrusters).OnThrusterOperational(this);

		// Buff events matter only when force or range can be buffed; OnNonOperational unsubscribes
		// under the same test, so each subscription is undone.
		if (Rules.Force.IsBuffable
			|| Rules.MinActivation.IsBuffable
			|| Rules.MaxActivation.IsBuffable)
		{
			Part.BuffAdded += OnPartBuffsChanged;
			Part.BuffUpdated += OnPartBuffsChanged;
			Part.BuffRemoved += OnPartBuffsChanged;
		}
	}

	protected override void OnNonOperational()
	{
		if (Rules.Force.IsBuffable
			|| Rules.MinActivation.IsBuffable
			|| Rules.MaxActivation.IsBuffable)
		{
			Part.BuffAdded -= OnPartBuffsChanged;
			Part.BuffUpdated -= OnPartBuffsChanged;
			Part.BuffRemoved -= OnPartBuffsChanged;
		}

		((IThrusterManagerMembers)Ship.Thrusters).OnThrusterNonOperational(this);
		// The setters clamp into the buffed range, so with a positive minimum both levels end at
		// that minimum rather than zero.
		ActivationLevel = 0;
		ActivationRecoveryLevel = 0;
	}

	private void OnPartBuffsChanged(BuffType buffType, float buffValue)
	{
		// Only buffs on force or range change what the manager cached, so other buff types leave
		// the cache alone.
		if (IsOperational)
			if (buffType == Rules.Force.BuffType
				|| buffType == Rules.MinActivation.BuffType
				|| buffType == Rules.MaxActivation.BuffType)
				Ship.Thrusters.ClearCachedAccelerations();
	}
}
