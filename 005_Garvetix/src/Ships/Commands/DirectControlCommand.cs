/*
 * Turns direct player inputs into thruster and weapon settings. Those inputs are movement and
 * rotation flags, a desired heading, a weapon aim point, fire flags, an allowed-weapon set and an
 * aim-assist target. SetThrusterActivations combines the linear and rotational requests into one
 * vector and commits it to the thrusters. While the command's effects are active, the weapons
 * receive a WeaponDirectControlInput, which is cleared again on deactivation. The command has no
 * destination of its own: its origin and destination are the ship's current centre, and its
 * intended rotation is the current rotation.
 */
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Weapons;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System.Collections.Generic;
using Halfling.Timing;

namespace Garvetix.Ships.Commands;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "DirectControl")]
class DirectControlCommand : Command, IAttackCommand
{
	[Serialize(Optional = true)]
	public DirectControlFlags Flags { get; private set; }
	[Serialize(Optional = true)]
	public Direction? DesiredRotation { get; private set; }
	[Serialize(Optional = true)]
	public Vector2? AimWeaponsAtShipLoc { get; private set; }
	[Serialize(Optional = true)]
	public int FireWeaponsFlags { get; private set; }
	[Serialize(Alias = "FireOnlyWeapons", Optional = true, OverrideSerializer = typeof(Halfling.Serialization.DefaultSerializers.NullableSerializer), OverrideDeserializer = typeof(Halfling.Serialization.DefaultSerializers.NullableSerializer))]
	private HashSet<IntVector2> _fireOnlyWeapons;
	public IReadOnlyCollection<IntVector2> FireOnlyWeapons
		=> _fireOnlyWeapons;
	[Serialize(Optional = true)]
	public Ship ShipTarget { get; private set; }
	[Serialize(Optional = true)]
	public IntVector2? AimAssistTargetLoc { get; private set; }

	/// <summary>
	/// Reports the target only while that ship still exists in this command's simulation; otherwise
	/// callers see no target.
	/// </summary>
	Ship IAttackCommand.Target
	{
		get
		{
			if(ShipTarget == null || !ShipTarget.ExistsInSim(Sim))
				return null;
			return ShipTarget;
		}
	}

	public DirectControlCommand(
	  Ship                     ship,
	  CommandID                id,
	  DirectControlFlags       flags,
	  Direction?               desiredRot,
	  Vector2?                 aimWeaponsAtShipLoc,
	  int                      fireWeaponsFlags,
	  HashSet<IntVector2>      fireOnlyWeapons,
	  Ship                     shipTarget,
	  IntVector2?              aimAssistTargetLoc) : base(ship, id, false)
	{
		Flags = flags;
		DesiredRotation = desiredRot;
		AimWeaponsAtShipLoc = aimWeaponsAtShipLoc;
		FireWeaponsFlags = fireWeaponsFlags;
		// The set is kept by reference, and CloneSubclass passes the same set on, so clones share
		// it.
		_fireOnlyWeapons = fireOnlyWeapons;
		ShipTarget = shipTarget;
		AimAssistTargetLoc = aimAssistTargetLoc;
	}

	[GenericConstructor]
	protected DirectControlCommand(GenericSerialReader reader) : base(reader)
	{
	}

	public override void GetIntegrityHash(Game.Multiplayer.IntegrityHash iHash)
	{
		// Absent optional values hash as zero, so a null aim point hashes like an aim at the
		// origin.
		base.GetIntegrityHash(iHash);
		((byte)Flags).GetIntegrityHash(iHash);
		(DesiredRotation ?? Direction.Zero).GetIntegrityHash(iHash);
		(AimWeaponsAtShipLoc ?? Vector2.Zero).GetIntegrityHash(iHash);
		FireWeaponsFlags.GetIntegrityHash(iHash);
		(_fireOnlyWeapons?.Count ?? 0).GetIntegrityHash(iHash);
		(AimAssistTargetLoc ?? IntVector2.Zero).GetIntegrityHash(iHash);
		// A target that has left the simulation hashes as 0, the same as having no target.
		if(ShipTarget != null && ShipTarget.ExistsInSim(Sim))
			ShipTarget.UniqueID.GetIntegrityHash(iHash);
		else
			0.GetIntegrityHash(iHash);
	}

	/// <summary>
	/// The command is valid only while the base checks pass and the ship's command system can
	/// execute commands.
	/// </summary>
	public override bool IsValid()
		=> base.IsValid() && Ship.Commands.CanExecuteCommands;

	public override void SetThrusterActivations()
	{
		Vector3 linearRAngular;
		{
			var sra = GetLinearSRA();
			// Packs the linear request into the first two components and the rotational request
			// into the third, as CalculateDesiredSRA takes them.
			linearRAngular = new Vector3(sra, GetRotationalSRA());
		}
		Ship.Thrusters.CalculateDesiredSRA(linearRAngular);
		// Desired values must be calculated before they are committed as activation levels.
		Ship.Thrusters.CommitActivationLevels();
	}

