/*
 * Sim object with a unique ID, a selection rectangle and a rotated-rectangle intersection test.
 */
using Garvetix.Game;
using Halfling.Geometry;

namespace Garvetix.Simulation
{
	internal interface ISelectableSimObject
	{
		ObjectID UniqueID { get; }

		RotRect SelectionRect { get; }

		bool IntersectsWith(RotRect rr);
	}
}
