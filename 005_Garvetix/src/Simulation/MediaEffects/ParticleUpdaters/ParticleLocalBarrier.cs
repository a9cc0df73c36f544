/*
 * Defines particle data updaters used by media effects, each reading and writing per-particle
 * channels named by ParticleDataID properties. For each batch, UpdateParticles gets raw pointers
 * to the channels, offsets them by startIndex and processes count particles. Some updaters convert
 * between a rotation angle and a unit normal. Others spread rotations evenly around a turn, set a
 * uniform scale from the hit ship's camera zoom, or scatter locations over a hit part, reading the
 * effect's MediaEffectParams from the DataStack.
 */
using Garvetix.Ships.Parts;
using Halfling;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Particles;
using Halfling.Particles.Updaters;
using Halfling.Pooling;
using Halfling.Random;
using Halfling.Serialization;
using System;

namespace Garvetix.Simulation.MediaEffects.ParticleUpdaters;

/// <summary>
/// Holds an invert flag and three channel IDs: particle location, barrier location and barrier
/// normal.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
[ReflectiveEditing(Explicit = true)]
[SerialDerivedType(TypeName = SerialType)]
internal class ParticleLocalBarrier : BaseParticleDataUpdater
{
    public new const string SerialType = "LocalBarrier";

    [Serialize( Optional = true)]
    [Editable(Name = "Invert Normal")]
    public bool InvertNormal { get; set; }

    [Serialize(Optional = true)]
    [Editable(Name = "Location (In, Vector2)")]
    public ParticleDataID LocationIn { get; set; } = ParticleDataID.Allocate("location");

    [Serialize(Optional = true)]
    [Editable(Name = "Barrier Location (In, Vector2)")]
    public ParticleDataID BarrierLocationIn { get; set; } = ParticleDataID.Allocate("barrierLocation");

    [Serialize(Optional = true)]
    [Editable(Name = "Barrier Normal (In, Vector2)")]
    public ParticleDataID BarrierNormalIn { get; set; } = ParticleDataID.Allocate("barrierNormal");
}

[ReflectiveSerialization(Explicit = true)]
[ReflectiveEditing(Explicit = true)]
[SerialDerivedType(TypeName = SerialType)]
internal class ParticleNormalFromRotation : BaseParticleDataUpdater
{
    public new const string SerialType = "ParticleNormalFromRotation";

    [Serialize(Optional = true)]
    [Editable(Name = "Rotation (In, Angle)")]
    public ParticleDataID RotationIn { get; set; } = ParticleDataID.Allocate("rotation");

    [Serialize(Optional = true)]
    [Editable(Name = "Normal (Out, Vector2)")]
    public ParticleDataID NormalOut { get; set; } = ParticleDataID.Allocate("normal");

    protected override unsafe void UpdateParticles(
        ParticleSystemState state, in ParticleDeltaTime dt, int startIndex, int count, Rand rand)
    {
        // The pointer is offset as int* and then read as float*; both are four bytes, so it lands
        // on element startIndex of the float channel.
        float* rotation = (float*)((int*)state.GetParticleData(RotationIn, ParticleDataType.Float) + startIndex);
        Vector2* normal = ((Vector2*)state.GetParticleData(NormalOut, ParticleDataType.Vector2)) + startIndex;

        // SinCos writes sine to Y and cosine to X, giving a unit vector along the rotation:
        // rotation 0 gives (1, 0).
        for (int i = 0; i < count; i++)
            Mathx.SinCos(rotation[i], out normal[i].Y, out normal[i].X);
    }
}

/// <summary>
/// Gives each particle in a batch its own equal slice of a full turn, with a random position inside
/// its slice, so rotations are spread out but not regular.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
[ReflectiveEditing(Explicit = true)]
[SerialDerivedType(TypeName = SerialType)]
public class ParticleRandomRotationByIndex : BaseParticleDataUpdater
{
    public new const string SerialType = "RandomRotationByIndex";

    [Serialize(Optional = true)]
    [Editable(Name = "Rotation (In/Out, Float)")]
    public ParticleDataID RotationInOut { get; set; } = ParticleDataID.Allocate("rot");

    /// <summary>
    /// This margin is split across the batch: each slice keeps SafetyMargin / count clear at both
    /// of its edges, so neighbouring particles stay apart.
    /// </summary>
    [Serialize(Optional = true)]
    [Editable]
    public Angle SafetyMargin { get; set; } = 1.0f;

