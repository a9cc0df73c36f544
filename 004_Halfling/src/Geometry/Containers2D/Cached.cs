using System;

namespace Halfling.Geometry.Containers2D
{
    /// <summary>
    /// A value computed on first use and kept until Invalidate, such as the bounds of a changing
    /// set of shapes.
    /// </summary>
    public class Cached<T>
    {
        readonly Func<T> _compute;
        T _value = default!;
        bool _isValid;

        public Cached(Func<T> compute)
        {
            _compute = compute ?? throw new ArgumentNullException(nameof(compute));
        }

        /// <summary>
        /// The cached value, computed again if it was invalidated.
        /// </summary>
        public T Value
        {
            get
            {
                if (!_isValid)
                {
                    _value = _compute();
                    _isValid = true;
                }
                return _value;
            }
        }

        /// <summary>
        /// Marks the value stale; the next read of Value computes it again.
        /// </summary>
        public void Invalidate()
        {
            _isValid = false;
            _value = default!;
        }
    }
}
