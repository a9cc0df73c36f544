/*
 * Adds a camera screen-shake source whose strength combines distance from the view, elapsed time,
 * parameter intensity and a rule amount. _shakingSince is null when idle, a start time for
 * one-shots, and Time.MaxValue while continuous. Update clears it and unregisters from the camera
 * once Duration has passed, then raises Finished. The rules build a distance falloff table once,
 * when they are read.
 */
using System;
using Garvetix.Game;
using Garvetix.Simulation.Cameras;
using Halfling;
using Halfling.Geometry;
using Halfling.Performance;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.Simulation.Effects
{
	class ScreenShakeEffect : SimEffect, IScreenShaker
	{
		public ScreenShakeEffectRules Rules { get; }

		float IScreenShaker.ScreenShakeAmount => _shakeAmount;

		private float _shakeAmount;
		private Time? _shakingSince;
    
		public ScreenShakeEffect(ScreenShakeEffectRules rules, EffectParameters parameters) : base(rules, parameters)
		{
			if (rules == null) throw new ArgumentNullException(nameof(rules));
			Rules = rules;
			UpdateBucket = 19;
		}

		public override bool PlayOneShot(bool suppressDelay = false)
		{
			// Without suppression the start is pushed back by the rule's Delay, and Update holds
			// the amount at zero until then.
			_shakingSince = RootNode.Clock.Time + (suppressDelay ? (Time)0f : Rules.Delay);
			Sim.Camera.ScreenShakeController.AddScreenShaker(this);
			return true;
		}

		public override void PlayContinuous()
		{
			_shakingSince = Time.MaxValue;
			Sim.Camera.ScreenShakeController.AddScreenShaker(this);
		}

		public override void EndContinuous()
		{
			// Ending a continuous shake restarts timing now, so the shake fades out over Duration.
			_shakingSince = RootNode.Clock.Time;
		}

		protected override void Update(SceneRoot root)
		{
			if (_shakingSince != null)
			{
				var endTime = _shakingSince.Value + Rules.Duration;
				if (root.Clock.Time >= endTime)
				{
					_shakeAmount = 0f;
					_shakingSince = null;
					Sim.Camera.ScreenShakeController.RemoveScreenShaker(this);
					OnFinished();
					return;
				}

				if (root.Clock.Time >= _shakingSince.Value || _shakingSince == Time.MaxValue)
				{
					var distanceFactor = GetViewScaledDistanceFactor(Rules.DistanceLookupTable);
					// Example: start 10, Duration 1 and time 10.5 give 0.5 from the inverse lerp
					// between endTime and start; a DurationFalloff of 2 makes it 0.25.
					var durationFactor = _shakingSince == Time.MaxValue ? 1f : Mathx.Pow(Mathx.InverseLerp(endTime, _shakingSince.Value, root.Clock.Time), Rules.DurationFalloff);
					_shakeAmount = distanceFactor * durationFactor * Parameters.Intensity * Rules.ShakeAmount;
				}
				else
				{
					_shakeAmount = 0f;
				}
			}
		}
	}

	[SerializeContent(Explicit = true)]
	[SerialDerivedType(TypeName = "ScreenShake")]
	class ScreenShakeEffectRules : SimEffectRules
	{
		[Serialize(Optional = true)] public float ShakeAmount = 1f;
		[Serialize(Optional = true)] public Time Duration = 1f;
		[Serialize(Optional = true)] public float DurationFalloff = 1f;

		[Serialize(Optional = true)] public float MaxDistance = float.MaxValue;
		[Serialize(Optional = true)] public float MinDistance = float.MaxValue;
		[Serialize(Optional = true)] public float DistanceFalloff = 1f;
		public readonly FloatLookupTable DistanceLookupTable;

		[GenericConstructor]
		private ScreenShakeEffectRules(GenericSerialReader reader, ProgressTracker pt)
		{
			reader.ReflectiveRead(this, progressTracker: pt);

			// Built with 100 entries over MinDistance to MaxDistance from (1 - t) raised to
			// DistanceFalloff, which is 1 at t = 0 and 0 at t = 1.
			DistanceLookupTable = new FloatLookupTable(
				MinDistance,
				MaxDistance,
				100,
				t => Mathx.Pow(1f - t, DistanceFalloff));
		}

		public override SimEffect CreateGameEffect(EffectParameters parameters)
		{
			return new ScreenShakeEffect(this, parameters);
		}
	}
}
