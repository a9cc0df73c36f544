/*
 * Plays a list of sub-tracks one after another and keeps only the current one alive. When a read
 * or advance gets fewer samples than requested, the current sub-track counts as finished. It is
 * then disposed and the next one is created, and the loop continues with the rest of the request.
 * After the last sub-track the reads return short counts, even though the sequence reports no
 * fixed length.
 */
using System;
using Halfling;
using Halfling.Gui.Quick;

namespace Garvetix.Music
{
	class MusicSequenceTrack : MusicTrack
	{
		MusicTrack? _curTrack;
		int _curTrackIndex;


		public MusicSequenceTrackRules Rules { get; }
		public override long? SampleLength => null;
		public override bool IsFiniteLength => false;


		public MusicSequenceTrack(MusicSequenceTrackRules rules, MusicParameters parameters, int channelCount, int frequency)
			: base(rules, channelCount, frequency)
		{
			if(rules is null) throw new ArgumentNullException(nameof(rules));

			// A sequence needs at least one sub-track, because the constructor and ResetImpl
			// always build Tracks[0].
			if(rules.Tracks.Length == 0) throw new InvalidOperationException("A Sequence track must have at least one sub-track.");

			Rules = rules;
			_curTrack = rules.Tracks[0].CreateMusicTrack(parameters, channelCount, frequency);
		}


		public override void Dispose() => _curTrack?.Dispose();

		public override void DoDebuggerGui(QuickGui gui, int indent)
		{
			base.DoDebuggerGui(gui, indent);
			_curTrack?.DoDebuggerGui(gui, indent + 1);
		}


		protected override int ReadSamplesImpl(Span<float> buf, MusicParameters parameters)
		{
			int totalSamples = 0;
			// With three sub-tracks and a 1000-sample buffer, if the first gives 600 samples, the
			// second is created and asked for the remaining 400.
			while(!buf.IsEmpty && _curTrackIndex < Rules.Tracks.Length)
			{
				int samples = _curTrack!.ReadSamples(buf, parameters, out _ /* variationChanged */);
				totalSamples += samples;
				buf = buf.Slice(samples);

				// A full buffer leaves the current sub-track in place, because it may still have
				// samples for the next call.
				if(!buf.IsEmpty)
					NextTrack(parameters);
			}

			return totalSamples;
		}

		protected override int AdvanceImpl(int samples, MusicParameters parameters)
		{
			int totalSamples = 0;
			while(samples > 0 && _curTrackIndex < Rules.Tracks.Length)
			{
				int curSamples = _curTrack!.Advance(samples, parameters);
				totalSamples += curSamples;
				samples -= curSamples;

				// Mirrors ReadSamplesImpl but moves the position without producing audio.
				if(samples > 0)
					NextTrack(parameters);
			}

			return totalSamples;
		}

		void NextTrack(MusicParameters parameters)
		{
			_curTrack!.Dispose();
			++_curTrackIndex;
			if(_curTrackIndex < Rules.Tracks.Length)
				_curTrack = Rules.Tracks[_curTrackIndex].CreateMusicTrack(parameters, ChannelCount, Frequency);
			else
				_curTrack = null;
		}

		/// <summary>
		/// While the first sub-track is still current it is reset in place; otherwise the current
		/// sub-track is disposed and the first one is rebuilt from its rules.
		/// </summary>
		protected override void ResetImpl(MusicParameters parameters)
		{
			if(_curTrackIndex == 0 && _curTrack != null)
			{
				_curTrack.Reset(parameters);
			}
			else
			{
				_curTrack?.Dispose();
				_curTrackIndex = 0;
				_curTrack = Rules.Tracks[0].CreateMusicTrack(parameters, ChannelCount, Frequency);
			}
		}
	}
}
