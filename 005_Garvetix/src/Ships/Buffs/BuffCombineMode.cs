/*
 * Ways buff values combine: max, min, sum or product, valued 0 to 3.
 */
namespace Garvetix.Ships.Buffs;

internal enum BuffCombineMode : int
{
	Max = 0, Min = 1, Add = 2, Multiply = 3
}
