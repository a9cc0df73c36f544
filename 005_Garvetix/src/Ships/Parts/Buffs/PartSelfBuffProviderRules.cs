/*
 * Buff provider rules that buff only the providing part itself. The approximate area is the part's
 * physical rect, and the exact area is every cell in it. ShouldBuff needs no region test or
 * criteria, only whether receiver and provider are the same part.
 */
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Ships.Parts.Buffs
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "SelfBuffProvider")]
    [ReflectivePortableHashing(Explicit = true)]
    internal class PartSelfBuffProviderRules : BasePartBuffProviderRules
    {
        [GenericConstructor]
        protected PartSelfBuffProviderRules(GenericSerialReader reader, ProgressTracker pt) : base(reader, pt)
        {
        }

        public override IntRect GetApproximateArea(PartInfo provider) => provider.PhysicalRect;

        public override void GetExactArea(PartInfo provider, ICollection<IntVector2> cells)
        {
            IntRect area = provider.PhysicalRect;

            for (int y = area.Top; y < area.Bottom; y++)
            {
                for (int x = area.Left; x < area.Right; x++)
                {
                    cells.Add(new IntVector2(x, y));
                }
            }
        }

        /// <summary>
        /// Only equality decides; no area, criteria or falloff is involved.
        /// </summary>
        public override bool ShouldBuff(PartInfo provider, PartInfo receiver) => provider == receiver;
    }
}
