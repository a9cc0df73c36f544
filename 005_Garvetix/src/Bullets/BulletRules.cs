/*
 * Static definition of a bullet type, read from object text: buffable range and speed, the buffs a
 * bullet may receive, targeting flags and the component rules each bullet is built from. The
 * object-text constructor first reads the reflective fields and validates the ID. It then
 * registers the ID and any OtherIDs in the dictionary supplied by the current serial operation,
 * reads the components and resolves buff IDs. GetIdealRange turns a target's radius into an
 * engagement range.
 */
using System;
using System.Collections.Generic;
using Garvetix.Bullets.Physics;
using Garvetix.Bullets.Targeting;
using Garvetix.Data;
using Garvetix.Ships.Buffs;
using Halfling;
using Halfling.ObjectText;
using Halfling.Serialization;
using Halfling.Serialization.ObjectText;
using Halfling.Scene2D;
using Halfling.Geometry;
using Halfling.PortableHashing;

namespace Garvetix.Bullets
{
    [ReflectiveSerialization(Explicit = true)]
    [TrackMultipleReferences]
    [ReflectivePortableHashing(Explicit = true)]
    internal class BulletRules
    {
        [Serialize]
        [PortableHash]
        public ID<BulletRules> ID;

        [Serialize(Optional = true)]
        [PortableHash]
        public ID<BulletRules>[] OtherIDs;

        [Serialize]
        [PortableHash]
        public BuffableFloat Range;

        [Serialize(Optional = true)]
        [PortableHash]
        public Range<BuffableFloat>? IdealRange;

        [Serialize(Optional = true)]
        [PortableHash]
        public Range<BuffableFloat> IdealRadius;

        [Serialize]
        [PortableHash]
        public BuffableFloat Speed;

        [Serialize(Optional = true, Alias = "ReceivableBuffs")]
        [PortableHash]
        public HashSet<string> ReceivableBuffIDs;

        /// <summary>
        /// Resolved from ReceivableBuffIDs after reading; it stays null when none are listed, and
        /// Bullet then copies no buffs.
        /// </summary>
        public readonly HashSet<BuffType> ReceivableBuffs;

        [Serialize(Optional = true)]
        [PortableHash]
        public bool ForgetTarget;

        [Serialize(Optional = true)]
        [PortableHash]
        public bool RandomRotation;

        [PortableHash]
        public readonly List<BulletComponentRules> Components = new List<BulletComponentRules>();

        [ObjectTextConstructor]
        private BulletRules(ObjectTextSerializer s, IOTNode node, ProgressTracker pt)
        {
            s.ReflectiveRead(node, this, progressTracker: pt);
            // The ID needs a dot with text on both sides: "a.b" passes, while ".b" (index 0) and
            // "a." (index equal to length minus one) throw.
            int dotIndex = ID.ToString().IndexOf('.');
            if (dotIndex < 1 || dotIndex >= ID.ToString().Length - 1)
            {
                throw new Exception($"Bullet ID '{ID}' must be in the form of 'author_name.bullet_name'.");
            }
            // Every ID and alias must be unique across all bullet rules in this serial operation;
            // a repeat throws.
            Dictionary<ID<BulletRules>, BulletRules> customObject = SerialState.CurrentOperation.GetCustomObject<Dictionary<ID<BulletRules>, BulletRules>>();
            if (customObject.ContainsKey(ID))
            {
                throw new DeserializeException($"Duplicate bullet ID '{ID}'.");
            }
            customObject.Add(ID, this);
            if (OtherIDs != null)
            {
                ID<BulletRules>[] otherIDs = OtherIDs;
                foreach (ID<BulletRules> key in otherIDs)
                {
                    if (customObject.ContainsKey(key))
                    {
                        throw new DeserializeException($"Duplicate bullet ID '{key}'.");
                    }
                    customObject.Add(key, this);
                }
            }
            OTGroupNode componentsNode = node.FindAtPath("Components", true) as OTGroupNode;
            if (componentsNode == null)
            {
                throw new DeserializeException("Node at path " + node.PathWithFile + "/Components must be a group.");
            }
            foreach (IOTGroupedNode componentNode in componentsNode)
            {
                BulletComponentRules bc = s.Read<BulletComponentRules>(componentNode);
                // A component's ID comes from its node name within Components, and the bullet
                // saves that component's runtime state under the same key.
                bc.ID = new ID<BulletComponentRules>(componentNode.Name);
                Components.Add(bc);
            }
            if (ReceivableBuffIDs != null && ReceivableBuffIDs.Count > 0)
            {
                ReceivableBuffs = new HashSet<BuffType>();
                {
                    foreach (string receivableBuffID in ReceivableBuffIDs)
                    {
                        ReceivableBuffs.Add(GameApp.Rules.Buffs[receivableBuffID]);
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// Without IdealRange the result is just the buffed Range. Otherwise the target radius is
        /// placed within IdealRadius, and the same fraction is taken of IdealRange: with
        /// IdealRadius 10 to 50 and IdealRange 100 to 300, a radius of 30 gives 0.5 and a range of
        /// 200.
        /// </summary>
        public float GetIdealRange(float targetRadius, IDictionary<BuffType, float> buffs)
        {
            if (!IdealRange.HasValue)
            {
                return Range.GetValue(buffs);
            }
            float t = Mathx.InverseLerp(IdealRadius.Min.GetValue(buffs), IdealRadius.Max.GetValue(buffs), targetRadius);
            return Mathx.Lerp(IdealRange.Value.Min.GetValue(buffs), IdealRange.Value.Max.GetValue(buffs), t);
        }
    }
}
