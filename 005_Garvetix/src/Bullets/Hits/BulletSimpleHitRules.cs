/*
 * Settings for simple-hit bullets: spawn delays during which the firing ship and part are ignored,
 * shield-collision options, a factor source, friendly-structure behaviour, and HitRules for
 * operational parts, structural parts and shields. AddComponents builds one BulletSimpleHit per
 * bullet and registers it under this rule's ID. Other components can then look it up as a factor.
 */
using System.Collections.Generic;
using Garvetix.Data;
using Garvetix.Ships.Parts.Defenses;
using Garvetix.Ships;
using Garvetix.Simulation;
using Garvetix.Simulation.HitEffects;
using Garvetix.Simulation.MediaEffects;
using Halfling;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Bullets.Hits;

[SerialDerivedType(TypeName = "SimpleHit")] [ReflectiveSerialization(Explicit = true)] [ReflectivePortableHashing(Explicit = true)]
internal class BulletSimpleHitRules : BulletComponentRules
{

	[Serialize(Optional = true)] [PortableHash]
	public Time? SourceShipCollisionDelay;

	[Serialize(Optional = true)] [PortableHash]
	public Time? SourcePartCollisionDelay;

	[Serialize(Optional = true, ReadContentOnly = true)] [PortableHash]
	public readonly ShieldCollisionRules ShieldCollisions = new ShieldCollisionRules();

	[Serialize(Optional = true)] [PortableHash]
	public ID<BulletComponentRules>? FactorEffectsWith;

	[Serialize] [PortableHash]
	public HitRules HitOperational;

	[Serialize] [PortableHash]
	public HitRules HitStructural;

	[Serialize] [PortableHash]
	public HitRules HitShield;

	[Serialize(Optional = true)] [PortableHash]
	public HitRules HitFriendly; 
	
	/// <summary>
	/// When true, this both adds structure to the collision mask and disables the
	/// friendly-structure filter in OnCollision.
	/// </summary>
	[Serialize(Optional = true)] [PortableHash]
	public bool HitsFriendlyStructure;

	/// <summary>
	/// With this default, structure is collided with only when the bullet targets a structural
	/// part.
	/// </summary>
	[Serialize(Optional = true)] [PortableHash]
	public bool IgnoreStructureUnlessTargeted = true;

	public override void AddComponents(SimRoot sim, Bullet b, Dictionary<ID<BulletComponentRules>, IBulletComponent> components, BulletParams bp)
	{
		var result = new BulletSimpleHit(b, this);
		components.Add(ID, result);
		b.Components.Add(result);
	}
}
