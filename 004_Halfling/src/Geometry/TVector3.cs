using System;

namespace Halfling.Geometry
{
    /// <summary>
    /// A generic 3-component vector, made by TVector2's swizzles.
    /// </summary>
    public struct TVector3<T>
    {
        public T X;
        public T Y;
        public T Z;

        public TVector3(T x, T y, T z) { X = x; Y = y; Z = z; }
    }
}
