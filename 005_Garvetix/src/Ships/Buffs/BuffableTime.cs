/*
 * Holds a time value that a buff can change when it is read. The `GetValue` overloads take the
 * `Buffs` of a part, blueprint part, bullet or effect parameters and pass them to the dictionary
 * overload, which looks up this value's `BuffType` and combines the found float with `BaseValue`
 * according to `BuffMode`. In object text the value is either a bare time or a full object naming
 * a buff. Reading a full object turns `BuffTypeID` into `BuffType` through the game rules.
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
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Base;
using Halfling.Serialization.ObjectText;
using Halfling.Timing;

namespace Garvetix.Ships.Buffs
{
    [ReflectiveSerialization(Explicit = true)]
    [ReflectivePortableHashing(Explicit = true)]
    internal struct BuffableTime : IObjectTextContentDeserializable, IObjectTextSerializable
    {
        [Serialize(InheritMember = true), PortableHashAttribute]
        public Time BaseValue;

        [Serialize(Alias = "BuffType"), PortableHash]
        public string BuffTypeID;

        /// <summary>
        /// This field has no `Serialize` attribute. It is set from `BuffTypeID` when the value is
        /// read.
        /// </summary>
        public BuffType BuffType;

        [Serialize(Optional = true), PortableHashAttribute]
        private BuffValueMode BuffMode;

        [Serialize(Optional = true, InheritMember = true), PortableHash] public Time MinValue;
        [Serialize(Optional = true, InheritMember = true), PortableHash] public Time MaxValue;

        public readonly bool IsBuffable =>
            BuffType != null;

        /// <summary>
        /// With Replace mode, infinite bounds and no buff type, `GetValue` always returns
        /// `BaseValue` unchanged.
        /// </summary>
        public BuffableTime(float value)
        {
            BaseValue = (Time)value;
            BuffTypeID = null;
            BuffType = null;
            BuffMode = BuffValueMode.Replace;
            MinValue = Time.NegativeInfinity;
            MaxValue = Time.PositiveInfinity;
        }

        /// <summary> Accepts null </summary>
        public readonly Time GetValue(Part part) =>
            GetValue(part?.Buffs);

        /// <summary> Accepts null </summary>
        public readonly Time GetValue(BlueprintPart part) =>
            GetValue(part?.Buffs);

        /// <summary> Accepts null </summary>
        public readonly Time GetValue(Bullet bullet) =>
            GetValue(bullet?.Buffs);

        /// <summary> Accepts null </summary>
        public readonly Time GetValue(HitEffectParams effectParams) =>
            GetValue(effectParams?.Buffs);

        /// <summary> Accepts null </summary>
        public readonly Time GetValue(MediaEffectParams effectParams) =>
            GetValue(effectParams?.Buffs);

        /// <summary> Accepts null </summary>
        public readonly Time GetValue(IDictionary<BuffType, float> buffs)
        {
            // If the value has no buff type, no dictionary, or the dictionary has no entry for the
            // buff, the base value is returned without clamping.
            if (BuffType == null || buffs == null || !buffs.TryGetValue(BuffType, out var val))
                return BaseValue;
            // Example with `BaseValue` 2 and buff 0.5: Replace gives 0.5, Add 2.5, Subtract 1.5,
            // Multiply 1 and Divide 4. Lerp ignores `BaseValue` and gives the point halfway
            // between `MinValue` and `MaxValue`.
            Time output = BuffMode switch
            {
                BuffValueMode.Replace => (Time)val,
                BuffValueMode.Add => BaseValue + (Time)val,
                BuffValueMode.Subtract => BaseValue - (Time)val,
                BuffValueMode.Multiply => (Time)((float)BaseValue * val),
                BuffValueMode.Divide => (BaseValue / (Time)val),
                BuffValueMode.Lerp => (Time)Mathx.Lerp((float)MinValue, (float)MaxValue, val),
                _ => throw new ArgumentOutOfRangeException(),
            };
            // Every buffed result is clamped. With the default infinite bounds the clamp changes
            // nothing.
            return (Time)Mathx.Clamp((float)output, (float)MinValue, (float)MaxValue);
        }

        void IBaseContentDeserializable<ObjectTextSerializer, IOTNode>.ReadContentFrom(
            ObjectTextSerializer s, IOTNode source, ProgressTracker progressTracker, MemberInfo member)
        {
            // Defaults are reset first because optional members may be missing from the source and
            // would otherwise keep earlier values.
            BuffTypeID = null;
            BuffType = null;
            BuffMode = BuffValueMode.Replace;
            MinValue = Time.NegativeInfinity;
            MaxValue = Time.PositiveInfinity;
            // A bare field node holds only the time, so the value stays unbuffable.
            if (source is OTFieldNode)
                BaseValue = s.Read<Time>(source, member: member);
            else
            {
                // The struct is boxed so the reflective read can set fields on one shared object.
                // The result is then copied back into `this`; reading into `this` directly would
                // only change a copy.
                object thisBoxed = this;
                s.ReflectiveRead(source, thisBoxed,
                    progressTracker: progressTracker, dest: member);
                this = (BuffableTime)thisBoxed;

                // Runs only on the object branch, after `BuffTypeID` has been read.
                BuffType = GameApp.Rules.Buffs[BuffTypeID];
            }
        }

        readonly void IBaseSerializable<ObjectTextSerializer, IOTNode>.WriteTo(ObjectTextSerializer s, IOTNode dest,
            ProgressTracker progressTracker, MemberInfo member)
        {
            // Writes the full object only when a buff ID is set, otherwise a bare time, matching
            // the two cases the reader accepts.
            if (BuffTypeID != null)
                s.ReflectiveWrite(dest, this, progressTracker: progressTracker, member: member);
            else
                s.Write(dest, BaseValue, member: member);
        }

        /// <summary>
        /// Both conversions make an unbuffed value through the float constructor.
        /// </summary>
        public static implicit operator BuffableTime(Time value)
        {
            return new BuffableTime((float)value);
        }

        public static implicit operator BuffableTime(float value)
        {
            return new BuffableTime(value);
        }
    }
}
