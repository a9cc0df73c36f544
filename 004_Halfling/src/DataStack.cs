using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Halfling
{
    /// <summary>
    /// A per-thread stack of frames of typed values: code pushes a frame, sets values in it, and
    /// code it calls reads them back by type without their being passed along. A read looks
    /// through the frames from the top down, so an inner frame's value hides an outer one's.
    /// </summary>
    public static partial class DataStack
    {
        [ThreadStatic]
        private static List<Dictionary<Type, object?>>? s_frames;

        private static List<Dictionary<Type, object?>> Frames => s_frames ??= new List<Dictionary<Type, object?>>();

        /// <summary>
        /// Pushes an empty frame. Dispose the returned popper to pop it.
        /// </summary>
        public static StackFramePopper PushStackFrame()
        {
            Frames.Add(new Dictionary<Type, object?>());
            return default;
        }

        /// <summary>
        /// Pushes a frame holding <paramref name="value"/> under its type <typeparamref name="T"/>.
        /// </summary>
        public static StackFramePopper PushStackFrame<T>(T value)
        {
            var popper = PushStackFrame();
            Set(value);
            return popper;
        }

        /// <summary>
        /// Pops the top frame with its values.
        /// </summary>
        public static void PopStackFrame()
        {
            var frames = Frames;
            if (frames.Count == 0)
                throw new InvalidOperationException("DataStack has no frame to pop.");

            frames.RemoveAt(frames.Count - 1);
        }

        /// <summary>
        /// Sets the value of type <typeparamref name="T"/> in the top frame, replacing one set there
        /// before.
        /// </summary>
        public static void Set<T>(T value)
        {
            var frames = Frames;
            if (frames.Count == 0)
                throw new InvalidOperationException("DataStack has no frame; push one before setting values.");

            frames[frames.Count - 1][typeof(T)] = value;
        }

        /// <summary>
        /// The nearest value of type <typeparamref name="T"/>; throws when no frame holds one.
        /// </summary>
        public static T Get<T>()
        {
            if (!TryGetValue(out T value))
                throw new KeyNotFoundException($"No value of type {typeof(T)} is on the DataStack.");

            return value;
        }

        /// <summary>
        /// Finds the nearest value of type <typeparamref name="T"/>. In each frame, from the top
        /// down, a value set as exactly <typeparamref name="T"/> comes first, then any value that
        /// is a <typeparamref name="T"/>.
        /// </summary>
        public static bool TryGetValue<T>([MaybeNullWhen(false)] out T value)
        {
            var frames = Frames;
            for (int i = frames.Count - 1; i >= 0; i--)
            {
                var frame = frames[i];
                if (frame.TryGetValue(typeof(T), out object? exact))
                {
                    value = (T)exact!;
                    return true;
                }

                foreach (object? candidate in frame.Values)
                {
                    if (candidate is T match)
                    {
                        value = match;
                        return true;
                    }
                }
            }

            value = default;
            return false;
        }

        /// <summary>
        /// Holds no state; each Dispose pops whichever frame is current.
        /// </summary>
        public struct StackFramePopper : IDisposable
        {
            public void Dispose()
            {
                PopStackFrame();
            }
        }
    }
}
