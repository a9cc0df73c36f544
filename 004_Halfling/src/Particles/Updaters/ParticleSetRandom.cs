/*
 * Fills the DataOut particle stream for the particles from startIndex to startIndex + count - 1
 * with values drawn from Range, without reading the previous contents. UpdateParticles chooses the
 * random source once per call and picks a per-type routine from Range.Type. Each routine moves the
 * stream pointer to startIndex and writes one draw per particle. The IEditable members show Range
 * in the editor before the other members.
 */
using System;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Gui.Quick;
using Halfling.Random;
using Halfling.Serialization;

namespace Halfling.Particles.Updaters;

/// <summary>
/// Sets a particle data value to a random uniform value in the given range, using the updater's own random source or <see cref="App.Rand" />.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "SetRandom")]
public partial class ParticleSetRandom : BaseParticleDataUpdater, IEditable
{
    /// <summary>
    /// The particle data to set.
    /// </summary>
    [Serialize(Optional = true)]
    public ParticleDataID DataOut { get; set; }

    /// <inheritdoc />
    protected override unsafe void UpdateParticles(ParticleSystemState state,
        float dt, int startIndex, int count)
    {
        // The updater's own Rand is used when it is set, and App.Rand otherwise. Because it is
        // chosen once per call, one source serves the whole range.
        Rand r = Rand ?? App.Rand;
        // Range.Type decides how the raw stream is read. Float and Angle share a routine, Vector4
        // and Color share a routine, and any other type throws. dt is not passed on, because
        // values are replaced rather than advanced.
        switch (Range.Type)
        {
            case ParticleDataType.Float:
            case ParticleDataType.Angle:
                DoFloat(state, r, startIndex, count);
                break;
            case ParticleDataType.Vector2:
                DoVector2(state, r, startIndex, count);
                break;
            case ParticleDataType.Vector3:
                DoVector3(state, r, startIndex, count);
                break;
            case ParticleDataType.Vector4:
            case ParticleDataType.Color:
                DoVector4Color(state, r, startIndex, count);
                break;
            case ParticleDataType.Int:
                DoInt(state, r, startIndex, count);
                break;
            case ParticleDataType.IntVector2:
                DoIntVector2(state, r, startIndex, count);
                break;
            case ParticleDataType.IntVector3:
                DoIntVector3(state, r, startIndex, count);
                break;
            case ParticleDataType.IntVector4:
                DoIntVector4(state, r, startIndex, count);
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    private unsafe void DoFloat(ParticleSystemState state, Rand r, int startIndex, int count)
    {
        const int floatSize = sizeof(float);
        // A byte offset of startIndex * 4 lands on the same element as adding startIndex to a
        // float pointer; either way res[0] is particle startIndex.
        var res = (float*)((byte*)state.GetParticleData(DataOut, ParticleDataType.Float) + startIndex * floatSize);
        for (var i = 0; i < count; i++)
        {
            res[i] = r.Single(Range.FloatRange);
        }
    }

    private unsafe void DoVector2(ParticleSystemState state, Rand r, int startIndex, int count)
    {
        const int vector2Size = sizeof(float) * 2;
        // Each Vector2 particle takes 8 bytes, so startIndex 3 starts 24 bytes into the stream.
        var res = (Vector2*)((byte*)state.GetParticleData(DataOut, ParticleDataType.Vector2) + startIndex * vector2Size);
        for (var i = 0; i < count; i++)
        {
            res[i] = r.Vector2(Range.Vector2Range);
        }
    }

    private unsafe void DoVector3(ParticleSystemState state, Rand r, int startIndex, int count)
    {
        // Pointer arithmetic on Vector3* moves one whole element per step, so no byte offset is
        // needed.
        Vector3* res = (Vector3*)state.GetParticleData(DataOut, ParticleDataType.Vector3) + startIndex;
        for (var i = 0; i < count; i++)
        {
            res[i] = r.Vector3(Range.Vector3Range);
        }
    }

    private unsafe void DoVector4Color(ParticleSystemState state, Rand r, int startIndex, int count)
    {
        // Color streams are sent here too, and their data is requested with the Vector4 type.
        Vector4* res = (Vector4*)state.GetParticleData(DataOut, ParticleDataType.Vector4) + startIndex;
        for (var i = 0; i < count; i++)
        {
            res[i] = r.Vector4(Range.Vector4Range);
        }
    }

    #region Int

    private unsafe void DoInt(ParticleSystemState state, Rand r, int startIndex, int count)
    {
        const int intSize = sizeof(int);
        var res = (int*)((byte*)state.GetParticleData(DataOut, ParticleDataType.Int) + startIndex * intSize);
        for (var i = 0; i < count; i++)
        {
            res[i] = r.Int32(Range.IntRange);
        }
    }

    private unsafe void DoIntVector2(ParticleSystemState state, Rand r, int startIndex, int count)
    {
        const int Vector2Size = sizeof(int) * 2;
        // Each IntVector2 particle takes 8 bytes, so startIndex 2 gives a 16-byte offset.
        var res = (IntVector2*)((byte*)state.GetParticleData(DataOut, ParticleDataType.IntVector2) + startIndex * Vector2Size);
        for (var i = 0; i < count; i++)
        {
            res[i] = r.IntVector2(Range.IntVector2Range);
        }
    }

    private unsafe void DoIntVector3(ParticleSystemState state, Rand r, int startIndex, int count)
    {
        IntVector3* res = (IntVector3*)state.GetParticleData(DataOut, ParticleDataType.IntVector3) + startIndex;
        for (var i = 0; i < count; i++)
        {
            res[i] = r.IntVector3(Range.IntVector3Range);
        }
    }

    private unsafe void DoIntVector4(ParticleSystemState state, Rand r, int startIndex, int count)
    {
        IntVector4* res = (IntVector4*)state.GetParticleData(DataOut, ParticleDataType.IntVector4) + startIndex;
        for (var i = 0; i < count; i++)
        {
            res[i] = r.IntVector4(Range.IntVector4Range);
        }
    }

    #endregion

    EditorFormFactor IEditable.GetEditorFormFactor(EditorFactory ef, System.Reflection.MemberInfo member,
        string curPath, EditorFlags flags)
    {
        return ef.GetEditorFormFactor(GetType(), member, this, curPath, flags);
    }

    /// <summary>
    /// Shows Range first with the FlexRange editor under the path curPath + "/Range" and writes the
    /// result back into Range. It then shows the other members and returns this, so the caller
    /// keeps the same instance.
    /// </summary>
    object IEditable.OnEditorGui(QuickGui gui, EditorFactory ef, System.Reflection.MemberInfo member,
        string curPath, EditorFlags flags)
    {
        Range = (FlexRange)ef.OnEditorGui(gui, typeof(FlexRange), null, Range, curPath + "/Range", flags);
        ef.OnEditorGui(gui, GetType(), member, this, curPath, flags, false, true);
        return this;
    }
}
