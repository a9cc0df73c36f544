/*
 * Buff provider rules whose region is a circle of fixed radius. It is centered on the part's
 * center, or on an optional point given relative to the part. A receiver is buffed when its
 * physical rect intersects the circle, subject to the optional criteria and the self rule. An
 * optional falloff weakens the buff with distance from the center. The circle's integer bounding
 * rect is the approximate area, and the exact area keeps only the grid cells the circle touches.
 */
using Halfling;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Ships.Parts.Buffs
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "CircleBuffProvider")]
    [ReflectivePortableHashing(Explicit = true)]
    internal class PartCircleBuffProviderRules : BasePartBuffProviderRules
    {
        [Serialize, PortableHash]
        public float BuffRadius;
        [Serialize(Optional =true), PortableHash]
        public Vector2? BuffCenter;
        [Serialize(Optional = true), PortableHash]
        public RelativePartCriteria Criteria;
        [Serialize(Optional = true), PortableHash]
        public bool BuffsSelf;
        [Serialize(Optional = true), PortableHash]
        public float Falloff;

        [GenericConstructor]
        public PartCircleBuffProviderRules(GenericSerialReader reader, ProgressTracker pt) : base(reader, pt)
        {
        }

        public override IntRect GetApproximateArea(PartInfo provider)
        {
            Rect circleRect = GetBuffCircle(provider).BoundingRect;
            // Flooring the near edges and taking the ceiling of the far ones makes the integer
            // rect cover the whole circle: center (2.5, 2.5) and radius 1 give edges 1.5 to 3.5,
            // widened to 1 to 4.
            return IntRect.FromEdges(
                (int)Mathx.Floor(circleRect.Left), (int)Mathx.Floor(circleRect.Top),
                (int)Mathx.Ceiling(circleRect.Right), (int)Mathx.Ceiling(circleRect.Bottom));
        }

        public override void GetExactArea(PartInfo provider, ICollection<IntVector2> cells)
        {
            var provideArea = GetApproximateArea(provider);
            var circle = GetBuffCircle(provider);

            for (int y = provideArea.Top; y < provideArea.Bottom; y++)
            {
                for (int x = provideArea.Left; x < provideArea.Right; x++)
                {
                    // Each unit cell is tested against the circle, so corner cells of the bounding
                    // rect that the circle misses are left out.
                    Rect cellRect = new Rect(x, y, 1, 1);
                    if (circle.IntersectsWith(cellRect))
                    {
                        cells.Add(new IntVector2(x, y));
                    }
                }
            }
        }

        public override bool ShouldBuff(PartInfo provider, PartInfo receiver)
        {
            if (!BuffsSelf && provider == receiver)
            {
                return false;
            }

            Rect receiverRect = receiver.PhysicalRect;
            Circle buffCircle = GetBuffCircle(provider);

            if (!receiverRect.IntersectsWith(buffCircle))
            {
                return false;
            }

            return Criteria?.IsMatch(provider, receiver) ?? true;
        }

        public override float GetBuffValueFactor(PartInfo provider, PartInfo receiver)
        {
            // A falloff of zero gives full strength everywhere and skips the distance work.
            if (Falloff.Equals(0))
            {
                return 1;
            }

            Vector2 center = GetBuffCircle(provider).Center;
            Rect rect = receiver.PhysicalRect;
            float distance = rect.DistanceTo(center);

            // The factor is (1 - distance / radius) raised to Falloff, using the receiver rect's
            // distance to the center. Radius 4, distance 2 and Falloff 2 give 0.5 squared, which
            // is 0.25.
            return Mathx.Pow(1 - (distance / BuffRadius), Falloff);
        }

        private Circle GetBuffCircle(PartInfo provider)
        {
            // BuffCenter is relative to the part and is moved and rotated into ship coordinates;
            // without it the part's center is used.
            Vector2 buffCenter = BuffCenter.HasValue
                ? provider.Rules.GetShipRelativePoint(BuffCenter.Value, provider.Location, provider.Rotation)
                : ((Rect)provider.Rect).Center;
            return new Circle(buffCenter, BuffRadius);
        }
    }
}
