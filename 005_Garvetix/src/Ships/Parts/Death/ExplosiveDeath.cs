/*
 * Sets off an explosion when its part is destroyed, optionally after a delay. It damages nearby
 * parts on every ship the blast circle touches, then pushes them with impulses. The constructor
 * subscribes to the part's Destroyed event, and OnDestroyed runs the rest as an async sequence.
 * Damage and force fade linearly from full at the blast point to zero at the radius. Both are
 * multiplied by the fill fraction of an optional ammo storage. Operational and structural damage
 * use separate radii, and the force pass comes last.
 */
using Garvetix.Game;
using Garvetix.Ships.Parts.Ammo;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.Serialization;
using Halfling.Timing;
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;

#nullable enable

namespace Garvetix.Ships.Parts.Death;

internal class ExplosiveDeath : ChainablePartComponent
{
    public ExplosiveDeathRules Rules { get; }

    /// <summary>
    /// Null when ScaleDamageWithAmmo is empty; otherwise its Ammo/MaxAmmo ratio scales both damage
    /// and force.
    /// </summary>
    private readonly BaseAmmoStorage? _scaleDamageWith;

    public ExplosiveDeath(Part part, ExplosiveDeathRules rules)
        : base(part, rules)
    {
        Rules = rules;

        if (!string.IsNullOrEmpty(rules.ScaleDamageWithAmmo))
        {
            // The cast throws InvalidCastException if the named component is not a
            // BaseAmmoStorage.
            _scaleDamageWith = (BaseAmmoStorage)part.Components[rules.ScaleDamageWithAmmo];
        }

        part.Destroyed += OnDestroyed;
    }

    /// <summary>
    /// Because this is async void, the event raiser does not wait for it, and the later passes run
    /// on later simulation ticks.
    /// </summary>
    private async void OnDestroyed(object? sender, EventArgs e)
    {
        // Sim, location and ammo fraction are read before any await, so the blast uses the state
        // at the moment of destruction. For example, 30 of 120 ammo gives a factor of 0.25.
        SimRoot sim = Sim;
        Vector2D worldLocation = WorldLocation;
        float dmgFactor = _scaleDamageWith != null ? (float)_scaleDamageWith.Ammo / (float)_scaleDamageWith.Rules.MaxAmmo : 1f;

        if (Rules.Delay > (Time)0f)
        {
            // The using scope is the if block, so saving is blocked only while the delay elapses.
            using var _ = Game.BlockGameSaving();
            await Sim.Clock.UntilElapsed(Rules.Delay);
        }

        if (Rules.DamageVsOperationalPerTile > 0 && Rules.RadiusVsOperational > 0f)
        {
            // Each pass runs its own circle query, because each uses its own radius.
            var circle = new Circle(worldLocation, Rules.RadiusVsOperational);
            using var intersecting = TempList<Ship>.Alloc();
            sim.Ships.FindIntersectingWith(circle, intersecting, false);
            foreach (var ship in intersecting)
            {
                // Converts the blast point into the ship's local tile space, which
                // DoDamageAgainstType and ApplyForce index with.
                var localLoc = ship.TransformPointFromWorld(worldLocation);
                DoDamageAgainstType(ship, localLoc, Rules.DamageVsOperationalPerTile, Rules.RadiusVsOperational, dmgFactor, HealthType.Operational);
            }
        }

        if (Rules.DamageVsStructurePerTile > 0 && Rules.RadiusVsStructure > 0f)
        {
            var circle = new Circle(worldLocation, Rules.RadiusVsStructure);
            using var intersecting = TempList<Ship>.Alloc();
            sim.Ships.FindIntersectingWith(circle, intersecting, false);
            foreach (var ship in intersecting)
            {
                var localLoc = ship.TransformPointFromWorld(worldLocation);
                DoDamageAgainstType(ship, localLoc, Rules.DamageVsStructurePerTile, Rules.RadiusVsStructure, dmgFactor, HealthType.Structural);
            }
        }

        if (Rules.ForcePerTile > 0f && Rules.ForceRadius > 0f)
        {
            // The force pass waits two more simulation updates after both damage passes. It reuses
            // dmgFactor, so ammo also scales the push.
            await sim.UntilAfterUpdate(2);

            var circle = new Circle(worldLocation, Rules.ForceRadius);
            using var intersecting = TempList<Ship>.Alloc();
            sim.Ships.FindIntersectingWith(circle, intersecting, false);
            foreach (var ship in intersecting)
            {
                var localLoc = ship.TransformPointFromWorld(worldLocation);
                ApplyForce(ship, localLoc, Rules.ForcePerTile, Rules.ForceRadius, dmgFactor);
            }
        }
    }

