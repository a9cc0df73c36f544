/*
 * Turns a sibling beam emitter's current length into a scalar output for other part logic, and
 * forwards the emitter's change notifications as its own. When configured, it also watches for the
 * beam losing contact with what it hit, and then clears the confirmed explicit targets of a named
 * weapon. The emitter reference and the contact flag are set up on attach and cleared on detach.
 */
using System;
using System.Numerics;
using Garvetix.Data;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts.Logic;
using Garvetix.Simulation;
using Halfling;
using Halfling.Gui.Quick;
using Halfling.Geometry;

namespace Garvetix.Ships.Parts.Weapons
{
	internal class BeamRegulator : PartComponent, IPartComponentValue
	{
		public BeamRegulatorRules Rules{get;}
		
		private BeamEmitter _emitter;
		private Weapon _autoClearTargetOf;
		/// <summary>
		/// Tracks whether the beam had a nonzero initial hit length at the last notification, so
		/// targets are cleared only on the change from contact to none.
		/// </summary>
		private bool _hadContact;
		
		public BeamRegulator(BeamRegulatorRules rules) : base(rules)
		{
			this.Rules = rules;
		}
		protected sealed override void OnAddedToPart(Part part)
		{
			_emitter = part.GetComponent<BeamEmitter>(Rules.Emitter);
			((IPartComponentValue)_emitter).ValueChanged += OnEmitterValueChanged;
			if (Rules.AutoClearTargetOf.HasValue)
			{
				_autoClearTargetOf = part.GetComponent<Weapon>(Rules.AutoClearTargetOf.Value);
				// Seeded from the emitter's current state, so a beam already in contact when
				// attached counts as having contact.
				_hadContact = _emitter.InitialHitLength > 0f;
			}
		}
		protected override void OnRemovedFromPart(Part part)
		{
			((IPartComponentValue)_emitter).ValueChanged -= OnEmitterValueChanged;
			_emitter = null;
			_autoClearTargetOf = null;
			_hadContact = false;
		}
		public float Value
		{
			get
			{
				if (_emitter == null)
				{
					return 0f;
				}
				float length = _emitter.Length;
				if (length <= 0f)
				{
					return 0f;
				}
				// In relative mode only the length grown past the initial hit counts, and a beam
				// that is not hitting yields 0.
				if (Rules.RelativeToInitHitLength)
				{
					if (!_emitter.IsHitting)
					{
						return 0f;
					}
					float initialHitLength = _emitter.InitialHitLength;
					if (initialHitLength <= 0f)
					{
						return 0f;
					}
					length -= initialHitLength;
				}
				// Where the measured length falls inside BeamLengthRange, with both ends resolved
				// against this part.
				float fraction = Mathx.InverseLerp(Rules.BeamLengthRange.Min.GetValue(this.Part), Rules.BeamLengthRange.Max.GetValue(this.Part), length);
				// For example, BeamLengthRange 0..100, OutputValueRange 0..1 and length 25 give
				// 0.25.
				return Mathx.Lerp(Rules.OutputValueRange.Min.GetValue(this.Part), Rules.OutputValueRange.Max.GetValue(this.Part), fraction);
			}
		}
		public event EventHandler<EventArgs> ValueChanged;
		private void OnEmitterValueChanged(object sender, EventArgs e)
		{
			// Listeners are told first, so they see the change before any target clearing below.
			ValueChanged?.Invoke(this, EventArgs.Empty);
			if (_autoClearTargetOf != null)
			{
				bool hasContact = _emitter.InitialHitLength > 0f;
				if (!hasContact && _hadContact)
				{
					_autoClearTargetOf.ExplicitTargets.ClearConfirmed();
				}
				_hadContact = hasContact;
			}
		}
	}
}
