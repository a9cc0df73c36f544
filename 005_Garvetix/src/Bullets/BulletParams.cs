/*
 * Immutable bundle of spawn values handed to the Bullet constructor and passed on to each
 * component rule's AddComponents. Only the sim is required, and a null sim throws; the source,
 * target and ship references may be null.
 */
using System;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Garvetix.Simulation;
using Halfling.Geometry;
using Halfling.Timing;

namespace Garvetix.Bullets
{
    internal class BulletParams
    {
        public readonly SimRoot Sim;
        public readonly Ship SourceShip;
        public readonly Part SourcePart;
        public readonly Vector2 SourceShipRelativePoint;
        public readonly ITarget Target;
        public readonly Ship TargetShip;
        public readonly Vector2 WorldLoc;
        public readonly Direction WorldRot;
        /// <summary>
        /// The bullet reader constructor passes zero for this and for FrameOfReference.
        /// </summary>
        public readonly Vector2 InheritedVelocity;
        public readonly Vector2 FrameOfReference;
        public readonly Time SpawnedAt;
        /// <summary>
        /// Defaults to 1; the bullet reader constructor leaves it at that default.
        /// </summary>
        public readonly float HealthFraction;

        public BulletParams(SimRoot sim, Ship sourceShip, Part sourcePart, Vector2 sourceShipRelativePoint, ITarget target, Ship targetShip, Vector2 worldLoc, Direction worldRot, Vector2 inheritedVelocity, Vector2 frameOfReference, Time spawnedAt, float healthFraction = 1f)
        {
            if (sim == null)
            {
                throw new ArgumentNullException("sim");
            }
            Sim = sim;
            SourceShip = sourceShip;
            SourcePart = sourcePart;
            SourceShipRelativePoint = sourceShipRelativePoint;
            Target = target;
            TargetShip = targetShip;
            WorldLoc = worldLoc;
            WorldRot = worldRot;
            InheritedVelocity = inheritedVelocity;
            FrameOfReference = frameOfReference;
            SpawnedAt = spawnedAt;
            HealthFraction = healthFraction;
        }
    }
}
