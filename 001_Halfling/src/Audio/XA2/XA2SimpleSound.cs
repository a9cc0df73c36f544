/*
 * Holds a whole sound copied into one native DataStream. The constructor reads the SoundStream in
 * 1 KB chunks until Position reaches Length, records its duration and wave format, and closes the
 * stream when ownsStream is set. Play takes a pooled simple instance from the manager and starts
 * it on this sound.
 */
namespace Halfling.Audio.XA2;

internal class XA2SimpleSound : XA2BaseSound {

	private readonly SharpDX.DataStream _data;

	public override Timing.Time Duration { get; }
	internal SharpDX.DataPointer Data => new SharpDX.DataPointer(_data.DataPointer, (int)_data.Length);
	internal SharpDX.Multimedia.WaveFormat Format { get; }
	/// <summary>
	/// Counts sample frames; for example, 176400 bytes of 16-bit stereo (BlockAlign 4) give 44100.
	/// </summary>
	internal int TotalSamples => Data.Size / Format.BlockAlign;

	public XA2SimpleSound(SoundStream stream, CreationParameters createParams, bool ownsStream) : base(createParams) {
		Duration = stream.Duration;
		_data = new SharpDX.DataStream((int)stream.Length, false, true);
		var buf = new byte[1024];
		while (stream.Position < stream.Length) {
			int readN = stream.Read(buf, 0, buf.Length);
			_data.Write(buf, 0, readN);
		}
		Format = stream.GetWaveFormat();

		if (ownsStream) {
			stream.Close();
		}
	}
	~XA2SimpleSound() {
		Dispose(false);
	}
	protected override void Dispose(bool disposing) {
		if (disposing) {
			GC.SuppressFinalize(this);
		}

		// Runs on both the dispose and finalizer paths.
		_data.Dispose();

		base.Dispose(disposing);
	}

	internal override XA2BaseSoundInstance Play(XA2AudioManager aud, float volume, float speed, bool loop, XA2AudioGroup audioGroup, FilterParams? filter) {
		var res = aud.AllocSimpleSoundInstance();
		res.InitAndPlay(this, volume, speed, loop, audioGroup, filter);
		return res;
	}
}
