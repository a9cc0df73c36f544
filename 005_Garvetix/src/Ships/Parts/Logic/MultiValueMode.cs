/*
 * Ways several values fold into one: sum, product, min or max.
 */
namespace Garvetix.Ships.Parts.Logic;

internal enum MultiValueMode : int
{
    Add = 0, Multiply = 1, Min = 2, Max = 3
}
