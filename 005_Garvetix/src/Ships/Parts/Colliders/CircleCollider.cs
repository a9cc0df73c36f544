/*
 * A circle collider centered on the component's location with the rules' radius, registered with
 * the ship physics as a custom collider using the part's collision categories. Its mass is the
 * circle's area times density, centered on that location.
 */
using Halfling.Geometry;

namespace Garvetix.Ships.Parts.Colliders
{
    internal class CircleCollider : BaseCollider
    {
        public CircleColliderRules Rules { get; }

        /// <summary>
        /// Passes false because rotation cannot change a circle about its own center, so only moves
        /// rebuild it.
        /// </summary>
        public CircleCollider(CircleColliderRules rules) : base(rules, false)
        {
            Rules = rules;
        }

        protected override void AddCollider()
        {
            Circle circle = new Circle(Location, Rules.Radius);
            Ship.Physics.AddCustomCollider(this, circle, Rules.Density, CollisionCategories.GetCollisionCategoriesFor(Part.Rules), Part);
        }
        protected override void RemoveCollider()
        {
            Ship.Physics.RemoveCustomCollider(this);
        }
        public override bool ContainsPoint(Vector2 shipPoint)
        {
            return new Circle(Location, Rules.Radius).Contains(shipPoint);
        }
        protected override void GetMassInfo(out float mass, out Vector2 center)
        {
            Circle circle = new Circle(Location, Rules.Radius);
            mass = circle.Area * Rules.Density;
            center = circle.Center;
        }
    }
}
