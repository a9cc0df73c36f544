/*
 * Serialized record holding an optional sprite and a flag that stays false when absent.
 */
using Halfling.Graphics;
using Halfling.Serialization;

namespace Garvetix.Data;

[ReflectiveSerialization(Explicit = true)]
class TextSprite
{
	[Serialize(Alias = "")]
	public ISprite? Sprite;

	[Serialize(Optional = true)]
	public bool ProportionalSize;
}
