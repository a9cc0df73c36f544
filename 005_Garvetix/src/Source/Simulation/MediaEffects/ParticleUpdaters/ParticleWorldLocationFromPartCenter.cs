/*
 * Writes one world-space location into every particle of the updated batch. That location is the
 * center of the hit part's rectangle, transformed through its ship, or the zero vector when the
 * media effect has no hit part. On each update call, the part and ship come from the
 * MediaEffectParams read off DataStack.
 */
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Particles;
using Halfling.Particles.Updaters;
using Garvetix.Simulation.MediaEffects;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Halfling.Random;
using Halfling.Serialization;
using Halfling;
using System;

namespace Garvetix.Source.Simulation.MediaEffects.ParticleUpdaters
{
    [SerialDerivedType(TypeName = "WorldLocationFromPartCenter")]
    [ReflectiveSerialization(Explicit = true)]
    [ReflectiveEditing(Explicit = true)]
    class ParticleWorldLocationFromPartCenter : BaseParticleDataUpdater
    {
        [Serialize(Optional = true)]
        [Editable(Name = "Location (Out, Vector2)")]
        public ParticleDataID LocationOut { get; set; } = ParticleDataID.Allocate("location");

        protected override unsafe void UpdateParticles(ParticleSystemState state, in ParticleDeltaTime dt, int startIndex, int count, Rand rand)
        {
            // Points at the batch's first particle in the location buffer, so index i in the loops
            // below addresses particle startIndex + i, and count entries are written.
            Vector2* pLocationOut = (Vector2*)state.GetParticleData(LocationOut, ParticleDataType.Vector2) + startIndex;

            MediaEffectParams p = DataStack.Get<MediaEffectParams>();
            Part hitPart = p.HitPart;

            if (hitPart != null)
            {
                // The part's own ship is preferred and the effect's hit ship is the fallback; if
                // both are null the update throws.
                Ship ship = hitPart.Ship ?? (p.HitShip ?? throw new Exception("Ship not available."));

                IntRect centerRect = hitPart.GetRect(CenterType);
                // The integer rect is converted to Rect before taking its center, so an odd-sized
                // rect yields a half-unit center rather than a rounded one.
                Vector2 centerPos = ((Rect)centerRect).Center;

                var worldCenter = ship.TransformPointToWorld(centerPos);

                for (int i = 0; i < count; i++)
                {
                    pLocationOut[i] = worldCenter;
                }
            }
            else
            {
                for (int i = 0; i < count; i++)
                {
                    pLocationOut[i] = Vector2.Zero;
                }
            }
        }

        [Serialize(Optional = true)]
        [Editable(Name = "Center Type")]
        public PartRectType CenterType { get; set; }
    }
}
