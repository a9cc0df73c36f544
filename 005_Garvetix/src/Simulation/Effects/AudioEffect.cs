/*
 * Plays a sound through the simulation's concurrent-sound player and, on every update, keeps the
 * playing instance's volume, speed and filter in step with the effect's intensity, roof opacity,
 * view distance and zoom. The intensity actually applied moves toward the requested intensity, or
 * toward zero while a continuous sound is winding down, at rates set by the ramp times. When the
 * instance stops, the Stopped handler clears it and reports the effect finished. The rules build
 * distance and zoom falloff lookup tables right after they are read, and the volume and filter
 * calculations read from those tables.
 */
using System;
using Halfling;
using Halfling.Audio;
using Halfling.Graphics;
using Halfling.Performance;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using SharedSoundEffect;

namespace Garvetix.Simulation.Effects
{
	internal class AudioEffect : SimEffect
	{
		public AudioEffectRules Rules { get; }

		private SoundInstance _instance;
		/// <summary>
		/// The intensity currently applied. It starts at zero and is copied straight from
		/// Parameters.Intensity only when no ramp-up time is set; otherwise Update moves it
		/// gradually.
		/// </summary>
		private float _intensity;
		/// <summary>
		/// Set by EndContinuous when a ramp-down is configured. It makes Update ramp toward zero
		/// and stop the sound on arrival.
		/// </summary>
		private bool _isEndingContinuous;

		/// <summary>
		/// Normalized time of the effect in the range of [0, 1].
		/// </summary>
		public float NormalizedTime
		{
			// Reads as 1 when no sound is playing. Example: a 4-second sound at position 1 reads
			// 0.25.
			get => _instance == null ? 1 : _instance.Position / _instance.Sound.Duration;
			set
			{
				if (_instance != null)
				{
					_instance.Position = value * _instance.Sound.Duration;
				}
			}
		}

		public AudioEffect(AudioEffectRules rules, EffectParameters parameters)
			: base(rules, parameters)
		{
			if (rules == null)
			{
				throw new ArgumentNullException(nameof(rules));
			}

			Rules = rules;
			UpdateBucket = 19;
		}

		public override bool PlayOneShot(bool suppressDelay = false)
		{
			// Without a game nothing is played and false is returned.
			if (Game == null)
			{
				return false;
			}

			if (ConfigureOneShotDelay(Rules.Delay, suppressDelay))
			{
				return true;
			}

			float volume = CalculateVolume(Parameters.Intensity);

			// The audibility check uses the full requested intensity. If the result is zero and
			// PlayAtZeroVolume is off, nothing plays and false is returned.
			if (volume > 0 || Rules.DynamicVolume.PlayAtZeroVolume)
			{
				// With a positive ramp-up time, _intensity keeps its current value, so the sound
				// starts at that level and Update raises it.
				if (Rules.IntensityRampUpTime <= 0)
				{
					_intensity = Parameters.Intensity;
				}

				// The player may return null, in which case false is returned.
				_instance = Sim.ConcurrentSounds.Play(
					Rules,
					CalculateVolume(_intensity),
					Parameters.Speed,
					false,
					Rules.DynamicFilter.Filter,
					CalculateFilterFactor()
				);

				if (_instance != null)
				{
					// Clearing _instance here stops further Update adjustments and makes
					// NormalizedTime read 1.
					_instance.Stopped += (a, b) =>
					{
						_instance = null;
						OnFinished();
					};

					return true;
				}
			}

			return false;
		}

		public override void PlayContinuous()
		{
			// Same intensity set-up as PlayOneShot, but the sound is started looping and there is
			// no audibility check or game check.
			if (Rules.IntensityRampUpTime <= 0)
			{
				_intensity = Parameters.Intensity;
			}

			var volume = CalculateVolume(_intensity);
			var filterFactor = CalculateFilterFactor();

			_instance = Sim.ConcurrentSounds.Play(
				Rules,
				volume,
				Parameters.Speed,
				true,
				Rules.DynamicFilter.Filter,
				filterFactor
			);

			if (_instance != null)
			{
				_instance.Stopped += (a, b) =>
				{
					_instance = null;
					OnFinished();
				};
			}
		}

