/*
 * Drawing settings for one command handle: a sprite for each mouse state, plus an optional pixel
 * offset and optional world and ship-relative size limits.
 */
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Serialization;

namespace Garvetix.Ships.Commands;

[ReflectiveSerialization(Explicit = true)]
class CommandWidgetRules
{
	[Serialize]
	public ISprite StateNoneSprite;
	[Serialize]
	public ISprite StateOverSprite;
	[Serialize]
	public ISprite StateDownSprite;
	[Serialize(Optional = true)]
	public Vector2 PixelOffset;
	[Serialize(Optional = true)]
	public Vector2 MaxWorldSize;
	[Serialize(Optional = true)]
	public Vector2 MaxShipRelativeSize;
}
