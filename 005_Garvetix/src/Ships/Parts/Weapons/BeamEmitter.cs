/*
 * Drives a beam weapon that fires either an instant one-shot beam or a sustained beam, depending
 * on whether Rules.Duration is positive. Emit samples the scale factors and then resolves hits on
 * the spot or starts and refreshes a timed emission. StartEmission registers the emitter with the
 * ship's weapon manager, whose IBeamEmitterMembers interface exposes DoEmitBeam. Each DoEmitBeam
 * traces the beam, updates hit timing and effects, deals damage on HitInterval, and subtracts one
 * fixed-update interval from both timers. The shared fields _length, _hitStartTime, _hitEndTime
 * and the toggle state feed GetRangeT and GetRampUpT, which scale Value, effect intensity and ammo
 * use; StopEmission resets all of it and unregisters the beam.
 */
using System;
using Garvetix.Ships.Parts.Logic;
using Garvetix.Ships.Parts;
using Garvetix.Simulation;
using Garvetix.Simulation.MediaEffects;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui.Quick;
using Halfling.IO;
using Halfling.Physics2D.Dynamics;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Ships.Parts.Weapons
{
	internal partial class BeamEmitter : Emitter, WeaponManager.IBeamEmitterMembers, IPartComponentToggle, IPartComponentValue, ICustomEffectShape, IPartComponentDistance
	{
		/// <summary>
		/// Hides the base Rules with the beam-specific type; the constructor passes the same object
		/// to the base.
		/// </summary>
		public new BeamEmitterRules Rules { get; }

		/// <summary>The remaining emission time. Null if not currently emitting.</summary>
		[Serialize(Optional = true, Alias = "_emissionTimeRemaining2")]
		private Time? _emissionTimeRemaining;

		/// <summary>Counts down to the next time we should do damage (if applicable). Can be negative while emitting.</summary>
		[Serialize(Optional = true)]
		private Time _damageTimeRemaining;

		/// <summary>The logical time at which we began emitting.</summary>
		[Serialize(Optional = true)]
		private Time _emitStartTime;

		/// <summary>
		/// Logical time at which the current run of hits began; null if nothing has been hit since
		/// the emission started.
		/// </summary>
		[Serialize(Optional = true)]
		private Time? _hitStartTime;
		/// <summary>
		/// Logical time at which the last run of hits ended; null while the beam is still hitting
		/// or has never hit.
		/// </summary>
		[Serialize(Optional = true)]
		private Time? _hitEndTime;

		/// <summary>
		/// Beam length from the most recent hit trace; StopEmission zeroes it.
		/// </summary>
		[Serialize(Optional = true)]
		private float _length;
		/// <summary>
		/// Beam length captured when the beam first struck the current ship; it is captured again
		/// when the struck ship changes.
		/// </summary>
		[Serialize(Optional = true)]
		private float _initialHitLength;

		/// <summary>
		/// Ship whose first strike set _initialHitLength; IsShipInBeamRange keeps this ship in
		/// range even past Rules.Range.
		/// </summary>
		[Serialize(Optional = true)]
		private Garvetix.Game.ObjectID _initHitShipID;
		
		/// <summary>The most recent scale factor. Used for media effects. Multiplied with the normal intensity of the effects.</summary>
		[Serialize(Optional = true)]
		private float _effectsScale;
		/// <summary>The most recent value scale factor. Multiplied when calculating damage.</summary>
		[Serialize(Optional = true)]
		private float _valueScale;

		/// <summary>
		/// Both factors are looked up in OnAddedToPart4 from keys in Rules; when one is null, its
		/// scale is taken as 1.
		/// </summary>
		private IPartComponentValue? _effectsScaleFactor;
		private IPartComponentValue? _valueScaleFactor;

		public bool IsEmitting => _emissionTimeRemaining.HasValue;

		private bool p_isToggleOn;
		/// <summary>
		/// The setter raises ToggleChanged only when the value actually changes; StartEmission
		/// turns it on and StopEmission turns it off.
		/// </summary>
		public bool IsToggleOn
		{
			get => p_isToggleOn;
			private set
			{
				if (value != p_isToggleOn)
				{
					p_isToggleOn = value;
					ToggleChanged?.Invoke(this, EventArgs.Empty);
				}
			}
		}
		bool IPartComponentToggle.IsToggleOnAnticipated => IsToggleOn;
		public event EventHandler<EventArgs>? ToggleChanged;
		/// <summary>
		/// Backing event for the explicit IPartComponentValue.ValueChanged; it is raised after
		/// every emit, start, stop and beam step.
		/// </summary>
		private event EventHandler<EventArgs>? e_valueChanged;
		event EventHandler<EventArgs>? IPartComponentValue.ValueChanged { add => e_valueChanged += value; remove => e_valueChanged -= value; }

		private MultiMediaEffectNode? _beamEffect;

		private MultiMediaEffectNode? _hitOperationalEffect;
		private MultiMediaEffectNode? _hitShieldEffect;
		private MultiMediaEffectNode? _hitStructuralEffect;
		private MultiMediaEffectNode? _hitNothingEffect;

		/// <summary>
		/// Runs from the spawn location to the trace's end point and serves as the beam's custom
		/// effect shape.
		/// </summary>
		private Segment _effectSeg;

		private readonly Func<Fixture, Vector2, bool> _validateHit;

		private Vector2 _tempWorldSpawnLoc;

		public BeamEmitter(BeamEmitterRules rules) : base(rules)
		{
			Rules = rules;
			_validateHit = ValidateHit;
		}

		public float Length => _length;
		/// <summary>
		/// If a hit has ended, the stored length is kept for InitHitLengthResetDelay after it
		/// ended. With a delay of 2 and a hit ending at time 10, it returns the length at 11.5 and
		/// 0 from 12 on. With no Sim, the lifted comparison is false and the result is 0. If a hit
		/// started and has not ended, the stored length is returned.
		/// </summary>
		public float InitialHitLength =>
			_hitEndTime is Time e
				? (Sim?.LogicalTime - Rules.InitHitLengthResetDelay < e ? _initialHitLength : 0f)
				: (_hitStartTime.HasValue ? _initialHitLength : 0f);
		/// <summary>
		/// True only between a hit start and its end.
		/// </summary>
		public bool IsHitting => _hitStartTime.HasValue && !_hitEndTime.HasValue;

		/// <summary>
		/// Aims straight at the target's center, with no lead.
		/// </summary>
		public override bool TryGetAimLocation(ITarget target, bool considerDelay, out Vector2 aimLoc) { aimLoc = target.WorldCenter; return true; }

		/// <summary>
		/// Multiplies the sampled value scale by the interpolations over range and ramp-up. Once
		/// the toggle is off, GetRangeT gives 0, and StopEmission also zeroes _valueScale.
		/// </summary>
		float IPartComponentValue.Value => _valueScale * Mathx.Lerp(Rules.ValueOverRange, GetRangeT()) * Mathx.Lerp(Rules.ValueOverRampUp, GetRampUpT());

		/// <summary>
		/// The stretched range applies only while InitialHitLength is positive, that is, after a
		/// hit that has not yet expired.
		/// </summary>
		public override float GetCurrentRange()
		{
			if (Rules.StretchRange != null && InitialHitLength > 0)
				return Rules.StretchRange.Value.GetValue(Part.Buffs);
			else
				return Rules.GetRange(Part.Buffs);
		}
		public override float? GetEmittedThickness() => Rules.Width;
		/// <summary>
		/// Sustained beams, with Duration above zero, skip the base fire delay.
		/// </summary>
		public override Time GetFireDelay() => Rules.Duration.GetValue(Part) > Time.Zero ? Time.Zero : base.GetFireDelay();

		float IPartComponentDistance.Distance => _length;
		/// <summary>
		/// Reports no ship-to-ship distance in every case; only the beam length is exposed, through
		/// Distance.
		/// </summary>
		bool IPartComponentDistance.TryGetShipToShipDistance(Ship targetShip, out float distance)
		{
			distance = default;
			return false;
		}

		public override void DoExpandedDebugGui(QuickGui gui)
		{
			base.DoExpandedDebugGui(gui);
			PartDebugger.DoExpandableComponentGui(gui, (PartComponent?)_effectsScaleFactor, "EffectsScaleFactor");
			PartDebugger.DoExpandableComponentGui(gui, (PartComponent?)_valueScaleFactor, "ValueScaleFactor");
		}

		bool ICustomEffectShape.IntersectsWith(RotRect rr) => _effectSeg.IntersectsWith(ref rr);
		bool ICustomEffectShape.IntersectsWith(Circle c) => _effectSeg.IntersectsWith(ref c);
		Vector2 ICustomEffectShape.FindClosestPoint(Vector2 point) => _effectSeg.FindClosestPoint(ref point);
		/// <summary>
		/// Returns a point on the local x axis between 0 and the segment length, relative to the
		/// effect's anchor, not a world position on _effectSeg.
		/// </summary>
		Vector2 ICustomEffectShape.GetRandomPoint(Rand rand) => new Vector2(rand.Single() * _effectSeg.Length, 0);

		/// <summary>
		/// Resolves the optional scale-factor components on the owning part; OnRemovedFromPart4
		/// clears them again.
		/// </summary>
		protected sealed override void OnAddedToPart4(Part part)
		{
			if (Rules.EffectsScaleFactor != null)
				_effectsScaleFactor = part.GetComponent<IPartComponentValue>(Rules.EffectsScaleFactor.Value);
			if (Rules.ValueScaleFactor != null)
				_valueScaleFactor = part.GetComponent<IPartComponentValue>(Rules.ValueScaleFactor.Value);
		}
		protected sealed override void OnRemovedFromPart4(Part part)
		{
			_effectsScaleFactor = null;
			_valueScaleFactor = null;
		}

		/// <summary>
		/// Samples both scale factors on each call, then branches. A positive Duration starts or
		/// refreshes a sustained beam; otherwise one instant beam is traced, its effects are played
		/// and its damage is applied.
		/// </summary>
		protected override void Emit(float burstProgress)
		{
			Vector2 worldSpawnLoc = GetWorldSpawnLoc();
			Direction worldSpawnDir = GetWorldSpawnDir();

			_effectsScale = _effectsScaleFactor?.Value ?? 1.0f;
			_valueScale = _valueScaleFactor?.Value ?? 1.0f;

			if (Rules.Duration.GetValue(Part) > Time.Zero)
			{
				// With a Duration of 3, the first Emit starts the emission and any later Emit
				// while emitting resets the remaining time to 3.
				if (_emissionTimeRemaining == null)
					StartEmission(worldSpawnLoc, worldSpawnDir, true);
				else
					ExtendEmission();
			}
			else
			{
				_emitStartTime = Sim.LogicalTime;

				GetHitInfo(worldSpawnLoc, worldSpawnDir, true, out var operationalHit, out var shieldHit, out var operationalHitLoc, out var structuralHit, out var structuralHitLoc, out var nothingHitLoc, out _length);
				_effectSeg = new Segment(ref worldSpawnLoc, ref nothingHitLoc);

				// The instant path records a hit length only when something was struck.
				_initialHitLength = operationalHit != null || structuralHit != null || shieldHit != null ? _length : 0;

				bool hitTarget = false;
				if (Rules.BeamMediaEffects != null)
				{
					MultiMediaEffectNode mediaEffect = MultiMediaEffectNode.Alloc(Rules.BeamMediaEffects, Sim, WorldLocation, WorldRotation);
					mediaEffect.Parameters.AddBuffs(Part.Buffs);
					mediaEffect.Parameters.CustomShape = this;
					mediaEffect.Parameters.BeamLength = _length;
					mediaEffect.Parameters.Intensity = _effectsScale * Mathx.Lerp(Rules.MediaEffectsScaleOverRange, GetRangeT()) * Mathx.Lerp(Rules.MediaEffectsScaleOverRampUp, GetRampUpT());
					mediaEffect.Parameters.SourceShip = Ship;
					mediaEffect.Parameters.TargetShip = GetShipTarget();
					// The part for the effect comes from the shield's part first, then the
					// operational hit, then the structural hit.
					var part = shieldHit?.Part ?? operationalHit ?? structuralHit;
					mediaEffect.Parameters.HitPart = part;
					mediaEffect.Parameters.HitShip = part?.Ship;
					mediaEffect.Parameters.HitShield = shieldHit;
					mediaEffect.SetAnchor(this, default, default);
					mediaEffect.PlayOneShot();
				}

				if (operationalHit != null)
				{
					DoHitEffect(operationalHit.Ship, operationalHit, null, Rules.HitOperational, operationalHitLoc, worldSpawnDir);
					DoOneShotMediaEffect(operationalHit.Ship, operationalHit, null, Rules.HitOperational, operationalHitLoc, worldSpawnDir);
					hitTarget = true;
				}
				if (structuralHit != null)
				{
					DoHitEffect(structuralHit.Ship, structuralHit, null, Rules.HitStructural, structuralHitLoc, worldSpawnDir);
					DoOneShotMediaEffect(structuralHit.Ship, structuralHit, null, Rules.HitStructural, structuralHitLoc, worldSpawnDir);
					hitTarget = true;
				}
				if (shieldHit != null)
				{
					// Shield hits use the operational hit location as their position.
					DoHitEffect(shieldHit.Ship, shieldHit.Part, shieldHit, Rules.HitShield, operationalHitLoc, worldSpawnDir);
					DoOneShotMediaEffect(shieldHit.Ship, shieldHit.Part, shieldHit, Rules.HitShield, operationalHitLoc, worldSpawnDir);
					hitTarget = true;
				}
				if (!hitTarget)
				{
					DoHitEffect(null, null, null, Rules.HitNothing, nothingHitLoc, worldSpawnDir);
					DoOneShotMediaEffect(null, null, null, Rules.HitNothing, nothingHitLoc, worldSpawnDir);
				}
				e_valueChanged?.Invoke(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Restarts the effects without resetting timers, but only when an emission time is still
		/// set. OnNonOperational2 clears it through StopEmission, so this covers values such as one
		/// restored through serialization.
		/// </summary>
		protected sealed override void OnOperational2()
		{
			if (_emissionTimeRemaining != null)
				StartEmission(GetWorldSpawnLoc(), GetWorldSpawnDir(), false);
		}
		protected sealed override void OnNonOperational2()
		{
			if (IsEmitting)
				StopEmission();
		}

		/// <summary>
		/// An initial emission sets the full duration, resets the damage timer and clears the hit
		/// times. A resumed one keeps the length it had before and only rebuilds hit state, effects
		/// and registration.
		/// </summary>
		private void StartEmission(Vector2 worldSpawnLoc, Direction worldSpawnDir, bool isInitialEmission)
		{
			if (isInitialEmission)
			{
				ExtendEmission();
				_damageTimeRemaining = Time.Zero;
				_emitStartTime = Sim.LogicalTime;

				_hitStartTime = null;
				_hitEndTime = null;
			}

			float prevLength = _length;
			GetHitInfo(worldSpawnLoc, worldSpawnDir, true, out var operationalHit, out var shieldHit, out var operationalHitLoc, out var structuralHit, out var structuralHitLoc, out var nothingHitLoc, out _length);
			_effectSeg = new Segment(ref worldSpawnLoc, ref nothingHitLoc);
			// On resume, the trace still updates the hit results and segment, but the earlier beam
			// length is restored.
			if (!isInitialEmission)
				_length = prevLength;

			if (operationalHit != null || structuralHit != null || shieldHit != null)
			{
				_initialHitLength = _length;
				// At least one hit is non-null here, so the chain always reaches a ship.
				_initHitShipID = (operationalHit?.Ship ?? structuralHit?.Ship ?? shieldHit!.Ship).UniqueID;
				_hitStartTime = Sim.LogicalTime;
				_hitEndTime = null;
			}

			// Set before the intensity is computed, because GetRangeT, and GetRampUpT with a
			// positive ramp time, return 0 while the toggle is off.
			IsToggleOn = true;
			e_valueChanged?.Invoke(this, EventArgs.Empty);

			if (Rules.BeamMediaEffects != null)
			{
				_beamEffect = MultiMediaEffectNode.Alloc(Rules.BeamMediaEffects, Sim, WorldLocation, WorldRotation);
				_beamEffect.Parameters.AddBuffs(Part.Buffs);
				_beamEffect.Parameters.CustomShape = this;
				_beamEffect.Parameters.BeamLength = _length;
				_beamEffect.Parameters.Intensity = _effectsScale * Mathx.Lerp(Rules.MediaEffectsScaleOverRange, GetRangeT()) * Mathx.Lerp(Rules.MediaEffectsScaleOverRampUp, GetRampUpT());
				_beamEffect.Parameters.SourceShip = Ship;
				_beamEffect.Parameters.TargetShip = GetShipTarget();
				var part = shieldHit?.Part ?? operationalHit ?? structuralHit;
				_beamEffect.Parameters.HitPart = part;
				_beamEffect.Parameters.HitShip = part?.Ship;
				_beamEffect.Parameters.HitShield = shieldHit;
				_beamEffect.SetAnchor(this, default, default);
				_beamEffect.PlayContinuous();
			}

			// For each hit kind, its continuous effect is started when present and stopped
			// otherwise; the hit-nothing effect runs only when all three are absent.
			if (operationalHit != null)
				StartMediaEffect(operationalHit.Ship, operationalHit, null, Rules.HitOperational, operationalHitLoc, worldSpawnDir, ref _hitOperationalEffect);
			else
				StopMediaEffect(ref _hitOperationalEffect);
			if (structuralHit != null)
				StartMediaEffect(structuralHit.Ship, structuralHit, null, Rules.HitStructural, structuralHitLoc, worldSpawnDir, ref _hitStructuralEffect);
			else
				StopMediaEffect(ref _hitStructuralEffect);
			if (shieldHit != null)
				StartMediaEffect(shieldHit.Ship, shieldHit.Part, shieldHit, Rules.HitShield, operationalHitLoc, worldSpawnDir, ref _hitShieldEffect);
			else
				StopMediaEffect(ref _hitShieldEffect);
			if (operationalHit == null && structuralHit == null && shieldHit == null)
				StartMediaEffect(null, null, null, Rules.HitNothing, nothingHitLoc, worldSpawnDir, ref _hitNothingEffect);
			else
				StopMediaEffect(ref _hitNothingEffect);

			((IWeaponManagerMembers)Ship.Weapons).AddEmittingBeam(this);
		}
		/// <summary>
		/// Resets the remaining time to the full Duration; it does not add to what is left.
		/// </summary>
		private void ExtendEmission()
		{
			_emissionTimeRemaining = Rules.Duration.GetValue(Part);
		}

		/// <summary>
		/// Clears the timers, ends every continuous effect, zeroes the length, hit and scale state,
		/// turns the toggle off and unregisters from the weapon manager. _valueScale is zeroed so
		/// Value reads 0 afterwards.
		/// </summary>
		private void StopEmission()
		{
			_emissionTimeRemaining = null;
			_damageTimeRemaining = Time.Zero;

			StopMediaEffect(ref _beamEffect);
			StopMediaEffect(ref _hitOperationalEffect);
			StopMediaEffect(ref _hitShieldEffect);
			StopMediaEffect(ref _hitStructuralEffect);
			StopMediaEffect(ref _hitNothingEffect);

			_length = 0;
			_initialHitLength = 0;
			_initHitShipID = default;
			_valueScale = 0;
			IsToggleOn = false;
			e_valueChanged?.Invoke(this, EventArgs.Empty);

			((IWeaponManagerMembers)Ship.Weapons).RemoveEmittingBeam(this);
		}

		/// <summary>
		/// Does nothing beyond raising ValueChanged once the toggle is off.
		/// </summary>
		void WeaponManager.IBeamEmitterMembers.DoEmitBeam()
		{
			e_valueChanged?.Invoke(this, EventArgs.Empty);

			if (!IsToggleOn)
				return;
			// While firing is permitted and there is a target and ammo, the effective duration is
			// at least InitHitLengthResetDelay, so the beam keeps running past its timer. With a
			// delay of 1.5 and a remaining time of -0.05, duration is 1.5 and the beam continues;
			// the stored remaining time itself is not raised.
			Time duration = Rules.InitHitLengthResetDelay > Time.Zero && HasPermissionToFire() && GetFireTarget() != null && HasAmmo(false)
				? (Time)Mathx.Max((float)_emissionTimeRemaining!.Value, (float)Rules.InitHitLengthResetDelay) : _emissionTimeRemaining!.Value;
			if (duration <= Time.Zero)
			{
				StopEmission();
				return;
			}

			// When UpdateScaleFactorsPerEmit is false, the scale factors are sampled here on every
			// step; otherwise they change only when Emit runs.
			if (!Rules.UpdateScaleFactorsPerEmit)
			{
				_effectsScale = _effectsScaleFactor?.Value ?? 1.0f;
				_valueScale = _valueScaleFactor?.Value ?? 1.0f;
			}

			Vector2 worldSpawnLoc = GetWorldSpawnLoc();
			Direction worldSpawnDir = GetWorldSpawnDir();
			float prevInitHitLength = InitialHitLength;
			// Passes true as the third argument only when InitialHitLength has dropped to zero.
			GetHitInfo(worldSpawnLoc, worldSpawnDir, prevInitHitLength <= 0, out var operationalHit, out var shieldHit, out var operationalHitLoc, out var structuralHit, out var structuralHitLoc, out var nothingHitLoc, out _length);
			_effectSeg = new Segment(ref worldSpawnLoc, ref nothingHitLoc);

			if (operationalHit != null || structuralHit != null || shieldHit != null)
			{
				var hitShipID = (operationalHit?.Ship ?? structuralHit?.Ship ?? shieldHit!.Ship).UniqueID;
				// The initial hit length is captured again when a different ship is struck, or
				// when the previous one has expired.
				if (hitShipID != _initHitShipID || prevInitHitLength <= 0)
				{
					_initialHitLength = _length;
					_initHitShipID = hitShipID;
				}
			}

			if (_beamEffect != null)
			{
				_beamEffect.Parameters.CustomShape = this;
				_beamEffect.Parameters.BeamLength = _length;
				_beamEffect.Parameters.Intensity = _effectsScale * Mathx.Lerp(Rules.MediaEffectsScaleOverRange, GetRangeT()) * Mathx.Lerp(Rules.MediaEffectsScaleOverRampUp, GetRampUpT());
				// Gives the effect the ship body's velocity at the spawn point as its frame of
				// reference.
				_beamEffect.Parameters.FrameOfReference = Ship.Physics.Body.GetLinearVelocityFromWorldPoint(worldSpawnLoc);
				_beamEffect.Parameters.SourceShip = Ship;
				_beamEffect.Parameters.TargetShip = GetShipTarget();
				var part = shieldHit?.Part ?? operationalHit ?? structuralHit;
				_beamEffect.Parameters.HitPart = part;
				_beamEffect.Parameters.HitShip = part?.Ship;
				_beamEffect.Parameters.HitShield = shieldHit;
			}

			if (operationalHit != null)
				StartMediaEffect(operationalHit.Ship, operationalHit, null, Rules.HitOperational, operationalHitLoc, worldSpawnDir, ref _hitOperationalEffect);
			else
				StopMediaEffect(ref _hitOperationalEffect);
			if (structuralHit != null)
				StartMediaEffect(structuralHit.Ship, structuralHit, null, Rules.HitStructural, structuralHitLoc, worldSpawnDir, ref _hitStructuralEffect);
			else
				StopMediaEffect(ref _hitStructuralEffect);
			if (shieldHit != null)
				StartMediaEffect(shieldHit.Ship, shieldHit.Part, shieldHit, Rules.HitShield, operationalHitLoc, worldSpawnDir, ref _hitShieldEffect);
			else
				StopMediaEffect(ref _hitShieldEffect);
			if (operationalHit == null && structuralHit == null && shieldHit == null)
				StartMediaEffect(null, null, null, Rules.HitNothing, nothingHitLoc, worldSpawnDir, ref _hitNothingEffect);
			else
				StopMediaEffect(ref _hitNothingEffect);

			bool anyHit = false;
			// Each pass adds one HitInterval and applies damage. With an interval of 0.1 and a
			// step of 1/60, damage lands on the first step and then about every sixth step. An
			// interval shorter than the step runs several passes in one step.
			while (_damageTimeRemaining <= Time.Zero)
			{
				_damageTimeRemaining += Rules.HitInterval.GetValue(Part);

				if (operationalHit != null)
				{
					DoHitEffect(operationalHit.Ship, operationalHit, null, Rules.HitOperational, operationalHitLoc, worldSpawnDir);
					anyHit = true;
				}
				if (structuralHit != null)
				{
					DoHitEffect(structuralHit.Ship, structuralHit, null, Rules.HitStructural, structuralHitLoc, worldSpawnDir);
					anyHit = true;
				}
				if (shieldHit != null)
				{
					DoHitEffect(shieldHit.Ship, shieldHit.Part, shieldHit, Rules.HitShield, operationalHitLoc, worldSpawnDir);
					anyHit = true;
				}
				// The hits are the same on each pass, so anyHit set on the first pass holds for
				// the rest.
				if (!anyHit)
					DoHitEffect(null, null, null, Rules.HitNothing, nothingHitLoc, worldSpawnDir);
			}

			// A new run of hits starts when none is open or the last one has ended; losing the hit
			// records its end time only once.
			if (anyHit)
			{
				if (_hitStartTime == null || _hitEndTime != null)
				{
					_hitStartTime = Sim.LogicalTime;
					_hitEndTime = null;
				}
			}
			else if (_hitStartTime != null)
				_hitEndTime ??= Sim.LogicalTime;

			e_valueChanged?.Invoke(this, EventArgs.Empty);

			// Both timers count down after this step's work, so a timer at zero is handled before
			// it goes negative.
			_emissionTimeRemaining -= Sim.FixedUpdater.Interval;
			_damageTimeRemaining -= Sim.FixedUpdater.Interval;
		}

		/// <summary>
		/// Copies the node into a local so the queued EndContinuous still reaches it after the
		/// field is nulled; the end runs through the simulation's non-deterministic queue.
		/// </summary>
		private static void StopMediaEffect(ref MultiMediaEffectNode? mediaEffect)
		{
			if (mediaEffect != null)
			{
				MultiMediaEffectNode node = mediaEffect;
				node.Sim.EnqueueNonDeterministic(() => node.EndContinuous());
				mediaEffect = null;
			}
		}

		/// <summary>
		/// Scales the base ammo use by range and ramp-up, so a longer or more ramped beam can use
		/// more or less ammo, depending on the rule curves.
		/// </summary>
		protected override float GetAmmoUsageFactor() => base.GetAmmoUsageFactor() * Mathx.Lerp(Rules.AmmoUsageScaleOverRange, GetRangeT()) * Mathx.Lerp(Rules.AmmoUsageScaleOverRampUp, GetRampUpT());

		/// <summary>
		/// Gives 0 when the toggle is off. With a range of 1000 and a length of 250, t is 0.25, or
		/// 0.75 when the scaling is inverted.
		/// </summary>
		private float GetRangeT()
		{
			if (!IsToggleOn)
				return 0.0f;

			// If the range can be stretched, use the stretched range.
			float range;
			if (Rules.StretchRange == null)
				range = Rules.Range.GetValue(Part);
			else
				range = Rules.StretchRange.Value.GetValue(Part);
			// The range will be clamped from 0 to the above value.
			float t = Mathx.InverseLerp(0.0f, range, _length);
			if (Rules.InvertRangeScaling)
				t = 1.0f - t;
			return t;
		}

		/// <summary>
		/// A ramp time of zero or less gives 1. Otherwise it ramps from the hit start or from the
		/// emission start; with a ramp of 2 and a start at 10, it gives 0.5 at time 11.
		/// </summary>
		private float GetRampUpT()
		{
			float rampUpTime = (float)Rules.RampUpTime.GetValue(Part);
			if (rampUpTime > 0)
			{
				if (!IsToggleOn)
					return 0;
				if (Rules.RequireHitForRampUp)
				{
					if (_hitStartTime is Time t)
					{
						if (_hitEndTime is Time t2)
						{
							// With a ramp of 2, a hit start at 10 and an end at 11, t3 stays at
							// 0.5 and t4 falls from 1 at 11 to 0 at 13. The result therefore holds
							// 0.5 until 12, then drops to 0 at 13.
							float t3 = Mathx.InverseLerp((float)t, (float)(t + (Time)rampUpTime), Mathx.Min((float)Sim.LogicalTime, (float)t2));
							float t4 = Mathx.InverseLerp((float)(t2 + (Time)rampUpTime), (float)t2, (float)Sim.LogicalTime);
							return Mathx.Min(t3, t4); // For some reason these need to be swapped to make it ramp *down* while allowing a hit to interrupt it
						}
						else
							return Mathx.InverseLerp((float)t, (float)(t + (Time)rampUpTime), (float)Sim.LogicalTime);
					}
					else
						return 0f;
				}
				return Mathx.InverseLerp((float)_emitStartTime, (float)(_emitStartTime + (Time)rampUpTime), (float)Sim.LogicalTime);
			}
			else
				return 1.0f;
		}

		/// <summary>
		/// The ship that was first hit stays in range at any distance; any other ship must be
		/// within Rules.Range. Either way, the ship must still exist in this simulation.
		/// </summary>
		private bool IsShipInBeamRange(Ship ship, float dist)
		{
			return ship.ExistsInSim(Sim) && (_initHitShipID == ship.UniqueID || dist <= Rules.Range.GetValue(Part));
		}

		/// <summary>
		/// StartEmission calls AddEmittingBeam, and StopEmission calls RemoveEmittingBeam with the
		/// same emitter.
		/// </summary>
		public interface IWeaponManagerMembers
		{
			void AddEmittingBeam(BeamEmitter beamEmitter);
			void RemoveEmittingBeam(BeamEmitter beamEmitter);
		}
	}
}
