/*
 * Serialized and hashed description of one kind of target a weapon may pick on its own: a target
 * type, optional bullet-target categories and an optional part toggle, plus whether it can be
 * overridden and whether it stays active under direct control.
 */
#nullable enable

using Garvetix.Bullets.Targeting;
using Garvetix.Data;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Weapons;

[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
internal class WeaponAutoTargetRules
{
	[Serialize, PortableHash]
	public WeaponTargetType TargetType;

	[Serialize(Optional = true), PortableHash]
	public ID<BulletTargetableRules>[]? BulletTargetCategories;

	[Serialize(Optional = true), PortableHash]
	public ID<PartComponentRules>? Toggle;

	[Serialize(Optional = true), PortableHash]
	public bool Overridable;

	[Serialize(Optional = true), PortableHash]
	public bool EnableInDirectControlMode;
}
