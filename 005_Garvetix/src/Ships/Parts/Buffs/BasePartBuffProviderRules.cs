/*
 * Shared settings and deserialization for part buff providers; subclasses define the buffed
 * region, who qualifies and how strength varies. Deserialization first fills the tagged fields
 * reflectively, then resolves the buff type IDs through the game's buff table. It rejects a
 * chained buff type that the part being read cannot receive. The rules build both the live
 * PartBuffProvider and its blueprint counterpart.
 */
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Blueprints.Buffs;
using Garvetix.Ships.Buffs;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System.Runtime.Serialization;

namespace Garvetix.Ships.Parts.Buffs
{
    [ReflectiveSerialization(Explicit = true)]
    [ReflectivePortableHashing(Explicit = true)]
    internal abstract class BasePartBuffProviderRules : OperationalPartComponentRules
    {
        [Serialize(Optional = true), PortableHash]
        public BuffableFloat BuffAmount = 1;
        [PortableHash]
        public BuffType BuffType;
        [Serialize(Optional = true)]
        public bool ShowBuffRange;
        public BuffType ChainsFromBuffType;

        protected BasePartBuffProviderRules(GenericSerialReader reader, ProgressTracker pt) : base()
        {
            reader.ReflectiveRead(this, false, pt, null);

            // BuffType has no Serialize attribute, so its string ID is read by name here and
            // looked up in the game's buff table.
            string buffTypeID = reader.ReadFromPath<string>(nameof(BuffType));
            BuffType = GameApp.Rules.Buffs[buffTypeID];

            if (reader.HasValueAt(nameof(ChainsFromBuffType)))
            {
                string chainsFromBuffTypeID = reader.ReadFromPath<string>(nameof(ChainsFromBuffType));
                ChainsFromBuffType = GameApp.Rules.Buffs[chainsFromBuffTypeID];
                // The part rules being read come from the current serialization operation. A
                // chained type must be in that part's receivable list, and a null list counts as
                // not containing it.
                var partRules = SerialState.CurrentOperation.GetCustomObject<PartRules>();

                if (partRules.ReceivableBuffIDs == null
                    || !partRules.ReceivableBuffIDs.Contains(chainsFromBuffTypeID))
                {
                    throw new SerializationException($"ChainsFromBuffType is set to " +
                        $"{chainsFromBuffTypeID} which is not included in the part's ReceivableBuffs list.");
                }
            }
        }

        public sealed override PartComponent CreateComponent() =>
            new PartBuffProvider(this);

        public override BlueprintPartComponent CreateBlueprintComponent() =>
            new BlueprintPartBuffProvider(this);

        public override bool IncludeInLightweightBlueprintUpdates => true;

        public abstract IntRect GetApproximateArea(PartInfo provider);
        public abstract void GetExactArea(PartInfo provider, ICollection<IntVector2> cells);
        public abstract bool ShouldBuff(PartInfo provider, PartInfo receiver);
        /// <summary>
        /// A factor of 1 gives every receiver full strength; the circle and grid rules override it
        /// to apply falloff.
        /// </summary>
        public virtual float GetBuffValueFactor(PartInfo provider, PartInfo receiver) => 1;
    }
}
