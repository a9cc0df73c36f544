/*
 * Buff provider rules that reach parts within a grid distance of the provider's physical rect. On
 * each axis the distance counts steps across the gap: touching edges count as 1 and overlapping
 * spans as 0. Without diagonals the two axes are summed; with them the larger one is used. The
 * exact area and the receiver test use the same distance, and an optional falloff weakens the buff
 * for farther receivers.
 */
using Halfling;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Ships.Parts.Buffs
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "GridBuffProvider")]
    [ReflectivePortableHashing(Explicit = true)]
    internal class PartGridBuffProviderRules : BasePartBuffProviderRules
    {
        [Serialize, PortableHash]
        public int GridDistance;
        [Serialize(Optional = true), PortableHash]
        public bool AllowDiagonals;
        [Serialize(Optional = true), PortableHash]
        public RelativePartCriteria Criteria;
        [Serialize(Optional = true), PortableHash]
        public bool BuffsSelf;
        [Serialize(Optional = true), PortableHash]
        public float Falloff;

        [GenericConstructor]
        protected PartGridBuffProviderRules(GenericSerialReader reader, ProgressTracker pt) : base(reader, pt)
        {
        }

        /// <summary>
        /// The rect grown by GridDistance serves as the bounds that GetExactArea then filters by
        /// distance.
        /// </summary>
        public override IntRect GetApproximateArea(PartInfo provider) =>
            provider.PhysicalRect.Inflate(GridDistance);

        public override void GetExactArea(PartInfo provider, ICollection<IntVector2> cells)
        {
            IntRect area = GetApproximateArea(provider);

            for (int y = area.Top; y < area.Bottom; y++)
            {
                for (int x = area.Left; x < area.Right; x++)
                {
                    IntRect cell = new IntRect(x, y, 1, 1);
                    // Without diagonals, a corner cell one step off on both axes has distance 2,
                    // so it drops out when GridDistance is 1.
                    if (GetDistance(provider, cell) <= GridDistance)
                    {
                        cells.Add(new IntVector2(x, y));
                    }
                }
            }
        }

        public override bool ShouldBuff(PartInfo provider, PartInfo receiver)
        {
            if (!BuffsSelf && provider == receiver)
                return false;

            // Receivers farther than GridDistance are rejected before the criteria are checked.
            if (GetDistance(provider, receiver) > GridDistance)
                return false;

            return Criteria?.IsMatch(provider, receiver) ?? true;
        }

        public override float GetBuffValueFactor(PartInfo provider, PartInfo receiver)
        {
            if (Falloff.Equals(0))
            {
                return 1;
            }

            float distance = GetDistance(provider, receiver);
            // An adjacent receiver (distance 1) gets factor 1. With GridDistance 3, distance 2 and
            // Falloff 1, the factor is 1 - 1/3, about 0.67.
            return Mathx.Pow(1 - ((distance - 1) / GridDistance), Falloff);
        }

        private int GetDistance(PartInfo provider, PartInfo receiver)
        {
            IntRect receivingRect = receiver.PhysicalRect;
            return GetDistance(provider, receivingRect);
        }
        private int GetDistance(PartInfo provider, IntRect receivingRect)
        {
            IntRect rect = provider.PhysicalRect;

            int horizontalDistance;
            // Provider Left 5 and receiver Right 5, which touch, give 5 - 5 + 1 = 1. The else
            // branches give 0 when the spans overlap.
            if (rect.Left >= receivingRect.Right)
            {
                horizontalDistance = rect.Left - receivingRect.Right + 1;
            }
            else if (receivingRect.Left >= rect.Right)
            {
                horizontalDistance = receivingRect.Left - rect.Right + 1;
            }
            else
            {
                horizontalDistance = 0;
            }

            int verticalDistance;
            if (rect.Top >= receivingRect.Bottom)
            {
                verticalDistance = rect.Top - receivingRect.Bottom + 1;
            }
            else if (receivingRect.Top >= rect.Bottom)
            {
                verticalDistance = receivingRect.Top - rect.Bottom + 1;
            }
            else
            {
                verticalDistance = 0;
            }

            // Two steps across and one down give 3 without diagonals and 2 with them.
            if (!AllowDiagonals)
            {
                return horizontalDistance + verticalDistance;
            }
            else
            {
                return Mathx.Max(horizontalDistance, verticalDistance);
            }
        }
    }
}
