/*
 * Plays music as a state machine over child tracks. MusicFsmTrackRules holds lists of states. Each
 * state wraps child track rules with an optional script condition, a list of follow-on states and
 * a limit on back-to-back plays. MusicFsmTrack keeps one current state and its live child track.
 * Reading and advancing drain the child, and when it runs short, NextTrack disposes it and picks a
 * random eligible follow-on. When no state qualifies, the current track becomes null and reads
 * stop producing samples. Debugger menu actions only set flags and a target state, which the next
 * read, skip or reset consumes.
 */
using Halfling;
using Halfling.Gui.Quick;
using Halfling.Pooling;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Microsoft.Scripting.Hosting;

namespace Garvetix.Music;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType("FSM")]
[TrackMultipleReferences]
public class MusicFsmTrackRules : MusicTrackRules
{
	[ReflectiveSerialization(Explicit = true)]
	[TrackMultipleReferences]
	public class FsmState
	{
		[Serialize(Alias = "")]
		public MusicTrackRules Track;

		/// <summary>
		/// When this is null, the state always passes the check in NextTrack. When it is set, the
		/// state is eligible unless the script returns false.
		/// </summary>
		[Serialize(Optional = true)]
		public CompiledCode CueCondition = default;

		/// <summary>
		/// When this is null, NextTrack falls back to the rules' DefaultNextTracks.
		/// </summary>
		[Serialize(Optional = true)]
		public FsmState[] NextTracks = default;

		/// <summary>
		/// The default of int.MaxValue leaves back-to-back repeats effectively unlimited.
		/// </summary>
		[Serialize(Optional = true)]
		public int MaxConsecutivePlays = int.MaxValue;
	}


	[Serialize]
	[ParallelDeserialize]
	public FsmState[] IntroTracks;

	[Serialize(Optional = true)]
	[ParallelDeserialize]
	public FsmState[] FirstBootIntroTracks;

	[Serialize(Optional = true)]
	[ParallelDeserialize]
	public FsmState[] DefaultNextTracks;

	public override MusicTrack CreateMusicTrack(MusicParameters parameters, int channelCount, int frequency) =>
		new MusicFsmTrack(this, parameters, channelCount, frequency);

	public override string GetDefaultDebugName() => "FSM";


	[GenericConstructor]
	public MusicFsmTrackRules(GenericSerialReader reader, ProgressTracker pt)
		: base(reader, pt)
	{
		// Each intro condition is executed once on a thread-pool task against s_dummyScope. The
		// result is discarded and nothing waits for the task.
		foreach (var state in IntroTracks)
		{
			if (state.CueCondition is not null)
				Task.Run(() => state.CueCondition.Execute<bool>(s_dummyScope));
		}
	}
}

public class MusicFsmTrack : MusicTrack
{
	public MusicFsmTrackRules Rules { get; }

	private MusicFsmTrackRules.FsmState _curState = default;
	private MusicTrack _curTrack = default;
	private int _curTrackPlayCount = default;

	public override long? SampleLength => null;
	public override bool IsFiniteLength => false;

	public MusicFsmTrack(MusicFsmTrackRules rules, MusicParameters parameters, int channelCount, int frequency)
		: base(rules, channelCount, frequency)
	{
		if (rules is null) throw new ArgumentNullException(nameof(rules));
		if (rules.IntroTracks.Length == 0) throw new InvalidOperationException("Must have at least one intro track.");

		Rules = rules;

		// On first boot the first-boot list is used if it is present; otherwise the normal intro
		// list is used.
		MusicFsmTrackRules.FsmState[] introTracks = !Settings.IsFirstBoot
			? rules.IntroTracks
			: rules.FirstBootIntroTracks ?? rules.IntroTracks;

		// NextTrack also applies cue conditions to the intro list, so it can select nothing, and
		// the check below turns that case into an exception.
		NextTrack(introTracks, parameters);
		if (_curState == null || _curTrack == null)
			throw new InvalidOperationException("Couldn't find an IntroTrack to play.");
	}

