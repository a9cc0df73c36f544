/*
 * Wraps a sound stream that is read in pieces while it plays. Every playing instance reads from
 * the same stream, so each access to it is serialized by locking the stream. The wave format is
 * taken once from the stream. The buffer and segment lengths come from the given config, or from
 * the default config when none is given. The instances use these lengths to decide how far ahead
 * to read.
 */
using System;
using Halfling.IO;
using Halfling.Pooling;
using Halfling.Timing;
using SharpDX;
using SharpDX.IO;
using SharpDX.Multimedia;

namespace Halfling.Audio.XA2
{
	internal class XA2StreamingSound : XA2BaseSound
	{
		private readonly SoundStream _stream;
		private readonly bool _ownsStream;

		public override Time Duration
		{
			get { return _stream.Duration; }
		}

		internal WaveFormat Format { get; }
		/// <summary>
		/// BlockAlign is the byte size of one sample frame across all channels, so the stream's
		/// byte length divided by it gives the frame count.
		/// </summary>
		internal long TotalSamples => _stream.Length / Format.BlockAlign;
		internal float BufferTime { get; }
		internal float SegmentTime { get; }

		public XA2StreamingSound(SoundStream stream, CreationParameters createParams, StreamingSoundConfig streamingConfig,
			bool ownsStream) : base(createParams)
		{
			_stream = stream;
			_ownsStream = ownsStream;
			Format = stream.GetWaveFormat();

			var cfg = streamingConfig ?? StreamingSoundConfig.Default;
			BufferTime = (float)cfg.BufferTime;
			SegmentTime = (float)cfg.SegmentTime;
		}

		~XA2StreamingSound()
		{
			Dispose(false);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				GC.SuppressFinalize(this);
				if (_ownsStream)
				{
					// Taking the stream lock means the stream is not disposed in the middle of a
					// ReadSamples call from another instance.
					lock (_stream)
					{
						_stream.Dispose();
					}
				}
			}
			base.Dispose(disposing);
		}

		internal override XA2BaseSoundInstance Play(XA2AudioManager aud, float volume, float speed, bool loop,
			XA2AudioGroup audioGroup, FilterParams? filter)
		{
			var inst = aud.AllocStreamingSoundInstance();
			inst.InitAndPlay(this, volume, speed, loop, audioGroup, filter);
			return inst;
		}

		/// <summary>
		/// Copies up to sampleCount frames starting at sampleStart into toStream and returns the
		/// number of frames copied. The count is cut off at the end of the stream. For example,
		/// with 1000 frames in total, a start of 900 and a count of 300 return 100. The data passes
		/// through a pooled scratch array of at least 102400 bytes.
		/// </summary>
		internal int ReadSamples(DataStream toStream, long sampleStart, int sampleCount)
		{
			if (sampleStart < 0)
			{
				throw new ArgumentOutOfRangeException("sampleStart", "sampleStart is negative.");
			}
			if (sampleStart > TotalSamples)
			{
				throw new ArgumentOutOfRangeException("sampleStart", "sampleStart is greater than TotalSample");
			}
      
      using var tempBuffer = TempArray<byte>.AllocMin(102400, out var buffer);
      {
        sampleCount = (int)Mathx.Min(sampleCount, TotalSamples - sampleStart);
        int bytesPerSample = Format.BlockAlign;
        lock (_stream)
        {
          // The seek and the reads are done together under the lock, so another instance cannot
          // move the shared position in between.
          _stream.Position = sampleStart * bytesPerSample;
          int count = sampleCount * bytesPerSample;
          while (count > 0)
          {
            int numBytesRead = _stream.Read(buffer, 0, Mathx.Min(buffer.Length, count));
            toStream.Write(buffer, 0, numBytesRead);
            count -= numBytesRead;
          }
        }
        return sampleCount;
      }
    }
	}
}
