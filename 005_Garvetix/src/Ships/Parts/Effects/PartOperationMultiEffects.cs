/*
 * Plays one-shot effect sets when a part becomes operational and when it stops being operational.
 * The constructor subscribes only to events whose effect rules are configured, so a missing rule
 * set adds no handler. Each handler calls the inherited PlayOneShotEffects at full intensity with
 * the rules' Anchored flag. The rules class carries the serialized settings and creates the
 * component.
 */
using System;
using System.Collections.Generic;
using Garvetix.Simulation.Effects;
using Halfling.Collections;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Effects
{
	class PartOperationMultiEffects : ChainablePartComponent
	{
		public PartOperationMultiEffectsRules Rules { get; }

		public PartOperationMultiEffects(Part part, PartOperationMultiEffectsRules rules) : base(part, rules)
		{
			Rules = rules;

			if (rules.BecameOperationalEffects != null)
				part.BecameOperational += OnPartBecameOperational;
			if (rules.BecameNonOperationalEffects != null)
				part.BecameNonOperational += OnPartBecameNonOperational;
		}

		private void OnPartBecameOperational(object sender, EventArgs e)
		{
			PlayOneShotEffects(Rules.BecameOperationalEffects, 1.0f, Rules.Anchored);
		}

		private void OnPartBecameNonOperational(object sender, EventArgs e)
		{
			// The non-operational effects are skipped once health reaches zero or below, or when
			// the part is not active, so only a healthy, active part plays them.
			if (Part.Health > 0 && Part.IsActive)
			{
				PlayOneShotEffects(Rules.BecameNonOperationalEffects, 1.0f, Rules.Anchored);
			}
		}
	}

	[SerializeContent(Explicit = true)]
	[SerialDerivedType(TypeName = "OperationMultiEffects")]
	class PartOperationMultiEffectsRules : ChainablePartComponentRules
	{
		[Serialize(Optional = true)]
		public MultiEffectRules BecameOperationalEffects;
		[Serialize(Optional = true)]
		public MultiEffectRules BecameNonOperationalEffects;
		[Serialize(Optional = true)]
		public bool Anchored;
		public override IEnumerable<Type> ComponentTypes
		{
			get
			{
				yield return typeof(PartOperationMultiEffects);
			}
		}

		public override PartComponent CreateComponent(Part part)
		{
			return new PartOperationMultiEffects(part, this);
		}
	}
}
