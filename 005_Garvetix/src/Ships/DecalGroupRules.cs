/*
 * Serialized data for a group of decals: folder paths, a localization key for its name and an icon
 * sprite.
 */
using Garvetix.Localization;
using Halfling;
using Halfling.Graphics;
using Halfling.IO;
using Halfling.Serialization;

namespace Garvetix.Ships
{
	[ReflectiveSerialization(Explicit = true)]
	class DecalGroupRules
	{
		[Serialize]
		public AbsolutePath[] Folders;

		[Serialize]
		public KeyString NameKey;

		[Serialize]
		public ISprite Icon;
	}
}
