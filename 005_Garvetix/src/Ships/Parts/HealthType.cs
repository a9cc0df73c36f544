/*
 * Two kinds of part health: operational is 0 and structural is 1.
 */
namespace Garvetix.Ships.Parts;

internal enum HealthType : int
{
    Operational = 0, Structural = 1
}
