using Garvetix.Simulation.MediaEffects;
using Garvetix.Ships.Parts.Weapons;
using Garvetix.Simulation;
using Halfling.Serialization;
using System;
using Halfling.Geometry;
using Halfling;
using Halfling.PortableHashing;

namespace Garvetix.Ships.Parts.Effects
{
    /////////////// ENTITY CODE ///////////////

    class PartOperationEffects : ChainablePartComponent
    {
        public PartOperationEffectsRules Rules { get; }

        /// <summary>
        /// Each handler is subscribed only when its effect list is set, so the handlers never
        /// receive a null list.
        /// </summary>
        public PartOperationEffects( Part part, PartOperationEffectsRules rules )
            : base( part, rules )
        {
            Rules = rules;

            if( rules.BecameOperationalMediaEffects != null )
                part.BecameOperational += OnPartBecameOperational;

            if( rules.BecameNonOperationalMediaEffects != null )
                part.BecameNonOperational += OnPartBecameNonOperational;
        }

        void OnPartBecameOperational( object sender, EventArgs e )
        {
            // Scale 1 with zero offset and angle places the effect at the part itself.
            PlayOneShotMediaEffects( Rules.BecameOperationalMediaEffects, 1f, Rules.AnchorMediaEffects,
                default(Vector2), default(Angle) );
        }

        void OnPartBecameNonOperational( object sender, EventArgs e )
        {
            // The non-operational effect is skipped for a part with no health left or one that is
            // inactive, so destruction or deactivation plays nothing here.
            if( Part.Health > 0 && Part.IsActive )
            {
                PlayOneShotMediaEffects( Rules.BecameNonOperationalMediaEffects, 1f, Rules.AnchorMediaEffects,
                    default(Vector2), default(Angle) );
            }
        }
    }
}
