/*
 * Holds an Angle stat that buffs can change. GetValue looks up this stat's BuffType in an owner's
 * buff map, combines the amount found with BaseValue according to BuffMode, and clamps the result
 * to MinValue..MaxValue. Object-text reading accepts either a bare angle or a node carrying the
 * buff fields, and after the fields are read the BuffType name is resolved against the game rules.
 * All arithmetic runs on float casts of the Angle values.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Garvetix.Bullets;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Parts;
using Garvetix.Simulation.HitEffects;
using Garvetix.Simulation.MediaEffects;
using Halfling;
using Halfling.Geometry;
using Halfling.ObjectText;
using Halfling.Serialization;
using Halfling.Serialization.Base;
using Halfling.Serialization.ObjectText;
using Halfling.PortableHashing;

namespace Garvetix.Ships.Buffs;

[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
internal struct BuffableAngle
    : IObjectTextContentDeserializable, IObjectTextSerializable
{
    [Halfling.Serialization.Serialize(InheritMember = true)]
    [PortableHash]
    public Angle BaseValue;

    [Serialize(Alias = "BuffType")]
    [PortableHash]
    public string? BuffTypeID;

    /// <summary>
    /// Resolved buff definition with no Serialize or PortableHash attribute; ReadContentFrom sets
    /// it from BuffTypeID, and the constructor and implicit conversion leave it null, so such
    /// values are not buffable.
    /// </summary>
    public BuffType? BuffType;
    
    [Serialize(Optional = true)]
    [PortableHash]
    private BuffValueMode BuffMode;

    [Serialize(Optional = true, InheritMember = true)]
    [PortableHash]
    public Angle MinValue;

    [Serialize(Optional = true, InheritMember = true)]
    [PortableHash]
    public Angle MaxValue;

    public readonly bool IsBuffable => BuffType != null;
    
    public BuffableAngle(float value)
    {
        BaseValue = (Angle)value;
        BuffTypeID = null;
        BuffType = null;
        BuffMode = BuffValueMode.Replace;
        MinValue = (Angle)float.NegativeInfinity;
        MaxValue = (Angle)float.PositiveInfinity;
    }

    public readonly Angle GetValue(Part? part) => GetValue(part?.Buffs);
    public readonly Angle GetValue(BlueprintPart? part) => GetValue(part?.Buffs);
    public readonly Angle GetValue(Bullet? bullet) => GetValue(bullet?.Buffs);
    public readonly Angle GetValue(HitEffectParams? effectParams) => GetValue(effectParams?.Buffs);
    public readonly Angle GetValue(MediaEffectParams? effectParams) => GetValue(effectParams?.Buffs);
        
    public readonly Angle GetValue(IDictionary<BuffType, float>? buffs)
    {
        // An unbuffable stat, a null map or a map without this BuffType returns BaseValue as it
        // is, without the MinValue/MaxValue clamp.
        if (BuffType == null || buffs == null || !buffs.TryGetValue(BuffType, out float value))
            return BaseValue;

        // Example with Add: BaseValue 30 and a buff amount of 15 give 45 before the clamp. Lerp
        // does not use BaseValue at all and maps the buff amount between MinValue and MaxValue. A
        // BuffMode outside the named cases throws.
        float buffedValue = BuffMode switch
        {
            BuffValueMode.Replace => value,
            BuffValueMode.Add => (float)BaseValue + value,
            BuffValueMode.Subtract => (float)BaseValue - value,
            BuffValueMode.Multiply => (float)BaseValue * value,
            BuffValueMode.Divide => (float)BaseValue / value,
            BuffValueMode.Lerp => Mathx.Lerp((float)MinValue, (float)MaxValue, value),
            _ => throw new ArgumentOutOfRangeException(),
        };
            
        return (Angle)Mathx.Clamp(buffedValue, (float)MinValue, (float)MaxValue);
    }

    void IBaseContentDeserializable<ObjectTextSerializer, IOTNode>.ReadContentFrom(ObjectTextSerializer s, IOTNode source, ProgressTracker? progressTracker, MemberInfo? member)
    {
        BuffTypeID = null;
        BuffType = null;
        BuffMode = BuffValueMode.Replace;
        MinValue = (Angle)float.NegativeInfinity;
        MaxValue = (Angle)float.PositiveInfinity;

        if (source is OTFieldNode)
        {
            BaseValue = s.Read<Angle>(source, member: member);
        }
        else
        {
            // The struct is boxed so that ReflectiveRead sets fields on one heap object. Changes
            // made through reflection to an unboxed copy would be lost, so the box is copied back
            // into this.
            var tmp = (object)this;
            s.ReflectiveRead(source, tmp, progressTracker: progressTracker, dest: member);
            this = (BuffableAngle)tmp;
            BuffType = GameApp.Rules.Buffs[BuffTypeID];
        }
    }
    
    readonly void IBaseSerializable<ObjectTextSerializer, IOTNode>.WriteTo(ObjectTextSerializer s, IOTNode dest, ProgressTracker? progressTracker, MemberInfo? member)
    {
        // Without a BuffTypeID, only BaseValue is written, so BuffMode and the bounds are not
        // saved in that case.
        if (BuffTypeID != null)
            s.ReflectiveWrite(dest, this, progressTracker, member);
        else
            s.Write(dest, BaseValue, member: member);
    }

    public static implicit operator BuffableAngle(Angle value) { return new BuffableAngle((float)value); }
}
