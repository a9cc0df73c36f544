using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.Physics2D.Collision;
using Halfling.Physics2D.Dynamics;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System;

namespace Garvetix.Bullets
{
    /// <summary>
    /// Base class that provides some common functionality for bullet components.
    /// </summary>
    [ReflectiveSerialization(Explicit = true)]
    abstract class BulletComponent : SceneComponent, IBulletComponent
    {
        public Bullet Bullet { get; }

        /// <summary>
        /// This is null until the component is attached under a SimRoot, and Game is null then too.
        /// </summary>
        public SimRoot Sim => RootNode as SimRoot;

        public GameRoot Game => Sim?.Game;

        protected BulletComponent(Bullet bullet)
        {
            if (bullet == null)
                throw new ArgumentNullException(nameof(bullet));

            Bullet = bullet;
        }

        /// <summary>
        /// The default adds nothing to the hash; subclasses with synced state add it here.
        /// </summary>
        public virtual void GetIntegrityHash(IntegrityHash iHash)
        {
        }
        public virtual void WriteTo(GenericSerialWriter writer)
        {
            if (writer == null)
                throw new ArgumentNullException(nameof(writer));

            // Only the members marked [Serialize] are written, because the class uses explicit
            // reflective serialization.
            writer.ReflectiveWrite(this);
        }
        public virtual void ReadFrom(GenericSerialReader reader)
        {
            if (reader == null)
                throw new ArgumentNullException(nameof(reader));

            reader.ReflectiveRead(this);
        }

        /// <summary>
        /// Given a fixture of a ship, and a fixture with which another ship has collided,
        /// attempts to determine the world-coordinate of the collision relative to the first input ship.
        /// </summary>
        protected Vector2 GetWorldCollisionPoint(Fixture ourFixture, Fixture theirFixture)
        {
            RayCastInput input;
            // The ray starts one fixed step away, along the relative velocity, from our body's
            // position and runs back to that position.
            input.Point1 = ourFixture.Body.Position + (theirFixture.Body.LinearVelocity - ourFixture.Body.LinearVelocity) * (float)Sim.FixedUpdater.Interval;
            input.Point2 = ourFixture.Body.Position;
            // The 2f limit lets a hit count up to twice the ray length past its start.
            input.MaxFraction = 2f;
            input.Radius = 0;

            // The hit point is a blend of the two ends; at fraction 0.25 it lies a quarter of the
            // way from Point1 to Point2.
            if (theirFixture.RayCast(out RayCastOutput output, ref input, 0))
                return (1 - output.Fraction) * input.Point1 + output.Fraction * input.Point2;
            else
                return ourFixture.Body.WorldCenter;
        }
    }
}
