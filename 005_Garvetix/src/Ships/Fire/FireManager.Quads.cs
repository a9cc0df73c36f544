using Garvetix.Ships.Rendering;
using Halfling.Geometry;

namespace Garvetix.Ships.Fire
{
    partial class FireManager
    {
        /// <summary>
        /// The sprite at its size over the middle of the burning cell. Turned a quarter turn or
        /// more by the cell's place when <paramref name="randomRotation"/> is set, so that
        /// neighbouring fires don't look alike; the same cell always gets the same turn.
        /// </summary>
        private static AtlasQuad MakeQuad(AtlasSprite sprite, IntVector2 loc, bool randomRotation = true)
        {
            var center = new Vector2(loc.X + 0.5f, loc.Y + 0.5f);
            var rect = Rect.CenteredOn(center, sprite.Size);
            int uvRotation = randomRotation ? (int)((uint)(loc.X * 73856093 ^ loc.Y * 19349663) % 4) : 0;
            return new AtlasQuad(rect, 0f, 1f, 0f, sprite, uvRotation);
        }
    }
}
