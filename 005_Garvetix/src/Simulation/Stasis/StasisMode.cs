/*
 * Three stasis modes: Normal, Root and Exempt; Normal is the default zero value.
 */
namespace Garvetix.Simulation.Stasis
{
	internal enum StasisMode
	{
		Normal,
		Root,
		Exempt
	}
}