    protected override unsafe void UpdateParticles(
        ParticleSystemState state, in ParticleDeltaTime dt, int startIndex, int count, Rand rand)
    {
        float* rotationData = (float*)((int*)state.GetParticleData(RotationInOut, ParticleDataType.Float) + startIndex);
        // One random base angle rotates the whole pattern, so successive batches do not line up.
        float startRotation = (float)rand.Angle();
        float particleRotationSize = (float)Angle.ThreeSixty / count;
        // A single particle just takes the random base angle; no slice offset is needed.
        if (count == 1)
        {
            rotationData[0] = startRotation;
            return;
        }

        for (int i = 0; i < count; i++)
        {
            // Example: count 4 and SafetyMargin 1 give quarter-turn slices; particle 2 gets
            // startRotation plus two slices plus a random angle between 0.25 and a quarter turn
            // minus 0.25.
            rotationData[i] = (float)rand.Angle(
                particleRotationSize * 0 + ((float)SafetyMargin / count),
                particleRotationSize - ((float)SafetyMargin / count)) +
                particleRotationSize * i + startRotation;
        }
    }
}

[ReflectiveSerialization(Explicit = true)]
[ReflectiveEditing(Explicit = true)]
[SerialDerivedType(TypeName = SerialType)]
internal class ParticleRotationFromNormal : BaseParticleDataUpdater
{
    public new const string SerialType = "ParticleRotationFromNormal";

    [Serialize(Optional = true)]
    [Editable(Name = "Normal (In, Vector2)")]
    public ParticleDataID NormalIn { get; set; } = ParticleDataID.Allocate("normal");

    [Serialize(Optional = true)]
    [Editable(Name = "Rotation (Out, Angle)")]
    public ParticleDataID RotationOut { get; set; } = ParticleDataID.Allocate("rotation");

    protected override unsafe void UpdateParticles(
        ParticleSystemState state, in ParticleDeltaTime dt, int startIndex, int count, Rand rand)
    {
        Vector2* normal = ((Vector2*)state.GetParticleData(NormalIn, ParticleDataType.Vector2)) + startIndex;
        float* rotationData = (float*)((int*)state.GetParticleData(RotationOut, ParticleDataType.Float) + startIndex);
        
        // Atan2(Y, X) inverts ParticleNormalFromRotation: normal (0, 1) gives a quarter turn, and
        // the normal need not be unit length.
        for (int i = 0; i < count; i++)
            rotationData[i] = Mathx.Atan2(normal[i].Y, normal[i].X);
    }
}

[ReflectiveSerialization(Explicit = true)]
[ReflectiveEditing(Explicit = true)]
[SerialDerivedType(TypeName = SerialType)]
internal class ParticleScaleFromCamera : BaseParticleDataUpdater
{
    public new const string SerialType = "ScaleFromCamera";

    [Serialize(Optional = true)]
    [Editable(Name = "Scale (Out, Float)")]
    public ParticleDataID ScaleOut { get; set; } = ParticleDataID.Allocate("scale");

    [Serialize(Optional = true)]
    [Editable(Name = "Scale Factor")]
    public float ScaleFactor { get; set; } = 1.0f;

    [Serialize(Optional = true)]
    [Editable(Name = "Zoom Exponent")]
    public float ZoomExponent { get; set; } = 1.0f;

    protected override unsafe void UpdateParticles(
        ParticleSystemState state, in ParticleDeltaTime dt, int startIndex, int count, Rand rand)
    {
        var hit = DataStack.Get<MediaEffectParams>();
        // Without a hit ship the base is 1, so the zoom factor is 1 whatever the exponent, and the
        // scale is just ScaleFactor.
        float zoomFactor = Mathx.Pow(hit.HitShip?.Sim.Camera.WorldUniformScale ?? 1f, ZoomExponent);
        // Example: WorldUniformScale 4, ZoomExponent 0.5 and ScaleFactor 2 give 4^0.5 * 2 = 4,
        // written to every particle in the batch.
        float scale = zoomFactor * ScaleFactor;
        float* scaleData = (float*)((int*)state.GetParticleData(ScaleOut, ParticleDataType.Float) + startIndex);
        for (int i = 0; i < count; i++)
            scaleData[i] = scale;
    }
}

[ReflectiveSerialization(Explicit = true)]
[ReflectiveEditing(Explicit = true)]
[SerialDerivedType(TypeName = SerialType)]
public class ParticleUvFlip : BaseParticleDataUpdater
{
    public new const string SerialType = "UvFlip";

    [Serialize(Optional = true)]
    [Editable(Name = "UV Rect (In/Out, Float)")]
    public ParticleDataID UvRectInOut { get; set; } = ParticleDataID.Allocate("uv_rect");

    [Serialize(Optional = true)]
    [Editable(Name = "Flip XY (In, Vector2)")]
    public ParticleDataID FlipXYIn { get; set; } = ParticleDataID.Allocate("flip_xy");
}

[ReflectiveSerialization(Explicit = true)]
[ReflectiveEditing(Explicit = true)]
[SerialDerivedType(TypeName = SerialType)]
internal class ParticleVelocityFromIntensity : BaseParticleDataUpdater
{
    public new const string SerialType = "VelocityFromIntensity";

