using System;

namespace Halfling.Geometry
{
    /// <summary>
    /// A generic 4-component vector, made by TVector2's swizzles.
    /// </summary>
    public struct TVector4<T>
    {
        public T X;
        public T Y;
        public T Z;
        public T W;

        public TVector4(T x, T y, T z, T w) { X = x; Y = y; Z = z; W = w; }
    }
}
