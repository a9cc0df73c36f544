/*
 * Drives the shared physics of every bullet shape. The constructor sets the launch velocity and
 * links itself to the bullet. The body itself is built later through the static OnCreateBody
 * callback: a subclass supplies the shape, then this class applies damping, restitution and
 * collision categories. Each fixed step counts down the frame-of-reference time and refreshes the
 * body's damping frame. Once that time runs out, damping becomes relative to zero velocity.
 * WriteTo and ReadFrom carry the velocity and frame-of-reference state. The integrity hash covers
 * only location and rotation.
 */
using Halfling.Geometry;
using Halfling.Physics2D.Dynamics;
using Halfling.Scene2D.Physics;
using Halfling.Timing;
using Halfling.Serialization.Generic;
using Halfling.Serialization;
using Halfling.Scene2D;
using Garvetix.Simulation;
using Garvetix.Ships.Buffs;
using Halfling.Physics2D;
using Garvetix.Game.Multiplayer;
using Garvetix.Game;

namespace Garvetix.Bullets.Physics
{
    internal abstract partial class BulletPhysics : ScenePhysicsWrapper, IBulletComponent
    {
        public Bullet Bullet { get; }
        private readonly BulletPhysicsRules _rules;
        /// <summary>
        /// Kept even after the duration expires; FrameOfReference decides whether it still applies.
        /// </summary>
        private Vector2 _initialFrameOfReference;
        /// <summary>
        /// Counts down by the fixed-update interval. With the default PositiveInfinity it never
        /// reaches zero, so the frame applies for the bullet's whole life.
        /// </summary>
        private Time _frameOfReferenceTimeRemaining;
        /// <summary>
        /// Null when the root node is not a SimRoot; Game then is null too.
        /// </summary>
        public SimRoot Sim => RootNode as SimRoot;
        public GameRoot Game => Sim?.Game;

        /// <summary>
        /// The velocity the bullet took over from what fired it (a moving ship's), on top of its
        /// own speed.
        /// </summary>
        public Vector2 InheritedVelocity { get; }

        /// <summary>
        /// The velocity the bullet's damping and its effects are relative to (the firing ship's),
        /// for the rules' FrameOfReferenceDuration after the bullet was fired; zero afterwards.
        /// </summary>
        public Vector2 FrameOfReference => _frameOfReferenceTimeRemaining > Time.Zero ? _initialFrameOfReference : Vector2.Zero;

        /// <summary>
        /// Makes the physics of <paramref name="bullet"/>: it flies in the bullet's direction at
        /// the rules' speed (plus a random extra speed from the sim's random numbers when the rules
        /// give a range), plus <paramref name="inheritedVelocity"/>.
        /// </summary>
        protected BulletPhysics(SimRoot sim, Bullet bullet, BulletPhysicsRules rules, Vector2 inheritedVelocity, Vector2 frameOfReference)
            : base(OnCreateBody)
        {
            if (sim == null) throw new System.ArgumentNullException(nameof(sim));
            if (bullet == null) throw new System.ArgumentNullException(nameof(bullet));
            if (rules == null) throw new System.ArgumentNullException(nameof(rules));

            Bullet = bullet;
            _rules = rules;
            InheritedVelocity = inheritedVelocity;
            _initialFrameOfReference = frameOfReference;
            // Buffs are applied once, at creation; later buff changes do not alter the duration.
            _frameOfReferenceTimeRemaining = rules.FrameOfReferenceDuration.GetValue(bullet.Buffs);
            ((IBulletMembers)bullet).Physics = this;

            // Example: Speed 8 and RandomExtraSpeed 2 to 2 take the equal branch, giving 10 with
            // no random draw. With 2 to 5, one value is drawn from sim.Rand between them.
            float speed = bullet.Rules.Speed.GetValue(bullet.Buffs);
            float minExtra = rules.RandomExtraSpeed.Min.GetValue(bullet.Buffs);
            float maxExtra = rules.RandomExtraSpeed.Max.GetValue(bullet.Buffs);
            // Equal bounds add the fixed value without drawing from sim.Rand, so the shared random
            // sequence is only advanced when there really is a range.
            if (maxExtra != minExtra)
                speed += sim.Rand.Single(minExtra, maxExtra);
            else
                speed += minExtra;
            // The unit vector of the bullet's rotation is scaled by speed, then the inherited
            // velocity is added.
            LinearVelocity = Vector2.FromAngle(bullet.Rotation) * speed + inheritedVelocity;
        }

