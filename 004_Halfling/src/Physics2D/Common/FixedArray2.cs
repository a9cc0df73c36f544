using System;

namespace Halfling.Physics2D.Common;

/// <summary>
/// Two values held inline, so a contact's points can be handed out without allocating an array.
/// </summary>
public struct FixedArray2<T> {
    public T Value0;
    public T Value1;

    public T this[int index] {
        readonly get => index switch {
            0 => Value0,
            1 => Value1,
            _ => throw new IndexOutOfRangeException()
        };
        set {
            switch (index) {
                case 0: Value0 = value; break;
                case 1: Value1 = value; break;
                default: throw new IndexOutOfRangeException();
            }
        }
    }
}