	public override void Dispose()
	{
		_curTrack?.Dispose();
	}

	public override void DoDebuggerGui(QuickGui gui, int indent)
	{
		base.DoDebuggerGui(gui, indent);
		_curTrack?.DoDebuggerGui(gui, indent + 1);
	}

	private bool _debugSkipTrack = false;
	private bool _debugSkipToTransition = false;
	private MusicFsmTrackRules.FsmState _debugSkipToTrack = null;

	protected override int ReadSamplesImpl(Span<float> buf, MusicParameters parameters)
	{
		if (_debugSkipTrack)
		{
			NextTrack(_curState.NextTracks, parameters);
			_debugSkipTrack = false;
		}
		if (_debugSkipToTransition)
		{
			// This is five seconds of interleaved samples: at 48000 Hz stereo it is 480000. For a
			// child of 10000000 samples with 1000000 already read, 8520000 are skipped, and the
			// result is floored at zero. It needs a finite child, and the menu only offers the
			// option then.
			long transitionSamplesFromCurTrack = _curTrack.Frequency * _curTrack.ChannelCount * 5;
			int samplesToCurTrackTransition = (int)Mathx.Max(0L, _curTrack.SampleLength.Value - transitionSamplesFromCurTrack - _curTrack.SamplesRead);
			Advance(samplesToCurTrackTransition, parameters);
			_debugSkipToTransition = false;
		}
		int totalSamplesRead = 0;
		// Each pass fills as much of buf as the child gives. A short read means the child ran out,
		// so the next state is chosen and the remainder is filled from it. Once no state
		// qualifies, the loop stops and fewer samples than requested are returned.
		while (!buf.IsEmpty && _curTrack is not null)
		{
			int samplesRead = _curTrack.ReadSamples(buf, parameters, out var trackFinished);
			totalSamplesRead += samplesRead;
			buf = buf.Slice(samplesRead, buf.Length - samplesRead);
			if (!buf.IsEmpty) NextTrack(_curState.NextTracks, parameters);
		}
		return totalSamplesRead;
	}

	protected override int AdvanceImpl(int samples, MusicParameters parameters)
	{
		int totalSamplesAdvanced = 0;
		// This uses the same chaining as reading, counting down the samples still left to skip
		// across successive children.
		while (samples > 0 && _curTrack is not null)
		{
			int samplesAdvanced = _curTrack.Advance(samples, parameters);
			totalSamplesAdvanced += samplesAdvanced;
			samples -= samplesAdvanced;
			if (samples > 0) NextTrack(_curState.NextTracks, parameters);
		}
		return totalSamplesAdvanced;
	}

	/// <summary>
	/// Disposes the current child and then selects the next state. A pending debug target wins
	/// outright and bypasses both the cue conditions and the repeat limit.
	/// </summary>
	private void NextTrack(MusicFsmTrackRules.FsmState[] nextTracks, MusicParameters parameters)
	{
		_curTrack?.Dispose();

		if (_debugSkipToTrack is not null)
		{
			_curState = _debugSkipToTrack;
			_curTrack = _curState.Track.CreateMusicTrack(parameters, ChannelCount, Frequency);
			_debugSkipToTrack = null;
			return;
		}

		nextTracks ??= Rules.DefaultNextTracks;
		if (nextTracks is not null && nextTracks.Length > 0)
		{
			using (var availableTracks = TempList<MusicFsmTrackRules.FsmState>.Alloc())
			{
				foreach (var track in nextTracks)
				{
					// The current state may follow itself only while its play count is below its
					// limit. With MaxConsecutivePlays of 2, the second pick is allowed (1 < 2) and
					// raises the count to 2, so the next pass excludes that state. States are
					// compared by reference.
					if (track != _curState || _curTrackPlayCount < track.MaxConsecutivePlays)
					{
						// With no condition the null-conditional yields null, and null is not
						// equal to false, so such states count as available.
						if (track.CueCondition?.Execute(parameters.ScriptScope) != false)
							availableTracks.Add(track);
					}
				}

				if (availableTracks.Count > 0)
				{
					var prevState = _curState;
					_curState = App.Rand.SelectElement(availableTracks);
					_curTrack = _curState.Track.CreateMusicTrack(parameters, ChannelCount, Frequency);
					// The count only grows on an immediate repeat of the same state; any other
					// pick restarts it at one.
					if (_curState == prevState) _curTrackPlayCount++;
					else _curTrackPlayCount = 1;
					return;
				}
			}
		}
		// When nothing is eligible, both fields become null, which ends the loops in
		// ReadSamplesImpl and AdvanceImpl.
		_curTrack = null;
		_curState = null;
	}

