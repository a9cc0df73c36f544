/*
 * Picks how a decoded sound stream is held and wraps it in the matching XAudio2 sound. In Auto
 * mode, clips shorter than ten seconds are loaded as simple in-memory sounds, and longer ones are
 * streamed. For example, 3 s becomes Simple and exactly 10 s becomes Streaming. Any other mode
 * throws.
 */
using System;
using Halfling.IO;
using Halfling.Timing;
using SharpDX.Multimedia;

namespace Halfling.Audio.XA2
{
	internal class XA2SoundFactory : SoundFactory
	{
		private static readonly Time MAX_SIMPLE_SOUND_DURATION = 10.0f;

		protected override Sound CreateSound(SoundStream stream, bool ownsStream, AbsolutePath filepath, StreamingMode streamingMode,
			StreamingSoundConfig streamingConfig)
		{
			if (streamingMode == StreamingMode.Auto)
			{
				if (stream.Duration < MAX_SIMPLE_SOUND_DURATION)
				{
					streamingMode = StreamingMode.Simple;
				}
				else
				{
					streamingMode = StreamingMode.Streaming;
				}
			}

			var createParams = new Sound.CreationParameters(filepath, streamingMode);

			switch (streamingMode)
			{
				case StreamingMode.Simple:
					return new XA2SimpleSound(stream, createParams, ownsStream);

				case StreamingMode.Streaming:
					return new XA2StreamingSound(stream, createParams, streamingConfig, ownsStream);
			}

			throw new Exception("Internal error.");
		}
	}
}
