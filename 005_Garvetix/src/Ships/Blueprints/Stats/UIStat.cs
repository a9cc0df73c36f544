/*
 * Stat kinds that part UI stats rules can refer to.
 */
namespace Garvetix.Ships.Blueprints.Stats
{
	internal enum UIStat
	{
		Crew,
		Power
	}
}
