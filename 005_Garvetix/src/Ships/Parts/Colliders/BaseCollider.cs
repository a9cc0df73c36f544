/*
 * Base for part components that give a part a physics collider on the ship body and add its mass
 * to the ship. On attach it adds the collider if the body exists; otherwise it waits for the
 * body's creation event. After that it alternates between the created and destroying events, so
 * the collider is added again each time the body is rebuilt. Moving the part, or rotating it when
 * the subclass is rotation sensitive, removes and re-adds the collider. Mass is added on attach
 * and subtracted on detach, so GetMassInfo must report the same mass both times.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Halfling.Geometry;

namespace Garvetix.Ships.Parts.Colliders
{
    internal abstract class BaseCollider : ChainablePartComponent
    {
        private readonly bool _rotationSensitive;
        /// <summary>
        /// True only while the collider is on the current body; moves are ignored while it is
        /// false.
        /// </summary>
        private bool _hasCollider;

        protected abstract void AddCollider();
        protected abstract void RemoveCollider();
        protected abstract void GetMassInfo(out float mass, out Vector2 center);

        /// <summary>
        /// Whether <paramref name="shipPoint"/> (in ship space) lies in the collider's shape.
        /// </summary>
        public abstract bool ContainsPoint(Vector2 shipPoint);

        /// <summary>
        /// The colliders of <paramref name="part"/>.
        /// </summary>
        public static IEnumerable<BaseCollider> GetAllOnPart(Part part)
        {
            if (part == null)
                throw new ArgumentNullException(nameof(part));
            return part.Components.OfType<BaseCollider>();
        }

        protected BaseCollider(BaseColliderRules rules, bool rotationSensitive) : base(rules)
        {
            _rotationSensitive = rotationSensitive;
        }

        protected override void OnPartAttached()
        {
            if (Ship.Physics.Body != null)
            {
                AddCollider();
                _hasCollider = true;
                // At any time this component is subscribed to exactly one of CreatedBody or
                // DestroyingBody. OnPartDetaching checks whether the body exists to decide which
                // one to drop.
                Ship.Physics.PhysicsWrapper.DestroyingBody += OnDestroyingBody;
            }
            else
            {
                Ship.Physics.PhysicsWrapper.CreatedBody += OnCreatedBody;
            }

            // Mass is counted whether or not the body exists yet.
            GetMassInfo(out float mass, out Vector2 center);
            Ship.Parts.AddArbitraryMass(mass);
        }

        protected override void OnPartDetaching()
        {
            if (Ship.Physics.Body != null)
            {
                Ship.Physics.PhysicsWrapper.DestroyingBody -= OnDestroyingBody;
                RemoveCollider();
                _hasCollider = false;
            }
            else
            {
                Ship.Physics.PhysicsWrapper.CreatedBody -= OnCreatedBody;
            }

            GetMassInfo(out float mass, out Vector2 center);
            // Subtracts the mass that OnPartAttached added.
            Ship.Parts.AddArbitraryMass(-mass);
        }

        private void OnCreatedBody(object sender, EventArgs e)
        {
            // The component unsubscribes before adding the collider, so each body creation adds it
            // only once.
            Ship.Physics.PhysicsWrapper.CreatedBody -= OnCreatedBody;
            AddCollider();
            _hasCollider = true;
            Ship.Physics.PhysicsWrapper.DestroyingBody += OnDestroyingBody;
        }

        private void OnDestroyingBody(object sender, EventArgs e)
        {
            Ship.Physics.PhysicsWrapper.DestroyingBody -= OnDestroyingBody;
            RemoveCollider();
            _hasCollider = false;
            // This re-arms the component, so the collider is added again when a new body is
            // created.
            Ship.Physics.PhysicsWrapper.CreatedBody += OnCreatedBody;
        }

        protected override void OnLocationChanged()
        {
            OnLocationRotationChanged();
        }
        protected override void OnRotationChanged()
        {
            // A subclass passes false when rotation cannot change its shape, as CircleCollider
            // does.
            if (_rotationSensitive)
            {
                OnLocationRotationChanged();
            }
        }
        private void OnLocationRotationChanged()
        {
            if (_hasCollider)
            {
                // The collider shape is built from the current location, so it is rebuilt rather
                // than moved.
                RemoveCollider();
                AddCollider();
            }
        }
    }
}
