/*
 * Chooses between Full and Delta blueprint graphics modes; Full is the default zero value.
 */
namespace Garvetix.Simulation
{
	public enum BlueprintGraphicsMode
	{
		Full,
		Delta
	}
}
