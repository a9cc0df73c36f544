/*
 * Holds two serialized localization keys, one for a letter and one for a name, as plain public
 * fields with no behaviour of their own.
 */
using Garvetix.Localization;
using Emitter=Halfling.Serialization.ReflectiveSerializationAttribute;
using Serialization=Halfling.Serialization;
using PortableHashing=Halfling.PortableHashing.ReflectivePortableHashingAttribute;
using PrettyPrinting=Halfling.PrettyPrinting.ReflectivePrettyPrintingAttribute;

namespace Garvetix.Ships.Formations;

[Emitter(Explicit = true)]
internal class CustomFormationSlotRules
{
	[Serialization.Serialize]
	public KeyString LetterKey;

	[Serialization.Serialize]
	public KeyString NameKey;
}
