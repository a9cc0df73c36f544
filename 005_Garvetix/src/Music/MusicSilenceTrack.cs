/*
 * Produces a fixed stretch of zeros whose length comes from the rules, and counts progress in
 * interleaved samples. Reads and advances stop at that length, and Reset rewinds to the start.
 */
using System;
using Halfling;

namespace Garvetix.Music
{
	class MusicSilenceTrack : MusicTrack
	{
		public MusicSilenceTrackRules Rules { get; }
		/// <summary>
		/// Counts interleaved samples: a length of 2 at 44100 Hz with 2 channels gives 176400.
		/// </summary>
		public override long? SampleLength => (long)((float)Rules.Length * Frequency) * ChannelCount;
		public override bool IsFiniteLength => true;
		long _position;


		public MusicSilenceTrack(MusicSilenceTrackRules rules, int channelCount, int frequency)
			: base(rules, channelCount, frequency)
		{
			if(rules is null) throw new ArgumentNullException(nameof(rules));

			Rules = rules;
		}


		public override void Dispose() { }


		protected override int ReadSamplesImpl(Span<float> buf, MusicParameters parameters)
		{
			int availSamples = buf.Length;
			// Clamps to what remains, so after the end both reads and advances return 0.
			int numSamples = Mathx.Min(availSamples, (int)(SampleLength!.Value - _position));
			_position += numSamples;
			buf = buf.Slice(0, numSamples);
			// Only the part that was counted is zeroed; the rest of the caller's buffer is left as
			// it was.
			buf.Clear();
			return numSamples;
		}

		protected override int AdvanceImpl(int samples, MusicParameters parameters)
		{
			int availSamples = samples;
			int numSamples = Mathx.Min(availSamples, (int)(SampleLength!.Value - _position));
			_position += numSamples;
			return numSamples;
		}

		protected override void ResetImpl(MusicParameters parameters) => _position = 0;
	}
}
