using System;
using System.Runtime.CompilerServices;
using Halfling.Serialization;

namespace Halfling.Geometry.Containers
{
    /// <summary>
    /// Represents a object with a position.
    /// </summary>
    /// <typeparam name="TObj">The object type.</typeparam>
    /// <typeparam name="TPos">The position type.</typeparam>
    [ReflectiveSerialization(Explicit = true, InvokeDefaultConstructor = false)]
    public partial struct Geo<TObj, TPos> where TPos : IShape
    {
        /// <summary>
        /// Gets or sets the layer index of this object.
        /// </summary>
        [Serialize(Optional = true, InheritMember = true)]
        public int Layer
        {
            readonly get
            {
                return _layer;
            }
            set
            {
                // MatchesLayerMask shifts 1 by the layer into a 32-bit mask, and C# uses only the
                // low five bits of an int shift count. Layer 32 would therefore test bit 0 and
                // alias layer 0, which is why the limit is 0 to 31.
                if (value < 0 || value > 31)
                {
                    throw new ArgumentOutOfRangeException(nameof(value), "The specified layer must be between 0 and 31, inclusive.");
                }
                _layer = value;
            }
        }

        /// <summary>
        /// Initializes a <see cref="Geo{T, P}"/>.
        /// </summary>
        /// <param name="obj">The object instance.</param>
        /// <param name="pos">The position of the object.</param>
        /// <param name="layer">The layer index of this object.</param>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="layer"/> was less than 0 or greater than 31.</exception>
        public Geo(TObj obj, TPos pos, int layer = 0)
        {
            // The constructor writes the field directly and skips the setter, so it repeats the
            // setter's range check. A default Geo has layer 0, which is in range.
            if (layer < 0 || layer > 31)
            {
                throw new ArgumentOutOfRangeException(nameof(layer), "The specified layer must be between 0 and 31, inclusive.");
            }

            Object = obj;
            Position = pos;
            _layer = layer;
        }

        /// <summary>
        /// Deconstructs the geo into the object and position parts.
        /// </summary>
        /// <param name="obj">The object instance.</param>
        /// <param name="pos">The position of the object.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public readonly void Deconstruct(out TObj obj, out TPos pos)
        {
            obj = Object;
            pos = Position;
        }

        /// <summary>
        /// Deconstructs the geo into the object, position, and layer parts.
        /// </summary>
        /// <param name="obj">The object instance.</param>
        /// <param name="pos">The position of the object.</param>
        /// <param name="layer">The layer of the object.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public readonly void Deconstruct(out TObj obj, out TPos pos, out int layer)
        {
            obj = Object;
            pos = Position;
            layer = Layer;
        }

        /// <inheritdoc/>
        public override readonly bool Equals(object obj)
        {
            if (obj is Geo<TObj, TPos> geo)
            {
                return Equals(geo);
            }
            return false;
        }

        /// <summary>
        /// Compares this object to another <see cref="Geo{T, P}"/> for equality.
        /// </summary>
        /// <param name="obj">The other instance.</param>
        /// <returns><see langword="true"/> if the two instances are equal; <see langword="false"/> otherwise.</returns>
        public readonly bool Equals(Geo<TObj, TPos> obj)
        {
            // The stored Object's own Equals decides, so a null reference-type Object throws here
            // instead of comparing. Pairs on different layers are never equal.
            if (Object.Equals(obj.Object))
            {
                if (Position.Equals(obj.Position))
                {
                    return _layer == obj._layer;
                }
            }
            return false;
        }

        /// <inheritdoc/>
        public override readonly int GetHashCode()
        {
            // Overflow wraps because C# arithmetic is unchecked by default. With hashes 1, 2 and 3
            // the result is ((391 + 1) * 23 + 2) * 23 + 3 = 207417.
            int hashCode = 17;
            hashCode = hashCode * 23 + Object.GetHashCode();
            hashCode = hashCode * 23 + Position.GetHashCode();
            hashCode = hashCode * 23 + _layer.GetHashCode();
            return hashCode;
        }

        /// <inheritdoc/>
        public override readonly string ToString()
        {
            // The layer is not printed, so geos that differ only by layer look the same here.
            return $"{{Object={Object}, Position={Position}}}";
        }

        /// <summary>
        /// Determines if this instance's layer falls within the specified layer mask.
        /// </summary>
        /// <param name="layerMask">The layer mask to match.</param>
        /// <returns><see langword="true"/> if the layer mask contains this instance's layer index; <see langword="false"/> otherwise.</returns>
        public readonly bool MatchesLayerMask(uint layerMask)
        {
            // Shift binds tighter than &, so this is (1 << layer) & mask. Layer 3 gives 8, and
            // mask 0b1010 keeps the 8, so it matches. Mask 0 matches nothing; uint.MaxValue
            // matches every layer.
            return (1 << _layer & layerMask) != 0;
        }
    }
}
