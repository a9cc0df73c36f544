/*
 * Holds the three state sprites for a landmark's custom icon and the direction its art faces,
 * which StasisLandmark subtracts when rotating the icon.
 */
using Halfling.Geometry;
using Halfling.Graphics;

namespace Garvetix.Ships.Special
{
    class StasisLandmarkIcons
    {
        public readonly ISprite Normal;
        public readonly ISprite Highlighted;
        public readonly ISprite Pressed;
        public readonly Direction FlightDirection;

        public StasisLandmarkIcons(
            ISprite normal, ISprite highlighted, ISprite pressed, Direction flightDirection)
        {
            Normal = normal;
            Highlighted = highlighted;
            Pressed = pressed;
            FlightDirection = flightDirection;
        }
    }
}
