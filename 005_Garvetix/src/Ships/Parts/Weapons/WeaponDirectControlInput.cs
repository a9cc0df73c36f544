/*
 * Per-ship direct-control input read by weapons. It holds an aim point, fire flags in which bit n
 * stands for binding n, an optional set of part locations allowed to fire, and an aim-assist
 * target that Weapon falls back on when it has no confirmed target.
 */
#nullable enable

using System.Collections.Generic;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Weapons;

internal struct WeaponDirectControlInput
{
	public Vector2 AimAtShipLoc;

	public int FireFlags;

	public IReadOnlyCollection<IntVector2>? FireOnlyWeapons;

	public ITarget? AimAssistTarget;

	public WeaponDirectControlInput(Vector2 aimAtShipLoc, int fireFlags, IReadOnlyCollection<IntVector2>? fireOnlyWeapons, ITarget? aimAssistTarget)
	{
		AimAtShipLoc = aimAtShipLoc;
		FireFlags = fireFlags;
		FireOnlyWeapons = fireOnlyWeapons;
		AimAssistTarget = aimAssistTarget;
	}
}
