/*
 * Plays a sound for a media effect, either once or as a loop, through the simulation's concurrent
 * sound player. Volume, speed and the filter factor are derived from the effect's parameters, its
 * distance, the zoom and the rules. While a sound instance exists, Update keeps recomputing them
 * and moves a ramp factor toward 1, or toward 0 once a loop is ending. When that factor reaches 0
 * at the end, Update stops the sound. The instance's Stopped event clears it, turns updating off
 * and reports the effect finished.
 */
using System;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts;
using Halfling;
using Halfling.Audio;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Simulation.MediaEffects
{
	class AudioEffect : MediaEffect
	{
		public AudioEffectRules Rules { get; }

		/// <summary>
		/// Non-null only while a sound is playing; the Stopped handlers set it back to null.
		/// </summary>
		private SoundInstance _instance;
		/// <summary>
		/// A ramp multiplier from 0 to 1. Update moves it over RampUpTime or RampDownTime seconds.
		/// </summary>
		private float _volumeFactor;
		/// <summary>
		/// Picked once each time the effect plays, so one playback keeps a steady pitch offset.
		/// </summary>
		private float _randomSpeedFactor;
		/// <summary>
		/// Set by EndContinuous when a loop should ramp down before stopping.
		/// </summary>
		private bool _isEndingContinuous;

		public AudioEffect(AudioEffectRules rules)
			: base(rules)
		{
			if (rules == null)
				throw new ArgumentNullException(nameof(rules));

			Rules = rules;
			UpdateBucket = 5;
			UpdatingEnabled = false;
		}

		public override bool PlayOneShot(bool suppressDelay = false)
		{
			if (Game == null)
				return false;

			if (!Rules.Filter.ValidateMediaEffect(Parameters))
				return false;

			if (ConfigureOneShotDelay(Rules.Delay.GetValue(Parameters), suppressDelay))
				return true;
			
			var intensity = Parameters.Intensity;
			var volume = CalculateVolume(intensity, true);

			// A silent sound is not started unless the rules ask to play it at zero volume.
			if (volume > 0.0f || Rules.DynamicVolume.PlayAtZeroVolume)
			{
				// With no ramp-up the sound starts at full volume. Otherwise _volumeFactor keeps
				// its current value and Update raises it.
				if (Rules.RampUpTime <= 0.0f)
				{
					_volumeFactor = 1.0f;
				}

				// SpeedVariation 0.1 gives a factor between 0.9 and 1.1.
				_randomSpeedFactor = 1.0f + App.Rand.Single(-Rules.SpeedVariation, Rules.SpeedVariation);
				var speed = CalculateSpeed(intensity); 
				// Play can return null, in which case nothing plays and the call reports failure.
				_instance = Sim.ConcurrentSounds.Play(Rules, volume * _volumeFactor, speed, loop: false, filter: Rules.DynamicFilter.Filter, filterFactor: CalculateFilterFactor());
				if (_instance != null)
				{
					_instance.Stopped += (a, b) =>
					{
						_instance = null;
						UpdatingEnabled = false;
						this.OnFinished();
					};

					UpdatingEnabled = true;
					return true;
				}
				else
				{
					return false;
				}
			}
			else
			{
				return false;
			}
		}

		public override void PlayContinuous()
		{
			if (Rules.RampUpTime <= 0.0f)
			{
				_volumeFactor = 1.0f;
			}

			_isEndingContinuous = false;
			_randomSpeedFactor = 1.0f + App.Rand.Single(-Rules.SpeedVariation, Rules.SpeedVariation);

			// The intensity is scaled by the ramp factor before volume and speed are computed; a
			// loop starting its ramp at 0 is first computed at intensity 0.
			var intensity = Parameters.Intensity * _volumeFactor;
			var speed = CalculateSpeed(intensity);
			var volume = CalculateVolume(intensity, true);
			float filterFactor = CalculateFilterFactor();

			_instance = Sim.ConcurrentSounds.Play(Rules, volume, speed, loop: true, filter: Rules.DynamicFilter.Filter, filterFactor: filterFactor);
			if (_instance != null)
			{
				_instance.Stopped += (a, b) =>
				{
					_instance = null;
					UpdatingEnabled = false;
					OnFinished();
				};
				UpdatingEnabled = true;
			}
			else
			{
				// With no instance, the effect is reported finished right away.
				OnFinished();
			}
		}

		public override void EndContinuous(bool immediate)
		{
			if (_instance == null)
				return;

			// Simple: use this immediate flag
			// OR the rules flag to stop loops when stopped even if ramping down
			// OR use this for concurrency effects, since sounds can be given up and restarted
			if (immediate || !Rules.StopFinishesLoop || Rules.MaxConcurrent > 0)
			{
				// An immediate end, or one with no ramp-down time, stops the sound now. Otherwise
				// the flag lets Update fade the volume out and then stop it.
				if (immediate || Rules.RampDownTime <= 0.0f)
				{
					_instance.Stop();
				}
				else
				{
					_isEndingContinuous = true;
				}
			}
			else
			{
				// The loop is let run out its current pass and stop by itself, which raises
				// Stopped.
				_instance.Loop = false;
			}
		}

		public void Stop()
		{
			_instance?.Stop();
		}

		public override string ToString()
		{
			return Rules.Sound.CreateParams.FilePath.Filename;
		}

		/// <summary>
		/// Deactivation stops any playing sound, and its Stopped handler then finishes the effect.
		/// </summary>
		protected override void OnComponentDeactivated()
		{
			Stop();
		}

		protected override void Update(SceneRoot root)
		{
			if (_instance != null)
			{
				// The Stopped handler clears _instance, so a stopped instance still held here is
				// treated as an internal error.
				if (_instance.IsStopped)
					throw new Exception($"Internal error: Sound instance is stopped. ({_instance.GetType()} {Rules?.Sound?.CreateParams?.FilePath?.Filename})");
				
				var targetVolumeFactor = (_isEndingContinuous ? 0 : 1);

				if (targetVolumeFactor > _volumeFactor)
				{
					if (Rules.RampUpTime > 0.0f)
					{
						// The step is DeltaTime / RampUpTime. With RampUpTime 0.5 and 0.016 s
						// frames, it adds 0.032 a frame and reaches 1 in about 31 frames.
						_volumeFactor = Mathx.MoveToward(_volumeFactor, targetVolumeFactor, root.Clock.DeltaTime / Rules.RampUpTime);
					}
					else
					{
						_volumeFactor = targetVolumeFactor;
					}
				}
				else if (targetVolumeFactor < _volumeFactor)
				{
					if (Rules.RampDownTime > 0.0f)
					{
						_volumeFactor = Mathx.MoveToward(_volumeFactor, targetVolumeFactor, root.Clock.DeltaTime / Rules.RampDownTime);
					}
					else
					{
						_volumeFactor = targetVolumeFactor;
					}
				}

				var intensity = Parameters.Intensity;
				_instance.Speed =
					CalculateSpeed(Rules.RampAffectsSpeedIntensity ? intensity * _volumeFactor : intensity) * Rules.Speed;
				// The sight check applies only while the sound loops. Near-zero speed mutes it: at
				// speed 0.025 the last factor is 0.5.
				_instance.Volume =
					CalculateVolume(intensity, _instance.Loop) *
					_volumeFactor *
					Mathx.InverseLerp(0f, 0.05f, _instance.Speed); // Rapidly reduce volume at zero or near to zero speed

				if (Rules.DynamicFilter.Filter != null)
				{
					var fac = CalculateFilterFactor();
					// Shared sound effects take the factor directly; other instances get filter
					// parameters rebuilt from it.
					if (_instance is SharedSoundEffect.IHasFilterFactor instance)
					{
						instance.FilterFactor = fac;
					}
					else
					{
						_instance.Filter = Rules.DynamicFilter.Filter.ToFilterParams(fac);
					}
				}

				// Stopping raises Stopped, which clears the instance and finishes the effect.
				if (_isEndingContinuous && _volumeFactor <= 0)
				{
					_instance.Stop();
				}
			}
		}

		private float CalculateVolume(float intensity, bool checkSight)
		{
			// Early filtering to avoid the other calcs
			if (!Rules.Filter.ValidateMediaEffect(Parameters))
				return 0f;
			
			// Roof opacity blends toward the exterior volume. With ExteriorVolume 0.4 and
			// RoofOpacity 0.5, this gives 0.7.
			var exteriorPreference = Mathx.Lerp(1, Rules.DynamicVolume.ExteriorVolume.GetValue(Parameters), Parameters.RoofOpacity);
			if (exteriorPreference <= 0)
				return 0f; // Early return

			var distanceFactor = GetViewScaledDistanceFactor(Rules.DynamicVolume.DistanceLookupTable, Rules.DynamicVolume.UseCustomShapeForDistance, checkSight && Rules.OnlyWhenInSight);
			var zoomFactor = GetZoomFactor(Rules.DynamicVolume.ZoomLookupTable);
			// Negative intensity counts as its magnitude; with the default range (0, 1), an
			// intensity of −0.6 gives 0.6.
			var intensityFactor = Mathx.Lerp(Rules.VolumeOverIntensity, Mathx.Abs(intensity));
			var volume = exteriorPreference * distanceFactor * zoomFactor * intensityFactor * Rules.Volume.GetValue(Parameters);

			// The product of all factors is clamped to 0 through 1.
			return Mathx.Clamp01(volume);
		}

		private float CalculateSpeed(float intensity)
		{
			return Mathx.Lerp(Rules.SpeedOverIntensity, Mathx.Abs(intensity)) * _randomSpeedFactor;
		}

		private float CalculateFilterFactor()
		{
			if (Rules.DynamicFilter.Filter == null)
				return 0f;

			var distanceFactor = GetViewScaledDistanceFactor(Rules.DynamicFilter.DistanceLookupTable, Rules.DynamicFilter.UseCustomShapeForDistance, checkSight: false);
			var zoomFactor = GetZoomFactor(Rules.DynamicFilter.ZoomLookupTable);
			// When the distance and zoom factors multiply to 1, the filter factor is 0. It rises
			// to 1 as their product falls to 0.
			var factor = 1f - Mathx.Clamp01(distanceFactor * zoomFactor);

			return factor;
		}
	}
}
