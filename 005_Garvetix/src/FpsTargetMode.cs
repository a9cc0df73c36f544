/*
 * Frame-rate target choices whose int value equals the target rate: 0, 30 or 60.
 */
namespace Garvetix;

internal enum FpsTargetMode : int
{
    FpsTarget0 = 0, FpsTarget30 = 30, FpsTarget60 = 60
}
