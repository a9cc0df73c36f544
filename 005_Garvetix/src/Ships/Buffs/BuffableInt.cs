/*
 * Holds an int stat that buffs can change. GetValue applies the buff amount for this stat's
 * BuffType to BaseValue according to BuffMode and clamps the result to MinValue..MaxValue.
 * Object-text reading and writing switch between a bare int and a node carrying the buff fields.
 * Buff amounts stay float, so each mode computes in float and then truncates to int.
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
internal struct BuffableInt
    : IObjectTextContentDeserializable, IObjectTextSerializable
{
    [Halfling.Serialization.Serialize(InheritMember = true)]
    [PortableHash]
    public int BaseValue;

    [Serialize(Alias = "BuffType")]
    [PortableHash]
    public string? BuffTypeID;

    public BuffType? BuffType;
    
    [Serialize(Optional = true)]
    [PortableHash]
    private BuffValueMode BuffMode;
    
    [Serialize(Optional = true, InheritMember = true)]
    [PortableHash]
    public int MinValue;

    [Serialize(Optional = true, InheritMember = true)]
    [PortableHash]
    public int MaxValue;

    public readonly bool IsBuffable => BuffType != null;
    
    public BuffableInt(int value)
    {
        BaseValue = value;
        BuffTypeID = null;
        BuffType = null;
        BuffMode = BuffValueMode.Replace;
        // int.MinValue and int.MaxValue leave the clamp in GetValue open until data narrows them.
        MinValue = int.MinValue;
        MaxValue = int.MaxValue;
    }

    public readonly int GetValue(Part? part) => GetValue(part?.Buffs);
    public readonly int GetValue(BlueprintPart? part) => GetValue(part?.Buffs);
    public readonly int GetValue(Bullet? bullet) => GetValue(bullet?.Buffs);
    public readonly int GetValue(HitEffectParams? effectParams) => GetValue(effectParams?.Buffs);
    public readonly int GetValue(MediaEffectParams? effectParams) => GetValue(effectParams?.Buffs);
        
    public readonly int GetValue(IDictionary<BuffType, float>? buffs)
    {
        if (BuffType == null || buffs == null || !buffs.TryGetValue(BuffType, out float value))
            return BaseValue;

        // The int BaseValue is promoted to float and the result is cast back, truncating toward
        // zero. BaseValue 7 with Multiply 1.5 gives 10.5 and then 10, Divide by 2 gives 3.5 and
        // then 3, and Subtract 2.5 gives 4.5 and then 4. Lerp ignores BaseValue.
        int buffedValue = BuffMode switch
        {
            BuffValueMode.Replace => (int)value,
            BuffValueMode.Add => (int)(BaseValue + value),
            BuffValueMode.Subtract => (int)(BaseValue - value),
            BuffValueMode.Multiply => (int)(BaseValue * value),
            BuffValueMode.Divide => (int)(BaseValue / value),
            BuffValueMode.Lerp => (int)Mathx.Lerp((float)MinValue, (float)MaxValue, value),
            _ => throw new ArgumentOutOfRangeException(),
        };
            
        // The clamp runs on the truncated int, so the bounds compare whole numbers.
        return Mathx.Clamp(buffedValue, MinValue, MaxValue);
    }

    void IBaseContentDeserializable<ObjectTextSerializer, IOTNode>.ReadContentFrom(ObjectTextSerializer s, IOTNode source, ProgressTracker? progressTracker, MemberInfo? member)
    {
        // Resetting first keeps a bare integer node from inheriting buff fields or bounds already
        // held in this struct.
        BuffTypeID = null;
        BuffType = null;
        BuffMode = BuffValueMode.Replace;
        MinValue = int.MinValue;
        MaxValue = int.MaxValue;

        if (source is OTFieldNode)
        {
            BaseValue = s.Read<int>(source, member: member);
        }
        else
        {
            // Boxing lets ReflectiveRead write fields into one heap object. The updated box is
            // then unboxed back into this before the BuffType name is resolved from the game
            // rules.
            var tmp = (object)this;
            s.ReflectiveRead(source, tmp, progressTracker: progressTracker, dest: member);
            this = (BuffableInt)tmp;
            BuffType = GameApp.Rules.Buffs[BuffTypeID];
        }
    }
    
    readonly void IBaseSerializable<ObjectTextSerializer, IOTNode>.WriteTo(ObjectTextSerializer s, IOTNode dest, ProgressTracker? progressTracker, MemberInfo? member)
    {
        // A value without a BuffTypeID is written as the bare BaseValue, which drops the bounds
        // and the mode.
        if (BuffTypeID != null)
            s.ReflectiveWrite(dest, this, progressTracker, member);
        else
            s.Write(dest, BaseValue, member: member);
    }

    public static implicit operator BuffableInt(int value) { return new BuffableInt(value); }
}
