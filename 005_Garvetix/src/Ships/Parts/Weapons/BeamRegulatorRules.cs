/*
 * Serialized, hashed settings for a BeamRegulator: which emitter to read, the beam-length band,
 * the output band it maps to, and an optional weapon whose confirmed targets are cleared on loss
 * of contact.
 */
using Garvetix.Data;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts.Logic;
using Halfling;
using Halfling.Gui.Quick;
using Halfling.Serialization;
using Halfling.PortableHashing;

namespace Garvetix.Ships.Parts.Weapons
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "BeamRegulator")]
	[ReflectivePortableHashing(Explicit = true)]
	internal class BeamRegulatorRules : PartComponentRules
	{
		[Serialize, PortableHash]
		public ID<PartComponentRules> Emitter;
		[Serialize, PortableHash]
		public Range<BuffableFloat> BeamLengthRange;
		[Serialize(Optional = true), PortableHash]
		public bool RelativeToInitHitLength;
		[Serialize, PortableHash]
		public Range<BuffableFloat> OutputValueRange;
		[Serialize(Optional = true), PortableHash]
		public ID<PartComponentRules>? AutoClearTargetOf;
		public override PartComponent CreateComponent()
		{
			return new BeamRegulator(this);
		}
	}
}
