/*
 * Serialized pairing of a part category ID with the localization key for its warning.
 */
using Garvetix.Data;
using Garvetix.Localization;
using Garvetix.Ships.Parts;
using Halfling.Serialization;

namespace Garvetix.Ships
{
	[ReflectiveSerialization(Explicit = true)]
	class VitalCategoryInfo
	{
		[Serialize]
		public ID<PartCategory> Category;

		[Serialize]
		public KeyString WarningKey;
	}
}
