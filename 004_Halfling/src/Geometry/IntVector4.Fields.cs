using System;

namespace Halfling.Geometry
{
    /// <summary>
    /// The fields of IntVector4.
    /// </summary>
    public partial struct IntVector4
    {
        public static readonly IntVector4 Zero = new IntVector4(0, 0, 0, 0);

        public int X;
        public int Y;
        public int Z;
        public int W;

        public readonly IntVector4 Abs() => new IntVector4(Math.Abs(X), Math.Abs(Y), Math.Abs(Z), Math.Abs(W));

        public static IntVector4 Abs(in IntVector4 v) => v.Abs();
    }
}
