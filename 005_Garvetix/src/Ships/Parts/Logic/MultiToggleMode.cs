/*
 * Ways several toggles fold into one: all, any, one or none.
 */
namespace Garvetix.Ships.Parts.Logic;

internal enum MultiToggleMode : int
{
    All = 0, Any = 1, One = 2, None = 3
}
