/*
 * Sim object with a unique ID that can delete itself.
 */
using Garvetix.Game;

namespace Garvetix.Simulation
{
	internal interface IDeletableSimObject
	{
		ObjectID UniqueID { get; }

		void DeleteSelf();
	}
}
