/*
 * Swizzle properties that pick and reorder the vector's components by the letters of each name and
 * return them as a new Vector2, Vector3 or Vector4. Every getter is readonly, so reading a swizzle
 * from a readonly field or an in parameter needs no defensive copy of the struct. Only names that
 * use each letter once have a setter. That setter deconstructs the assigned value into the named
 * components in name order and leaves any unnamed component untouched. Names that repeat a letter
 * are get-only, because a write would land twice on one component; this covers every Vector4
 * swizzle, since four slots drawn from three components always repeat one.
 */
using System.Runtime.CompilerServices;

namespace Halfling.Geometry
{
    public partial struct Vector3
    {
        /// <summary>
        /// Both slots read X, so (1, 2, 3) gives (1, 1). There is no setter because an assignment
        /// would have to write X twice.
        /// </summary>
        public readonly Vector2 XX
        {
            // AggressiveInlining is only a hint to the JIT to inline each accessor; the JIT may
            // still decline.
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector2(X, X);
        }

        /// <summary>
        /// For (1, 2, 3) this reads (1, 2), and assigning (7, 8) gives (7, 8, 3) with Z unchanged.
        /// </summary>
        public Vector2 XY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => new Vector2(X, Y);
            // Tuple deconstruction splits the value into X and then Y, so it relies on Vector2
            // being deconstructible into two floats.
            [MethodImpl(MethodImplOptions.AggressiveInlining)] set => (X, Y) = value;
        }

