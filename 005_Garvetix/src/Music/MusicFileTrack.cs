/*
 * Streams audio from a single file as a music track and converts the stored samples to floats.
 * MusicFileTrackRules is built by the serializer, which opens the file once and measures its byte
 * length on a background queue. CreateMusicTrack then gives each playback its own MusicFileTrack
 * with a separate stream. That track checks the file's channel count and frequency against the
 * requested ones. ReadSamplesImpl decodes PCM of 1, 2, 4 or 8 bytes per sample, or 32-bit float,
 * and AdvanceImpl uses the measured byte length to clamp skipping.
 */
using System;
using System.Runtime.InteropServices;
using Halfling;
using Halfling.Audio;
using Halfling.Gui.Quick;
using Halfling.IO;
using Halfling.Performance;
using Halfling.Pooling;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Music;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType("File")]
[TrackMultipleReferences]
internal class MusicFileTrackRules : MusicTrackRules
{
	[Serialize]
	public AbsolutePath File;

	/// <summary>
	/// Byte length of the file, filled in by the queued task. ByteLength blocks on Result until
	/// that task finishes, and a failure inside the task surfaces there wrapped by Task.
	/// </summary>
	private readonly Task<long> _byteLength;

	public long ByteLength => _byteLength.Result;

	[GenericConstructor]
	public MusicFileTrackRules(GenericSerialReader reader, ProgressTracker pt)
		: base(reader, pt)
	{
		// File is read after the base constructor returns. The stream is opened here on the
		// constructing thread, but its Length is read and the stream closed inside the queued
		// task, so the measuring happens off this thread.
		SoundStream sounds = SoundStream.FromFile((string)File);
		// The queue is taken from the serialization operation in progress, so this constructor
		// relies on running inside one.
		ThreadedTaskQueue ttq = SerialState.CurrentOperation.GetCustomObject<ThreadedTaskQueue>();
		_byteLength = ttq.Run((ThreadedTaskQueue _) =>
		{
			long length = sounds.Length;
			sounds.Close();
			return length;
		});
	}

	public override MusicTrack CreateMusicTrack(MusicParameters parameters, int channelCount, int frequency) =>
		new MusicFileTrack(this, channelCount, frequency);

	public override string GetDefaultDebugName() => (string)((FilePath)File).Filename;
}

internal class MusicFileTrack : MusicTrack
{
	public MusicFileTrackRules Rules { get; }
	private readonly SoundStream _stream;

	public static AbsolutePath DebugReadingPath = default;
	public static long? DebugReadingStartSample = null;
	public static long? DebugReadingSampleCount = null;

	public override long? SampleLength => _stream.SampleCount;
	public override bool IsFiniteLength => true;

	public MusicFileTrack(MusicFileTrackRules rules, int channelCount, int frequency)
		: base(rules, channelCount, frequency)
	{
		if (rules is null) throw new ArgumentNullException(nameof(rules));

		Rules = rules;

		// Each track opens its own stream, so several playbacks of the same rules keep independent
		// positions.
		_stream = SoundStream.FromFile((string)rules.File);

		// A mismatch throws instead of converting, so the file must already have the channel count
		// and frequency the mixer asks for.
		if (_stream.ChannelCount != ChannelCount)
			throw new InvalidOperationException($"The channel count of the audio file {rules.File} does not match the channel count specified for the music stream.");
		if (_stream.Frequency != Frequency)
			throw new InvalidOperationException($"The frequency (sample rate) of the audio file {rules.File} does not match the frequency specified for the music stream.");
	}

	public override void Dispose() => _stream.Dispose();

