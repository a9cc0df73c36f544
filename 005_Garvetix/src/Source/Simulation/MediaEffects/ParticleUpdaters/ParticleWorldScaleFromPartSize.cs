/*
 * A particle updater that writes one shared scale value to every particle in the range. The value
 * is sized from the hit part in the MediaEffectParams on the data stack. The part rect's larger
 * side, or its smaller side with UseMinDimension, is multiplied by ScaleFactor and increased by
 * Inflate. The result is then multiplied by the world uniform scale of the part's ship, or of the
 * hit ship.
 */
using Garvetix.Ships.Parts;
using Garvetix.Simulation.MediaEffects;
using Halfling;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Particles;
using Halfling.Particles.Updaters;
using Halfling.Random;
using Halfling.Serialization;

namespace Garvetix.Source.Simulation.MediaEffects.ParticleUpdaters;

[ReflectiveSerialization(Explicit = true), ReflectiveEditing(Explicit = true), SerialDerivedType(TypeName = "WorldScaleFromPartSize")]
internal class ParticleWorldScaleFromPartSize : BaseParticleDataUpdater
{
    [Serialize(Optional = true)]
    [Editable]
    public float Inflate { get; set; }
    [Serialize(Optional = true)]
    [Editable(Name = "Rect Type")]
    public PartRectType RectType { get; set; }
    [Serialize(Optional = true)]
    [Editable(Name = "Use Min Size Dimension")]
    public bool UseMinDimension { get; set; } = false;
    protected unsafe override void UpdateParticles(ParticleSystemState state, in ParticleDeltaTime dt, int startIndex, int count, Rand rand)
    {
        // The pointer is offset by startIndex, so scaleOut[i] is the particle at startIndex + i.
        float* scaleOut = (float*)state.GetParticleData(ScaleOut, ParticleDataType.Float) + startIndex;
        MediaEffectParams sourceParams = DataStack.Get<MediaEffectParams>();
        Part hitPart = sourceParams.HitPart;
        // Without a hit part, a 2 by 2 size is used.
        Vector2 size = hitPart?.GetRect(RectType).Size ?? new Vector2(2f, 2f);
        float maxDimension = UseMinDimension ? Mathx.Min(size.X, size.Y) : Mathx.Max(size.X, size.Y);
        maxDimension *= ScaleFactor;
        // For example, a 4 by 2 rect with ScaleFactor 1.5 and Inflate 1 gives 4 × 1.5 + 1 = 7. A
        // ship scale of 2 makes it 14, so Inflate is scaled too.
        maxDimension += Inflate;
        Ships.Ship ship = hitPart?.Ship ?? sourceParams.HitShip;
        if (ship != null)
            maxDimension *= ship.WorldUniformScale;
        for (int i = 0; i < count; i++)
            scaleOut[i] = maxDimension;
    }
    [Serialize(Optional = true)]
    [Editable(Name = "Scale (Out, Float)")]
    public ParticleDataID ScaleOut { get; set; } = ParticleDataID.Allocate("scale");
    [Serialize(Optional = true)]
    [Editable(Name = "Scale Factor")]
    public float ScaleFactor { get; set; } = 1f;
}
