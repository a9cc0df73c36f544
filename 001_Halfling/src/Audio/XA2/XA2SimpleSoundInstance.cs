/*
 * Plays a sound whose samples are all in memory through one pooled XAudio2 source voice. The whole
 * clip is submitted as one buffer, and seeking, looping and stopping are done by flushing and
 * resubmitting that buffer. InitAndPlay must run first: it takes a voice from the manager and sets
 * volume, speed and playing state. Each setter holds _lockObj and touches the voice only while it
 * is non-null. UpdateState turns the voice's SamplesPlayed counter into a position, fires position
 * callbacks and stops the instance once the buffer has drained. StopImpl returns the voice to the
 * manager and removes the instance from its group.
 */
using System;
using Halfling.Timing;
using SharpDX;
using SharpDX.Multimedia;
using SharpDX.XAudio2;

namespace Halfling.Audio.XA2
{
	internal class XA2SimpleSoundInstance : XA2BaseSoundInstance
	{
		private readonly XA2AudioManager _aud;
		private readonly AudioBuffer _buf = new AudioBuffer();

		private XA2SimpleSound _sound;
		private SourceVoice _sourceVoice;
		private XA2AudioGroup _audioGroup;
		/// <summary>
		/// Offset taken from the voice's SamplesPlayed counter, so that SamplesPlayed minus this
		/// value gives the playback position. After the voice is released it instead holds
		/// TotalSamples minus the last position.
		/// </summary>
		private long _subtractSamplesPlayed;

		/// <summary>
		/// Start of the next position-callback range. Time.MinValue makes the first update's range
		/// cover everything before the current position.
		/// </summary>
		private Time _prevPosition = Time.MinValue;

		private bool _paused;
		private bool _loop;
		private float _volume;
		private float _speed;
		private FilterParams? _filter;

		public override Sound Sound
		{
			get { return _sound; }
		}

		public override AudioGroup AudioGroup
		{
			get { return _audioGroup; }
		}

		public override bool IsStopped
		{
			get { return _sourceVoice == null; }
		}

		public override bool Paused
		{
			get
			{
				return _paused;
			}

			set
			{
				lock (_lockObj)
				{
					if (value != _paused)
					{
						_paused = value;
						if (_sourceVoice != null)
						{
							UpdateVoicePlaying();
						}
					}
				}
			}
		}

		public override bool Loop
		{
			get
			{
				return _loop;
			}

			set
			{
				lock (_lockObj)
				{
					if (value != _loop)
					{
						_loop = value;
						if (_sourceVoice != null)
						{
							// Pending buffers are flushed first so that only the resubmitted
							// buffer remains. 255 is XAudio2's infinite loop count, and ExitLoop
							// lets the current pass finish and then end.
							_sourceVoice.FlushSourceBuffers();
							if (value)
							{
								var data = _sound.Data;
								_buf.AudioDataPointer = data.Pointer;
								_buf.AudioBytes = data.Size;
								_buf.LoopCount = 255;
								_buf.PlayBegin = 0;
								_sourceVoice.SubmitSourceBuffer(_buf, null);
							}
							else
							{
								_sourceVoice.ExitLoop();
							}
						}
					}
				}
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
				if (value < 0.0f)
				{
					throw new ArgumentOutOfRangeException("value", "Volume must not be less than zero.");
				}
				lock (_lockObj)
				{
					if (!value.Equals(_volume))
					{
						_volume = value;
						if (_sourceVoice != null)
						{
							UpdateVoiceVolume();
						}
					}
				}
			}
		}

		public override float Speed
		{
			get
			{
				return _speed;
			}

			set
			{
				if (value < 0.0f)
				{
					throw new ArgumentOutOfRangeException("value", "Speed must not be less than zero.");
				}
				lock (_lockObj)
				{
					if (!value.Equals(_speed))
					{
						_speed = value;
						if (_sourceVoice != null)
						{
							UpdateVoiceSpeed(true);
						}
					}
				}
			}
		}

		public override Time Position
		{
			get
			{
				lock (_lockObj)
				{
					// Sample index divided by sample rate gives seconds. For example, sample 22050
					// at 44100 Hz is 0.5 seconds.
					return GetSamplePosition() / (float)_sound.Format.SampleRate;
				}
			}

			set
			{
				if (value < Time.Zero)
				{
					throw new ArgumentOutOfRangeException("value", "Position must not be less than zero.");
				}
				lock (_lockObj)
				{
					if (_sourceVoice != null)
					{
						_sourceVoice.Stop();
						// The seek is clamped so PlayBegin stays inside the clip. For example, 12
						// s at 44100 Hz on a 441000-sample clip asks for 529200 and is clamped to
						// 440999.
						var s = Mathx.Min((int)(value * _sound.Format.SampleRate), _sound.TotalSamples - 1);

						_sourceVoice.FlushSourceBuffers();

						var data = _sound.Data;
						_buf.AudioDataPointer = data.Pointer;
						_buf.AudioBytes = data.Size;
						_buf.LoopCount = Loop ? 255 : 0;
						_buf.PlayBegin = s;

						// SamplesPlayed keeps counting across the flush, so the offset is rebased
						// here. If the voice had played 1000 samples and s is 200, the offset
						// becomes 800 and the position reads 200.
						_subtractSamplesPlayed = _sourceVoice.State.SamplesPlayed - s;
						_sourceVoice.SubmitSourceBuffer(_buf, null);
						UpdateVoicePlaying();

						_prevPosition = value;
					}
				}
			}
		}

