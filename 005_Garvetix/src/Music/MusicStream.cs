/*
 * Exposes a music track tree as an endless PCM float sound stream. Read converts the byte buffer
 * to floats and fills it from the root track, resetting the root track whenever it runs out, so
 * the music loops. Read and Reload both lock on the current root track object, which keeps a read
 * and a track swap from overlapping on that track.
 */
using System;
using Halfling.Audio;
using Halfling.Gui.Quick;
using System.Runtime.InteropServices;

namespace Garvetix.Music
{
	public sealed class MusicStream : SoundStream
	{
		MusicTrack _rootTrack;
		long _position;


		/// <summary>
		/// The stream never ends, so it reports a length near the maximum instead of a real one.
		/// </summary>
		public override long Length => long.MaxValue & ~3; // Round down to a multiple of 4 so fmod can chew on it.
		public override long Position
		{
			get => _position;
			// Setting the position has no effect, so seeking does nothing; Position only counts
			// the bytes that Read has returned.
			set { }
		}
		public override int ChannelCount => _rootTrack.ChannelCount;
		public override int Frequency => _rootTrack.Frequency;
		public override int BytesPerSample => sizeof(float);
		public override SoundStreamEncoding Encoding => SoundStreamEncoding.PCMFloat;


		public MusicParameters Parameters { get; }


		public MusicStream(MusicTrackRules rootTrack, MusicParameters parameters, int channelCount, int frequency)
		{
			if(rootTrack == null) throw new ArgumentNullException(nameof(rootTrack));
			if(parameters is null) throw new ArgumentNullException(nameof(parameters));

			Parameters = parameters;
			_rootTrack = rootTrack.CreateMusicTrack(parameters, channelCount, frequency);
		}


		public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));
		public override int Read(Span<byte> buffer)
		{
			lock(_rootTrack)
			{
				var buf = MemoryMarshal.Cast<byte, float>(buffer);
				// The float buffer is cleared first, so any samples a track leaves unwritten play
				// as silence.
				buf.Clear();

				int totalSamples = 0;
				while(!buf.IsEmpty)
				{
					int samples = _rootTrack.ReadSamples(buf, Parameters, out _ /*variationChanged */);
					totalSamples += samples;

					buf = buf.Slice(samples);
					// When the root track ends before the buffer is full, it is reset and read
					// again from the start, which makes the music loop.
					if(!buf.IsEmpty) _rootTrack.Reset(Parameters);
				}

				int byteCount = totalSamples * BytesPerSample;
				_position += byteCount;
				return byteCount;
			}
		}
		public void DoDebuggerGui(QuickGui gui) => _rootTrack.DoDebuggerGui(gui, 0);

		public void Reload(MusicTrackRules rootTrack)
		{
			if(rootTrack == null) throw new ArgumentNullException(nameof(rootTrack));

			lock(_rootTrack)
			{
				_rootTrack.Dispose();
				// The new root track keeps the old track's channel count and frequency, so the
				// stream format stays the same after a reload.
				_rootTrack = rootTrack.CreateMusicTrack(Parameters, _rootTrack.ChannelCount, _rootTrack.Frequency);
			}
		}
	}
}
