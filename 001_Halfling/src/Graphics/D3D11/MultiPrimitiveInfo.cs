/*
 * Bundles the PrimitiveInfo of up to eight unmanaged types in fixed fields, together with a count
 * of how many are set. Only the nested generic Instances classes create objects. Each of them
 * holds one shared MultiPrimitiveInfo for its exact list of type arguments, built on first use
 * from the per-type PrimitiveInfos cache. The indexer reads entries by position.
 */
using System;

namespace Halfling.Graphics.D3D11;

internal class MultiPrimitiveInfo
{
    /// <summary>
    /// Number of leading slots filled, from 1 to 8; slots past it stay null.
    /// </summary>
    public readonly int PrimitiveTypeCount;
    public readonly PrimitiveInfo Prim0;
    public readonly PrimitiveInfo? Prim1;
    public readonly PrimitiveInfo? Prim2;
    public readonly PrimitiveInfo? Prim3;
    public readonly PrimitiveInfo? Prim4;
    public readonly PrimitiveInfo? Prim5;
    public readonly PrimitiveInfo? Prim6;
    public readonly PrimitiveInfo? Prim7;

    /// <summary>
    /// Positions 0 to 7 never throw, even past PrimitiveTypeCount: with a count of 2, index 2
    /// returns null and only 8 or a negative index throws.
    /// </summary>
    public PrimitiveInfo? this[int i] => i switch
    {
        0 => Prim0,
        1 => Prim1,
        2 => Prim2,
        3 => Prim3,
        4 => Prim4,
        5 => Prim5,
        6 => Prim6,
        7 => Prim7,
        _ => throw new ArgumentOutOfRangeException(nameof(i))
    };

    /// <summary>
    /// Private, so every instance comes from one of the Instances classes below.
    /// </summary>
    private MultiPrimitiveInfo(int primTypeCount, PrimitiveInfo prim0, PrimitiveInfo? prim1 = null,
        PrimitiveInfo? prim2 = null, PrimitiveInfo? prim3 = null, PrimitiveInfo? prim4 = null,
        PrimitiveInfo? prim5 = null, PrimitiveInfo? prim6 = null, PrimitiveInfo? prim7 = null)
    {
        PrimitiveTypeCount = primTypeCount;
        Prim0 = prim0;
        Prim1 = prim1;
        Prim2 = prim2;
        Prim3 = prim3;
        Prim4 = prim4;
        Prim5 = prim5;
        Prim6 = prim6;
        Prim7 = prim7;
    }

    /// <summary>
    /// Each closed generic type gets its own static field, set once by the runtime, so
    /// Instances&lt;A&gt;.Instance is the same object on every access.
    /// </summary>
    public static class Instances<T1> where T1 : unmanaged
    {
        public static readonly MultiPrimitiveInfo Instance = new(1, PrimitiveInfos<T1>.Info);
    }

    public static class Instances<T1, T2> where T1 : unmanaged where T2 : unmanaged
    {
        /// <summary>
        /// Order follows the type arguments: Instances&lt;A, B&gt; takes Prim0 from A and Prim1
        /// from B, and shares those PrimitiveInfo objects with any other combination that names A
        /// or B.
        /// </summary>
        public static readonly MultiPrimitiveInfo Instance = new(2, PrimitiveInfos<T1>.Info,
            PrimitiveInfos<T2>.Info);
    }

    public static class Instances<T1, T2, T3> where T1 : unmanaged where T2 : unmanaged where T3 : unmanaged
    {
        public static readonly MultiPrimitiveInfo Instance = new(3, PrimitiveInfos<T1>.Info,
            PrimitiveInfos<T2>.Info, PrimitiveInfos<T3>.Info);
    }

    public static class Instances<T1, T2, T3, T4> where T1 : unmanaged where T2 : unmanaged where T3 : unmanaged
        where T4 : unmanaged
    {
        public static readonly MultiPrimitiveInfo Instance = new(4, PrimitiveInfos<T1>.Info,
            PrimitiveInfos<T2>.Info, PrimitiveInfos<T3>.Info, PrimitiveInfos<T4>.Info);
    }

    public static class Instances<T1, T2, T3, T4, T5> where T1 : unmanaged where T2 : unmanaged
        where T3 : unmanaged where T4 : unmanaged where T5 : unmanaged
    {
        public static readonly MultiPrimitiveInfo Instance = new(5, PrimitiveInfos<T1>.Info,
            PrimitiveInfos<T2>.Info, PrimitiveInfos<T3>.Info, PrimitiveInfos<T4>.Info, PrimitiveInfos<T5>.Info);
    }

    public static class Instances<T1, T2, T3, T4, T5, T6> where T1 : unmanaged where T2 : unmanaged
        where T3 : unmanaged where T4 : unmanaged where T5 : unmanaged where T6 : unmanaged
    {
        public static readonly MultiPrimitiveInfo Instance = new(6, PrimitiveInfos<T1>.Info,
            PrimitiveInfos<T2>.Info, PrimitiveInfos<T3>.Info, PrimitiveInfos<T4>.Info, PrimitiveInfos<T5>.Info,
            PrimitiveInfos<T6>.Info);
    }

    public static class Instances<T1, T2, T3, T4, T5, T6, T7> where T1 : unmanaged where T2 : unmanaged
        where T3 : unmanaged where T4 : unmanaged where T5 : unmanaged where T6 : unmanaged where T7 : unmanaged
    {
        public static readonly MultiPrimitiveInfo Instance = new(7, PrimitiveInfos<T1>.Info,
            PrimitiveInfos<T2>.Info, PrimitiveInfos<T3>.Info, PrimitiveInfos<T4>.Info, PrimitiveInfos<T5>.Info,
            PrimitiveInfos<T6>.Info, PrimitiveInfos<T7>.Info);
    }

    public static class Instances<T1, T2, T3, T4, T5, T6, T7, T8> where T1 : unmanaged where T2 : unmanaged
        where T3 : unmanaged where T4 : unmanaged where T5 : unmanaged where T6 : unmanaged where T7 : unmanaged
        where T8 : unmanaged
    {
        public static readonly MultiPrimitiveInfo Instance = new(8, PrimitiveInfos<T1>.Info,
            PrimitiveInfos<T2>.Info, PrimitiveInfos<T3>.Info, PrimitiveInfos<T4>.Info, PrimitiveInfos<T5>.Info,
            PrimitiveInfos<T6>.Info, PrimitiveInfos<T7>.Info, PrimitiveInfos<T8>.Info);
    }
}
