/*
 * Wraps a float stat so that active buffs can change it. GetValue finds this stat's BuffType in an
 * owner's buff map, combines the amount with BaseValue according to BuffMode, and clamps the
 * result to MinValue..MaxValue. Object text can give a bare number, which sets only BaseValue, or
 * a node with the buff fields, after which the BuffType name is resolved from the game rules.
 * WriteTo chooses between these two forms by whether BuffTypeID is set.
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
using Halfling.ObjectText;
using Halfling.Serialization;
using Halfling.Serialization.Base;
using Halfling.Serialization.ObjectText;
using Halfling.PortableHashing;

namespace Garvetix.Ships.Buffs;

[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
internal struct BuffableFloat
    : IObjectTextContentDeserializable, IObjectTextSerializable
{
    [Halfling.Serialization.Serialize(InheritMember = true)]
    [PortableHash]
    public float BaseValue;

    [Serialize(Alias = "BuffType")]
    [PortableHash]
    public string? BuffTypeID;

    public BuffType? BuffType;
    
    [Serialize(Optional = true)]
    [PortableHash]
    private BuffValueMode BuffMode;

    [Serialize(Optional = true, InheritMember = true)]
    [PortableHash]
    public float MinValue;

    [Serialize(Optional = true, InheritMember = true)]
    [PortableHash]
    public float MaxValue;

    public readonly bool IsBuffable => BuffType != null;
    /// <summary>Zero and not buffable, so the value can never be anything but 0.</summary>
    public readonly bool IsDefault => !IsBuffable && BaseValue == 0f;
    
    /// <summary>
    /// The infinite bounds leave the final clamp in GetValue open until data sets MinValue or
    /// MaxValue.
    /// </summary>
    public BuffableFloat(float value)
    {
        BaseValue = value;
        BuffTypeID = null;
        BuffType = null;
        BuffMode = BuffValueMode.Replace;
        MinValue = float.NegativeInfinity;
        MaxValue = float.PositiveInfinity;
    }

    public readonly float GetValue(Part? part) => GetValue(part?.Buffs);
    public readonly float GetValue(BlueprintPart? part) => GetValue(part?.Buffs);
    public readonly float GetValue(Bullet? bullet) => GetValue(bullet?.Buffs);
    public readonly float GetValue(HitEffectParams? effectParams) => GetValue(effectParams?.Buffs);
    public readonly float GetValue(MediaEffectParams? effectParams) => GetValue(effectParams?.Buffs);
        
    public readonly float GetValue(IDictionary<BuffType, float>? buffs)
    {
        // When there is nothing to apply, BaseValue is returned unclamped.
        if (BuffType == null || buffs == null || !buffs.TryGetValue(BuffType, out float value))
            return BaseValue;

        // Float arithmetic means that dividing by a zero buff amount does not throw: 5 / 0 gives
        // positive infinity before the clamp. Multiply example: BaseValue 2 with amount 1.5 gives
        // 3.
        float buffedValue = BuffMode switch
        {
            BuffValueMode.Replace => value,
            BuffValueMode.Add => BaseValue + value,
            BuffValueMode.Subtract => BaseValue - value,
            BuffValueMode.Multiply => BaseValue * value,
            BuffValueMode.Divide => BaseValue / value,
            BuffValueMode.Lerp => Mathx.Lerp(MinValue, MaxValue, value),
            _ => throw new ArgumentOutOfRangeException(),
        };
            
        return Mathx.Clamp(buffedValue, MinValue, MaxValue);
    }

    void IBaseContentDeserializable<ObjectTextSerializer, IOTNode>.ReadContentFrom(ObjectTextSerializer s, IOTNode source, ProgressTracker? progressTracker, MemberInfo? member)
    {
        // Defaults are reset before reading, so a bare number, which sets only BaseValue, leaves
        // no buff settings or bounds left over from an earlier value in this struct.
        BuffTypeID = null;
        BuffType = null;
        BuffMode = BuffValueMode.Replace;
        MinValue = float.NegativeInfinity;
        MaxValue = float.PositiveInfinity;
            
        if (source is OTFieldNode)
        {
            BaseValue = s.Read<float>(source, member: member);
        }
        else
        {
            var tmp = (object)this;
            s.ReflectiveRead(source, tmp, progressTracker: progressTracker, dest: member);
            this = (BuffableFloat)tmp;
            // BuffType has no Serialize attribute, so after the reflective read it is rebuilt from
            // the BuffTypeID that was just read. The bare-number branch leaves it null.
            BuffType = GameApp.Rules.Buffs[BuffTypeID];
        }
    }
    
    readonly void IBaseSerializable<ObjectTextSerializer, IOTNode>.WriteTo(ObjectTextSerializer s, IOTNode dest, ProgressTracker? progressTracker, MemberInfo? member)
    {
        if (BuffTypeID != null)
            s.ReflectiveWrite(dest, this, progressTracker, member);
        else
            s.Write(dest, BaseValue, member: member);
    }

    /// <summary>
    /// Lets a plain float be assigned where a BuffableFloat is expected, giving an unbuffable value
    /// with open bounds.
    /// </summary>
    public static implicit operator BuffableFloat(float value) { return new BuffableFloat(value); }
}