		public override FilterParams? Filter
		{
			get
			{
				return _filter;
			}
		  set
		  {
		    if (value != _filter)
		    {
		      _filter = value;
		      if (_sourceVoice != null)
		      {
		        FilterParameters filter = value.ToXAudio2(_sourceVoice.VoiceDetails.InputSampleRate);
		        _sourceVoice.SetFilterParameters(filter);
		      }
		    }
		  }
		}

		public XA2SimpleSoundInstance(XA2AudioManager aud)
		{
			_aud = aud;
		}

		public void InitAndPlay(XA2SimpleSound sound, float volume, float speed, bool loop, XA2AudioGroup audioGroup,
			FilterParams? filter)
		{
			lock (_lockObj)
			{
				_sound = sound;
				_paused = false;
				_loop = loop;
				_volume = volume;
				_speed = speed;
				_audioGroup = audioGroup;
				_filter = filter;

				AcquireSourceVoice();

				var data = sound.Data;
				_buf.AudioDataPointer = data.Pointer;
				_buf.AudioBytes = data.Size;
				_buf.LoopCount = (loop ? 255 : 0);
				_buf.PlayBegin = 0;
				_sourceVoice.SubmitSourceBuffer(_buf, null);
				UpdateVoiceVolume();
				UpdateVoiceSpeed(false);
				UpdateVoicePlaying();
			}

			audioGroup.AddInstance(this);
		}

		private void AcquireSourceVoice()
		{
			_sourceVoice = _aud.AllocSourceVoice(_sound.Format);
			_sourceVoice.SetOutputVoices(_audioGroup.VoiceSendDescriptors);
			// The voice may be reused from a pool, so its current SamplesPlayed count becomes the
			// zero point.
			_subtractSamplesPlayed = _sourceVoice.State.SamplesPlayed;
      _sourceVoice.SetFilterParameters(_filter.ToXAudio2(_sound.Format.SampleRate));
    }

		private void ReleaseSourceVoice()
		{
			_sourceVoice.Stop();
			// This must run before _sourceVoice is nulled, because GetSamplePosition still reads
			// the voice here. Afterwards the null branch returns TotalSamples minus this value,
			// which is the position at the time of stopping.
			_subtractSamplesPlayed = _sound.TotalSamples - GetSamplePosition();
			_sourceVoice.FlushSourceBuffers();
			_sourceVoice.SetOutputVoices(new VoiceSendDescriptor[0]);
			_aud.ReleaseSourceVoice(_sourceVoice, _sound.Format);
			_sourceVoice = null;
		}

		protected override void StopImpl()
		{
			ReleaseSourceVoice();
			_audioGroup.RemoveInstance(this);
		}

		protected override void ReleaseToManagerImpl()
		{
			_sound = null;
			_audioGroup = null;
			_aud.ReleaseSimpleSoundInstance(this);
		}

		private int GetSamplePosition()
		{
			if (_sourceVoice != null)
			{
				// The modulo wraps positions from looping passes back into the clip. For example,
				// 50000 samples played on a 44100-sample clip gives 5900.
				return (int)((_sourceVoice.State.SamplesPlayed - _subtractSamplesPlayed) % _sound.TotalSamples);
			}
			return (int)(_sound.TotalSamples - _subtractSamplesPlayed);
		}

		private void UpdateVoicePlaying()
		{
			var overallSpeed = Speed * _audioGroup.TotalSpeed;
			if (!Paused && overallSpeed > 0.0f)
			{
				_sourceVoice.Start();
			}
			else
			{
				_sourceVoice.Stop();
			}
		}

		private void UpdateVoiceVolume()
		{
			// Volume is capped at 16777216 before it is passed to the voice.
			var volume = Mathx.Min(Volume, 16777216.0f);
			_sourceVoice.SetVolume(volume);
		}

		internal override void UpdateVoiceSpeed(bool updatePlaying)
		{
			var overallSpeed = Speed * _audioGroup.TotalSpeed;
			// The group speed multiplies the instance speed. Products below 1/1024 leave the ratio
			// unchanged, and the ratio is capped at 1024. A product of zero is handled by
			// UpdateVoicePlaying stopping the voice.
			if (overallSpeed >= 0.0009765625f)
			{
				_sourceVoice.SetFrequencyRatio(Mathx.Min(overallSpeed, 1024.0f));
			}
			if (updatePlaying)
			{
				UpdateVoicePlaying();
			}
		}

		internal override void UpdateState(Time dt)
		{
			lock (_lockObj)
			{
				if (_sourceVoice != null)
				{
					// A non-looping buffer leaves BuffersQueued at zero once it finishes. The
					// callbacks then get an open-ended range up to Time.MaxValue, so every
					// remaining marker fires before the stop.
					if (_aud._criticalError || _sourceVoice.State.BuffersQueued == 0)
					{
						InvokePositionCallbacks(_prevPosition, Time.MaxValue);

						Stop();
						return;
					}

					var curPos = Position;
					InvokePositionCallbacks(_prevPosition, curPos);
					_prevPosition = curPos;
				}
			}
		}
	}
}
