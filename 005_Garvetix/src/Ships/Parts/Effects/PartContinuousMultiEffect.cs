/*
 * Keeps a set of effects playing for as long as a part is active, or, when the rules set
 * OnlyWhenOperational, for as long as it is operational. The constructor subscribes to the
 * matching pair of part events and looks up the optional factor components by name. On activation
 * a MultiEffectNode is built under the simulation root, anchored to this component with those
 * factors, and started in continuous mode; on deactivation it is ended and dropped. Both handlers
 * queue their work on the main thread. The rules class holds the serialized settings and creates
 * the component.
 */
using System;
using System.Collections.Generic;
using Garvetix.Game;
using Garvetix.Simulation.Effects;
using Halfling;
using Halfling.Collections;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Effects
{
	class PartContinuousMultiEffect : ChainablePartComponent
	{
		public PartContinuousMultiEffectRules Rules { get; }

		MultiEffectNode _effectNode;

		private readonly IPartComponentFactor _factorIntensityWith;
		private readonly IPartComponentFactor _factorSpeedWith;

		public PartContinuousMultiEffect(Part part, PartContinuousMultiEffectRules rules) : base(part, rules)
		{
			Rules = rules;

			// The same two handlers serve both event pairs, so OnPartActivated checks this flag
			// again to decide which state to read.
			if (rules.OnlyWhenOperational)
			{
				part.BecameOperational += OnPartActivated;
				part.BecameNonOperational += OnPartDeactivated;
			}
			else
			{
				part.Activated += OnPartActivated;
				part.Deactivated += OnPartDeactivated;
			}

			if (!string.IsNullOrEmpty(rules.FactorIntensityWith))
			{
				// The named component must implement IPartComponentFactor, otherwise the explicit
				// cast throws.
				_factorIntensityWith = (IPartComponentFactor)part.Components[rules.FactorIntensityWith];
			}

			if (!string.IsNullOrEmpty(rules.FactorSpeedWith))
			{
				_factorSpeedWith = (IPartComponentFactor)part.Components[rules.FactorSpeedWith];
			}
		}

		private void OnPartActivated(object sender, EventArgs e)
		{
			Sim.ExecuteOnMainThread(() =>
			{
				// The state is read again when the queued action runs, so an activation that was
				// reversed before the main thread got to it starts nothing.
				bool active = Rules.OnlyWhenOperational ? Part.IsOperational : Part.IsActive;
				if (active)
				{
					var effectParams = new EffectParameters();
					_effectNode = new MultiEffectNode(Rules.Effects, effectParams);
					_effectNode.Parent = Sim;
					// Either factor is null when its name was not configured.
					_effectNode.Components.Add(new EffectAnchor(this, _factorIntensityWith, _factorSpeedWith));
					_effectNode.PlayContinuous();
				}
			});
		}

		private void OnPartDeactivated(object sender, EventArgs e)
		{
			Sim.ExecuteOnMainThread(() =>
			{
				// The null check covers a deactivation with no running effect; clearing the field
				// keeps a second deactivation from ending the same node twice.
				_effectNode?.EndContinuous();
				_effectNode = null;
			});
		}
	}

	[SerializeContent(Explicit = true)]
	[SerialDerivedType(TypeName = "ContinuousMultiEffect")]
	class PartContinuousMultiEffectRules : ChainablePartComponentRules
	{
		[Serialize]
		public MultiEffectRules Effects;
		[Serialize(Optional = true)]
		public string FactorIntensityWith;
		[Serialize(Optional = true)]
		public string FactorSpeedWith;
		[Serialize(Optional = true)]
		public bool OnlyWhenOperational;

		public override IEnumerable<Type> ComponentTypes
		{
			get
			{
				yield return typeof(PartContinuousMultiEffect);
			}
		}

		public override PartComponent CreateComponent(Part part)
		{
			return new PartContinuousMultiEffect(part, this);
		}
	}
}
