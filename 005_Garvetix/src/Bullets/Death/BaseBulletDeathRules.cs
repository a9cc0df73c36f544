using Garvetix.Data;
using Garvetix.Bullets.Hits;
using Halfling;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Bullets.Death;

/// <summary>
/// Shared death rules; OnDeath gives the effects to use when the bullet dies.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
internal abstract class BaseBulletDeathRules : BulletComponentRules
{

	[Serialize(Optional = true)]
	[PortableHash]
	public HitRules OnDeath;

	/// <summary>
	/// When set, configures the chance of the bullet dying on a fixed update. The bullet's damage and penetration are factored by this number
	/// from 0 to 1
	/// </summary>
	[Serialize(Optional = true)]
	[PortableHash]
	public ID<BulletComponentRules>? FactorEffectsWith;

}
