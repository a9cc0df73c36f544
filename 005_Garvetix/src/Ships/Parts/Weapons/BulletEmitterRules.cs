/*
 * Serialized, hashed settings for a bullet-firing emitter. Range and ideal range are delegated to
 * the bullet's own rules, so they follow the bullet's buffed values. Spread is optional, and lead
 * prediction is on unless the data turns it off.
 */
using Garvetix.Bullets;
using Garvetix.Ships.Buffs;
using Halfling;
using Halfling.Geometry;
using Halfling.Serialization;
using Halfling.PortableHashing;
using Halfling.Serialization.Generic;
using System.Collections.Generic;

namespace Garvetix.Ships.Parts.Weapons
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "BulletEmitter")]
	[ReflectivePortableHashing(Explicit = true)]
	internal class BulletEmitterRules : EmitterRules
	{
		[Serialize, PortableHash]
		public BulletRules Bullet;
		[Serialize(Optional = true), PortableHash]
		public Range<BuffableAngle> Spread;
		[Serialize(Optional = true), PortableHash]
		public bool EvenSpread;
		[Serialize(Optional = true), PortableHash]
		public bool TargetLeadPrediction = true;
		[GenericConstructor]
		protected BulletEmitterRules(GenericSerialReader reader) : base(reader)
		{
		}
		public override PartComponent CreateComponent()
		{
			return new BulletEmitter(this);
		}
		public override float GetRange(IDictionary<BuffType, float> buffs)
		{
			return Bullet.Range.GetValue(buffs);
		}
		public override float GetIdealRange(float targetRadius, IDictionary<BuffType, float> buffs)
		{
			return Bullet.GetIdealRange(targetRadius, buffs);
		}
	}
}
