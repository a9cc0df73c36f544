/*
 * Serialized creative-mode settings: the amount the balance is held at, and the galaxy generator
 * for new maps.
 */
using Garvetix.Generators.Galaxies;
using Halfling.Serialization;

namespace Garvetix.Game.CreativeMode
{
    [ReflectiveSerializable(Explicit = true)]
    internal class CreativeModeRules
    {
        [Serial] public int StartingMoney;
        [Serial] public GalaxyGenerator MapGenerator;
    }
}