        /// <summary>
        /// Skips Y, so (1, 2, 3) reads as (1, 3). Assigning (7, 8) gives (7, 2, 8).
        /// </summary>
        public Vector2 XZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => new Vector2(X, Z);
            [MethodImpl(MethodImplOptions.AggressiveInlining)] set => (X, Z) = value;
        }

        /// <summary>
        /// Reverses the pair, so (1, 2, 3) reads as (2, 1). The right side of an assignment is
        /// fully read before the setter runs, so v.YX = v.XY swaps X and Y in place with no
        /// temporary.
        /// </summary>
        public Vector2 YX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => new Vector2(Y, X);
            // The first element of the assigned value goes to Y and the second to X, the reverse
            // of the XY setter.
            [MethodImpl(MethodImplOptions.AggressiveInlining)] set => (Y, X) = value;
        }

        /// <summary>
        /// For (1, 2, 3) this gives (2, 2). It is get-only because both slots name Y.
        /// </summary>
        public readonly Vector2 YY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector2(Y, Y);
        }

        /// <summary>
        /// Drops X, so (1, 2, 3) reads as (2, 3). Assigning (7, 8) gives (1, 7, 8).
        /// </summary>
        public Vector2 YZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => new Vector2(Y, Z);
            [MethodImpl(MethodImplOptions.AggressiveInlining)] set => (Y, Z) = value;
        }

        /// <summary>
        /// Reads (3, 1) from (1, 2, 3). The setter sends the first value to Z and the second to X,
        /// so (7, 8) gives (8, 2, 7).
        /// </summary>
        public Vector2 ZX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => new Vector2(Z, X);
            [MethodImpl(MethodImplOptions.AggressiveInlining)] set => (Z, X) = value;
        }
        /// <summary>
        /// Reads (3, 2) from (1, 2, 3). Assigning (7, 8) sets Z = 7 and Y = 8, giving (1, 8, 7).
        /// </summary>
        public Vector2 ZY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => new Vector2(Z, Y);
            [MethodImpl(MethodImplOptions.AggressiveInlining)] set => (Z, Y) = value;
        }

        public readonly Vector2 ZZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector2(Z, Z);
        }

        /// <summary>
        /// The three-component swizzles start here. For (1, 2, 3), XXX is (1, 1, 1), a uniform
        /// vector built from X.
        /// </summary>
        public readonly Vector3 XXX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector3(X, X, X);
        }

        public readonly Vector3 XXY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector3(X, X, Y);
        }

        public readonly Vector3 XXZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector3(X, X, Z);
        }

        public readonly Vector3 XYX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector3(X, Y, X);
        }

        public readonly Vector3 XYY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector3(X, Y, Y);
        }

        /// <summary>
        /// The identity swizzle reads a vector equal to this one, and assigning to it replaces all
        /// three components at once.
        /// </summary>
        public Vector3 XYZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => new Vector3(X, Y, Z);
            // Deconstruct yields X, Y, Z in that order, so this setter copies the value component
            // for component.
            [MethodImpl(MethodImplOptions.AggressiveInlining)] set => (X, Y, Z) = value;
        }

        public readonly Vector3 XZX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector3(X, Z, X);
        }

        /// <summary>
        /// Swaps Y and Z on read, so (1, 2, 3) becomes (1, 3, 2).
        /// </summary>
        public Vector3 XZY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => new Vector3(X, Z, Y);
            // Assigning (7, 8, 9) stores X = 7, Z = 8 and Y = 9, giving (7, 9, 8).
            [MethodImpl(MethodImplOptions.AggressiveInlining)] set => (X, Z, Y) = value;
        }

        public readonly Vector3 XZZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector3(X, Z, Z);
        }

        public readonly Vector3 YXX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector3(Y, X, X);
        }

        public readonly Vector3 YXY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector3(Y, X, Y);
        }

        /// <summary>
        /// Swaps X and Y on read, so (1, 2, 3) becomes (2, 1, 3).
        /// </summary>
        public Vector3 YXZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => new Vector3(Y, X, Z);
            // Assigning (7, 8, 9) gives (8, 7, 9), because the first value goes to Y and the
            // second to X.
            [MethodImpl(MethodImplOptions.AggressiveInlining)] set => (Y, X, Z) = value;
        }

        public readonly Vector3 YYX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector3(Y, Y, X);
        }

        /// <summary>
        /// Broadcasts Y into all three slots, giving (2, 2, 2) for (1, 2, 3).
        /// </summary>
        public readonly Vector3 YYY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector3(Y, Y, Y);
        }
        
        public readonly Vector3 YYZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector3(Y, Y, Z);
        }

        /// <summary>
        /// Rotates the components left, so (1, 2, 3) reads as (2, 3, 1).
        /// </summary>
        public Vector3 YZX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => new Vector3(Y, Z, X);
            // Undoes the getter's rotation. Assigning (7, 8, 9) sets Y = 7, Z = 8 and X = 9,
            // giving (9, 7, 8), so v.YZX = v.YZX leaves v unchanged.
            [MethodImpl(MethodImplOptions.AggressiveInlining)] set => (Y, Z, X) = value;
        }

        public readonly Vector3 YZY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector3(Y, Z, Y);
        }

        public readonly Vector3 YZZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector3(Y, Z, Z);
        }

        public readonly Vector3 ZXX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector3(Z, X, X);
        }

        /// <summary>
        /// Rotates the components right, so (1, 2, 3) reads as (3, 1, 2).
        /// </summary>
        public Vector3 ZXY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => new Vector3(Z, X, Y);
            // Assigning (7, 8, 9) sets Z = 7, X = 8 and Y = 9, giving (8, 9, 7). As a result,
            // v.ZXY = v.XYZ rotates v left in place.
            [MethodImpl(MethodImplOptions.AggressiveInlining)] set => (Z, X, Y) = value;
        }

        public readonly Vector3 ZXZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector3(Z, X, Z);
        }

        /// <summary>
        /// Reverses the order, so (1, 2, 3) reads as (3, 2, 1).
        /// </summary>
        public Vector3 ZYX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] readonly get => new Vector3(Z, Y, X);
            // Reversal is its own inverse, so assigning v.XYZ here reverses v in place: (1, 2, 3)
            // becomes (3, 2, 1).
            [MethodImpl(MethodImplOptions.AggressiveInlining)] set => (Z, Y, X) = value;
        }

        public readonly Vector3 ZYY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector3(Z, Y, Y);
        }

        public readonly Vector3 ZYZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector3(Z, Y, Z);
        }

        public readonly Vector3 ZZX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector3(Z, Z, X);
        }

        public readonly Vector3 ZZY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector3(Z, Z, Y);
        }

        public readonly Vector3 ZZZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector3(Z, Z, Z);
        }

        /// <summary>
        /// The 81 four-component swizzles from here to the end are all get-only. Every slot is X, Y
        /// or Z, and no fourth slot is filled with a fixed value.
        /// </summary>
        public readonly Vector4 XXXX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(X, X, X, X);
        }

        public readonly Vector4 XXXY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(X, X, X, Y);
        }

        public readonly Vector4 XXXZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(X, X, X, Z);
        }

        public readonly Vector4 XXYX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(X, X, Y, X);
        }

        public readonly Vector4 XXYY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(X, X, Y, Y);
        }

        public readonly Vector4 XXYZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(X, X, Y, Z);
        }

        public readonly Vector4 XXZX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(X, X, Z, X);
        }

        public readonly Vector4 XXZY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(X, X, Z, Y);
        }

        public readonly Vector4 XXZZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(X, X, Z, Z);
        }

        public readonly Vector4 XYXX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(X, Y, X, X);
        }

        public readonly Vector4 XYXY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(X, Y, X, Y);
        }

        public readonly Vector4 XYXZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(X, Y, X, Z);
        }

        public readonly Vector4 XYYX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(X, Y, Y, X);
        }

        public readonly Vector4 XYYY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(X, Y, Y, Y);
        }

        public readonly Vector4 XYYZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(X, Y, Y, Z);
        }

        /// <summary>
        /// Returns to X in the last slot, so (1, 2, 3) gives (1, 2, 3, 1).
        /// </summary>
        public readonly Vector4 XYZX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(X, Y, Z, X);
        }

        public readonly Vector4 XYZY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(X, Y, Z, Y);
        }

        /// <summary>
        /// The fourth slot takes a second copy of Z rather than a constant, so (1, 2, 3) gives (1,
        /// 2, 3, 3).
        /// </summary>
        public readonly Vector4 XYZZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(X, Y, Z, Z);
        }

        public readonly Vector4 XZXX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(X, Z, X, X);
        }

        public readonly Vector4 XZXY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(X, Z, X, Y);
        }

        public readonly Vector4 XZXZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(X, Z, X, Z);
        }

        public readonly Vector4 XZYX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(X, Z, Y, X);
        }

        public readonly Vector4 XZYY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(X, Z, Y, Y);
        }

        public readonly Vector4 XZYZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(X, Z, Y, Z);
        }

        public readonly Vector4 XZZX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(X, Z, Z, X);
        }

        public readonly Vector4 XZZY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(X, Z, Z, Y);
        }

        public readonly Vector4 XZZZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(X, Z, Z, Z);
        }

        public readonly Vector4 YXXX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(Y, X, X, X);
        }

        public readonly Vector4 YXXY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(Y, X, X, Y);
        }

        public readonly Vector4 YXXZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(Y, X, X, Z);
        }

        public readonly Vector4 YXYX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(Y, X, Y, X);
        }

        public readonly Vector4 YXYY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(Y, X, Y, Y);
        }

        public readonly Vector4 YXYZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(Y, X, Y, Z);
        }

        public readonly Vector4 YXZX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(Y, X, Z, X);
        }

        public readonly Vector4 YXZY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(Y, X, Z, Y);
        }

        public readonly Vector4 YXZZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(Y, X, Z, Z);
        }

        public readonly Vector4 YYXX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(Y, Y, X, X);
        }

        public readonly Vector4 YYXY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(Y, Y, X, Y);
        }

        public readonly Vector4 YYXZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(Y, Y, X, Z);
        }

        public readonly Vector4 YYYX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(Y, Y, Y, X);
        }

        /// <summary>
        /// Broadcasts Y into all four slots, giving (2, 2, 2, 2) for (1, 2, 3).
        /// </summary>
        public readonly Vector4 YYYY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(Y, Y, Y, Y);
        }

        public readonly Vector4 YYYZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(Y, Y, Y, Z);
        }

        public readonly Vector4 YYZX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(Y, Y, Z, X);
        }

        public readonly Vector4 YYZY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(Y, Y, Z, Y);
        }

        public readonly Vector4 YYZZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(Y, Y, Z, Z);
        }

        public readonly Vector4 YZXX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(Y, Z, X, X);
        }

        public readonly Vector4 YZXY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(Y, Z, X, Y);
        }

        public readonly Vector4 YZXZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(Y, Z, X, Z);
        }

        public readonly Vector4 YZYX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(Y, Z, Y, X);
        }

        public readonly Vector4 YZYY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(Y, Z, Y, Y);
        }

        public readonly Vector4 YZYZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(Y, Z, Y, Z);
        }

        public readonly Vector4 YZZX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(Y, Z, Z, X);
        }

        public readonly Vector4 YZZY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(Y, Z, Z, Y);
        }

        public readonly Vector4 YZZZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(Y, Z, Z, Z);
        }

        public readonly Vector4 ZXXX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(Z, X, X, X);
        }

        public readonly Vector4 ZXXY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(Z, X, X, Y);
        }

        public readonly Vector4 ZXXZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(Z, X, X, Z);
        }

        public readonly Vector4 ZXYX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(Z, X, Y, X);
        }

        public readonly Vector4 ZXYY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(Z, X, Y, Y);
        }

        public readonly Vector4 ZXYZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(Z, X, Y, Z);
        }

        public readonly Vector4 ZXZX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(Z, X, Z, X);
        }

        public readonly Vector4 ZXZY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(Z, X, Z, Y);
        }

        public readonly Vector4 ZXZZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(Z, X, Z, Z);
        }

        /// <summary>
        /// Reads the components in reverse and then repeats X, so (1, 2, 3) gives (3, 2, 1, 1).
        /// </summary>
        public readonly Vector4 ZYXX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(Z, Y, X, X);
        }

        public readonly Vector4 ZYXY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(Z, Y, X, Y);
        }

        public readonly Vector4 ZYXZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(Z, Y, X, Z);
        }

        public readonly Vector4 ZYYX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(Z, Y, Y, X);
        }

        public readonly Vector4 ZYYY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(Z, Y, Y, Y);
        }

        public readonly Vector4 ZYYZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(Z, Y, Y, Z);
        }

        public readonly Vector4 ZYZX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(Z, Y, Z, X);
        }

        public readonly Vector4 ZYZY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(Z, Y, Z, Y);
        }

        public readonly Vector4 ZYZZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(Z, Y, Z, Z);
        }

        public readonly Vector4 ZZXX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(Z, Z, X, X);
        }

        public readonly Vector4 ZZXY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(Z, Z, X, Y);
        }

        public readonly Vector4 ZZXZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(Z, Z, X, Z);
        }

        public readonly Vector4 ZZYX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(Z, Z, Y, X);
        }

        public readonly Vector4 ZZYY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(Z, Z, Y, Y);
        }

        public readonly Vector4 ZZYZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(Z, Z, Y, Z);
        }

        public readonly Vector4 ZZZX
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(Z, Z, Z, X);
        }

        public readonly Vector4 ZZZY
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(Z, Z, Z, Y);
        }

        /// <summary>
        /// Broadcasts Z into all four slots, giving (3, 3, 3, 3) for (1, 2, 3).
        /// </summary>
        public readonly Vector4 ZZZZ
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new Vector4(Z, Z, Z, Z);
        }
    }
}
