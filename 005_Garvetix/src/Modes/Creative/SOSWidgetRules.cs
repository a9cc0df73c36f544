/*
 * Holds a widget's serialized settings: one sprite each for the none, over and down states, plus
 * an optional pixel offset and two optional maximum sizes, one in world units and one relative to
 * an object.
 */
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Serialization;

namespace Garvetix.Modes.Creative
{
	[ReflectiveSerialization(Explicit = true)]
	internal class SOSWidgetRules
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
		public Vector2 MaxObjectRelativeSize;
	}
}