    [Serialize(Optional = true)]
    [Editable(Name = "Velocity (Out, Vector2)")]
    public ParticleDataID VelocityOut { get; set; } = ParticleDataID.Allocate("velocity");

    [Serialize(Optional = true)]
    [Editable(Name = "Velocity Factor")]
    public Vector2 VelocityFactor { get; set; } = new(1, 1);

    [Serialize(Optional = true)]
    [Editable(Name = "Intensity Exponent")]
    public float IntensityExponent { get; set; } = 1.0f;
}

[ReflectiveSerialization(Explicit = true)]
[ReflectiveEditing(Explicit = true)]
[SerialDerivedType(TypeName = SerialType)]
internal class ParticleWorldLocationFromPartRect : BaseParticleDataUpdater
{
    public new const string SerialType = "WorldLocationFromPartRect";

    [Serialize(Optional = true)]
    [Editable(Name = "Location (Out, Vector2)")]
    public ParticleDataID LocationOut { get; set; } = ParticleDataID.Allocate("location");

    [Serialize(Optional = true)]
    [Editable(Name = "Rect Type")]
    public PartRectType RectType { get; set; }

    [Serialize(Optional = true)]
    [Editable]
    public float Inflate { get; set; }

    [Serialize(Optional = true)]
    [Editable]
    public bool RestrictToPartColliders { get; set; }

    protected override unsafe void UpdateParticles(
        ParticleSystemState state, in ParticleDeltaTime dt, int startIndex, int count, Rand rand)
    {
        Vector2* position = ((Vector2*)state.GetParticleData(LocationOut, ParticleDataType.Vector2)) + startIndex;
        var mediaParams = DataStack.Get<MediaEffectParams>();
        var part = mediaParams.HitPart;
        
        // A hit part selects part-based sampling; without one, locations fall in a small square
        // around the origin.
        if (part is not null)
        {
            // Rejection sampling: points are drawn in the inflated part rect and kept only when
            // they fall inside the part's actual collision shape.
            if (RestrictToPartColliders)
            {
                using var colliders = TempList<Garvetix.Ships.Parts.Colliders.BaseCollider>.Alloc(
                    Garvetix.Ships.Parts.Colliders.BaseCollider.GetAllOnPart(part));
                
                // The rect and samples stay in ship space; each accepted point is converted to
                // world space at the end.
                Rect rect = part.GetRect(RectType);
                Rect fullRect = rect.Inflate(Inflate, Inflate);
                // The part's own ship is preferred, then the hit ship; with neither, an exception
                // is thrown.
                var ship = part.Ship ?? (mediaParams.HitShip ?? throw new Exception("Ship not available."));
                
                bool PointInPart(Vector2 loc)
                {
                    // Unset, the rect collider is generated when the part has no custom one (as
                    // the ship's physics builds it).
                    if (part.Rules.GenerateRectCollider ?? part.Rules.CustomCollider == null)
                    {
                        Rect r = (Rect)part.GetRect(part.Rules.RectColliderRectType);
                        
                        if (r.Contains(loc))
                            return true;
                    }
                    
                    // Any collider on the part that contains the point accepts it.
                    for (int i = 0; i < colliders.Count; i++)
                    {
                        if (colliders[i].ContainsPoint(loc))
                            return true;
                    }
                    return false;
                }

                for (int i = 0; i < count; i++)
                {
                    Vector2 p;
                    // The loop repeats until a sample lands in the part, so its cost grows as the
                    // part covers less of the inflated rect.
                    do
                    {
                        p = rand.PointInside(fullRect);
                    }
                    while (!PointInPart(p));
                    
                    position[i] = ship.TransformPointToWorld(p);
                }
                
                return;
            }
            
            var thisShip = part.Ship ?? (mediaParams.HitShip ?? throw new Exception("Ship not available."));
            // Without collider restriction, the inflated rotated rect is transformed to world
            // space once and sampled directly, with no rejection.
            var shapeInShipSpace = thisShip.TransformShapeToWorld(((RotRect)part.GetRect(RectType)).Inflate(Inflate, Inflate));
            for (int i = 0; i < count; i++)
            {
                position[i] = rand.PointInside(shapeInShipSpace);
            }
        }
        else
        {
            // Example: Inflate 1 gives 3 for both dimensions passed to Rect.CenteredOn at the
            // origin.
            float safety = 2.0f + Inflate;
            Rect r = Rect.CenteredOn(Vector2.Zero, new(safety,safety));
            for (int i = 0; i < count; i++)
            {
                position[i] = rand.PointInside(r);
            }
        }
    }

    /// <summary>
    /// Reports that this updater's batches are not to be split across threads.
    /// </summary>
    protected override bool AllowMultithreading() => false;
}
