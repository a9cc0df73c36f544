/*
 * Ways a buff value can act, from Replace at 0 to Lerp at 5.
 */
namespace Garvetix.Ships.Buffs;

internal enum BuffValueMode : int
{
	Replace = 0, Add = 1, Subtract = 2, Multiply = 3, Divide = 4, Lerp = 5
}
