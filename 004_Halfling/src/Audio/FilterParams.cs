/*
 * A serializable value describing an audio filter by its type, a frequency and a Q factor. Factory
 * methods build each filter type, with the plain low-pass and high-pass ones fixing Q at 0.
 * Equality, hashing and the operators all compare the same three fields, so instances can be
 * compared directly or used as dictionary keys.
 */
using System;
using Halfling.Developer.Editing;
using Halfling.Serialization;

namespace Halfling.Audio
{
    [ReflectiveSerialization(Explicit = true)]
    public struct FilterParams : IEquatable<FilterParams>
    {
        [Serialize] public FilterType FilterType;

        [Ranged(0, 7350, HasSlider = true, SliderInterval = 1)]
        [Serialize] public int Frequency;

        [Ranged(0, 100, HasSlider = true)]
        [Serialize(Optional = true)] public float QFactor;

        public FilterParams(FilterType filterType, int frequency, float qFactor)
        {
            FilterType = filterType;
            Frequency = frequency;
            QFactor = qFactor;
        }

        /// <summary>
        /// Q is forced to 0 here, so two low-pass filters at the same frequency always compare
        /// equal.
        /// </summary>
        public static FilterParams LowPass(int frequency) => new(FilterType.LowPass, frequency, qFactor: 0);

        public static FilterParams LowPassAmplify(int frequency, float qFactor) =>
            new(FilterType.LowPassAmplify, frequency, qFactor);

        public static FilterParams HighPass(int frequency) => new(FilterType.HighPass, frequency, qFactor: 0);

        public static FilterParams HighPassAmplify(int frequency, float qFactor) =>
            new(FilterType.HighPassAmplify, frequency, qFactor);

        public static FilterParams BandPassAmplify(int frequency, float qFactor) =>
            new(FilterType.BandPassAmplify, frequency, qFactor);

        public static FilterParams Notch(int frequency, float qFactor) =>
            new(FilterType.Notch, frequency, qFactor);

        public readonly bool Equals(FilterParams other)
        {
            // float.Equals treats NaN as equal to itself, unlike ==, so a NaN Q factor still
            // equals its own copy.
            return FilterType == other.FilterType && Frequency.Equals(other.Frequency) &&
                   QFactor.Equals(other.QFactor);
        }

        public override readonly bool Equals(object obj)
        {
            return obj is FilterParams other && Equals(other);
        }

        public override readonly int GetHashCode()
        {
            unchecked
            {
                // unchecked lets the multiply by 397 wrap silently. For example, if the type casts
                // to 1 and Frequency is 1000, the step below gives (1*397)^1000 = 613.
                var hashCode = (int)FilterType;
                hashCode = (hashCode * 397) ^ Frequency.GetHashCode();
                hashCode = (hashCode * 397) ^ QFactor.GetHashCode();
                return hashCode;
            }
        }

        public static bool operator ==(FilterParams fp1, FilterParams fp2)
        {
            // Both operators route through Equals, so ==, != and Equals always agree.
            return fp1.Equals(fp2);
        }

        public static bool operator !=(FilterParams fp1, FilterParams fp2)
        {
            return !fp1.Equals(fp2);
        }
    }
}