	protected override void ResetImpl(MusicParameters parameters)
	{
		_curTrack?.Dispose();
		// Reset draws from IntroTracks only. It ignores the first-boot list and the cue
		// conditions, and it leaves the play count as it was.
		_curState = _debugSkipToTrack ?? App.Rand.SelectElement(Rules.IntroTracks);
		_curTrack = _curState.Track.CreateMusicTrack(parameters, ChannelCount, Frequency);
		_debugSkipToTrack = null;
	}

	protected override void OnDebuggerContextMenu(QuickGui gui)
	{
		if (Rules.IntroTracks.Length > 1)
		{
			using (gui.MenuSubCategory("Reset"))
			{
				if (gui.MenuItem("Random"))
				{
					_debugReset = true;
					_debugSkipToTrack = null;
				}
				gui.MenuSeparator();
				foreach (var track in Rules.IntroTracks)
				{
					string trackName = track.Track.DebugName ?? track.Track.GetDefaultDebugName();
					if (gui.MenuItem(trackName))
					{
						_debugReset = true;
						_debugSkipToTrack = track;
					}
				}
			}
		}
		else
		{
			if (gui.MenuItem("Reset"))
			{
				_debugReset = true;
				_debugSkipToTrack = null;
			}
		}

		// The skip targets offered are the same list NextTrack will consult: the current state's
		// NextTracks, or the defaults when those are null.
		var nextTracks = _curState is null ? null : _curState.NextTracks ?? Rules.DefaultNextTracks;
		if (nextTracks is not null && nextTracks.Length > 0)
		{
			if (nextTracks.Length > 1)
			{
				using (gui.MenuSubCategory("Skip To Next Track"))
				{
					if (gui.MenuItem("Random"))
					{
						_debugSkipTrack = true;
						_debugSkipToTrack = null;
					}
					gui.MenuSeparator();
					foreach (var track in nextTracks)
					{
						string trackName = track.Track.DebugName ?? track.Track.GetDefaultDebugName();
						if (gui.MenuItem(trackName))
						{
							_debugSkipTrack = true;
							_debugSkipToTrack = track;
						}
					}
				}
			}
			else
			{
				if (gui.MenuItem("Skip To Next Track"))
				{
					_debugSkipTrack = true;
					_debugSkipToTrack = null;
				}
			}

			// Skipping to the transition reads SampleLength.Value, so it is only offered while the
			// current child has a finite length.
			if (_curTrack?.IsFiniteLength == true)
			{
				if (nextTracks.Length > 1)
				{
					using (gui.MenuSubCategory("Skip To Transition (T-5)"))
					{
						if (gui.MenuItem("Random"))
						{
							_debugSkipToTransition = true;
							_debugSkipToTrack = null;
						}
						gui.MenuSeparator();
						foreach (var track in nextTracks)
						{
							string trackName = track.Track.DebugName ?? track.Track.GetDefaultDebugName();
							if (gui.MenuItem(trackName))
							{
								_debugSkipToTransition = true;
								_debugSkipToTrack = track;
							}
						}
					}
				}
				else
				{
					if (gui.MenuItem("Skip To Transition (T-5)"))
					{
						_debugSkipToTransition = true;
						_debugSkipToTrack = null;
					}
				}
			}
		}

		if (Rules.FadeOutDuration is not null)
		{
			if (gui.MenuItem("Trigger Fade Out"))
				_fadingOutSinceBlock = BlocksRead;
		}
	}
}
