/*
 * Holds a thruster's serialized settings: force, the commanded and uncommanded activation ranges,
 * and an optional fuel storage name with a per-second usage that defaults to 0. It creates
 * Thruster components bound to these rules.
 */
using System;
using System.Collections.Generic;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Propulsion
{
    [SerialDerivedType(TypeName = "Thruster")]
    [ReflectiveSerializable(Explicit = true)]
    class ThrusterRules : ChainablePartComponentRules
    {
        [Serial]
        public float Force;

        [Serial]
        public float MinActivation;
        [Serial]
        public float MaxActivation;

        [Serial]
        public float MinUncommandedActivation;
        [Serial]
        public float MaxUncommandedActivation;

        /// <summary>
        /// Names a component on the same part. When it is absent, the thruster burns no fuel.
        /// </summary>
        [Serial(Optional = true)]
        public string FuelStorage;
        [Serial(Optional = true, DefaultValue = 0)]
        public float FuelUsagePerSecond;

        public override IEnumerable<Type> ComponentTypes
        {
            get { yield return typeof(Thruster); }
        }

        public override PartComponent CreateComponent(Part part)
        {
            return new Thruster(part, this);
        }
    }
}
