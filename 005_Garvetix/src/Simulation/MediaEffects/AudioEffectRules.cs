/*
 * Holds the serialized settings of an audio media effect: the sound, the volume and speed and how
 * they follow intensity, ramp times, loop-ending behavior, filtering, distance and zoom rules, and
 * concurrency limits. After reading, it precomputes the lookup tables of its volume and filter
 * rules. CreateEffect then gives each node its own AudioEffect reading these shared rules.
 */
using Garvetix.Ships;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts;
using Halfling;
using Halfling.Audio;
using Halfling.IO;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.Simulation.MediaEffects
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "Audio")]
	internal class AudioEffectRules : MediaEffectRules
	{
		[Serialize] public Sound Sound;
		[Serialize(Optional = true)] public BuffableFloat Volume = 1f;
		[Serialize(Optional = true)] public float Speed = 1.0f;
		[Serialize(Optional = true)] public float SpeedVariation;
		[Serialize(Optional = true)] public Range<float> VolumeOverIntensity = (0f, 1f);
		/// <summary>
		/// A single value, so speed does not change with intensity unless a range is given.
		/// </summary>
		[Serialize(Optional = true)] public Range<float> SpeedOverIntensity = 1f;
		[Serialize(Optional = true)] public Time RampUpTime;
		[Serialize(Optional = true)] public Time RampDownTime;
		[Serialize(Optional = true)] public bool RampAffectsSpeedIntensity;
		/// <summary>
		/// Read by EndContinuous: when set, with no concurrency limit and no immediate end, a loop
		/// is let finish its current pass.
		/// </summary>
		[Serialize(Optional = true)] public bool StopFinishesLoop;
		[Serialize(Optional = true, ReadContentOnly = true)] public readonly EffectFilter Filter = new EffectFilter(EffectFilter.Defaults.All);
		[Serialize(Optional = true, ReadContentOnly = true)] public readonly DynamicVolumeRules DynamicVolume = new DynamicVolumeRules();
		[Serialize(Optional = true, ReadContentOnly = true)] public readonly DynamicFilterRules DynamicFilter = new DynamicFilterRules();
		[Serialize(Optional = true)] public float MaxConcurrentVolume = 1f;
		/// <summary>
		/// Any value above 0 makes EndContinuous stop or ramp down a loop, even when
		/// StopFinishesLoop is set.
		/// </summary>
		[Serialize(Optional = true)] public int MaxConcurrent;
		[Serialize(Optional = true)] public Time? ConcurrencyDuration;
		[Serialize(Optional = true)] public bool AllowStacking = true;
		/// <summary>
		/// Passed as the sight check when volume is computed for one-shots and loops.
		/// </summary>
		[Serialize(Optional = true)] public bool OnlyWhenInSight = true;

		/// <summary>
		/// Runs ReflectiveRead first, since the lookup tables are built from the distance and zoom
		/// values it fills in.
		/// </summary>
		[GenericConstructor]
		private AudioEffectRules(GenericSerialReader reader, ProgressTracker pt)
		{
			reader.ReflectiveRead(this, false, pt);

			DynamicVolume.ComputeLookupTables();
			DynamicFilter.ComputeLookupTables();
		}

		public override MediaEffect CreateEffect(MultiMediaEffectNode node)
		{
			return new AudioEffect(this) { Node = node };
		}
	}
}
