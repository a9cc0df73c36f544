/*
 * Holds the serialized blend sprites for external blueprint walls and turns them on demand into
 * sprites keyed by sit code.
 */
using Garvetix.Data;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Rendering;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Serialization;
using System.Collections.Generic;

namespace Garvetix.Ships.Blueprints
{
	[ReflectiveSerialization(Explicit = true)]
	class ExternalBlueprintWallRules
	{
		[Serialize]
		public AmbiguousBlendSprite[] AmbiguousSprites;

		private Dictionary<byte, UnambiguousBlendSprite> _unambiguousSprites;

		/// <summary>
		/// The lookup table is built once, on the first call; a sit code with no entry throws
		/// KeyNotFoundException.
		/// </summary>
		public UnambiguousBlendSprite GetUnambiguousSprite(byte sitCode)
		{
			if (_unambiguousSprites is null)
			{
				_unambiguousSprites = new Dictionary<byte, UnambiguousBlendSprite>();
				AmbiguousBlendSprite.CreateUnambiguousSprites(AmbiguousSprites, _unambiguousSprites, false);
			}

			return _unambiguousSprites[sitCode];
		}

		/// <summary>
		/// Yields every damage level of every ambiguous sprite.
		/// </summary>
		public IEnumerable<AtlasSprite> GetAtlasSprites()
		{
			foreach (var sprite in AmbiguousSprites)
			{
				foreach (var atlasSprite in sprite.DamageLevels)
				{
					yield return atlasSprite;
				}
			}
		}
	}
}
