/*
 * Weapon rules that hold an emitter's rules and answer range and ideal-range queries by passing
 * them, with the buff values, to those emitter rules. The same emitter rules build the weapon's
 * emitter.
 */
using System.Collections.Generic;
using Garvetix.Ships.Buffs;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.PortableHashing;

namespace Garvetix.Ships.Parts.Weapons
{
	[ReflectiveSerialization(Explicit = true)]
	[ReflectivePortableHashing(Explicit = true)]
	abstract class BaseEmitterWeaponRules : WeaponRules
	{
		[Serialize, PortableHash]
		public WeaponEmitterRules Emitter;

		[GenericConstructor]
		protected BaseEmitterWeaponRules(GenericSerialReader reader) : base(reader)
		{
		}

		public override float GetRange(IDictionary<BuffType, float> buffs) => Emitter.GetRange(buffs);
		public override float GetIdealRange(float targetRadius, IDictionary<BuffType, float> buffs) =>
			Emitter.GetIdealRange(targetRadius, buffs);
	}
}
