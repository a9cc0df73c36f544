/*
 * Streams a long sound into a pooled XAudio2 source voice by queuing short segments read from the
 * sound's shared stream. UpdateBuffers tops up the queue until about BufferTime of audio, scaled
 * by the playback speed, is ahead of the play cursor. Each submitted segment's DataStream is held
 * in a FIFO and returned to the manager once the voice has consumed it. Position is tracked
 * through two counters kept against the voice's SamplesPlayed: the samples submitted so far and a
 * seek offset. A seek flushes the queue and resets both counters, so the next refill reads from
 * the new position. UpdateState fires position callbacks and stops the instance at the end of the
 * sound.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Halfling.Timing;
using SharpDX;
using SharpDX.Multimedia;
using SharpDX.XAudio2;

namespace Halfling.Audio.XA2
{
	internal class XA2StreamingSoundInstance : XA2BaseSoundInstance
	{
		/// <summary>
		/// Upper limit on the number of buffers queued on the voice. UpdateBuffers does nothing
		/// more once this many are pending.
		/// </summary>
		private const int MAX_QUEUED_BUFFERS = 64;

		private readonly XA2AudioManager _aud;
		private readonly AudioBuffer _buf = new AudioBuffer();
		/// <summary>
		/// DataStreams in the order they were submitted. Its head is always the oldest buffer,
		/// which is the one the voice finishes first.
		/// </summary>
		private readonly Queue<DataStream> _submittedDataQueue = new Queue<DataStream>();

		private XA2StreamingSound _sound;
		private XA2AudioGroup _audioGroup;
		private SourceVoice _sourceVoice;
		/// <summary>
		/// Running SamplesPlayed value at which the queued data ends. Subtracting the current
		/// SamplesPlayed gives the number of frames still ahead of the cursor.
		/// </summary>
		private long _totalSubmittedSamples;
		private long _subtractSamplesPlayed;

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
					// Only the flag changes here. The next UpdateBuffers reads it when deciding
					// whether to cap the read-ahead and wrap.
					_loop = value;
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
						lock (_sourceVoice)
						{
							_sourceVoice.Stop();
							var s = Mathx.Min((long)(value * _sound.Format.SampleRate), _sound.TotalSamples - 1);

							_sourceVoice.FlushSourceBuffers();
							// Setting _totalSubmittedSamples to the current SamplesPlayed makes
							// the queued amount zero. The offset makes the position read s. The
							// DataStreams of the flushed buffers stay in the FIFO until
							// UpdateBuffers sees that the queued count has dropped.
							var totalSubmitted = _sourceVoice.State.SamplesPlayed;
							_subtractSamplesPlayed = totalSubmitted - s;
							_totalSubmittedSamples = totalSubmitted;

							UpdateVoicePlaying();

							_prevPosition = value;
						}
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

		public XA2StreamingSoundInstance(XA2AudioManager aud)
		{
			_aud = aud;
		}

		public void InitAndPlay(XA2StreamingSound sound, float volume, float speed, bool loop, XA2AudioGroup audioGroup,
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
			_sourceVoice.SetFilterParameters(_filter.ToXAudio2(_sound.Format.SampleRate));
			_totalSubmittedSamples = 0;
			_subtractSamplesPlayed = 0;
		}

		private void ReleaseSourceVoice()
		{
			// The voice lock is held so that a refill running in UpdateBuffers cannot submit to
			// this voice while it is released.
			lock (_sourceVoice)
			{
				_sourceVoice.Stop();
				_subtractSamplesPlayed = _sound.TotalSamples - GetSamplePosition();
				_sourceVoice.FlushSourceBuffers();
				_sourceVoice.SetOutputVoices(new VoiceSendDescriptor[0]);
				_aud.ReleaseSourceVoice(_sourceVoice, _sound.Format);
				_sourceVoice = null;
			}
		}

		protected override void StopImpl()
		{
			ReleaseSourceVoice();
			// The voice is released first, so no queued buffer still points into these streams
			// when they go back to the pool.
			lock (_submittedDataQueue)
			{
				while (_submittedDataQueue.Count > 0)
				{
					_aud.ReleaseDataStream(_submittedDataQueue.Dequeue());
				}
				_submittedDataQueue.Clear();
			}
			_audioGroup.RemoveInstance(this);
		}

		protected override void ReleaseToManagerImpl()
		{
			_sound = null;
			_audioGroup = null;
			_aud.ReleaseStreamingSoundInstance(this);
		}

		private long GetSamplePosition()
		{
			if (_sourceVoice != null)
			{
				var state = _sourceVoice.State;
				var samplesPlayed = state.SamplesPlayed;
				var pos = (samplesPlayed - _subtractSamplesPlayed) % _sound.TotalSamples;

				// Handle case where the sample was not looping and the sample is done playing, so
				// the position is equal to the total number of samples
				if ((pos == 0) && (!Loop) && (samplesPlayed != _subtractSamplesPlayed))
				{
					return _sound.TotalSamples;
				}

				return pos;
			}
			return _sound.TotalSamples - _subtractSamplesPlayed;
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
			var volume = Mathx.Min(Volume, 16777216.0f);
			_sourceVoice.SetVolume(volume);
		}

		internal override void UpdateVoiceSpeed(bool updatePlaying)
		{
			var overallSpeed = Speed * _audioGroup.TotalSpeed;
			if (overallSpeed >= 0.0009765625f)
			{
				_sourceVoice.SetFrequencyRatio(Mathx.Min(overallSpeed, 1024.0f));
			}
			if (updatePlaying)
			{
				UpdateVoicePlaying();
			}
		}

		internal override void UpdateBuffers()
		{
			SourceVoice srcVoice;
			XA2StreamingSound srcSound;
			lock (_lockObj)
			{
				srcVoice = _sourceVoice;
				if (srcVoice == null)
				{
					return;
				}
				srcSound = _sound;
				// The voice lock is taken before _lockObj is released. This stops a seek or a
				// stop, which take the same voice lock inside _lockObj, from changing the counters
				// or releasing the voice during the refill.
				Monitor.Enter(srcVoice);
			}
			try
			{

				var state = srcVoice.State;
				var numBuffersQueued = state.BuffersQueued;
				if (numBuffersQueued >= MAX_QUEUED_BUFFERS)
				{
					return;
				}

				float freqRatio;
				srcVoice.GetFrequencyRatio(out freqRatio);

				var subtractSamplesPlayed = _subtractSamplesPlayed;
				var loop = Loop;
				var totalSubmittedSamples = _totalSubmittedSamples;

				// Free up unused data 
				lock (_submittedDataQueue)
				{
					// Any queued stream beyond the number of buffers still pending has already
					// been played, and the FIFO order means those streams sit at the head.
					while (_submittedDataQueue.Count > numBuffersQueued)
					{
						_aud.ReleaseDataStream(_submittedDataQueue.Dequeue());
					}
				}

				var samplesPlayed = state.SamplesPlayed;
				var samplePosition = (samplesPlayed - subtractSamplesPlayed) % srcSound.TotalSamples;

				// The read-ahead target is BufferTime seconds, multiplied by the speed when that
				// is above 1. For example, 0.5 s at ratio 2 and 44100 Hz gives 44100 frames,
				// rounded up to a multiple of BlockAlign.
				var overallSpeed = Mathx.Max(freqRatio, 1.0f);
				int bufferSize = Mathx.MultipleCeiling((int)(_sound.BufferTime * overallSpeed * srcSound.Format.SampleRate),
					srcSound.Format.BlockAlign);
				if (!loop)
				{
					// Without looping, the target never reaches past the end of the sound.
					bufferSize = (int)Mathx.Min(bufferSize, srcSound.TotalSamples - samplePosition);
				}
				// Only the gap between the target and the amount already queued is read. For
				// example, a target of 44100 with 30000 frames queued reads 14100 more.
				int numQueuedSamples = (int)(totalSubmittedSamples - samplesPlayed);
				int sizeToQueue = bufferSize - numQueuedSamples;
				while ((sizeToQueue > 0) && (numBuffersQueued < MAX_QUEUED_BUFFERS))
				{
					int segmentSize = Mathx.MultipleCeiling(
						(int)(_sound.SegmentTime * srcSound.Format.SampleRate),
						srcSound.Format.BlockAlign);
					var dataStream = _aud.AllocDataStream(segmentSize * srcSound.Format.BlockAlign);
					// New data starts right after the queued data, wrapped modulo TotalSamples. A
					// looping sound therefore continues from frame 0 after a short read at the end
					// of the stream.
					long segmentStart = (samplePosition + numQueuedSamples) % srcSound.TotalSamples;
					int samplesRead = srcSound.ReadSamples(dataStream, segmentStart, segmentSize);
					_buf.Flags = 0;
					_buf.AudioDataPointer = dataStream.DataPointer;
					_buf.AudioBytes = samplesRead * srcSound.Format.BlockAlign;
					srcVoice.SubmitSourceBuffer(_buf, null);
					++numBuffersQueued;

					numQueuedSamples += samplesRead;
					sizeToQueue -= samplesRead;

					lock (_submittedDataQueue)
					{
						_submittedDataQueue.Enqueue(dataStream);
						_totalSubmittedSamples += samplesRead;
					}
				}
			}
			finally
			{
				Monitor.Exit(srcVoice);
			}
		}

		internal override void UpdateState(Time dt)
		{
			lock (_lockObj)
			{
				if (_sourceVoice != null)
				{
					// A non-looping sound ends once nothing is queued, something has been
					// submitted since the last seek, and the position has reached TotalSamples.
					// The callbacks then get a range up to Time.MaxValue before the stop.
					if (_aud._criticalError || (_sourceVoice.State.BuffersQueued == 0 &&
						(_totalSubmittedSamples - _subtractSamplesPlayed > 0) && !Loop && (GetSamplePosition() == _sound.TotalSamples)))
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
