/*
 * Exposes an optional significance flag, which may be null.
 */
namespace Garvetix.Ships.Special
{
	internal interface ISpecialSignificanceProvider
	{
		bool? IsSignificant { get; }
	}
}
