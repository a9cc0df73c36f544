/*
 * Holds the creative-mode rules loaded by reflective serialization: the starting money and fuel,
 * the map sizes on offer, and the sprite and offset used to show which ships are present.
 */
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Serialization;
using Garvetix.Gui;

namespace Garvetix.Modes.SinglePlayer.Creative
{
    [ReflectiveSerialization(Explicit = true)]
    class CreativeModeRules
    {
        [Serialize]
        public CreativeModeGuiRules Gui;

        [Serialize]
        public int StartingMoney;

        [Serialize]
        public int StartingFuel;

        [Serialize]
        public MapSize[] MapSizes;
    }

    [ReflectiveSerialization(Explicit = true)]
    class CreativeModeGuiRules
    {
        [Serialize]
        public ISprite ShipsPresentSprite;

        [Serialize]
        public Vector2D ShipsPresentSpriteOffset;
    }
}
