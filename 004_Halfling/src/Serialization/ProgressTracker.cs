using System;
using System.Collections.Generic;

namespace Halfling.Serialization
{
    /// <summary>
    /// Follows the progress of a long read or write. An operation is split into sub-operations of
    /// a given number of steps; each step moves CurrentProgress by its share, so nested
    /// sub-operations fill the step they run in.
    /// </summary>
    public class ProgressTracker
    {
        private readonly Stack<Frame> _frames = new Stack<Frame>();
        private readonly Action<float>? _onProgress;
        private float _progress;

        public ProgressTracker() : this(1)
        {
        }

        /// <param name="steps">The number of steps of the whole operation.</param>
        public ProgressTracker(int steps)
        {
            _frames.Push(new Frame(0f, 1f, Math.Max(1, steps)));
        }

        /// <param name="onProgress">Called with the new progress each time it changes.</param>
        public ProgressTracker(Action<float>? onProgress) : this()
        {
            _onProgress = onProgress;
        }

        /// <summary>
        /// Goes from 0 to 1 over the whole operation.
        /// </summary>
        public float CurrentProgress => _progress;

        /// <summary>
        /// Splits the current step into <paramref name="steps"/> steps; disposing the result ends
        /// the sub-operation and moves the progress to the end of the step it ran in.
        /// </summary>
        public IDisposable BeginSubOperation(int steps)
        {
            var parent = _frames.Peek();
            var start = _progress;
            var span = Math.Max(0f, parent.Start + parent.Span * Math.Min(parent.Done + 1, parent.Steps) / parent.Steps - start);
            _frames.Push(new Frame(start, span, Math.Max(1, steps)));
            return new SubOperation(this, start + span);
        }

        /// <summary>
        /// Completes one step of the current sub-operation.
        /// </summary>
        public void IncreaseProgress()
        {
            var frame = _frames.Peek();
            if (frame.Done < frame.Steps)
                frame.Done++;
            SetProgress(frame.Start + frame.Span * frame.Done / frame.Steps);
        }

        private void SetProgress(float progress)
        {
            if (progress <= _progress)
                return;
            _progress = Math.Min(1f, progress);
            _onProgress?.Invoke(_progress);
        }

        private void End(float end)
        {
            if (_frames.Count > 1)
                _frames.Pop();
            SetProgress(end);
        }

        private sealed class Frame
        {
            public Frame(float start, float span, int steps)
            {
                Start = start;
                Span = span;
                Steps = steps;
            }

            public readonly float Start;
            public readonly float Span;
            public readonly int Steps;
            public int Done;
        }

        private sealed class SubOperation : IDisposable
        {
            private ProgressTracker? _tracker;
            private readonly float _end;

            public SubOperation(ProgressTracker tracker, float end)
            {
                _tracker = tracker;
                _end = end;
            }

            public void Dispose()
            {
                _tracker?.End(_end);
                _tracker = null;
            }
        }
    }
}
