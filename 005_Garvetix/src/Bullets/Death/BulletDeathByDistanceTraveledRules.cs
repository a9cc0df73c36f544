/*
 * Rules for dying by distance. AddComponents builds the component, registers it under this rule's
 * ID and attaches it to the bullet, unless the HasTarget filter rejects it.
 */
using System.Collections.Generic;
using Garvetix.Data;
using Garvetix.Ships.Buffs;
using Garvetix.Simulation;
using Halfling;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Bullets.Death;

[SerialDerivedType(TypeName = "DeathByDistanceTraveled")]
[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
internal class BulletDeathByDistanceTraveledRules : BaseBulletDeathRules
{

	[Serialize(Optional = true)]
	[PortableHash]
	public Range<BuffableFloat>? Distance;

	[Serialize(Optional = true)]
	[PortableHash]
	public bool? HasTarget;

	public override void AddComponents(SimRoot sim, Bullet b, Dictionary<ID<BulletComponentRules>, IBulletComponent> components, BulletParams bp)
	{
		// A set HasTarget must match whether the bullet was fired at a target. For example,
		// HasTarget = false with a non-null bp.Target creates no component; leaving it unset
		// always creates one.
		if (HasTarget.HasValue)
		{
			var hasTarget = bp.Target != null;
			if (hasTarget != HasTarget.Value)
				return;
		}
		var result = new BulletDeathByDistanceTraveled(sim, b, this);
		// Dictionary.Add throws if another component was already registered under this ID.
		components.Add(ID, result);
		b.Components.Add(result);
	}
}
