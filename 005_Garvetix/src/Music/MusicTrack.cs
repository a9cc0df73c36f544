/*
 * Streams music from a subclass source and shapes its volume. ReadSamples pulls interleaved float
 * samples through ReadSamplesImpl, rewinding with ResetImpl while loops remain. It then multiplies
 * them by a time curve, by zoom and script volumes that ramp toward their targets, and by a linear
 * fade-out. When volumes are already zero or the fade's silence has passed, it calls Advance
 * instead, so position moves without rendering. Debugger GUI actions only set flags that the next
 * ReadSamples call acts on.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Halfling;
using Halfling.Gui;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Quick;
using Halfling.Gui.Quick.WidgetModifiers;
using Halfling.Timing;
using Microsoft.Scripting.Hosting;

namespace Garvetix.Music;

public abstract class MusicTrack : IDisposable
{
	public MusicTrackRules Rules { get; }
	public string DebugName => Rules.DebugName ?? Rules.GetDefaultDebugName();
	public int ChannelCount { get; }
	public int Frequency { get; }
	public long SamplesRead { get; private set; }
	/// <summary>
	/// A block is one sample per channel, so 88200 stereo samples are 44100 blocks, which is one
	/// second at 44100 Hz.
	/// </summary>
	public long BlocksRead => SamplesRead / ChannelCount;
	public Time SecondsRead => (Time)((double)BlocksRead / Frequency);
	public abstract long? SampleLength { get; }
	public abstract bool IsFiniteLength { get; }

	/// <summary>
	/// With Loop 0 the track plays once and with Loop 2 it plays three times. A negative Loop
	/// becomes int.MaxValue.
	/// </summary>
	private int _loopsLeft;
	/// <summary>
	/// -1 means "not set yet", so the first ReadSamples call snaps to the target instead of ramping
	/// up from silence.
	/// </summary>
	private float _curZoomVolume = -1;
	private float _curDynamicVolume = -1;
	/// <summary>
	/// Block at which the fade-out began; null while the track is not fading.
	/// </summary>
	protected long? _fadingOutSinceBlock;
	private float _debugVolume;
	private bool _debugMute;
	protected bool _debugReset;
	/// <summary>
	/// Held weakly so the track does not keep an earlier simulation root alive just to compare
	/// against it.
	/// </summary>
	private readonly WeakReference<object> _prevSimRoot = new(null);

	protected MusicTrack(MusicTrackRules rules, int channelCount, int frequency) {
		if(rules == null)
			throw new ArgumentNullException(nameof(rules));
		Rules = rules;
		ChannelCount = channelCount;
		Frequency = frequency;
		_loopsLeft = rules.Loop >= 0 ? rules.Loop : int.MaxValue;
	}

	public int ReadSamples(Span<float> buf, MusicParameters parameters, out bool wasZero) {
		if(_debugReset) {
			Reset(parameters);
			_debugReset = false;
		}
		
		// Compute zoom volume.
		float zoomVol = 1;
		if(Rules.ZoomVolumes != null)
			zoomVol = GetLog2ValueVolume(parameters.Zoom, Rules.ZoomVolumes);
		if(_curZoomVolume < 0)
			_curZoomVolume = zoomVol;

		// Compute dynamic volume.
		float scriptVol = 1;
		if(Rules.DynamicCondition != null || Rules.DynamicVolume != null) {
			if(Rules.DynamicCondition != null)
				scriptVol *= Rules.DynamicCondition.Execute(parameters.ScriptScope) ? 1 : 0;
			if(Rules.DynamicVolume != null)
				scriptVol *= Rules.DynamicVolume.Execute(parameters.ScriptScope);
		}
		if(_curDynamicVolume < 0)
			_curDynamicVolume = scriptVol;

		// Check for finite track fade out.
		var blockStart = BlocksRead;
		if(_fadingOutSinceBlock == null) {
			if(Rules.FadeOutAfter != null && SecondsRead >= Rules.FadeOutAfter.Value) {
				if(Rules.FadeOutCondition == null || Rules.FadeOutCondition.Execute(parameters.ScriptScope))
					_fadingOutSinceBlock = blockStart;
			}
			if(Rules.FadeOutOnSimPop) {
				object curSimRoot = parameters.CurSimRoot;
				_prevSimRoot.TryGetTarget(out var prevSimRoot);
				// The first call only records the root. A fade starts only when a still-alive
				// earlier root differs from the current one.
				if(prevSimRoot != null && curSimRoot != prevSimRoot) 
					_fadingOutSinceBlock = blockStart;
				_prevSimRoot.SetTarget(curSimRoot);
			}
		}

		// Compute finite track fade out.
		long fadeOutStartBlock = long.MaxValue;
		long fadeOutEndBlock = long.MaxValue;
		long silenceEndBlock = long.MaxValue;
		if(_fadingOutSinceBlock is {} fadingOutSinceBlock) {
			if(Rules.FadeOutDuration == null) 
				throw new InvalidOperationException("If FadeOutAfter is specified then FadeOutDuration must also be specified.");
			fadeOutStartBlock = fadingOutSinceBlock;
			// For example, at 44100 Hz, fading since block 100000 with a 2 s duration and 1 s of
			// silence gives a fade end of 188200 and a silence end of 232300.
			fadeOutEndBlock = fadeOutStartBlock + (long)(Frequency * (float)Rules.FadeOutDuration.Value);
			silenceEndBlock = fadeOutEndBlock + (long)(Frequency * (float)Rules.SilenceAfterFadeOut);
			
			// Limit the amount of data given so the track actually fades out.
			long samplesUntilSilence = (silenceEndBlock - blockStart) * ChannelCount;
			// Trims buf so no output is produced past the end of the silence.
			int bufLimit = (int)Mathx.Min(buf.Length, samplesUntilSilence);
			buf = buf.Slice(0, bufLimit);
		}

		// Check if we don't even need to render.
		if((zoomVol == 0 && _curZoomVolume == 0) || (scriptVol == 0 && _curDynamicVolume == 0) || blockStart >= silenceEndBlock || _debugMute) {
			// Skipping needs both the target and the current volume at zero, so a ramp down to
			// zero still renders. Advance moves the position and reports the samples as consumed.
			wasZero = true;
			_debugVolume = 0;
			return Advance(buf.Length, parameters);
		}

		// Read all the data and loop if needed.
		int samplesRead = 0;
		// A short read means the source ended. The loop count drops, and if loops remain the
		// source is rewound to fill the rest of buf.
		while(samplesRead < buf.Length && _loopsLeft >= 0) {
			samplesRead += ReadSamplesImpl(buf[samplesRead..], parameters);
			if(samplesRead < buf.Length) {
				_loopsLeft--;
				if(_loopsLeft >= 0)
					ResetImpl(parameters); //Reset but still respect the maximum sample count given by the caller.
			}
		}

		float debugVolume = 1;
		
		// Compute constant volume curve.
		if(Rules.TimeVolumes != null) {
			float volume = 1;
			// The curve is evaluated per sample from that sample's block time. Only the last value
			// feeds the debug readout.
			for(int i = 0; i < samplesRead; i++) {
				long curBlock = blockStart + (i / ChannelCount);
				float seconds = (float)curBlock / Frequency;
				volume = GetValueVolume(seconds, Rules.TimeVolumes);
				buf[i] *= volume;
			}
			debugVolume *= volume;
		}

		// Compute zoom volume.
		if(!_curZoomVolume.Equals(1) || !zoomVol.Equals(1)) {
			// Update current volume and apply it. For simplicity, we will assume here that zoom
			// only changes once per block and that it doesn't change meaningfully over the block.
			// This isn't quite true, but it's close enough because blocks are so small.
			float velocity = (_curZoomVolume < zoomVol ? Rules.ZoomVolumeVelocityUp : Rules.ZoomVolumeVelocityDown) / Frequency;
			// Each sample moves from the current toward the target volume by its block offset
			// times the per-block velocity. For example, a velocity of 1 per second at 44100 Hz
			// ramps from 0 to 1 over 44100 blocks.
			for(int i = 0; i < samplesRead; i++) {
				int curBlock = i / ChannelCount;
				buf[i] *= Mathx.MoveToward(_curZoomVolume, zoomVol, curBlock * velocity);
			}
			int blockCount = samplesRead / ChannelCount;
			// Stores the volume reached at the buffer's end, so the next call continues the ramp
			// from there.
			_curZoomVolume = Mathx.MoveToward(_curZoomVolume, zoomVol, blockCount * velocity);
			debugVolume *= _curZoomVolume;
		}

		// Compute dynamic volume.
		if(!_curDynamicVolume.Equals(1) || !scriptVol.Equals(1)) {
			// Uses the up or down velocity depending on whether the volume must rise or fall.
			float velocity = (_curDynamicVolume < scriptVol ? Rules.DynamicVolumeVelocityUp : Rules.DynamicVolumeVelocityDown) / Frequency;
			for(int i = 0; i < samplesRead; i++) {
				int curBlock = i / ChannelCount;
				buf[i] *= Mathx.MoveToward(_curDynamicVolume, scriptVol, curBlock * velocity);
			}
			int blockCount = samplesRead / ChannelCount;
			_curDynamicVolume = Mathx.MoveToward(_curDynamicVolume, scriptVol, blockCount * velocity);
			debugVolume *= _curDynamicVolume;
		}

		// Compute finite track fade out.
		if(fadeOutStartBlock < long.MaxValue) {
			float volume = 1;
			for(int i = 0; i < samplesRead; i++) {
				long curBlock = blockStart + (i / ChannelCount);
				// Falls linearly from 1 at the fade start to 0 at the fade end. Clamping keeps the
				// silence stretch after the fade at 0.
				volume = Mathx.Clamp01(1 - (float)(curBlock - fadeOutStartBlock) / (fadeOutEndBlock - fadeOutStartBlock));
				buf[i] *= volume;
			}
			debugVolume *= volume;
		}

		SamplesRead += samplesRead;
		wasZero = false;
		_debugVolume = debugVolume;
		return samplesRead;
	}

	protected abstract int ReadSamplesImpl(Span<float> buf, MusicParameters parameters);

	public int Advance(int samples, MusicParameters parameters) {
		int samplesProcessed = 0;
		// Same looping as ReadSamples, but data is skipped rather than read. It returns fewer than
		// samples only once the loops are used up.
		while(samplesProcessed < samples && _loopsLeft >= 0) {
			samplesProcessed += AdvanceImpl(samples - samplesProcessed, parameters);
			if(samplesProcessed < samples) {
				_loopsLeft--;
				if(_loopsLeft >= 0)
					ResetImpl(parameters);
			}
		}
		
		SamplesRead += samplesProcessed;
		return samplesProcessed;
	}

	protected abstract int AdvanceImpl(int samples, MusicParameters parameters);

	public void Reset(MusicParameters parameters) {
		if(parameters == null)
			throw new ArgumentNullException(nameof(parameters));
		ResetImpl(parameters);
		// Clears the loop count and volume state so the next read snaps to its targets.
		// _fadingOutSinceBlock is not cleared.
		_loopsLeft = Rules.Loop >= 0 ? Rules.Loop : int.MaxValue;
		_curZoomVolume = -1;
		_curDynamicVolume = -1;
		SamplesRead = 0;
	}

	protected abstract void ResetImpl(MusicParameters parameters);

	public abstract void Dispose();

	public virtual void DoDebuggerGui(QuickGui gui, int indent) {
		ContextMenuRef menu;
		using(gui.ContextMenu(out menu))
			OnDebuggerContextMenu(gui);
		using(gui.LayoutRegion(null, QuickWidgetModifiers.Height(28), QuickWidgetModifiers.DisableAutoHeight, menu)) {
			if(indent > 0)
				gui.EmptySpace(20 * indent, QuickWidgetModifiers.Dock(DockMode.LEFT));
			// The toggle shows "playing", so its value is the inverse of _debugMute.
			bool mute = !_debugMute;
			gui.ToggleButton(ToggleButton.Style.GRID, "", ref mute, QuickWidgetModifiers.Dock(DockMode.LEFT), QuickWidgetModifiers.Width(28));
			_debugMute = !mute;
			int volumePercent = (int)Mathx.Round(_debugVolume * 100);
			var timeSpan = TimeSpan.FromSeconds(SecondsRead);
			string text = _debugVolume > 0 && !_debugMute ? $" {DebugName} - <good>{volumePercent}%</good> - <white>{timeSpan:m\\:ss}</white>" : $" <gray>{DebugName} - {volumePercent}% - {timeSpan:m\\:ss}</gray>";
			gui.Label(text, QuickWidgetModifiers.TextAlignLeft, QuickWidgetModifiers.XmlFormatting);
		}
	}

	/// <summary>
	/// Piecewise-linear lookup over points in ascending Value order, clamped to the end volumes.
	/// With points (0,0) and (10,1), a value of 5 gives 0.5. The array must not be empty.
	/// </summary>
	protected static float GetValueVolume(float value, (float Value, float Volume)[] volumes) {
		if(value <= volumes[0].Value)
			return volumes[0].Volume;
		for(int i = 0; i < volumes.Length - 1; i++) {
			if(value <= volumes[i + 1].Value) {
				float lerp = Mathx.InverseLerp(volumes[i].Value, volumes[i + 1].Value, value);
				return Mathx.Lerp(volumes[i].Volume, volumes[i + 1].Volume, lerp);
			}
		}
		return volumes[^1].Volume;
	}

	/// <summary>
	/// Interpolates on log2 of Value, so each doubling gets equal weight. With points (1,0) and
	/// (4,1), a value of 2 gives 0.5. Point values must be positive for log2 to be finite.
	/// </summary>
	protected static float GetLog2ValueVolume(float value, (float Value, float Volume)[] volumes) {
		if(value <= volumes[0].Value)
			return volumes[0].Volume;
		for(int i = 0; i < volumes.Length - 1; i++) {
			if(value <= volumes[i + 1].Value) {
				float valueLog2 = Mathx.Log2(value);
				float firstLog2 = Mathx.Log2(volumes[i].Value);
				float secondLog2 = Mathx.Log2(volumes[i + 1].Value);
				float lerp = Mathx.InverseLerp(firstLog2, secondLog2, valueLog2);
				return Mathx.Lerp(volumes[i].Volume, volumes[i + 1].Volume, lerp);
			}
		}
		return volumes[^1].Volume;
	}

	protected virtual void OnDebuggerContextMenu(QuickGui gui) {
		if(gui.MenuItem("Reset")) 
			_debugReset = true;
		// The fade starts at the current block, and ReadSamples then limits output to the fade
		// plus its silence.
		if(Rules.FadeOutDuration != null && gui.MenuItem("Trigger Fade Out"))
			_fadingOutSinceBlock = BlocksRead;
	}
}
