using Halfling;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Ships.AI.TacticsModules
{
    /// <summary>
    /// Rules for how to determine an AIs attack angle/direction (relative to its target) randomly.
    /// </summary>
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "RandomAttackAngle")]
    [ReflectivePortableHashing(Explicit = true)]
    internal class AIRandomAttackAngleModuleRules : AITacticsModuleRules
    {
        /// <summary>
        /// Time range between selecting a new random attack angle. 
        /// </summary>
        [PortableHash]
        [Serialize]
        public Range<Time> AttackAngleChangeInterval;

        /// <summary>
        /// Max range in angle units, that the initial random angle is allowed to have when querying
        /// a new one.
        /// </summary>
        [PortableHash]
        [Serialize]
        public Range<Angle> AttackAngleChangeDelta;


        /// <summary>
        /// The parameters are not used here.
        /// </summary>
        public override AITacticsModule CreateModule(AIParameters parameters) =>
            new AIRandomAttackAngleModule(this);
	}
}