	public override Vector2 GetNextCommandOrigin(Vector2 prevCommandOrigin)
		=> Ship.WorldCenter;

	/// <summary>
	/// The default of a nullable Direction is null, so no final heading is given.
	/// </summary>
	public override (Vector2, Direction?) GetDestination()
		=> (Ship.Physics.WorldCenter, default);

	public override void GetWorldDestinations(List<(Vector2, Direction, Time, Color)> dests, Vector2 origin)
	{
	}

	public override Direction? GetCurrentIntendedRotation()
		=> Ship.Physics.Rotation;

	public void DrawWeaponCoverage()
	{
		DrawWeaponCoverage(Ship.WorldCenter, Ship.WorldRotation, drawAsGhost: true);
	}

	protected override void EffectsActivated()
	{
		// A target part is looked up only when the target ship, the simulation, the ship's
		// presence in it and an aim-assist location all exist.
		var targetPart = ShipTarget == null || Sim == null || !ShipTarget.ExistsInSim(Sim) || AimAssistTargetLoc == null
		  ? null
		  : ShipTarget.Parts[AimAssistTargetLoc.Value, PartRectType.Normal];
		// Without an aim point, weapons get no direct input at all, even if fire flags are set.
		Ship.Weapons.DirectControlInput = AimWeaponsAtShipLoc == null ? null : new WeaponDirectControlInput(
		  AimWeaponsAtShipLoc.Value,
		  FireWeaponsFlags,
		  FireOnlyWeapons,
		  targetPart
		);
	}

	protected override void EffectsDeactivated()
	{
		Ship.Weapons.DirectControlInput = null;
	}

	float GetRotationalSRA()
	{
		// A desired heading steers only when no RotateEither bit is set; explicit rotate flags
		// override it.
		if(DesiredRotation != null && (Flags & DirectControlFlags.RotateEither) == 0)
			return GetDesiredRotationalSRA(DesiredRotation.Value, out _);
		float value = 0;
		// Left gives -1 and right gives +1; holding both cancels to 0.
		if((Flags & DirectControlFlags.RotateLeft) != 0)
			value -= 1;
		if((Flags & DirectControlFlags.RotateRight) != 0)
			value += 1;
		if(value != 0)
			value *= Ship.Thrusters.CalculateMaximumAccelerationAndRampTimeCached(0, 0, value).Item1 * Ship.Rules.AngularVelocityCalculateFactor;
		else if((Flags & DirectControlFlags.AutoBreak) != 0)
			value = -Ship.Physics.Body.AngularVelocity * Ship.Rules.RetroAngularVelocityCalculateFactor;
		return value;
	}

	/// <summary>
	/// Forward and reverse run along the ship's flight direction, strafing across it; each pair
	/// cancels to nothing when both are held. The thrust asked for is the ship's maximum in that
	/// direction; with nothing held, auto-brake works against the current velocity.
	/// </summary>
	Vector2 GetLinearSRA()
	{
		float forward = 0, right = 0;
		if((Flags & DirectControlFlags.Forward) != 0)
			forward += 1;
		if((Flags & DirectControlFlags.Reverse) != 0)
			forward -= 1;
		if((Flags & DirectControlFlags.StrafeRight) != 0)
			right += 1;
		if((Flags & DirectControlFlags.StrafeLeft) != 0)
			right -= 1;

		// Forward plus StrafeRight sums two unit vectors 90° apart, giving length √2 before
		// normalising.
		var dir = Vector2.FromAngle(Ship.FlightDirection) * forward + Vector2.FromAngle(Ship.FlightDirection + Mathx.HalfPi) * right;
		// Only a non-zero vector is normalised, so cancelled or empty input never divides by zero.
		if(dir.LengthSquared > 0)
		{
			dir /= dir.Length;
			// After normalising, a diagonal gets the same maximum acceleration as a straight push,
			// looked up for that exact direction.
			return dir * Ship.Thrusters.CalculateMaximumAccelerationAndRampTimeCached(dir.X, dir.Y).Item1 * Ship.Rules.VelocityCalculateFactor;
		}
		if((Flags & DirectControlFlags.AutoBreak) != 0)
			return -Ship.Thrusters.GetCurrentSRV().XY * Ship.Rules.RetroVelocityCalculateFactor;
		return Vector2.Zero;
	}

	/// <summary>
	/// With no destination to reach, the predicted arrival time is always zero.
	/// </summary>
	protected override float GetPredictedArrivalTime(Command whoIsAsking) => 0f;

	/// <summary>
	/// The copy keeps every setting under the new ID; the fire-only set is shared, not copied.
	/// </summary>
	protected override Command CloneSubclass(CommandID newID)
		=> new DirectControlCommand(Ship, newID, Flags, DesiredRotation, AimWeaponsAtShipLoc, FireWeaponsFlags, _fireOnlyWeapons, ShipTarget, AimAssistTargetLoc);

	protected override BaseCommandRules GetCommandRules()
		=> GameApp.Rules.Commands.Attack;
}
