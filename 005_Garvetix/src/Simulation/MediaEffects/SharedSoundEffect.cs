/*
 * Lets many requests play the same sound through one real SoundInstance. Each request gets a
 * pooled virtual instance with its own volume and filter factor. The real instance plays at the
 * sum of the virtual volumes, capped at a maximum, with the base filter applied at the smallest
 * virtual factor. Stopping the last virtual instance stops the real one, and the real one stopping
 * stops every virtual instance through its Stopped event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Halfling;
using static Halfling.App;
using Halfling.Audio;
using Halfling.Geometry;
using Halfling.Logging;
using Halfling.Pooling;
using Halfling.Timing;

namespace Garvetix.Simulation.MediaEffects
{
	internal class SharedSoundEffect
	{
		/// <summary>
		/// Lets a holder of a SoundInstance returned here set its filter factor by casting to this
		/// interface.
		/// </summary>
		public interface IHasFilterFactor
		{
			float FilterFactor { get; set; }
		}

		private class VirtualSoundInstance : BaseSoundInstance, IHasFilterFactor
		{
			/// <summary>
			/// Null once stopped; IsStopped reads this, and StopImpl clears it.
			/// </summary>
			private SharedSoundEffect _sse;

			private float _volume;

			private float _filterFactor;

			public override Sound Sound => _sse._actualInstance.Sound;

			public override AudioGroup AudioGroup => _sse._actualInstance.AudioGroup;

			public override bool IsStopped => _sse == null;

			public override bool Paused
			{
				get
				{
					return false;
				}
				set
				{
					throw new InvalidOperationException("Cannot pause a shared sound effect.");
				}
			}

			public override bool Loop
			{
				get
				{
					return _sse._actualInstance.Loop;
				}
				set
				{
					throw new InvalidOperationException("Cannot modify the looping of a shared sound effect.");
				}
			}

			public override float Volume
			{
				get
				{
					return _volume;
				}
				set
				{
					if (value < 0f || value > 1f)
					{
						throw new ArgumentOutOfRangeException("value");
					}
					// This separate check is needed because NaN fails both comparisons above and
					// would pass the range check.
					if (float.IsNaN(value))
					{
						throw new ArgumentOutOfRangeException("value", "Is NaN.");
					}
					// Skipping equal values avoids recomputing the shared volume.
					if (!value.Equals(_volume))
					{
						_volume = value;
						_sse.UpdateVolume();
					}
				}
			}

			public override float Speed
			{
				get
				{
					return _sse._actualInstance.Speed;
				}
				set
				{
					// Assigning the current speed is allowed as a no-op; any other value throws.
					// The Filter setter below follows the same rule.
					if (!value.Equals(this.Speed))
					{
						throw new InvalidOperationException("Cannot change the speed of a shared sound effect.");
					}
				}
			}

			public override Time Position
			{
				get
				{
					return _sse._actualInstance.Position;
				}
				set
				{
					throw new InvalidOperationException("Cannot change the position of a shared sound effect.");
				}
			}

			public override FilterParams? Filter
			{
				get
				{
					return _sse._actualInstance.Filter;
				}
				set
				{
					if (!value.Equals(this.Filter))
					{
						throw new InvalidOperationException("Cannot change the filter of a shared sound effect.");
					}
				}
			}

			public float FilterFactor
			{
				get
				{
					return _filterFactor;
				}
				set
				{
					if (value < 0f || value > 1f)
					{
						throw new ArgumentOutOfRangeException("value");
					}
					if (float.IsNaN(value))
					{
						throw new ArgumentOutOfRangeException("value", "Is NaN.");
					}
					if (!value.Equals(_filterFactor))
					{
						_filterFactor = value;
						_sse.UpdateFilter();
					}
				}
			}

			static VirtualSoundInstance()
			{
				// The pool builds instances through the private constructor, so outside this class
				// they are obtained only through Alloc.
				ObjectPool<VirtualSoundInstance>.Allocator = new Allocator<VirtualSoundInstance>(() => new VirtualSoundInstance());
			}

			public static VirtualSoundInstance Alloc()
			{
				return ObjectPool<VirtualSoundInstance>.Alloc();
			}

			private VirtualSoundInstance()
			{
			}

			public void Init(SharedSoundEffect sse, float volume, float filterFactor)
			{
				if (sse == null)
				{
					throw new ArgumentNullException("sse");
				}
				if (float.IsNaN(volume))
				{
					throw new ArgumentOutOfRangeException("volume", "Is NaN.");
				}
				this._sse = sse;
				this._volume = volume;
				this._filterFactor = filterFactor;
				// Ties this virtual instance to the real one: when the real sound stops,
				// OnActualInstanceStopped stops this instance too.
				this._sse._actualInstance.Stopped += new EventHandler<EventArgs>(OnActualInstanceStopped);
			}

			protected override void StopImpl()
			{
				if (this._sse != null)
				{
					// Detaching before removal means a later stop of the real sound no longer
					// reaches this instance.
					this._sse._actualInstance.Stopped -= new EventHandler<EventArgs>(OnActualInstanceStopped);
					this._sse._virtualInstances.Remove(this);
					// When the last virtual instance leaves, the real sound is stopped. Otherwise
					// volume and filter are recomputed without this one's share, unless the real
					// sound has already stopped.
					if (this._sse._virtualInstances.Count == 0)
					{
						this._sse._actualInstance.Stop();
					}
					else if (!this._sse._actualInstance.IsStopped)
					{
						this._sse.UpdateVolume();
						this._sse.UpdateFilter();
					}
					// Clearing the reference marks this instance stopped and makes a second stop
					// do nothing here.
					this._sse = null;
				}
			}

			protected override void ReleaseToManagerImpl()
			{
				ObjectPool<VirtualSoundInstance>.Recycle(this);
			}

			private void OnActualInstanceStopped(object sender, EventArgs e)
			{
				Stop();
			}
		}

		private readonly SoundInstance _actualInstance;

		private readonly float _maxConcurrentVolume;

		private readonly DynamicFilterParams _baseFilter;

		private readonly List<VirtualSoundInstance> _virtualInstances = new List<VirtualSoundInstance>();

		/// <summary>
		/// Sum of the virtual volumes before the cap. For example, instances at 0.6 and 0.7 with a
		/// cap of 1 give 1.3 here while the real sound plays at 1.
		/// </summary>
		public float TotalVolume { get; private set; }

		public event EventHandler<EventArgs> Stopped
		{
			add
			{
				_actualInstance.Stopped += value;
			}
			remove
			{
				_actualInstance.Stopped -= value;
			}
		}

		public SharedSoundEffect(Sound sound, AudioGroup audioGroup, float volume, float speed, bool loop, float maxConcurrentVolume, DynamicFilterParams filter, float filterFactor, out SoundInstance virtualInstance)
		{
			this._maxConcurrentVolume = maxConcurrentVolume;
			this._baseFilter = filter;
			// The real sound starts at the first request's volume, capped, with its filter built
			// from that request's factor.
			this._actualInstance = App.Audio.Play(sound, audioGroup, Mathx.Min(volume, this._maxConcurrentVolume), speed, loop, filter?.ToFilterParams(filterFactor));
			virtualInstance = VirtualSoundInstance.Alloc();
			((VirtualSoundInstance)virtualInstance).Init(this, volume, filterFactor);
			this._virtualInstances.Add((VirtualSoundInstance)virtualInstance);
			UpdateVolume();
		}

		public SoundInstance AddVirtualInstance(float volume, float filterFactor)
		{
			VirtualSoundInstance virtualSoundInstance = VirtualSoundInstance.Alloc();
			virtualSoundInstance.Init(this, volume, filterFactor);
			this._virtualInstances.Add(virtualSoundInstance);
			UpdateVolume();
			UpdateFilter();
			return virtualSoundInstance;
		}

		private void UpdateVolume()
		{
			float volume = 0f;
			for (int i = 0; i < this._virtualInstances.Count; i++)
			{
				volume += this._virtualInstances[i].Volume;
			}
			this.TotalVolume = volume;
			volume = Mathx.Min(volume, this._maxConcurrentVolume);
			// Failures are logged with the attempted value and then rethrown.
			try
			{
				this._actualInstance.Volume = volume;
			}
			catch
			{
				Logger.Log("Failed setting volume to: " + volume);
				throw;
			}
		}

		private void UpdateFilter()
		{
			if (_baseFilter == null)
			{
				return;
			}
			float filterFactor = 1f;
			for (int i = 0; i < this._virtualInstances.Count; i++)
			{
				VirtualSoundInstance virtualSoundInstance = this._virtualInstances[i];
				// The smallest factor wins, starting from 1: factors of 0.8 and 0.3 give 0.3, and
				// an empty list gives 1.
				filterFactor = Mathx.Min(filterFactor, virtualSoundInstance.FilterFactor);
			}
			try
			{
				this._actualInstance.Filter = _baseFilter?.ToFilterParams(filterFactor);
			}
			catch
			{
				Logger.Log("Failed setting filter factor to: " + filterFactor);
				throw;
			}
		}
	}
}
