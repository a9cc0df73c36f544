/*
 * Declares mirror axis flags, where Both, BothDiagonal and All are unions of the single bits, and
 * whether mirroring applies to building or painting.
 */
using System;

using Halfling.Geometry;

namespace Garvetix.Ships
{
    [Flags]
    internal enum MirrorAxis
    {
        Vertical      = 1 << 0,
        Horizontal    = 1 << 1,
        Both          = (1 << 0) | (1 << 1),
        DiagonalNESW  = 1 << 2,
        DiagonalNWSE  = 1 << 3,
        BothDiagonal  = (1 << 2) | (1 << 3),
        All           = (1 << 0) | (1 << 1) | (1 << 2) | (1 << 3)
    }

    internal enum MirrorClass
    {
        Build,
        Paint
    }
}
