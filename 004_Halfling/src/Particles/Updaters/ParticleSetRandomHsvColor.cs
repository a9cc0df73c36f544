using Halfling.Graphics;
using Halfling.Serialization;

namespace Halfling.Particles.Updaters;

/// <summary>
/// Sets the <see cref="ParticleDataType.Color"/> <see cref="ParticleData"/> to a random HSV color within the given range. This is useful for Initialization
/// </summary>
[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "SetRandomHsvColor")]
public class ParticleSetRandomHsvColor : BaseParticleDataUpdater
{
    /// <summary>
    /// The stream to set hsv data to
    /// </summary>
    [Serialize(Optional = true)]
    public ParticleDataID ColorOut { get; set; }
    /// <summary>
    /// The Hue Range, in degrees
    /// </summary>
    [Serialize(Optional = true)]
    public Range<float> HueRange { get; set; }

    /// <summary>
    /// The Saturation Range, in [0, 1]
    /// </summary>
    [Serialize(Optional = true)]
    public Range<float> SaturationRange { get; set; }

    /// <summary>
    /// The Value Range, in [0, 1]
    /// </summary>
    [Serialize(Optional = true)]
    public Range<float> ValueRange { get; set; }

    /// <summary>
    /// The Alpha Range, in [0, 1]
    /// </summary>
    [Serialize(Optional = true)]
    public Range<float> AlphaRange { get; set; }

    /// <inheritdoc />
    protected override unsafe void UpdateParticles(ParticleSystemState state, float dt, int startIndex, int count)
    {
        // The stream is written as Color values starting at the first particle of the batch. Any
        // earlier colour there is replaced.
        Color* colorData = (Color*)state.GetParticleData(ColorOut, ParticleDataType.Color) + startIndex;

        // The updater's own Rand is used when set, otherwise the shared App.Rand.
        Halfling.Random.Rand r = Rand ?? App.Rand;
        for (int i = 0; i < count; i++)
        {
            // Four draws are taken per particle in the fixed order hue, saturation, value, alpha.
            // Reordering them changes which random number feeds which channel.
            float h = r.Single(HueRange);
            float s = r.Single(SaturationRange);
            float v = r.Single(ValueRange);
            float a = r.Single(AlphaRange);

            // The hue is passed in degrees as drawn from HueRange.
            colorData[i] = Color.FromHSVA(h, s, v, a);
        }
    }
}
