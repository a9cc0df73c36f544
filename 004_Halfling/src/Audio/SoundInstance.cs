using System;
using System.Threading.Tasks;
using Halfling.Timing;

namespace Halfling.Audio
{
    /// <summary>
    /// One playing of a <see cref="Sound"/>. After it stops, the audio manager may reuse it for
    /// another playing unless it is retained.
    /// </summary>
    public abstract class SoundInstance
    {
        public abstract Sound Sound { get; }
        public abstract AudioGroup AudioGroup { get; }
        public abstract bool IsStopped { get; }
        public abstract bool Paused { get; set; }
        public abstract bool Loop { get; set; }
        public abstract float Volume { get; set; }
        public abstract float Speed { get; set; }
        /// <summary>
        /// The playing position within the sound.
        /// </summary>
        public abstract Time Position { get; set; }
        public abstract FilterParams? Filter { get; set; }

        /// <summary>
        /// Raised once, when the instance stops (by <see cref="Stop"/> or at the end of the sound).
        /// </summary>
        public abstract event EventHandler<EventArgs>? Stopped;

        public abstract void Stop();

        /// <summary>
        /// Completes when the instance stops; at once if it has.
        /// </summary>
        public abstract Task UntilStopped();

        /// <summary>
        /// Calls <paramref name="callback"/> when playing passes <paramref name="position"/>; with
        /// <paramref name="everyLoop"/> again on each loop, otherwise once.
        /// </summary>
        public abstract void AddPositionCallback(Time position, EventHandler<EventArgs> callback, bool everyLoop = true);

        /// <summary>
        /// Keeps the instance from being reused after it stops, until as many Release calls.
        /// </summary>
        public abstract void Retain();

        public abstract void Release();
    }
}
