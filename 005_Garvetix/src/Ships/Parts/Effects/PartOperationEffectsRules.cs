/*
 * Serializable rules for part operation effects, registered under the derived type name
 * "OperationEffects". All three fields are optional. CreateComponent builds a PartOperationEffects
 * bound to this rules instance.
 */
using Garvetix.Ships.Parts.Graphics;
using Garvetix.Ships.Parts.Weapons;
using Garvetix.Simulation;
using Garvetix.Simulation.MediaEffects;
using Halfling.PortableHashing;
using Halfling.Serialization;
using System;
using System.Collections.Generic;
using Garvetix.Resources;
using Halfling;

namespace Garvetix.Ships.Parts.Effects
{
    /////////////// RULES CODE ///////////////

    [ReflectiveSerialization( Explicit = true )]
    [SerialDerivedType( TypeName = "OperationEffects" )]
    [ReflectivePortableHashing( Explicit = true )]
    class PartOperationEffectsRules : OperationalChainablePartComponentRules
    {
        /// <summary>
        /// Null when omitted, in which case nothing plays on becoming operational.
        /// </summary>
        [Serialize( Optional = true )]
        public MultiMediaEffectRules BecameOperationalMediaEffects;

        [Serialize( Optional = true )]
        public MultiMediaEffectRules BecameNonOperationalMediaEffects;

        /// <summary>
        /// False when omitted. It is passed unchanged as the anchor argument for both effect lists.
        /// </summary>
        [Serialize( Optional = true )]
        public bool AnchorMediaEffects;

        public override PartComponent CreateComponent() => new PartOperationEffects( this );
    }
}
