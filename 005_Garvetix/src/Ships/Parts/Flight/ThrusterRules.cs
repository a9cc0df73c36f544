/*
 * Serialized and portably hashed configuration for a thruster. It holds a force, activation bounds
 * for commanded and uncommanded use, and an optional fuel source with a usage rate.
 * CreateComponent builds a Thruster for the given part from these rules.
 */
using Garvetix.Simulation.MediaEffects;
using Garvetix.Ships.Parts.Graphics;
using Garvetix.Simulation;
using Halfling.Geometry;
using Halfling.Serialization;
using Halfling.PortableHashing;
using System;
using System.Collections.Generic;
using Halfling.Input;
using FarseerPhysics.Dynamics;
using FarseerPhysics.Dynamics.Contacts;
using Garvetix.Resources;
using Halfling.Resources;
using HalflingCore;
using HalflingCore.Utility;

namespace Garvetix.Ships.Parts.Flight
{
    /////////////// RULES CODE ///////////////

    [ReflectiveSerialization( Explicit = true )]
    [SerialDerivedType( TypeName = "Thruster" )]
    [ReflectivePortableHashing( Explicit = true )]
    class ThrusterRules : ChainablePartComponentRules
    {
        [Serialize, PortableHash]
        public float Force;

        [Serialize, PortableHash]
        public float MinActivation;

        [Serialize, PortableHash]
        public float MaxActivation;

        [Serialize, PortableHash]
        public float MinUncommandedActivation;

        [Serialize, PortableHash]
        public float MaxUncommandedActivation;

        /// <summary>
        /// Optional, so it stays null when omitted.
        /// </summary>
        [Serialize( Optional = true ), PortableHash]
        public string FuelStorage;

        /// <summary>
        /// Defaults to 0 when omitted. Like every field here, it takes part in the portable hash.
        /// </summary>
        [Serialize( Optional = true, DefaultValue = 0 ), PortableHash]
        public float FuelUsagePerSecond;

        /// <summary>
        /// Declares Thruster as the single component type these rules produce, matching what
        /// CreateComponent builds.
        /// </summary>
        public override IEnumerable<Type> ComponentTypes => OneComponent<Thruster>();

        public override PartComponent CreateComponent( Part part ) => new Thruster( part, this );
    }
}
