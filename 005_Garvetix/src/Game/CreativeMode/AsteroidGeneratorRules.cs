/*
 * Serializable data for one asteroid type in the doodad toolbox: its localized name, its editor
 * icon and the generator that builds it.
 */
using Halfling;
using Halfling.Graphics;
using Halfling.Serialization;
using Garvetix.Localization;
using Garvetix.Doodads;

namespace Garvetix.Game.CreativeMode
{
	[ReflectiveSerializable(Explicit = true)]
	class AsteroidGeneratorRules
	{
		[Serial]
		public KeyString NameKey;

		[Serial]
		public ISprite EditorIcon;

		[Serial]
		public AsteroidGenerator Generator;
	}
}
