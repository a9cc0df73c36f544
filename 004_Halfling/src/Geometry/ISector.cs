using System;

namespace Halfling.Geometry
{
    /// <summary>
    /// The contract of a bounded plane shape value type T: shape relations, bounds, equality,
    /// ordering and formatting.
    /// </summary>
    public interface ISector<T> : I2DShape, IBounded2DShape, IEquatable<T>, IComparable<T>, IComparable, IFormattable
    {
    }
}
