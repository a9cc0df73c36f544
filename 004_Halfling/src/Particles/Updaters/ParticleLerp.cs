/*
 * For each particle, reads a float fraction from the LerpIn stream, interpolates across Range and
 * writes the result into the DataOut stream; Invert swaps the two ends. UpdateParticles picks a
 * typed routine from Range.Type, and the editor hooks draw Range ahead of the reflective form.
 */
using System;
using System.Reflection;
using Halfling.Developer.Editing;
using Halfling.Gui.Quick;
using Halfling.Serialization;

namespace Halfling.Particles.Updaters;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "Lerp")]
public partial class ParticleLerp : BaseParticleDataUpdater
{
    [Serialize(Optional = true)]
    public ParticleDataID LerpIn { get; set; }

    [Serialize(Optional = true)]
    public ParticleDataID DataOut { get; set; }

    [Serialize(Optional = true)]
    public bool Invert { get; set; }

    EditorFormFactor IEditable.GetEditorFormFactor(EditorFactory ef, MemberInfo? member, string? curPath,
        EditorFlags flags)
    {
        // Leaves the form factor to the factory's reflective handling of this class's type.
        return ef.GetEditorFormFactor(GetType(), member, this, curPath, flags);
    }

    object? IEditable.OnEditorGui(QuickGui gui, EditorFactory ef, MemberInfo? member, string? curPath,
        EditorFlags flags)
    {
        // Range is drawn first through the FlexRange editor and assigned back; makeForm then draws
        // the serialized properties. Edits go into this instance, and that same instance is
        // returned.
        Range = (FlexRange?)ef.OnEditorGui(gui, typeof(FlexRange), null, Range, curPath + "/Range", flags);
        ef.OnEditorGui(gui, GetType(), member, this, curPath, flags, makeForm: true);

        return this;
    }

    protected override unsafe void UpdateParticles(ParticleSystemState state, float dt, int startIndex, int count)
    {
        // Offset to the first particle of the range, as the Do* methods read t[i] for particle
        // startIndex + i.
        var lerpIn = (float*)state.GetParticleData(LerpIn, ParticleDataType.Float) + startIndex;

        // Angle shares the float routine and Color shares the Vector4 routine, so those pairs go
        // through the same code; any other type throws ArgumentOutOfRangeException.
        switch (Range!.Type)
        {
            case ParticleDataType.Float:
            case ParticleDataType.Angle:
                DoFloat(state, lerpIn, startIndex, count);
                break;
            case ParticleDataType.Vector2:
                DoVector2(state, lerpIn, startIndex, count);
                break;
            case ParticleDataType.Vector3:
                DoVector3(state, lerpIn, startIndex, count);
                break;
            case ParticleDataType.Vector4:
            case ParticleDataType.Color:
                DoVector4Color(state, lerpIn, startIndex, count);
                break;
            case ParticleDataType.Int:
                DoInt(state, lerpIn, startIndex, count);
                break;
            case ParticleDataType.IntVector2:
                DoIntVector2(state, lerpIn, startIndex, count);
                break;
            case ParticleDataType.IntVector3:
                DoIntVector3(state, lerpIn, startIndex, count);
                break;
            case ParticleDataType.IntVector4:
                DoIntVector4(state, lerpIn, startIndex, count);
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// Example: Min 2, Max 10 and t = 0.25 give 2 + 8 × 0.25 = 4; with Invert, min becomes 10 and
    /// range -8, giving 8. t is not clamped, so a fraction outside 0..1 extrapolates past the ends.
    /// </summary>
    unsafe void DoFloat(ParticleSystemState state, float* t, int startIndex, int count)
    {
        var data = (float*)state.GetParticleData(DataOut, ParticleDataType.Float) + startIndex;

        float min, range;
        if (Invert)
        {
            min = Range!.FloatRange.Max;
            range = Range!.FloatRange.Min - Range!.FloatRange.Max;
        }
        else
        {
            min = Range!.FloatRange.Min;
            range = Range!.FloatRange.Max - Range!.FloatRange.Min;
        }

        for (var i = 0; i < count; ++i)
        {
            *(data + i) = min + range * *(t + i);
        }
    }

    /// <summary>
    /// The float product is truncated toward zero. Min 0, Max 10 and t = 0.35 give 3, while
    /// inverted they give 10 + (int)(-3.5) = 7, so each direction rounds toward its own start
    /// value.
    /// </summary>
    unsafe void DoInt(ParticleSystemState state, float* t, int startIndex, int count)
    {
        var data = (int*)state.GetParticleData(DataOut, ParticleDataType.Int) + startIndex;

        int min, range;
        if (Invert)
        {
            min = Range!.IntRange.Max;
            range = Range!.IntRange.Min - Range!.IntRange.Max;
        }
        else
        {
            min = Range!.IntRange.Min;
            range = Range!.IntRange.Max - Range!.IntRange.Min;
        }

        for (var i = 0; i < count; ++i)
        {
            *(data + i) = min + (int)(range * *(t + i));
        }
    }
}
