using System;

namespace Halfling.Performance
{
    /// <summary>
    /// A function of one float sampled ahead of time over a range, so costly curves (powers,
    /// falloffs) are read back by interpolation instead of computed each time.
    /// </summary>
    public class FloatLookupTable
    {
        private readonly float _min;
        private readonly float _max;
        private readonly float[] _samples;

        /// <summary>
        /// Samples <paramref name="function"/> at <paramref name="sampleCount"/> evenly spaced
        /// points. The function gets the position within the range as 0 (at
        /// <paramref name="min"/>) to 1 (at <paramref name="max"/>), not the input itself.
        /// </summary>
        public FloatLookupTable(float min, float max, int sampleCount, Func<float, float> function)
        {
            if (function == null)
                throw new ArgumentNullException(nameof(function));
            if (sampleCount < 2)
                throw new ArgumentOutOfRangeException(nameof(sampleCount), "A lookup table needs at least two samples.");

            _min = min;
            _max = max;
            _samples = new float[sampleCount];
            for (int i = 0; i < sampleCount; i++)
                _samples[i] = function((float)i / (sampleCount - 1));
        }

        /// <summary>
        /// The function's value at <paramref name="x"/>, interpolated linearly between the two
        /// nearest samples. Inputs outside the range give the value at its nearer end.
        /// </summary>
        public float Lookup(float x)
        {
            if (!(x > _min) || _max <= _min)
                return x > _min ? _samples[_samples.Length - 1] : _samples[0];
            if (x >= _max)
                return _samples[_samples.Length - 1];

            float position = (x - _min) / (_max - _min) * (_samples.Length - 1);
            int index = Math.Min((int)position, _samples.Length - 2);
            float fraction = position - index;
            return _samples[index] + (_samples[index + 1] - _samples[index]) * fraction;
        }
    }
}
