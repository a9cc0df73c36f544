/*
 * Plays one-shot media effects when the component's operational state changes. The two overrides
 * from OperationalChainablePartComponent each check that their effect list is set before
 * forwarding to a handler. The handler plays the list with the anchor flag from the rules and a
 * default offset and angle. Losing operation only plays its effect while the part still has health
 * and is active.
 */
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

    class PartOperationEffects : OperationalChainablePartComponent
    {
        /// <summary>
        /// Hides the base Rules with the derived type, so the effect lists and the anchor flag can
        /// be read without a cast.
        /// </summary>
        public new PartOperationEffectsRules Rules { get; }

        /// <summary>
        /// The effects play as the component becomes operational or stops being so (with the
        /// part: see <see cref="OperationalChainablePartComponent"/>); an effect list that is not
        /// set plays nothing.
        /// </summary>
        public PartOperationEffects( PartOperationEffectsRules rules )
            : base( rules )
        {
            Rules = rules;
        }

        protected override void OnOperational()
        {
            if( Rules.BecameOperationalMediaEffects != null )
                OnPartBecameOperational( this, EventArgs.Empty );
        }

        protected override void OnNonOperational()
        {
            if( Rules.BecameNonOperationalMediaEffects != null )
                OnPartBecameNonOperational( this, EventArgs.Empty );
        }

        void OnPartBecameOperational( object sender, EventArgs e )
        {
            PlayOneShotMediaEffects( Rules.BecameOperationalMediaEffects, 1f, Rules.AnchorMediaEffects,
                default(Vector2), default(Angle) );
        }

        void OnPartBecameNonOperational( object sender, EventArgs e )
        {
            // The effect is skipped when health is zero or below, or when the part is inactive.
            // Destruction or deactivation therefore stays silent.
            if( Part.Health > 0 && Part.IsActive )
            {
                PlayOneShotMediaEffects( Rules.BecameNonOperationalMediaEffects, 1f, Rules.AnchorMediaEffects,
                    default(Vector2), default(Angle) );
            }
        }
    }
}
