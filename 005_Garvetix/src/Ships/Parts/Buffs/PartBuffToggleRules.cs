/*
 * Serializable, hashable settings for the buff toggle: the watched buff type, an inclusive value
 * range and an invert flag. The buff type is read by its string ID and resolved from the game's
 * buff table after the other fields are filled reflectively.
 */
using Garvetix.Ships.Buffs;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Ships.Parts.Buffs
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "BuffToggle")]
    [ReflectivePortableHashing(Explicit = true)]
    internal class PartBuffToggleRules : PartComponentRules
    {
        [PortableHash]
        public BuffType BuffType;
        [Serialize(Optional = true), PortableHash]
        public bool Invert;
        [Serialize(Optional = true), PortableHash]
        public float MinBuffValue = float.NegativeInfinity;
        [Serialize(Optional = true), PortableHash]
        public float MaxBuffValue = float.PositiveInfinity;

        [GenericConstructor]
        protected PartBuffToggleRules(GenericSerialReader reader, ProgressTracker pt)
            : base()
        {
            reader.ReflectiveRead(this, false, pt, null);

            string buffTypeID = reader.ReadFromPath<string>(nameof(BuffType));
            BuffType = GameApp.Rules.Buffs[buffTypeID];
        }

        public override PartComponent CreateComponent() => new PartBuffToggle(this);
    }
}