		public override void EndContinuous()
		{
			if (_instance == null)
			{
				return;
			}

			// When ending immediately, or when MaxConcurrent is positive, the sound is either
			// ramped down over IntensityRampDownTime by Update or stopped at once. Otherwise,
			// turning looping off lets the current pass play to its end.
			if (Rules.EndContinuousImmediately || Rules.MaxConcurrent > 0)
			{
				if (Rules.IntensityRampDownTime > 0)
				{
					// EndContinuous is handled in Update
					_isEndingContinuous = true;
				}
				else
				{
					_instance.Stop();
				}
			}
			else
			{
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

		protected override void Update(SceneRoot root)
		{
			if (_instance != null)
			{
				// The ramp step is DeltaTime divided by the ramp time, so a full change of 1 takes
				// exactly that time. Example: IntensityRampUpTime 0.5 with 1/60 s frames steps by
				// about 0.033 per frame, reaching 1 from 0 in 30 frames.
				float targetIntensity = _isEndingContinuous ? 0 : Parameters.Intensity;
				if (targetIntensity > _intensity)
				{
					if (Rules.IntensityRampUpTime > 0)
					{
						_intensity = Mathx.MoveToward(_intensity, targetIntensity, root.Clock.DeltaTime / Rules.IntensityRampUpTime);
					}
					else
					{
						_intensity = targetIntensity;
					}
				}
				else if (targetIntensity < _intensity)
				{
					if (Rules.IntensityRampDownTime > 0)
					{
						_intensity = Mathx.MoveToward(_intensity, targetIntensity, root.Clock.DeltaTime / Rules.IntensityRampDownTime);
					}
					else
					{
						_intensity = targetIntensity;
					}
				}

				_instance.Volume = CalculateVolume(_intensity);
				_instance.Speed = Rules.Speed * Parameters.Speed;

				// Instances that accept a filter factor get it directly. Any other instance gets
				// fresh filter parameters built from the factor.
				if (Rules.DynamicFilter.Filter != null)
				{
					float filterFactor = CalculateFilterFactor();

					if (_instance is IHasFilterFactor withFilterFactor)
					{
						withFilterFactor.FilterFactor = filterFactor;
					}
					else
					{
						_instance.Filter = Rules.DynamicFilter.Filter.ToFilterParams(filterFactor);
					}
				}

				// The stop happens only after the ramp-down has actually reached zero.
				if (_isEndingContinuous && _intensity <= 0)
				{
					_instance.Stop();
				}
			}
		}

		private float CalculateVolume(float intensity)
		{
			// Roof opacity blends from full volume (opacity 0) to ExteriorVolume (opacity 1).
			// Example: opacity 0.5 with ExteriorVolume 0.2 gives 0.6. A factor of zero returns
			// before the lookups.
			float exteriorVolumeFactor = Mathx.Lerp(1, Rules.DynamicVolume.ExteriorVolume, Parameters.RoofOpacity);
			if (exteriorVolumeFactor <= 0)
			{
				return 0;
			}

			float distanceFactor = GetViewScaledDistanceFactor(
				Rules.DynamicVolume.DistanceLookupTable,
				Rules.DynamicVolume.UseBeamSegmentForDistance,
				Rules.OnlyWhenInSight
			);

			float zoomFactor = GetZoomFactor(Rules.DynamicVolume.ZoomLookupTable);

			// The product of every factor and Rules.Volume is clamped to [0, 1]. Example: 0.6 ×
			// 0.5 × 1 × 0.8 × 1 = 0.24.
			return Mathx.Clamp01(exteriorVolumeFactor * distanceFactor * zoomFactor * intensity * Rules.Volume);
		}

		private float CalculateFilterFactor()
		{
			if (Rules.DynamicFilter.Filter == null)
			{
				return 0;
			}

			float distanceFactor = GetViewScaledDistanceFactor(
				Rules.DynamicFilter.DistanceLookupTable,
				Rules.DynamicFilter.UseBeamSegmentForDistance,
				false
			);

			float zoomFactor = GetZoomFactor(Rules.DynamicFilter.ZoomLookupTable);

			// The factor grows as the distance and zoom factors fall. Example: a distance factor
			// of 0.75 and a zoom factor of 1 give 0.25. Without a filter the factor is 0.
			return 1 - Mathx.Clamp01(distanceFactor * zoomFactor);
		}
	}

	[SerializeContent(Explicit = true)]
	[SerialDerivedType(TypeName = "Audio")]
	internal class AudioEffectRules : SimEffectRules
	{
		[Serialize(Optional = true)]
		public float Volume = 1;

		[Serialize(Optional = true)]
		public float Speed = 1;

		[Serialize(Optional = true)]
		public float SpeedVariation;

		[Serialize]
		public Sound Sound;

		[Serialize(Optional = true, ReadContentOnly = true)]
		public readonly DynamicVolumeRules DynamicVolume = new DynamicVolumeRules();

		[Serialize(Optional = true, ReadContentOnly = true)]
		public readonly DynamicFilterRules DynamicFilter = new DynamicFilterRules();

		[Serialize(Optional = true)]
		public float MaxConcurrentVolume = 1;

		[Serialize(Optional = true)]
		public Time IntensityRampUpTime;

		[Serialize(Optional = true)]
		public Time IntensityRampDownTime;

		[Serialize(Optional = true)]
		public bool EndContinuousImmediately;

		[Serialize(Optional = true)]
		public bool OnlyWhenInSight = true;

		[Serialize(Optional = true)]
		public int MaxConcurrent;

		[Serialize(Optional = true)]
		public Time? ConcurrencyDuration;

		[GenericConstructor]
		private AudioEffectRules(GenericSerialReader reader, ProgressTracker pt)
		{
			reader.ReflectiveRead(this, false, pt);
			// The tables must be built after ReflectiveRead so that they use the loaded ranges and
			// falloffs.
			DynamicVolume.ComputeLookupTables();
			DynamicFilter.ComputeLookupTables();
		}

		public override SimEffect CreateGameEffect(EffectParameters parameters)
		{
			return new AudioEffect(this, parameters);
		}

		public float GetRandomSpeed()
		{
			// The speed offset is drawn between -SpeedVariation and SpeedVariation.
			return Speed + App.Rand.Single(-SpeedVariation, SpeedVariation);
		}
	}

	[SerializeContent(Explicit = true)]
	public class DynamicVolumeRules
	{
		[Serialize(Optional = true)]
		public float MaxDistance = float.MaxValue;

		[Serialize(Optional = true)]
		public float MinDistance = float.MaxValue;

		[Serialize(Optional = true)]
		public float DistanceFalloff = 1;

		[Serialize(Optional = true)]
		public bool UseBeamSegmentForDistance;

		[Serialize(Optional = true)]
		public float MaxZoom = float.MaxValue;

		[Serialize(Optional = true)]
		public float MinZoom = float.MaxValue;

		[Serialize(Optional = true)]
		public float ZoomFalloff = 2;

		[Serialize(Optional = true)]
		public float ExteriorVolume = 1;

		[Serialize(Optional = true)]
		public bool PlayAtZeroVolume;

		public FloatLookupTable DistanceLookupTable;
		public FloatLookupTable ZoomLookupTable;

		public void ComputeLookupTables()
		{
			// Each table samples (1 - t)^falloff 100 times across the configured range. Example:
			// halfway through, falloff 1 gives 0.5 and falloff 2 gives 0.25.
			DistanceLookupTable = new FloatLookupTable(MinDistance, MaxDistance, 100, t => Mathx.Pow(1 - t, DistanceFalloff));
			ZoomLookupTable = new FloatLookupTable(MinZoom, MaxZoom, 100, t => Mathx.Pow(1 - t, ZoomFalloff));
		}
	}

	[SerializeContent(Explicit = true)]
	public class DynamicFilterRules
	{
		[Serialize(Optional = true)]
		public float MaxDistance = float.MaxValue;

		[Serialize(Optional = true)]
		public float MinDistance = float.MaxValue;

		[Serialize(Optional = true)]
		public float DistanceFalloff = 1;

		[Serialize(Optional = true)]
		public bool UseBeamSegmentForDistance;

		[Serialize(Optional = true)]
		public float MaxZoom = float.MaxValue;

		[Serialize(Optional = true)]
		public float MinZoom = float.MaxValue;

		[Serialize(Optional = true)]
		public float ZoomFalloff = 2;

		[Serialize(Optional = true)]
		public DynamicFilterParams Filter;

		public FloatLookupTable DistanceLookupTable;
		public FloatLookupTable ZoomLookupTable;

		public void ComputeLookupTables()
		{
			DistanceLookupTable = new FloatLookupTable(MinDistance, MaxDistance, 100, t => Mathx.Pow(1 - t, DistanceFalloff));
			ZoomLookupTable = new FloatLookupTable(MinZoom, MaxZoom, 100, t => Mathx.Pow(1 - t, ZoomFalloff));
		}
	}

	[SerializeContent(Explicit = true)]
	public class DynamicFilterParams
	{
		[Serialize]
		public FilterType FilterType;

		[Serialize]
		public int FromFrequency;

		[Serialize]
		public int ToFrequency;

		[Serialize(Optional = true)]
		public float FrequencyFactorExponent;

		[Serialize(Optional = true)]
		public float QFactor;

		public FilterParams ToFilterParams(float factor)
		{
			// Frequency moves from FromFrequency toward ToFrequency by
			// factor^FrequencyFactorExponent and is truncated to an integer, and Q scales linearly
			// with the factor. Example: From 20000, To 500, exponent 1, factor 0.5 gives 10250.
			return new FilterParams
			{
				FilterType = FilterType,
				Frequency = FromFrequency + (int)((ToFrequency - FromFrequency) * Mathx.Pow(factor, FrequencyFactorExponent)),
				QFactor = QFactor * factor
			};
		}
	}
}
