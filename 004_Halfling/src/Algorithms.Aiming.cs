using System;
using Halfling.Geometry;

namespace Halfling;

public static partial class Algorithms {
    /// <summary>
    /// When a projectile fired now from <paramref name="shooterLoc"/> at
    /// <paramref name="projectileSpeed"/>, in the best direction, meets a target that keeps its
    /// velocity. The projectile also carries <paramref name="shooterVelocity"/> (the velocity of
    /// the frame it is fired from), so only the target's velocity relative to it counts. Fails when
    /// the projectile can never catch the target.
    /// </summary>
    /// <param name="impactTime">The earliest time from now at which they meet (0 when the target
    /// is at the shooter's location).</param>
    public static bool TryComputeImpactTime(Vector2 targetLoc, Vector2 targetVelocity, Vector2 shooterLoc, Vector2 shooterVelocity,
        float projectileSpeed, out float impactTime) {
        Vector2 offset = targetLoc - shooterLoc;
        Vector2 velocity = targetVelocity - shooterVelocity;

        // |offset + velocity * t| = projectileSpeed * t, as a * t^2 + b * t + c = 0.
        float a = velocity.Dot(velocity) - projectileSpeed * projectileSpeed;
        float b = 2f * offset.Dot(velocity);
        float c = offset.Dot(offset);

        impactTime = float.NaN;
        if (c == 0f) {
            impactTime = 0f;
            return true;
        }
        if (MathF.Abs(a) < 1e-6f) {
            // The projectile is as fast as the target moves away: one meeting at most.
            if (b >= 0f)
                return false;
            impactTime = -c / b;
            return true;
        }

        float discriminant = b * b - 4f * a * c;
        if (discriminant < 0f)
            return false;
        float root = MathF.Sqrt(discriminant);
        float t1 = (-b - root) / (2f * a);
        float t2 = (-b + root) / (2f * a);
        float t = MathF.Min(t1, t2);
        if (t < 0f)
            t = MathF.Max(t1, t2);
        if (t < 0f)
            return false;
        impactTime = t;
        return true;
    }

    /// <summary>
    /// Where to aim from a turning, moving body so that a projectile fired after
    /// <paramref name="delay"/> meets a target that keeps its velocity. The projectile starts at
    /// <paramref name="shooterLoc"/>, a point of the body, and carries the body's velocity there
    /// (its linear velocity plus what its turning about <paramref name="shooterCenter"/> adds).
    /// The aim location is the point the shot heads for as seen from the body: aiming from
    /// <paramref name="shooterLoc"/> towards it gives the firing direction.
    /// </summary>
    /// <param name="impactTime">The time from the shot to the meeting.</param>
    public static bool TryComputeAimLocation(Vector2 targetLoc, Vector2 targetVelocity, Vector2 shooterLoc, Vector2 shooterCenter,
        Vector2 shooterLinearVelocity, Angle shooterAngularVelocity, float projectileSpeed, out Vector2 aimLoc, out float impactTime,
        float delay = 0f) {
        Vector2 arm = shooterLoc - shooterCenter;
        float w = (float)shooterAngularVelocity;
        Vector2 shooterVelocity = shooterLinearVelocity + new Vector2(-w * arm.Y, w * arm.X);
        Vector2 relativeVelocity = targetVelocity - shooterVelocity;

        // Both move on during the delay; the target's place relative to the shooter is what moves.
        if (!TryComputeImpactTime(targetLoc + relativeVelocity * delay, targetVelocity, shooterLoc, shooterVelocity, projectileSpeed, out impactTime)) {
            aimLoc = targetLoc;
            return false;
        }
        aimLoc = targetLoc + relativeVelocity * (delay + impactTime);
        return true;
    }
}