        /// <summary>
        /// Velocity and the frame-of-reference timer are not part of this hash.
        /// </summary>
        public virtual void GetIntegrityHash(IntegrityHash iHash) {
            Location.GetIntegrityHash(iHash);
            Rotation.GetIntegrityHash(iHash);
        }

        public virtual void WriteTo(GenericSerialWriter writer) {
            writer.WriteToPath("Velocity", LinearVelocity, WriteFlags.None, null, null);
            writer.WriteToPath("FrameOfReference", _initialFrameOfReference, WriteFlags.None, null, null);
            writer.WriteToPath("FrameOfReferenceTimeRemaining", _frameOfReferenceTimeRemaining, WriteFlags.None, null, null);
        }

        /// <summary>
        /// Both frame-of-reference entries are optional. When they are missing, the frame is zero
        /// and the timer is infinite, so FrameOfReference yields zero. The body's damping frame
        /// takes the restored value at the next FixedUpdate.
        /// </summary>
        public virtual void ReadFrom(GenericSerialReader reader) {
            LinearVelocity = reader.ReadFromPath<Vector2>("Velocity", ReadFlags.None, null, null);
            _initialFrameOfReference = reader.ReadOptionalFromPath("FrameOfReference", Vector2.Zero, ReadFlags.None, null, null);
            _frameOfReferenceTimeRemaining = reader.ReadOptionalFromPath("FrameOfReferenceTimeRemaining", Time.PositiveInfinity, ReadFlags.None, null, null);
        }

        /// <summary>
        /// Static because the constructor initializer cannot refer to instance members. It receives
        /// the wrapper and casts it back to reach the subclass's CreateBody and the rules.
        /// </summary>
        private static Body OnCreateBody(ScenePhysicsWrapper spw) 
        {
            BulletPhysics bulletPhysics = (BulletPhysics) spw;
            Body body = bulletPhysics.CreateBody();
            body.BodyType = BodyType.Dynamic;
            body.LinearDamping = bulletPhysics._rules.LinearDamping.GetValue(bulletPhysics.Bullet.Buffs);
            // Damping pulls velocity toward the firing ship's velocity rather than toward rest
            // while the frame is active.
            body.LinearDampingRelativeToVelocity = bulletPhysics.FrameOfReference;
            body.AngularDamping = bulletPhysics._rules.AngularDamping.GetValue(bulletPhysics.Bullet.Buffs);
            // A restitution of 1 means bounces keep their full speed.
            body.SetRestitution(1f);
            body.SetCollisionCategories(Category.Cat4);
            // Bullets are in Cat4. They collide with other bullets only when CollidesWithBullets
            // is set; otherwise the mask stays empty. BulletTargetable later adds Cat5 and Cat6 on
            // the fixtures.
            Category category = 0;
            if (bulletPhysics._rules.CollidesWithBullets)
            category |= Category.Cat4;
            body.SetCollidesWith(category);
            return body;
        }

        /// <summary>
        /// The countdown runs after the base update. Example: a 0.5 s duration at 0.1 s steps
        /// reaches zero on the fifth step, and from then on damping is relative to Vector2.Zero.
        /// </summary>
        protected override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root) 
        {
            base.FixedUpdate(fixedUpdater, root);
            _frameOfReferenceTimeRemaining -= fixedUpdater.Interval;
            Body.LinearDampingRelativeToVelocity = FrameOfReference;
        }

        protected abstract Body CreateBody();

        /// <summary>
        /// Lets the constructor set the bullet's Physics through an explicit interface cast instead
        /// of a public setter.
        /// </summary>
        public interface IBulletMembers {
            BulletPhysics Physics { set; }
        }
    }
}
