/*
 * Mixes several child tracks, built from MusicLayersTrackRules, by playing them in lockstep. Each
 * read, skip and reset goes to every layer with the same count. The results are combined by taking
 * the largest count, and the length is that of the longest layer.
 */
using Halfling;
using Halfling.Gui;
using Halfling.Gui.Quick;
using Halfling.Pooling;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Music;

internal class MusicLayersTrack : MusicTrack
{
	private readonly MusicTrack[] _layers;

	public override long? SampleLength
	{
		get
		{
			long result = 0;
			foreach (var layer in _layers)
			{
				// If any layer has an unknown length, the whole length is unknown. Otherwise the
				// longest layer wins; for example, layers of 100 and 250 samples give 250.
				if (layer.SampleLength is long len) result = Mathx.Max(result, len);
				else return null;
			}
			return result;
		}
	}
	public override bool IsFiniteLength
	{
		get
		{
			foreach (var layer in _layers)
			{
				if (!layer.IsFiniteLength) return false;
			}
			return true;
		}
	}

	public MusicLayersTrack(MusicLayersTrackRules rules, MusicParameters parameters, int channelCount, int frequency)
		: base(rules, channelCount, frequency)
	{
		if (rules is null) throw new ArgumentNullException(nameof(rules));

		_layers = new MusicTrack[rules.Layers.Length];
		for (int i = 0; i < _layers.Length; i++)
		{
			var layer = rules.Layers[i].CreateMusicTrack(parameters, channelCount, frequency);
			_layers[i] = layer;
		}
	}

	public override void Dispose()
	{
		foreach (var layer in _layers)
			layer.Dispose();
	}

	public override void DoDebuggerGui(QuickGui gui, int indent)
	{
		base.DoDebuggerGui(gui, indent);
		foreach (var layer in _layers)
			layer.DoDebuggerGui(gui, indent + 1);
	}

	protected override int ReadSamplesImpl(Span<float> buf, MusicParameters parameters)
	{
		// One scratch buffer is reused for every layer. Each layer's samples are added onto buf
		// rather than copied, so whatever buf already holds is part of the sum. A layer that
		// reports finished contributes nothing from that read, though its count still feeds the
		// maximum.
		using (TempArray<float>.AllocMin(buf.Length, out var layerBuf))
		{
			int samplesRead = 0;
			foreach (var layer in _layers)
			{
				int layerSamplesRead = layer.ReadSamples(layerBuf.AsSpan(0, buf.Length), parameters, out var layerFinished);
				if (!layerFinished)
				{
					for (int i = 0; i < layerSamplesRead; i++)
						buf[i] += layerBuf[i];
				}
				samplesRead = Mathx.Max(samplesRead, layerSamplesRead);
			}
			return samplesRead;
		}
	}

	protected override int AdvanceImpl(int samples, MusicParameters parameters)
	{
		int totalSamplesAdvanced = 0;
		foreach (var layer in _layers)
		{
			// Every layer gets the full count, so shorter layers stop early while the result
			// reports how far the furthest layer moved.
			int samplesAdvanced = layer.Advance(samples, parameters);
			totalSamplesAdvanced = Mathx.Max(totalSamplesAdvanced, samplesAdvanced);
		}
		return totalSamplesAdvanced;
	}

	protected override void ResetImpl(MusicParameters parameters)
	{
		foreach (var layer in _layers)
			layer.Reset(parameters);
	}
}
