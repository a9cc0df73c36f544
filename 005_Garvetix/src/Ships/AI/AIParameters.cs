using System.Runtime.CompilerServices;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Simulation.Stasis;
using Garvetix.Ships.Parts.Weapons;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Serialization;
using Halfling.PortableHashing;

namespace Garvetix.Ships.AI
{
    /// <summary>
    /// A collection of dynamic AI parameters that control the performaces of any module that uses them.
    /// </summary>
    [ReflectiveSerialization(Explicit = true)]
    [ReflectivePortableHashing(Explicit = true)]
    internal class AIParameters : ICloneable, ICloneable<AIParameters>
    {
        /// <summary>
        /// All fields are optional; null means "not set" to users.
        /// </summary>
        [Serialize(Optional = true), PortableHash]
        public float? PatrolRadius;

        [Serialize(Optional = true), PortableHash]
        public float? MinPatrolRadius;

        [Serialize(Optional = true), PortableHash]
        public bool PatrolAroundWorldOrigin;

        [Serialize(Optional = true), PortableHash]
        public float? TargetAcquireRangeFromOrigin; // Maximum range a target may be from the point of origin to be acquired.

        [Serialize(Optional = true), PortableHash]
        public float? TargetUnacquireRangeFromOrigin; // Maximum range a target may be from the point of origin to be reacquired. 

        [Serialize(Optional = true), PortableHash]
        public float? StasisSpeed;

        /// <summary>
        /// Expected to lie in 0 to 1.
        /// </summary>
        [Serialize(Optional = true), PortableHash]
        public float? ChanceToConsiderSurrenderingToPlayer; //0.0f - 1.0f

        [Serialize(Optional = true), PortableHash]
        public ObjectID? FleetLeader;

        /// <summary>
        /// Null floats are hashed as NaN so that "unset" is distinct from every real value. Adding
        /// a field means updating this and Clone.
        /// </summary>
        public void GetIntegrityHash(IntegrityHash iHash)
        {
            (this.PatrolRadius ?? float.NaN).GetIntegrityHash(iHash);
            (this.MinPatrolRadius ?? float.NaN).GetIntegrityHash(iHash);
            this.PatrolAroundWorldOrigin.GetIntegrityHash(iHash);
            (this.TargetAcquireRangeFromOrigin ?? float.NaN).GetIntegrityHash(iHash); // Maximum range a target may be from the point of origin to be acquired.
            (this.TargetUnacquireRangeFromOrigin ?? float.NaN).GetIntegrityHash(iHash); // Maximum range a target may be from the point of origin to be reacquired. 
            (this.StasisSpeed ?? float.NaN).GetIntegrityHash(iHash);
            // A missing leader is hashed as the default ObjectID.
            this.FleetLeader.GetValueOrDefault().GetIntegrityHash(iHash);
            (this.ChanceToConsiderSurrenderingToPlayer ?? float.NaN).GetIntegrityHash(iHash);
        }

        object ICloneable.Clone() => Clone();
        /// <summary>
        /// Copies every field by hand; fields added to the class must be added here too.
        /// </summary>
        public AIParameters Clone()
        {
            AIParameters toRet = new AIParameters();
            toRet.PatrolRadius = this.PatrolRadius;
            toRet.MinPatrolRadius = this.MinPatrolRadius;
            toRet.PatrolAroundWorldOrigin = this.PatrolAroundWorldOrigin;
            toRet.TargetAcquireRangeFromOrigin = this.TargetAcquireRangeFromOrigin; // Maximum range a target may be from the point of origin to be acquired.
            toRet.TargetUnacquireRangeFromOrigin = this.TargetUnacquireRangeFromOrigin; // Maximum range a target may be from the point of origin to be reacquired. 
            toRet.StasisSpeed = this.StasisSpeed;
            toRet.FleetLeader = this.FleetLeader;
            toRet.ChanceToConsiderSurrenderingToPlayer = this.ChanceToConsiderSurrenderingToPlayer;
            return toRet;
        }
    }
}
