/*
 * Abstract formation base that adds a serialized localization key for its name and an icon sprite,
 * with reflective serialization and portable hashing attributes on the class.
 */
using Halfling.Geometry;

using Halfling.Serialization;
using Halfling.PortableHashing;
using Garvetix.Localization;
using Halfling.Graphics;

namespace Garvetix.Ships.Formations
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialBaseType(Explicit = true, ValueFieldName = "")]
    [ReflectivePortableHashing(Explicit = true)]
    internal abstract class BuiltInFormation : Formation
    {
        [Serialize]
        public KeyString NameKey;

        [Serialize]
        public ISprite Icon;
    }
}
