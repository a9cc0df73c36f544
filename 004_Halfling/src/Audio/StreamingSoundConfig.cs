using Halfling.Timing;

namespace Halfling.Audio
{
    /// <summary>
    /// How much of a streaming sound is read ahead.
    /// </summary>
    public class StreamingSoundConfig
    {
        public static readonly StreamingSoundConfig Default = new StreamingSoundConfig((Time)2f, (Time)0.25f);

        /// <summary>
        /// The length of sound kept decoded ahead of playback.
        /// </summary>
        public Time BufferTime { get; }

        /// <summary>
        /// The length of one read.
        /// </summary>
        public Time SegmentTime { get; }

        public StreamingSoundConfig(Time bufferTime, Time segmentTime)
        {
            BufferTime = bufferTime;
            SegmentTime = segmentTime;
        }
    }
}