    /// <summary>
    /// Scans the tile bounding box around loc and hits only tiles whose center is strictly inside
    /// the radius. It skips empty tiles, the exploding part itself and parts of another health
    /// type. For example, with radius 3, dst 1.5, 100 per tile and a factor of 1, the part loses
    /// 50.
    /// </summary>
    private void DoDamageAgainstType(Ship ship, Vector2D loc, int damagePerTile, float radius, float dmgFactor, HealthType healthType)
    {
        int minX = (int)(loc.X - radius);
        int maxX = (int)(loc.X + radius);
        int minY = (int)(loc.Y - radius);
        int maxY = (int)(loc.Y + radius);

        // Comparing squared distances avoids a square root for tiles outside the circle; the root
        // is taken only for tiles that are hit.
        float radiusSquared = Extensions.Squared(radius);

        for (int y = minY; y <= maxY; ++y)
        {
            for (int x = minX; x <= maxX; ++x)
            {
                Vector2D center = new Vector2D(x + 0.5f, y + 0.5f);
                float dstSquared = center.DistanceSquaredTo(loc);

                if (dstSquared < radiusSquared)
                {
                    Part? part = ship.Parts[x, y, PartRectType.Physical];

                    if (part != null && part != Part && part.Rules.HealthType == healthType)
                    {
                        float dst = Mathx.Sqrt(dstSquared);
                        // Gives 1 at the blast point and 0 at the radius.
                        float dstFactor = Mathx.InverseLerp(radius, 0f, dst);
                        // The cast truncates, so small products round down to 0 damage.
                        int damage = (int)(damagePerTile * dstFactor * dmgFactor);

                        part.Health -= damage;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Uses the same tile scan as DoDamageAgainstType, but affects parts of any health type. Each
    /// tile gets an impulse directed from the blast point to the tile center, applied at that
    /// center.
    /// </summary>
    private void ApplyForce(Ship ship, Vector2D loc, float forcePerTile, float radius, float forceFactor)
    {
        int minX = (int)(loc.X - radius);
        int maxX = (int)(loc.X + radius);
        int minY = (int)(loc.Y - radius);
        int maxY = (int)(loc.Y + radius);

        float radiusSquared = Extensions.Squared(radius);

        for (int y = minY; y <= maxY; ++y)
        {
            for (int x = minX; x <= maxX; ++x)
            {
                Vector2D center = new Vector2D(x + 0.5f, y + 0.5f);
                float dstSquared = center.DistanceSquaredTo(loc);

                if (dstSquared < radiusSquared)
                {
                    Part? part = ship.Parts[x, y, PartRectType.Physical];

                    if (part != null && part != Part)
                    {
                        float dst = Mathx.Sqrt(dstSquared);
                        float dstFactor = Mathx.InverseLerp(radius, 0f, dst);

                        float impulse = forcePerTile * dstFactor * forceFactor;
                        Vector2D localDir = (center - loc).Normalize();
                        // The direction is scaled in local space, then turned into world space for
                        // the physics body.
                        Vector2D worldDir = ship.Physics.TransformVectorToWorld(localDir * impulse);
                        Vector2D worldLoc = ship.Physics.TransformPointToWorld(center);

                        ship.Physics.Body.ApplyLinearImpulse((Vector2)worldDir, (Vector2)worldLoc);
                    }
                }
            }
        }
    }
}

/// <summary>
/// Every field is optional; each effect runs only when both its amount and its radius are positive,
/// so an unset pair disables it.
/// </summary>
[SerializeContent(Explicit = true), SerialDerivedType(TypeName = "ExplosiveDeath")]
internal class ExplosiveDeathRules : ChainablePartComponentRules
{
    [Serialize(Optional = true)]
    public int DamageVsOperationalPerTile;
    [Serialize(Optional = true)]
    public float RadiusVsOperational;
    [Serialize(Optional = true)]
    public int DamageVsStructurePerTile;
    [Serialize(Optional = true)]
    public float RadiusVsStructure;
    [Serialize(Optional = true)]
    public float ForcePerTile;
    [Serialize(Optional = true)]
    public float ForceRadius;
    [Serialize(Optional = true)]
    public Time Delay;
    [Serialize(Optional = true)]
    public string? ScaleDamageWithAmmo;

    public override IEnumerable<Type> ComponentTypes
    {
        get
        {
            yield return typeof(ExplosiveDeath);
        }
    }

    /// <summary>
    /// The part builds its ExplosiveDeath component through this factory.
    /// </summary>
    public override PartComponent CreateComponent(Part part) => new ExplosiveDeath(part, this);
}