	protected override int ReadSamplesImpl(Span<float> buf, MusicParameters parameters)
	{
		switch (_stream.Encoding)
		{
			case SoundStreamEncoding.PCM:
				switch (_stream.BytesPerSample)
				{
					case 1:
						// Integer PCM is read into a pooled scratch array of at least buf.Length
						// elements, viewed as bytes, and then scaled by the type's max value into
						// roughly -1..1. For 16-bit data and a buf.Length of 1024, up to 2048
						// bytes are read. If 1500 bytes arrive, 750 samples come back, and a
						// stored 16384 becomes about 0.5.
						using (TempArray<sbyte>.AllocMin(buf.Length, out var shortBuf))
						{
							int shortBytesRead = _stream.Read(MemoryMarshal.Cast<sbyte, byte>(shortBuf.AsSpan()).Slice(0, buf.Length));
							int shortSamplesRead = shortBytesRead / sizeof(sbyte);
							for (int i = 0; i < shortSamplesRead; i++)
								buf[i] = shortBuf[i] / (float)sbyte.MaxValue;
							return shortSamplesRead;
						}
					case 2:
						using (TempArray<short>.AllocMin(buf.Length, out var shortBuf))
						{
							int shortBytesRead = _stream.Read(MemoryMarshal.Cast<short, byte>(shortBuf.AsSpan()).Slice(0, buf.Length * sizeof(short)));
							int shortSamplesRead = shortBytesRead / sizeof(short);
							for (int i = 0; i < shortSamplesRead; i++)
								buf[i] = shortBuf[i] / (float)short.MaxValue;
							return shortSamplesRead;
						}
					case 4:
						using (TempArray<int>.AllocMin(buf.Length, out var intBuf))
						{
							int intBytesRead = _stream.Read(MemoryMarshal.Cast<int, byte>(intBuf.AsSpan()).Slice(0, buf.Length * sizeof(int)));
							int intSamplesRead = intBytesRead / sizeof(int);
							for (int i = 0; i < intSamplesRead; i++)
								buf[i] = intBuf[i] / (float)int.MaxValue;
							return intSamplesRead;
						}
					case 8:
						using (TempArray<long>.AllocMin(buf.Length, out var longBuf))
						{
							int longBytesRead = _stream.Read(MemoryMarshal.Cast<long, byte>(longBuf.AsSpan()).Slice(0, buf.Length * sizeof(long)));
							int longSamplesRead = longBytesRead / sizeof(long);
							for (int i = 0; i < longSamplesRead; i++)
								buf[i] = longBuf[i] / (float)long.MaxValue;
							return longSamplesRead;
						}
					default:
						throw new ArgumentOutOfRangeException();
				}
			// Float data is read straight into buf with no scratch copy. The static debug fields
			// expose which file and which sample range are being read while the Read call runs,
			// and they are cleared once it returns.
			case SoundStreamEncoding.GoodFloat32:
				DebugReadingPath = Rules.File;
				// Position is in bytes, so dividing by four gives the index of the first float
				// sample being read.
				DebugReadingStartSample = _stream.Position / sizeof(float);
				DebugReadingSampleCount = buf.Length;
				int nativeBytesRead = _stream.Read(MemoryMarshal.Cast<float, byte>(buf));
				DebugReadingPath = default;
				DebugReadingStartSample = null;
				DebugReadingSampleCount = null;
				return nativeBytesRead / sizeof(float);
			default:
				throw new ArgumentOutOfRangeException();
		}
	}

	protected override int AdvanceImpl(int samples, MusicParameters parameters)
	{
		// Skipping moves the byte position without decoding and is clamped at the file's byte
		// length. With 2 bytes per sample, position 1000, length 1100 and 100 samples asked, the
		// target of 1200 is clamped to 1100, and 50 samples are reported.
		int bytes = samples * _stream.BytesPerSample;
		long _newPos = Mathx.Min(_stream.Position + bytes, Rules.ByteLength);
		bytes = (int)(_newPos - _stream.Position);
		_stream.Position = _newPos;
		return bytes / _stream.BytesPerSample;
	}

	protected override void ResetImpl(MusicParameters parameters)
	{
		// Rewinding to byte 0 lets the same stream play from the start again without reopening the
		// file.
		_stream.Position = 0;
	}
}
