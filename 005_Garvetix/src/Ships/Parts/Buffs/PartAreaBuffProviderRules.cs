/*
 * Buff provider rules whose region is a rectangle given relative to the part and converted with
 * the part's location and rotation into ship coordinates. A receiver is buffed when its physical
 * rect overlaps that rectangle, subject to the optional criteria and the self rule. Strength is
 * the same for every receiver.
 */
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Ships.Parts.Buffs
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "AreaBuffProvider")]
    [ReflectivePortableHashing(Explicit = true)]
    internal class PartAreaBuffProviderRules : BasePartBuffProviderRules
    {
        [Serialize, PortableHash]
        public IntRect BuffArea;
        [Serialize(Optional = true), PortableHash]
        public RelativePartCriteria Criteria;
        [Serialize(Optional = true), PortableHash]
        public bool BuffsSelf;

        [GenericConstructor]
        protected PartAreaBuffProviderRules(GenericSerialReader reader, ProgressTracker pt) : base(reader, pt)
        {
        }

        public override IntRect GetApproximateArea(PartInfo provider) =>
            provider.Rules.GetShipRelativeRect(BuffArea, provider.Location, provider.Rotation);

        public override void GetExactArea(PartInfo provider, ICollection<IntVector2> cells)
        {
            IntRect area = GetApproximateArea(provider);

            // The loops stop before Right and Bottom: Left 2, Right 4, Top 3, Bottom 4 yields
            // cells (2,3) and (3,3).
            for (int y = area.Top; y < area.Bottom; y++)
            {
                for (int x = area.Left; x < area.Right; x++)
                {
                    cells.Add(new IntVector2(x, y));
                }
            }
        }

        public override bool ShouldBuff(PartInfo provider, PartInfo receiver)
        {
            // The provider never buffs itself unless BuffsSelf is set.
            if (!BuffsSelf && provider == receiver)
                return false;

            IntRect receivingRect = receiver.PhysicalRect;
            IntRect providingRect = GetApproximateArea(provider);

            if (!receivingRect.IntersectsWith(providingRect))
                return false;

            // With no criteria set, every overlapping receiver qualifies.
            return Criteria?.IsMatch(provider, receiver) ?? true;
        }
    }
}
