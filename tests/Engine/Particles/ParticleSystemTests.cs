using Halfling.Geometry;
using Halfling.Particles;
using Halfling.Particles.Updaters;
using Halfling.Timing;
using Xunit;

namespace Tests.Engine.Particles;

public class ParticleSystemTests
{
    static readonly ParticleDataID Location = ParticleDataID.Allocate("location");
    static readonly ParticleDataID Scale = ParticleDataID.Allocate("scale");

    static ParticleSystemDef MovingShrinkingDef(float lifetime) => new ParticleSystemDef
    {
        Lifetime = lifetime,
        Initializers = { new ParticleSetValue { DataOut = Location, Value = new FlexValue(new Vector2(1f, 5f)) } },
        Updaters =
        {
            // Moves 2 units per second along X, and shrinks from 1 to 0 over the lifetime.
            new ParticleOperatorConst { AIn = Location, ResultOut = Location, Operator = Operator.AddDt, Value = new FlexValue(new Vector2(2f, 0f)) },
            new ParticleLerp { LerpIn = ParticleSystemState.LifeID, DataOut = Scale, Range = new FlexRange(new FlexValue(1f), new FlexValue(0f)) },
        },
    };

    [Fact]
    public unsafe void EmittedParticlesAreInitializedUpdatedAndExpireAtTheEndOfTheirLifetime()
    {
        var ps = new ParticleSystem(null, MovingShrinkingDef(1f)) { EnableEmission = false };

        ps.EmitOneShot(3, Time.FromSeconds(0.1));
        Assert.Equal(3, ps.ParticleCount);
        ps.Update(Time.FromSeconds(0.25));
        ps.Update(Time.FromSeconds(0.25));

        // Two more, emitted half a second later (after the first ones in the streams).
        ps.EmitOneShot(2, Time.FromSeconds(0.1));
        var location = (Vector2*)ps.State.GetParticleData(Location, ParticleDataType.Vector2);
        var scale = (float*)ps.State.GetParticleData(Scale, ParticleDataType.Float);
        Assert.Equal(5, ps.ParticleCount);
        Assert.Equal(2f, location[0].X, 4);
        Assert.Equal(5f, location[0].Y, 4);
        Assert.Equal(0.5f, scale[2], 4);
        Assert.Equal(1f, location[3].X, 4);

        // The first three reach their lifetime and go; the later two move down in order.
        ps.Update(Time.FromSeconds(0.5));
        location = (Vector2*)ps.State.GetParticleData(Location, ParticleDataType.Vector2);
        scale = (float*)ps.State.GetParticleData(Scale, ParticleDataType.Float);
        Assert.Equal(2, ps.ParticleCount);
        Assert.Equal(2f, location[0].X, 4);
        Assert.Equal(0.5f, scale[1], 4);

        ps.Update(Time.FromSeconds(0.5));
        Assert.Equal(0, ps.ParticleCount);

        // A stream asked for as a type of another size is refused.
        Assert.Throws<System.InvalidOperationException>(() => { ps.State.GetParticleData(Location, ParticleDataType.Float); });
    }

    [Fact]
    public void EmissionFollowsTheRateAndTheScales_CarryingFractionsOver()
    {
        var def = MovingShrinkingDef(10f);
        def.EmitRate = 10f;
        var ps = new ParticleSystem(null, def);

        // 2.5 particles a step: 2, 3, 2, 3.
        for (int i = 0; i < 4; i++)
            ps.Update(Time.FromSeconds(0.25));
        Assert.Equal(10, ps.ParticleCount);

        ps.EnableEmission = false;
        ps.Clear();
        var emitter = new ParticleEmitter(new ParticleEmitterDef { EmitRate = 8f, EmitPerOneShot = 4 }, ps) { EmissionScale = 0.5f };
        emitter.Update(Time.FromSeconds(1));
        Assert.Equal(4, ps.ParticleCount);

        // One-shots are scaled by the emitter's and the system's scale.
        ps.EmissionScale = 0.5f;
        emitter.EmitOneShot(Time.FromSeconds(0.1));
        Assert.Equal(5, ps.ParticleCount);
        emitter.EmitOneShot(Time.FromSeconds(0.1), useEmissionScale: false);
        Assert.Equal(9, ps.ParticleCount);
    }
}
