/*
 * Mixes several logical playbacks of one sound onto a single real SoundInstance. Each caller gets
 * a pooled VirtualSoundInstance that carries its own volume and filter factor. When these change,
 * the real instance's volume becomes their sum capped at the maximum concurrent volume, and its
 * filter factor becomes their volume-weighted average. Stopping a virtual instance detaches it and
 * stops the real sound if it was the last one, while the real sound stopping stops every virtual
 * instance. Virtual instances refuse pausing, seeking, and changes to looping, speed or filter.
 */
using System;
using System.Collections.Generic;
using Halfling;
using Halfling.Audio;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Logging;
using Halfling.Pooling;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Simulation.Effects
{
	internal class SharedSoundEffect
	{
		private readonly SoundInstance _actualInstance;
		private readonly float _maxConcurrentVolume;
		private readonly DynamicFilterParams _baseFilter;

		/// <summary>
		/// Subscribers are told when the shared real sound stops, not when a single virtual
		/// instance does.
		/// </summary>
		public event EventHandler<EventArgs> Stopped
		{
			add { _actualInstance.Stopped += value; }
			remove { _actualInstance.Stopped -= value; }
		}

		/// <summary>
		/// The uncapped sum of the virtual volumes; ConcurrentSoundEffectManager compares it to
		/// pick the quietest shared sound.
		/// </summary>
		public float TotalVolume { get; private set; }

		private readonly List<VirtualSoundInstance> _virtualInstances = new List<VirtualSoundInstance>();

		public SharedSoundEffect(Sound sound, AudioGroup audioGroup, float volume, float speed, bool loop, float maxConcurrentVolume, DynamicFilterParams filter, float filterFactor, out SoundInstance virtualInstance)
		{
			_maxConcurrentVolume = maxConcurrentVolume;
			_baseFilter = filter;

			// The real sound starts at the caller's volume, capped at the concurrent maximum.
			_actualInstance = App.Audio.Play(sound, audioGroup, Mathx.Min(volume, _maxConcurrentVolume), speed, loop, filter?.ToFilterParams(filterFactor));

			// The creator gets the first virtual instance through the out parameter.
			virtualInstance = VirtualSoundInstance.Alloc();
			((VirtualSoundInstance)virtualInstance).Init(this, volume, filterFactor);
			_virtualInstances.Add((VirtualSoundInstance)virtualInstance);
			// No filter update is needed here: the real sound already started with this instance's
			// filter factor, which is the weighted average of a single instance.
			UpdateVolume();
		}

		public SoundInstance AddVirtualInstance(float volume, float filterFactor)
		{
			VirtualSoundInstance virtualInstance = VirtualSoundInstance.Alloc();
			virtualInstance.Init(this, volume, filterFactor);

			_virtualInstances.Add(virtualInstance);
			UpdateVolume();
			UpdateFilter();

			return virtualInstance;
		}

		private void UpdateVolume()
		{
			float totalVolume = 0.0f;
			// Example: virtual volumes 0.6 and 0.7 with a cap of 1 give TotalVolume 1.3 and a real
			// volume of 1.
			for (int i = 0; i < _virtualInstances.Count; i++)
			{
				totalVolume += _virtualInstances[i].Volume;
			}

			TotalVolume = totalVolume;
			totalVolume = Mathx.Min(totalVolume, _maxConcurrentVolume);
			try
			{
				_actualInstance.Volume = totalVolume;
			}
			catch
			{
				// The value is logged and the exception rethrown unchanged.
				Logger.Log("Failed setting volume to: " + totalVolume);
				throw;
			}
		}

		private void UpdateFilter()
		{
			if (_baseFilter == null)
				return;

			float value = 0;
			float sum = 0;
			for (int i = 0; i < _virtualInstances.Count; i++)
			{
				VirtualSoundInstance virtualInstance = _virtualInstances[i];
				sum += virtualInstance.Volume;
				// Example: volume 0.2 with factor 1 and volume 0.6 with factor 0 give value 0.2
				// and sum 0.8, so the final factor is 0.25.
				value += virtualInstance.FilterFactor * virtualInstance.Volume;
			}

			// When every instance is silent, the sum is 0 and the factor falls back to 0 instead
			// of dividing by zero.
			float finalFactor = sum > 0.0f ? value / sum : 0.0f;
			try
			{
				_actualInstance.Filter = _baseFilter?.ToFilterParams(finalFactor);
			}
			catch
			{
				Logger.Log("Failed setting filter factor to: " + finalFactor);
				throw;
			}
		}

		private class VirtualSoundInstance : BaseSoundInstance, IHasFilterFactor
		{
			static VirtualSoundInstance()
			{
				// Registers the pool's allocator so that Alloc can create new instances through
				// the private constructor.
				ObjectPool<VirtualSoundInstance>.Allocator = new Allocator<VirtualSoundInstance>(() => new VirtualSoundInstance());
			}
			private SharedSoundEffect _sse;
			private float _volume;
			private float _filterFactor;

			public static VirtualSoundInstance Alloc()
			{
				return ObjectPool<VirtualSoundInstance>.Alloc();
			}
			private VirtualSoundInstance() { }

			public void Init(SharedSoundEffect sse, float volume, float filterFactor)
			{
				if (float.IsNaN(volume))
					throw new ArgumentOutOfRangeException(nameof(volume), "Is NaN.");

				_sse = sse;
				_volume = volume;
				_filterFactor = filterFactor;

				// Subscribing here makes this instance stop when the real sound stops.
				_sse._actualInstance.Stopped += OnActualInstanceStopped;
			}

			/// <summary>
			/// Detaches from the owner and clears _sse before calling Stop, so StopImpl finds
			/// nothing left to detach.
			/// </summary>
			private void OnActualInstanceStopped(object sender, EventArgs e)
			{
				_sse._actualInstance.Stopped -= OnActualInstanceStopped;

				_sse._virtualInstances.Remove(this);

				_sse = null;
				Stop();
			}

			public override Sound Sound => _sse._actualInstance.Sound;
			public override AudioGroup AudioGroup => _sse._actualInstance.AudioGroup;
			/// <summary>
			/// An instance counts as stopped once it is detached from its shared sound.
			/// </summary>
			public override bool IsStopped => _sse == null;

			public override bool Paused { get => false; set => throw new InvalidOperationException("Cannot pause a shared sound effect."); }
			public override bool Loop { get => _sse._actualInstance.Loop; set => throw new InvalidOperationException("Cannot modify the looping of a shared sound effect."); }

			public override float Volume
			{
				get => _volume;
				set
				{
					// NaN fails both range comparisons, so it needs its own check.
					if (value < 0 || value > 1)
						throw new ArgumentOutOfRangeException(nameof(value));
					if (float.IsNaN(value))
						throw new ArgumentOutOfRangeException(nameof(value), "Is NaN.");

					// Only a real change triggers recomputing the shared volume.
					if (!value.Equals(_volume))
					{
						_volume = value;
						_sse.UpdateVolume();
					}
				}
			}
			/// <summary>
			/// Setting the current speed is allowed; any other value throws.
			/// </summary>
			public override float Speed { get => _sse._actualInstance.Speed; set { if (!value.Equals(Speed)) throw new InvalidOperationException("Cannot change the speed of a shared sound effect."); } }
			public override Time Position { get => _sse._actualInstance.Position; set => throw new InvalidOperationException("Cannot change the position of a shared sound effect."); }
			public override FilterParams? Filter { get => _sse._actualInstance.Filter; set { if (!value.Equals(Filter)) throw new InvalidOperationException("Cannot change the filter of a shared sound effect."); } }

			public float FilterFactor
			{
				get => _filterFactor;
				set
				{
					if (value < 0 || value > 1)
						throw new ArgumentOutOfRangeException(nameof(value));
					if (float.IsNaN(value))
						throw new ArgumentOutOfRangeException(nameof(value), "Is NaN.");

					if (!value.Equals(_filterFactor))
					{
						_filterFactor = value;
						_sse.UpdateFilter();
					}
				}
			}

			/// <summary>
			/// The last instance to stop also stops the real sound; otherwise the remaining
			/// instances' volume and filter are recomputed without this one.
			/// </summary>
			protected override void StopImpl()
			{
				if (_sse != null)
				{
					_sse._actualInstance.Stopped -= OnActualInstanceStopped;
					_sse._virtualInstances.Remove(this);

					if (_sse._virtualInstances.Count == 0)
					{
						_sse._actualInstance.Stop();
					}
					else
					{
						_sse.UpdateVolume();
						_sse.UpdateFilter();
					}

					_sse = null;
				}
			}

			protected override void ReleaseToManagerImpl()
			{
				// The instance goes back to the pool for reuse, and Init sets all its fields again
				// on the next use.
				ObjectPool<VirtualSoundInstance>.Recycle(this);
			}
		}

		public interface IHasFilterFactor
		{
			float FilterFactor { get; set; }
		}
	}
}
