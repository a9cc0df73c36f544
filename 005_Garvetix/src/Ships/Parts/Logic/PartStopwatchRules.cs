/*
 * Serialized settings for a stopwatch component. Max caps the count, TimeScaleMultiplier scales
 * each tick, and StartValue is both the initial value and the reset value. Two flags add resets on
 * operational changes, and ResetTrigger names a trigger component.
 */
using Garvetix.Data;
using Garvetix.Ships.Rendering;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Logic
{
    // Stopwatch
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "Stopwatch")]
    [ReflectivePortableHashing(Explicit = true)]
    internal class PartStopwatchRules : OperationalPartComponentRules
    {
        /// <summary>
        /// Max is the only required field. It is applied as a ceiling after every tick.
        /// </summary>
        [Serialize]
        public float Max;

        [Serialize(Optional = true)]
        public float TimeScaleMultiplier = 1f;
        
        [Serialize(Optional = true)]
        public float StartValue;

        [Serialize(Optional = true)]
        public bool ResetOnOperational;

        [Serialize(Optional = true)]
        public bool ResetOnNotOperational;

        /// <summary>
        /// When null, no trigger is looked up and only the operational flags reset the stopwatch.
        /// </summary>
        [Serialize(Optional = true)]
        public ID<PartComponentRules>? ResetTrigger;

        public override PartComponent CreateComponent()
        {
            return new PartStopwatch(this);
        }
    }
}
